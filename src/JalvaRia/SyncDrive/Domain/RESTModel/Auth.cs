/*
 * Talks to a remote authentication service over a WCF REST channel whose binding, address and
 * timeouts come from the configuration passed in. The constructor calls Open, which builds the
 * channel factory and channel; AuthenticateUser and ReauthenticateUser then post form-encoded
 * credentials on that channel, read a JSON UserAuth back and keep the response's Set-Cookie value
 * in shared state. Close aborts and clears the factory, and because Open checks only the factory,
 * a later Open rebuilds both. A small class at the end declares one native librsync entry point.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Runtime.Serialization.Json;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using CloudConfig = JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    /// <summary>
    /// Holds one channel per instance; both request methods need Open to have set _authChannel
    /// first.
    /// </summary>
    public class Auth
    {
        /// <summary>
        /// Stays null until Open creates it; the finalizer checks it before aborting.
        /// </summary>
        private IAuth _authChannel = null; 
        private Uri _uri;
        private string _baseUrl = null;
        /// <summary>
        /// Starts empty; each successful authentication overwrites it with the raw Set-Cookie
        /// header value, which may be null.
        /// </summary>
        private string _cookie = "";
        private CloudConfig.IConfiguration _configuration;
        /// <summary>
        /// Non-null after Open has built it, so it also serves as the "already open" flag tested by
        /// Open and Close.
        /// </summary>
        private WebChannelFactory<IAuth> _factory;
        /// <summary>
        /// Only AuthenticateUser reports an event here.
        /// </summary>
        private IWireStatistics _wireStatistics;

        public string Cookie
        {
            get
            {
                return _cookie;
            }
            set
            {
                _cookie = value;
            }
        }

        #region Construct/Destruct

        /// <summary>
        /// Open runs during construction, so a DVConnectionException from it escapes the
        /// constructor and no instance is returned.
        /// </summary>
        public Auth(CloudConfig.IConfiguration configuration, IWireStatistics statistics)
        {
            _wireStatistics = statistics;
            _configuration = configuration;
            Open();
        }

        /// <summary>
        /// Abort is used instead of Close because it ends the channel at once, without an orderly
        /// exchange with the server.
        /// </summary>
        ~Auth()
        {
            if (_authChannel != null)
                ((ICommunicationObject)_authChannel).Abort();
        }
      
        /// <summary>
        /// Opens the web services channels with the required connecting paramaters (timeouts, uri, security etc). If the channels
        /// are already opened, this method has no effect.
        /// If the configuration file was modified, then this method should be called again, otherwise the application will continue using the previous configuration
        /// </summary>
        public void Open()
        {
            // Open only if we aren't already open
            if (_factory == null )
            {   
                try
                {
                    Log.LogInformation("Opening connection to Authentication server on \""+_configuration.GetAuthUri() + "\"");

                    WebHttpBinding binding = null;
                    // The scheme test lower-cases the URI first, so "HTTPS:" also gets transport
                    // security; any other scheme gets an unsecured binding.
                    if (_configuration.GetAuthUri().ToLower().StartsWith("https:"))
                    {
                        binding = new WebHttpBinding(WebHttpSecurityMode.Transport);
                    }
                    else
                    {
                        binding = new WebHttpBinding();
                    }

                    binding.MaxReceivedMessageSize = 104857600;
                    // The configured timeout is taken as milliseconds, for example 30000 gives 30
                    // seconds for opening and sending.
                    binding.OpenTimeout = TimeSpan.FromMilliseconds(_configuration.GetTimeout());
                    binding.SendTimeout = TimeSpan.FromMilliseconds(_configuration.GetTimeout());
                    // Receiving has a fixed limit of ten minutes that the configuration does not
                    // change.
                    binding.ReceiveTimeout = new TimeSpan(0, 10, 0);
                    binding.AllowCookies = true;

                    // Passed by reference, so the helper may replace the binding as well as change
                    // it.
                    IOHelper.ConfigureProxy(ref binding);

                    _uri = new Uri(_configuration.GetAuthUri());

                    // The factory is built on every runtime, even on Mono where the channel comes
                    // from elsewhere, because its presence marks the instance as open.
                    _factory = new WebChannelFactory<IAuth>(binding, _uri);

                    // The Mono.Runtime type resolves only under Mono, so there the channel is made
                    // by the Mono stub helper instead of the factory.
                    _authChannel = Type.GetType("Mono.Runtime") != null ? Stubs.WebChannel.MonoWebChannel.CreateChannel<IAuth>(binding, _uri) : _factory.CreateChannel();

                    if (_authChannel != null)
                    {
                        _baseUrl = _configuration.GetAuthUri();
                        Log.LogInformation("Connection to Authentication server was established");
                    }
                    else
                        Log.LogError("Connection to Authentication server could not be established");
                }
                catch (Exception exception)
                {
                    Log.LogError("Authentication server is unreachable: " + exception.Message);
                    // Any failure while building the binding or channel reaches the caller as a
                    // connection fault, with the original exception kept as the inner one.
                    throw new DVConnectionException(DVConnectionException.ErrorCode.ConnectionFault, "Authentication server is unreachable: " + exception.Message, exception);
                }
            }
        }

        public void Close()
        {
            if (_factory != null)
            {
                try
                {
                    _factory.Abort();
                }
                catch (Exception e)
                {
                    Log.LogDebug0("Auth.Close, CommunicationException caught when closing : " + e.Message);
                }
                finally
                {
                    Log.LogDebug0("Auth.Close, previous close attempts failed, aborting the channel");
                    // Clearing the factory in finally, whatever Abort did, lets the next Open
                    // rebuild the binding, factory and channel.
                    _factory = null;
                }
            }
        }

        #endregion

        #region Main Methods

        /// <summary>
        /// Authenticate the server and retrieve the accessToken and refreshToken
        /// </summary>
        /// <param name="username">User name of the account</param>
        /// <param name="password">Password</param>
        public UserAuth AuthenticateUser(string username, string password)
        {
            // Stays null on a non-OK status if the error helper returns without throwing, so
            // callers can get null back.
            UserAuth userAuthentication = null;
            try
            {
                Log.LogDebug0("AuthenticateUser");

                // Obtain an operation context for the channel
                using (OperationContextScope scope = new OperationContextScope(_authChannel as IContextChannel))
                {
                    // Headers must be set inside the scope, because WebOperationContext.Current
                    // belongs to that scope. The payload then escapes the username and password
                    // with FormEncode, but inserts the grant and tenant values exactly as the
                    // configuration returns them.
                    SetAuthRequestHeaders(WebOperationContext.Current);

                    // Craft the payload
                    string payload = string.Format("client_id={0}&client_secret={1}&grant_type={2}&tenant_id={3}", FormEncode(username), FormEncode(password), _configuration.GetGrant(), _configuration.GetTenantId());

                    // Serialize payload
                    MemoryStream mem = new MemoryStream(Encoding.UTF8.GetBytes(payload));

                    // The event is counted before the call, so failed requests are counted too.
                    _wireStatistics.LogEvent("GetAccessToken");

                    // Invoke service
                    System.IO.Stream responseMessage = _authChannel.GetAccessToken(mem);

                    // Clean up streams
                    mem.Close();
                    mem.Dispose();

                    // The HTTP status and headers of the reply are read from the operation
                    // context, which is valid only while the scope is still open.
                    HttpResponseMessageProperty response =
                            (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

                    if(response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        DataContractJsonSerializer serviceErrorJSon = new DataContractJsonSerializer(typeof(VaultErrors));
                        // On a non-OK status the body is read as a VaultErrors object and handed,
                        // with the status code, to the shared error helper.
                        Common.VaultErrors ve = (VaultErrors)serviceErrorJSon.ReadObject(responseMessage);

                        IOHelper.HandleWebErrorStatus(response.StatusCode, null, "AuthenticateUser", null, ve);
                    }
                    else
                    {
                        // Deserialize response from JSON
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UserAuth));
                        userAuthentication = (UserAuth)serializer.ReadObject(responseMessage);

                        // The cookie is taken only from an OK reply; an error reply leaves the
                        // earlier value in place.
                        _cookie = response.Headers.Get("Set-Cookie");
                        if (_cookie == null) 
                            Log.LogDebug0("Auth.AuthenticateUser - null cookie detected");
                    }
                }
                return userAuthentication;
            }
            catch (System.Exception e)
            {
                // HTTP failures arrive wrapped, so an inner WebException is passed to the helper,
                // which may throw its own domain exception; if it returns, the checks below still
                // run.
                if (e.InnerException is WebException)
                {
                    IOHelper.HandleWebException((WebException)(e.InnerException), "AuthenticateUser", username, null, null, null);
                }
                // These domain exceptions go on to the caller unwrapped so they can tell
                // connection, suspension and not-found cases apart.
                if (e is DVConnectionException || e is DVSuspendedAccountException || e is DVResourceNotFoundException)
                {
                    throw e;
                }
                // An exception with exactly this message is rethrown unchanged instead of being
                // wrapped.
                if (e.Message.Equals("Internal Server Error"))
                {
                    throw;
                }
                Log.LogError("AuthenticateUser Exception: " + e.Message);
                throw new DVAuthenticationException("AuthenticateUser Exception: " + e.Message, e);
            }
        }

        /// <summary>
        /// Re-Authenticate the user with refreshToken
        /// </summary>
        /// <param name="lcid">username</param>
        /// <param name="refreshToken">refresh token</param>
        /// <param name="tenantid">tenant id</param>
        public UserAuth ReauthenticateUser(string lcid, string refreshToken, string tenantid)
        {
            // Unlike AuthenticateUser, this path counts no event, reads the body as UserAuth
            // before looking at the status, and inserts tenantid without escaping.
            UserAuth userAuthentication = null;
            try
            {
                Log.LogDebug0("ReAuthenticateUser");

                // Obtain an operation context for the channel
                using (OperationContextScope scope = new OperationContextScope(_authChannel as IContextChannel))
                {
                    SetAuthRequestHeaders(WebOperationContext.Current);

                    // Craft the payload
                    string payload = string.Format("client_id={0}&grant_type=refresh_token&refresh_token={1}&tenant_id={2}", FormEncode(lcid), FormEncode(refreshToken), tenantid);

                    // Serialize payload
                    MemoryStream mem = new MemoryStream(Encoding.UTF8.GetBytes(payload));

                    // Invoke service
                    System.IO.Stream responseMessage = _authChannel.GetRefreshToken(mem);

                    // Clean up streams
                    mem.Close();
                    mem.Dispose();

                    // Deserialize response from JSON
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UserAuth));
                    userAuthentication = (UserAuth)serializer.ReadObject(responseMessage);

                    HttpResponseMessageProperty response =
                            (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];

                    _cookie = response.Headers.Get("Set-Cookie");
                    if (_cookie == null)
                        Log.LogDebug0("Auth.ReauthenticateUser - null cookie detected");
                }
                return userAuthentication;
            }
            catch (System.Exception e)
            {
                Log.LogError("ReauthenticateUser" , e);
      
                // When the helper returns after a WebException instead of throwing, control falls
                // through to the final return null.
                if (e.InnerException != null && e.InnerException is WebException)
                {
                    IOHelper.HandleWebException((WebException)(e.InnerException), "ReauthenticateUser",refreshToken, null, null, null );
                }
                else
                {
                    if (e.Message.Equals("Internal Server Error"))
                    {
                        throw;
                    }
                    Log.LogError("ReauthenticateUser Exception: " + e.Message);
                    throw new DVAuthenticationException("ReauthenticateUser Exception: " + e.Message, e);
                }
            }
            // Reached only from the WebException branch above; every other failure rethrows or
            // throws.
            return null;
        }

        private static string FormEncode(string value)
        {
            // A null value becomes an empty field; reserved characters are percent-encoded, for
            // example "a&b c" becomes "a%26b%20c", so they cannot split the form fields.
            return Uri.EscapeDataString(value ?? "");
        }

        private string GetApplicationIdentifier()
        {
            // The result is this prefix plus a GUID, for example "vcloud." followed by 36
            // characters.
            string applicationIdentifier = "vcloud.";
            Infrastructure.SubstrateModel.RegistryConfig.RegistryProvider rp = 
                new Infrastructure.SubstrateModel.RegistryConfig.RegistryProvider();
            string applicationGUID = rp.ApplicationGUID;
            // The first call on a machine with no stored GUID creates one and writes it back, so
            // later requests send the same identifier.
            if (string.IsNullOrEmpty(applicationGUID))
            {
                applicationGUID = Guid.NewGuid().ToString();
                rp.ApplicationGUID = applicationGUID;
            }
            return applicationIdentifier+applicationGUID;
        }
        
        /// <summary>
        /// Called for every request, so the registry lookup in GetApplicationIdentifier runs each
        /// time.
        /// </summary>
        private void SetAuthRequestHeaders(WebOperationContext context)
        {
            context.OutgoingRequest.UserAgent = _configuration.GetUserAgent();
            context.OutgoingRequest.Headers.Add("X-Client-Platform", _configuration.GetClientPlatform());
            context.OutgoingRequest.Headers.Add("X-Client-Identifier", _configuration.GetClientIdentifier());
            context.OutgoingRequest.Headers.Add("X-Scope-Service", _configuration.GetScopeService());
            // Both this header and X-Scope-Service carry the same configured value.
            context.OutgoingRequest.Headers.Add("X-Service-Identifier", _configuration.GetScopeService());
            context.OutgoingRequest.Headers.Add("x-application-identifier", GetApplicationIdentifier());
            // Matches the form-encoded UTF-8 payload both request methods build.
            context.OutgoingRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF8";
            context.OutgoingRequest.Accept = "application/json";
        }

        #endregion
    }

    // use for getting the librsync result
    public class LibRsync
    {
        /// <summary>
        /// These are public static and not readonly, so any code can reassign them.
        /// </summary>
        public static int ResultTrue = 1;
        public static int ResultFalse = 0;
        public static int ResultErr = -1;

        /// <summary>
        /// The native function is bound by its exported name; last_error is passed by reference so
        /// the native side can hand a string back.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("librsync.dll", EntryPoint = "rsGetDeltaFile")]
        public extern static int rsGetDeltaFile(string signature_file, string original_file, string delta_file, ref string last_error);
    }
}
