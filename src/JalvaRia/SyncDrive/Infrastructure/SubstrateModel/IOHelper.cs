/*
 * Maps client network settings and failures onto the app's own types. ConfigureProxy reads the
 * proxy mode from the registry provider and sets both the given WCF binding and the process-wide
 * WebRequest.DefaultWebProxy, so each call changes global state. HandleException unwraps a caught
 * exception and sends an inner WebException to HandleWebException, which passes any HTTP status to
 * HandleWebErrorStatus; other cases are logged and rethrown as DV exceptions. Every path through
 * these handlers throws, except a null exception and a 401 absorbed by an auth callback.
 */
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using JalvaRia.Common;
using System.Threading;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
	public class IOHelper
	{
		/// <summary>
		/// Determine whether an explicit proxy should be used.
		/// </summary>
		/// <param name="httpBinding"></param>
		public static void ConfigureProxy(ref WebHttpBinding httpBinding)
		{
			RegistryConfig.RegistryProvider registryProvider = new RegistryConfig.RegistryProvider();
			switch (registryProvider.ProxyType)
			{
				case RegistryConfig.ProxyType.None:
					httpBinding.UseDefaultWebProxy = false;
					WebRequest.DefaultWebProxy = null;
					Log.LogInformation("Not using proxy");
					break;

				case RegistryConfig.ProxyType.Auto:
					httpBinding.UseDefaultWebProxy = true;	// this is to enable automatic proxy discovery, the WebRequest setting has no effect
					WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();	// but for the client to pick up the configuration, it needs to be set explicitly anyway
					Log.LogInformation("Using proxy auto-detect");
					break;

				case RegistryConfig.ProxyType.Manual:
					string host = registryProvider.ProxyHost;
					string port = Convert.ToString(registryProvider.ProxyPort);
					Uri uri = new Uri("http://" + host + ":" + port);

					string userName = "";
					string password = "";
					// Both strings start empty and come back through ref, so the Length checks
					// below run on empty strings if nothing is filled in.
					InfrastructureDirector.PersistenceManager.GetProxyCredentials(ref userName, ref password);

					if (userName.Length > 0)
					{
						Log.LogInformation("Using proxy authentication");

						// An empty password is only logged; the credential is still built with it.
						if (password.Length == 0)
						{
							Log.LogInformation("Empty proxy password");
						}

						WebProxy webProxy = new WebProxy(uri);
						webProxy.Credentials = new NetworkCredential(userName, password);
						httpBinding.UseDefaultWebProxy = true;	// this is to enable the proxy, the WebRequest setting has no effect
						WebRequest.DefaultWebProxy = webProxy;	// but for the client to pick up the configuration, it needs to be set explicitly anyway
					}
					else
					{
						// Without a user name no credentials are attached: the binding is pointed
						// straight at the proxy address, and WebRequest.DefaultWebProxy is left as
						// it was.
						Log.LogInformation("Empty proxy username");
						httpBinding.UseDefaultWebProxy = false;
						httpBinding.ProxyAddress = uri;
					}

					Log.LogInformation("Connecting via proxy at: " + uri);
					break;

				default:
					// should never happen
					httpBinding.UseDefaultWebProxy = false;
					break;
			}
		}

		/// <summary>
		/// Handle exception and map it to corresponding DV exception.
		/// </summary>
		public static void HandleException(Exception ex, string origin, string userUid, string parm1, string parm2,
											AuthChangeHandler authHandler)
		{
			// A null exception is ignored; apart from a 401 absorbed by authHandler, this is the
			// only way the method returns without throwing.
			if (ex == null)
				return;

			// The inner exception is checked first, so a wrapper of any type carrying a
			// WebException goes down the HTTP path instead of the timeout or communication
			// branches.
			if (ex.InnerException is WebException)
				HandleWebException((WebException) ex.InnerException, origin, userUid, parm1, parm2, authHandler);

			// I'm not sure if this ever occurs; we don't use async operations
            else if (ex is TimeoutException)
			{
				Log.LogError(string.Format("{0}: timeout: {1}", origin, ex.Message));
				throw new DVTimeoutException("Timeout during vault operation: " + origin, ex);
			}
            else if (ex is CommunicationException)	// E5171724
            {
                Log.LogError(string.Format("{0}: exception: {1}. The request URL might be incorrect.", origin, ex.Message));
                throw new DVException("Server error during " + origin, ex);
            }
            else
            {
                Log.LogError(string.Format("{0}: exception: {1}", origin, ex.Message));
                throw new DVException(ex.Message, ex);
            }
		}


		/// <summary>
		/// Handle Web exception and map it to corresponding DV exception.
		/// </summary>
        public static void HandleWebException(WebException ex, string origin, string userUid, string parm1, string parm2, 
												AuthChangeHandler authHandler)
        {
			// Example: origin Upload, user u1 and parameters a and b give "WebException (Upload),
			// u1, a, b"; this text reaches the log and exception only in the Unauthorized and
			// Conflict cases.
			string message = string.Format("WebException ({0}), {1}, {2}, {3}", origin, userUid, parm1, parm2);
			HttpWebResponse response = ex.Response as HttpWebResponse;
			// No HttpWebResponse means no HTTP reply was received, so the failure is reported as a
			// server connection error instead of by status.
			if (response != null)
			{
				HandleWebErrorStatus(response.StatusCode, ex, message, authHandler, null);
			}
			else
			{
				Log.LogError("Connection to server could not be established");	// E5172261
				throw new DVConnectionException(DVConnectionException.ErrorCode.E_CON_SERVERCONNECTION, "Connection to server could not be established", ex);
			}
        }

		/// <summary>
		/// errorList may be null and is read only for 206; ex may be null, in which case the
		/// exception text is omitted or replaced by message.
		/// </summary>
		public static void HandleWebErrorStatus(HttpStatusCode code, WebException ex, string message, AuthChangeHandler authHandler, VaultErrors errorList)
		{
			switch (code)
			{
				case HttpStatusCode.Unauthorized:
				{
					// With a callback the 401 counts as handled: the callback runs and the method
					// returns normally, so the caller continues without an exception.
					if (authHandler != null)
					{
						authHandler();	
					}
					else
					{
						Log.LogError(message);
						throw new DVAuthenticationException(message + (ex == null ? "" : ex.Message), ex);
					}
	
					break;
				}
	
				case HttpStatusCode.Conflict:
					Log.LogError(message);
					throw new DVSuspendedAccountException(message + (ex == null ? "" : ex.Message), ex);
	
				// Not found is thrown without a log entry, unlike the neighbouring cases.
				case HttpStatusCode.NotFound:
					throw new DVResourceNotFoundException("Web exception: resource not found");
	
				case HttpStatusCode.Gone:
					Log.LogError("Web Exception: object no longer exists");
					throw new DVResourceGoneException("Web Exception: object no longer exists");

				case HttpStatusCode.BadRequest:
					Log.LogError("Web exception: bad request");
					throw new DVConnectionException(DVConnectionException.ErrorCode.E_CON_BADREQUEST, "Web Exception: bad request");

				case HttpStatusCode.BadGateway:
					Log.LogError("Web exception: bad gateway");
					throw new DVConnectionException(DVConnectionException.ErrorCode.E_CON_BADGATEWAY, "Web Exception: bad gateway");

				case HttpStatusCode.ProxyAuthenticationRequired:
					Log.LogError("Web exception: proxy authentication required");	// E5172747
					throw new DVConnectionException(DVConnectionException.ErrorCode.E_CON_PROXYAUTHENTICATIONREQUIRED,
						"Web Exception: proxy authentication required");

				case HttpStatusCode.PartialContent:
					// Tariff selection is chosen only when the first reported error carries code
					// 2022; every other 206, including one with no error list, becomes a server
					// connection error.
					if ((errorList != null) && (errorList.errors != null) && (errorList.errors.Length > 0) && (errorList.errors[0].code == 2022))
					{
						// Tariff selection
						Log.LogError("Web exception: tariff selection");
						throw new DVConnectionException(DVConnectionException.ErrorCode.TariffSelection, "Web exception: tariff selection");
					}
					else
					{
						Log.LogError("Web exception: partial content");
						throw new DVConnectionException(DVConnectionException.ErrorCode.E_CON_SERVERCONNECTION, "Web exception: partial content");
					}
		
				// Example: status 500 gives "Web error: InternalServerError, " followed by the
				// exception message.
				default:
					throw new DVException(string.Format("Web error: {0}, {1}", code, ex == null ? message : ex.Message));
			}
		}
    }
}
