/*
 * Signs the user in against the authentication service and keeps the result: a lazily created Auth
 * client, the latest UserAuth, and the lcid, refresh token and tenant saved through
 * PersistenceManager and RegistryProvider. UserLogin first tries the stored lcid and token when
 * KeepSignedIn is set, then loops on a credentials provider. Authenticate reports MismatchedLCIDs
 * when a password login returns a different account than the stored one; FixMismatchedLCIDs then
 * wipes the local drive folder and adopts the new account. The parameterless Reauthenticate,
 * reached through OnAuthChange or the Reauthenticate request class, retries with the current token
 * and falls back to the dialog using the provider saved by the last UserLogin.
 */
using System;
using System.IO;
using Microsoft.Win32;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    public class AuthManager : IFeatureManager, IDisposable
    {
        /// <summary>
        /// Raised through the Inform helpers with no arguments, and skipped when no handler is
        /// attached.
        /// </summary>
        public event UserLoggedIn OnUserLoggedIn;
        public event UserLoggedOut OnUserLoggedOut;
        public event UserReauthenticated OnUserReauthenticated;

        public event UserCancelledReauthentication OnUserCancelledReauthentication;

        /// <summary>
        /// Created once by CreateAuth and reused; UserAuth is replaced by every attempt, with null
        /// included.
        /// </summary>
        public Auth Auth { get; private set; }
        public UserAuth UserAuth { get; private set; }

        /// <summary>
        /// When true, Authenticate asks the vault's TESTAuthenticateUser instead of Auth.
        /// </summary>
        private bool _useTestAuth = false;
        /// <summary>
        /// Stays null until UserLogin runs; the dialog fallback in Reauthenticate then throws
        /// ArgumentNullException.
        /// </summary>
        ICredentialsProvider _credentialsProvider;

        public AuthManager()
        {
        }

        #region IFeatureManager Members

        public string Title
        {
            get { return "AuthManager"; }
        }

        public void Initialize(
            IObservable<IFeatureEvent> observable,
            IObserver<IFeatureEvent> observer)
        {
        }

        #endregion

        /// <summary>
        /// The Auth property stays set after Close.
        /// </summary>
        public void Dispose()
        {
            if (Auth != null)
            {
                Auth.Close();
            }
        }

        public void StatusQuery(TextWriter writer)
        {
            if (Auth == null)
            {
                writer.WriteLine("Auth == null");
            }
            else
            {
                writer.WriteLine("Auth Settings:");
                writer.WriteLine("Cookies: " + (string.IsNullOrEmpty(Auth.Cookie) ? "<NULL>" : Auth.Cookie));
            }
        }

        /// <summary>
        /// An existing client is kept. Connection failures become ExecException
        /// UnableConnectAuthServer; any other failure is logged as fatal and becomes
        /// ErrorConnectAuthServer.
        /// </summary>
        public void CreateAuth()
        {
            Log.LogInformation("Connecting to Authentication server");

            try
            {
                if (Auth == null) Auth = new Auth(InfrastructureDirector.PersistenceManager.Configuration, WireStatistics.Instance);
            }
            catch (DVConnectionException ex)
            {
                Log.LogError("Unable to connect to Authentication server", ex);
                throw new ExecException(ExecException.UnableConnectAuthServer);
            }
            catch (Exception ex)
            {
                Log.LogError("Error connecting to Authentication server", ex);
                Log.LogFatal("Application terminated abnormally");
                throw new ExecException(ExecException.ErrorConnectAuthServer);
            }
        }

        public LoginStates Authenticate(string username, string password)
        {
            // Outside the try below, so CreateAuth's ExecException leaves Authenticate instead of
            // becoming a LoginStates value.
            CreateAuth();
            RegistryProvider rh = new RegistryProvider();

            try
            {
                // An empty username returns BadCredentials without a server call; a null one
                // throws inside the try and ends as ServerError.
                if (username.Length == 0)
                {
                    Log.LogDebug0("Program.Authenticate: return LoginStates.BadCredentials");
                    return LoginStates.BadCredentials;
                }

                if (_useTestAuth)
                {
                    this.UserAuth = DomainDirector.ProviderManager.Vault.TESTAuthenticateUser(username, password);
                }
                else
                {
                    this.UserAuth = Auth.AuthenticateUser(username, password);
                }

                // Nothing is persisted for a null result.
                if (UserAuth == null) return LoginStates.Unauthenticated;

                string storedLcid = "";
                string storedRefreshToken = "";

                // Both stay empty when nothing is stored.
                InfrastructureDirector.PersistenceManager.GetLcidAndRefreshToken(ref storedLcid, ref storedRefreshToken);

                // Was this a successful login to a new account?

                if (string.IsNullOrEmpty(storedLcid))
                {
                    Log.LogDebug0("Program.Authenticate: No LCID found in the registry - assuming new installation");
                    Log.LogDebug0("Program.Authenticate: return LoginStates.Authenticated");
                    // No stored lcid counts as a first login: lcid and refresh token are saved,
                    // and a null tenant is written as an empty string.
                    InfrastructureDirector.PersistenceManager.SetLcidAndRefreshToken(UserAuth.lcid, UserAuth.refresh_token);

                    if (UserAuth.tenant_id == null)
                    {
                        rh.TenantId = "";
                    }
                    else
                    {
                        rh.TenantId = UserAuth.tenant_id;
                    }

                    InformUserLoggedIn();
                    return LoginStates.Authenticated;
                }

                // We found an LCID in the registry 

                Log.LogDebug0("Deciding if LCIDs are the same:");
                Log.LogDebug0("Stored lcid = " + storedLcid);
                Log.LogDebug0("_userAuth.lcid = " + UserAuth.lcid);

                // Same account: the refresh token and tenant are refreshed in storage.
                if (storedLcid == UserAuth.lcid)
                {
                    Log.LogDebug0("Program.Authenticate: return LoginStates.Authenticated");
                    InfrastructureDirector.PersistenceManager.SetLcidAndRefreshToken(UserAuth.lcid, UserAuth.refresh_token);

                    if (UserAuth.tenant_id == null)
                    {
                        rh.TenantId = "";
                    }
                    else
                    {
                        rh.TenantId = UserAuth.tenant_id;
                    }
                    InformUserLoggedIn();
                    return LoginStates.Authenticated;
                }

                // We should now have an LCID from the current authentication and a different LCID 
                // from the registry from an earlier authentication - we need to ask user what to do

                Log.LogDebug0("Program.Authenticate: We have an LCID from the current authentication and a different LCID ");
                Log.LogDebug0("Program.Authenticate: from the registry from an earlier authentication - we need to ask user what to do");
                // A different account: nothing is stored yet, and UserAuth keeps the new account
                // so FixMismatchedLCIDs can adopt it.
                return LoginStates.MismatchedLCIDs;
            }
            catch (DVConnectionException ex)
            {
                // Proxy authentication and partial content get their own states; every other
                // connection error is ConnectionProblem.
                switch (ex.Code)
                {
                    case DVConnectionException.ErrorCode.ProxyAuthenticationRequired:
                        return LoginStates.ProxyAuthRequired;

                    case DVConnectionException.ErrorCode.PartialContent:
                        return LoginStates.PartialContent;

                    default:
                        return LoginStates.ConnectionProblem;
                }
            }
            catch (DVAuthenticationException)
            {
                return LoginStates.BadCredentials;
            }
            catch (DVSuspendedAccountException)
            {
                return LoginStates.Suspended;
            }
            catch (Exception ex)
            {
                Log.LogError("Exception in Authenticate():\n\n", ex);

                if (ex.InnerException != null)
                {
                    Log.LogError("Inner Exception:\n\n", ex.InnerException);
                }
                return LoginStates.ServerError;
            }
        }

        public LoginStates FixMismatchedLCIDs()
        {
            RegistryProvider rh = new RegistryProvider();

            Log.LogDebug0("User confirmed that old content should be locally deleted");

            // Only a path of at least 24 characters that contains the local application data path
            // reaches the recursive delete; any other returns Unauthenticated with nothing deleted
            // or stored.
            if (InfrastructureDirector.DiskManager.DriveFolderUnderAppData.Length < 24 ||
                !InfrastructureDirector.DiskManager.DriveFolderUnderAppData.Contains(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
            {
                return LoginStates.Unauthenticated;
            }

            DirectoryInfo di = new DirectoryInfo(InfrastructureDirector.DiskManager.DriveFolderUnderAppData);

            try
            {
                // A drive folder already gone has nothing to delete; it is created again below
                if (di.Exists)
                {
                    di.Delete(true);
                }
            }
            catch (Exception)
            {
                // it might happen that not all directories and/or files are deleted due to an existing process
                // nevertheless the deletion should be tried in the hope to clean up a broken installation
            }

            try
            {
                Log.LogDebug0("re-creating drive folder");
                // Failures here are swallowed and login still completes; the check below only
                // logs.
                di.Create();
            }
            catch (Exception)
            {
            }

            if (!di.Exists)
            {
                Log.LogError("Drive folder does not exist - " + di.FullName);
            }

            Log.LogDebug0("Setting _rh.RecreateDB = true");
            // Set whether or not the folder came back.
            rh.RecreateDB = true;

            // UserAuth must still hold the account from the Authenticate call that returned
            // MismatchedLCIDs; if it is null this line throws.
            InfrastructureDirector.PersistenceManager.SetLcidAndRefreshToken(UserAuth.lcid, UserAuth.refresh_token);
            if (UserAuth.tenant_id == null)
            {
                rh.TenantId = "";
            }
            else
            {
                rh.TenantId = UserAuth.tenant_id;
            }

            Log.LogDebug0("AuthManager.FixMismatchedLCIDs: calling LogUserIn and returning LoginStates.Authenticated");
            this.InformUserLoggedIn();
            return LoginStates.Authenticated;
        }

        public bool Reauthenticate()
        {
            // Logged-out is raised before any attempt, even one that then succeeds.
            InformUserLoggedOut();
            // No user whose token to renew (a token reauthentication returned none): the login dialog asks
            LoginStates ls = null == UserAuth ? LoginStates.Unauthenticated : this.Reauthenticate(UserAuth.lcid, UserAuth.refresh_token, UserAuth.tenant_id);

            Log.LogDebug2("Authentication result is: " + ls.ToString());

            if (ls != LoginStates.Authenticated)
            {

                Log.LogError("Unable to reauthenticate: Invoking the Login Dialog");
                // Passing true makes UserLogin skip its stored-token step and prompt at once.
                ls = UserLogin(_credentialsProvider, true);
            }
            else
            {
                // Only the token path copies the new cookie into the vault here.
                DomainDirector.ProviderManager.Vault.Cookie = Auth.Cookie;
            }

            // Success raises logged-in then reauthenticated; a cancelled dialog raises
            // cancelled-reauthentication; any other state raises nothing more.
            if (ls == LoginStates.Authenticated)
			{
				Log.LogInformation("Reauthentication successful");
				InformUserLoggedIn();
				InformUserReauthenticated();

                return true;
			}
            else if (ls == LoginStates.Cancelled)
			{
				InformUserCancelledReauthentication();
				return false;
			}
			else
            {
                return false;
            }
        }

        public LoginStates Reauthenticate(string lcid, string token, string tenantid)
        {
            // CreateAuth runs inside this try, so its ExecException ends here as ServerError.
            try
            {
                Log.LogInformation(String.Format("Reauthenticating: lcid:{0}, tenantid: {1}", lcid, tenantid));
                CreateAuth();
                UserAuth = Auth.ReauthenticateUser(lcid, token, tenantid);

                if (UserAuth == null)
                {
                    // if object returned is null then means that connection is not physically there, show normal authentication dialog
                    return LoginStates.Unauthenticated;
                }
                // On success lcid, refresh token and tenant are stored, a null tenant as an empty
                // string.
                InfrastructureDirector.PersistenceManager.SetLcidAndRefreshToken(UserAuth.lcid, UserAuth.refresh_token);

                RegistryProvider rh = new RegistryProvider();
                if (UserAuth.tenant_id == null)
                {
                    rh.TenantId = "";
                }
                else
                {
                    rh.TenantId = UserAuth.tenant_id;
                }
                return LoginStates.Authenticated;
            }
            catch (DVConnectionException ex)
            {
                // Unlike Authenticate, PartialContent is not singled out and becomes
                // ConnectionProblem.
                if (ex.Code == DVConnectionException.ErrorCode.ProxyAuthenticationRequired)
                {
                    return LoginStates.ProxyAuthRequired;
                }
                return LoginStates.ConnectionProblem;
            }
            catch (DVAuthenticationException)
            {
                return LoginStates.BadCredentials;
            }
            catch (DVSuspendedAccountException)
            {
                return LoginStates.Suspended;
            }
            catch (Exception ex)
            {
                Log.LogError("Exception in Reauthenticate():\n\n", ex);

                if (ex.InnerException != null)
                {
                    Log.LogError("Inner Exception:\n\n", ex.InnerException);
                }
                return LoginStates.ServerError;
            }
        }

        public void OnAuthChange()
        {
            this.Reauthenticate();
        }

        public LoginStates UserLogin(ICredentialsProvider credentialsProvider, bool reauthenticating)
        {
            if (credentialsProvider == null) throw new ArgumentNullException("credentialsProvider");

            _credentialsProvider = credentialsProvider;

            // first we need to try and login using registry for credentials
            RegistryProvider rh = new RegistryProvider();
            Log.LogInformation("Logging in...");

            LoginStates rc = LoginStates.Unauthenticated;
            // The stored token is tried only with KeepSignedIn, outside reauthentication, and when
            // lcid and token are both non-empty; a failure falls through to the prompt.
            if (rh.KeepSignedIn && !reauthenticating)
            {
                string storedLcid = "";
                string storedToken = "";
                InfrastructureDirector.PersistenceManager.GetLcidAndRefreshToken(ref storedLcid, ref storedToken);

                string storedTenant = rh.TenantId;

                if (!string.IsNullOrEmpty(storedLcid) && !string.IsNullOrEmpty(storedToken))
                {
                    Log.LogDebug2("Authenticating using stored token");

                    rc = this.Reauthenticate(storedLcid, storedToken, storedTenant);

                    if (rc == LoginStates.Authenticated)
                    {
                        InformUserLoggedIn();

                        InfrastructureDirector.PersistenceManager.StoreCredentials();

                        return rc;
                    }
                }
            }
            string userName = "";
            // The name saved by an earlier successful prompt is what GetCredentials receives.
            InfrastructureDirector.PersistenceManager.GetUserName(ref userName);

            // The loop never authenticates by itself: after each GetCredentials it reads the
            // provider's Cancelled and IsLoggedIn, and asks again until one is set or
            // Exec.IsExiting.
            while (true)
            {
                credentialsProvider.GetCredentials(userName);
                if (credentialsProvider.Cancelled)
                {
                    rc = LoginStates.Cancelled;
                    break;
                }
                else if (credentialsProvider.IsLoggedIn)
                {
                    rc = LoginStates.Authenticated;

                    InfrastructureDirector.PersistenceManager.SetUserName(credentialsProvider.Username);
                    InfrastructureDirector.PersistenceManager.StoreCredentials();
                    break;
                }
                else if (Exec.IsExiting)
                {
                    break;
                }
            }

            // BadCredentials can only come from the stored-token attempt followed by a loop exit
            // through Exec.IsExiting; that case ends with InitializationException.
            if (rc == LoginStates.BadCredentials)
            {
                Log.LogError("Failed to Authenticate");
                Log.LogFatal("Application terminated abnormally");
                throw new InitializationException("Failed to Authenticate");
            }

            if (rc == LoginStates.Cancelled)
            {
                Log.LogInformation("Login cancelled");
            }

            return rc;
        }

        private void InformUserLoggedIn()
        {
            if (OnUserLoggedIn != null) OnUserLoggedIn();
        }

        private void InformUserLoggedOut()
        {
            if (OnUserLoggedOut != null) OnUserLoggedOut();
        }

        private void InformUserReauthenticated()
        {
            if (OnUserReauthenticated != null) OnUserReauthenticated();
        }
        
        private void InformUserCancelledReauthentication()
		{
			if (OnUserCancelledReauthentication != null) OnUserCancelledReauthentication();
		}

		public delegate void UserLoggedIn();
        public delegate void UserLoggedOut();
        public delegate void UserReauthenticated();
        public delegate void UserCancelledReauthentication();
    }

    /// <summary>
    /// Ignores the exception and returns whether the application-wide AuthManager reauthenticated.
    /// </summary>
    internal class Reauthenticate : IRequestAuthentication
    {
        public bool RequestAuthentication(Exception ex)
        {
            return ApplicationDirector.AuthManager.Reauthenticate();
        }
    }
    
}
