using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    public class PersistenceManager : IFeatureManager, IDisposable
    {                                   
        private Configuration _configuration = null;
        private const char CredentialsSeparator = ' ';
        private const string LoginCredentialsKey = "defaultLayout";
        private const string TokensLcidAndRefreshKey = "DBSchema";
        private const string ProxyCredentialsKey = "standardLayout";

        public IConfiguration Configuration
        {
            get { return _configuration; }
        }

        internal RegistryConfig.RegistryProvider _rh;
        public RegistryProvider Registry
        {
            get { return _rh; }
        }

        public PersistenceManager()
        {
            _rh = new RegistryProvider();
        }

        public string Title
        {
            get { return "PersistenceManager"; }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void Dispose()
        {
        }

        public void StatusQuery(TextWriter writer)
        {
        }

        public void LoadConfig(SNCConfig sncConfig)
        {
            try
            {
                _configuration = new Configuration(sncConfig);

                if (!_configuration.IsLoaded())
                {
                    Log.LogError("Unable to load valid SNC configuration.");
                    throw new SncConfigException("Unable to load valid SNC configuration.");
                }

                _configuration.SetTimeout(_rh.DefaultServerTimeout);
            }
            catch (Exception ex)
            {
                Log.LogError("Unable to load application configuration: " + ex.Message);
                throw new SncConfigException("Unable to load application configuration.", ex);
            }
        }

        private byte[] _loginCredentials;
        private byte[] _tokensLcidAndRefresh;
        
        private byte[] Encode(string data, string regKey)
        {
            byte[] utf8Data = new UTF8Encoding().GetBytes(data);
            byte[] entropy = new UTF8Encoding().GetBytes(regKey);
            return ProtectedData.Protect(utf8Data, entropy, DataProtectionScope.CurrentUser);
        }

        public bool Decode(byte[] value, ref string firstTarget, ref string secondTarget, string regKey)
        {
            if (value != null)
            {
                byte[] entropy = new UTF8Encoding().GetBytes(regKey);
                byte[] utf8Data = ProtectedData.Unprotect(value, entropy, DataProtectionScope.CurrentUser);
                if (utf8Data != null)
                {
                    string data = new UTF8Encoding().GetString(utf8Data);
                    string[] tokens = data.Split(CredentialsSeparator);
                    if (tokens != null && tokens.Length == 2)
                    {
                        firstTarget = tokens[0];
                        secondTarget = tokens[1];
                        return true;
                    }
                }
            }

            return false;
        }

        public bool GetUserName(ref string user)
        {
            string discard = "";
            return Decode(_loginCredentials, ref user, ref discard, LoginCredentialsKey);
        }

        public void SetUserName(string user)
        {
            string credentials = user + CredentialsSeparator;

            _loginCredentials = Encode(credentials, LoginCredentialsKey);
        }
   
        private string TransferAndClearOldLCIDIfExists()
        {
            string lcidvalue = "";

            // Check for the old format LCID key
            if (_rh != null)
            {
                lcidvalue = _rh.LcidString;
                
                if (!string.IsNullOrEmpty(lcidvalue))
                {
                    // Migrate it to the new LCID/Refresh token key
                    string tokenvalue = "";
                    SetLcidAndRefreshToken(lcidvalue, tokenvalue);
                    _rh.WriteCurrentUserBinary(TokensLcidAndRefreshKey, _tokensLcidAndRefresh);
                    
                    // Don't store the old key going forward.
                    _rh.DeleteLcidStringKey();
                }
            }

            return lcidvalue;
        }

        public bool GetLcidAndRefreshToken(ref string lcid, ref string token)
        {
            return Decode(_tokensLcidAndRefresh, ref lcid, ref  token, TokensLcidAndRefreshKey);
        }

        public void SetLcidAndRefreshToken(string lcid, string token)
        {
            string keyDataBlock = lcid + CredentialsSeparator + token;
            _tokensLcidAndRefresh = Encode(keyDataBlock, TokensLcidAndRefreshKey);
        }

        public void StoreCredentials()
        {
            _rh.WriteCurrentUserBinary(LoginCredentialsKey, _loginCredentials);
            _rh.WriteCurrentUserBinary(TokensLcidAndRefreshKey, _tokensLcidAndRefresh);
        }

        public bool RetrieveCredentials()
        {
            TransferAndClearOldLCIDIfExists();

            _loginCredentials = _rh.ReadCurrentUserBinary(LoginCredentialsKey);
            _tokensLcidAndRefresh = _rh.ReadCurrentUserBinary(TokensLcidAndRefreshKey);
            return (_loginCredentials != null && _tokensLcidAndRefresh != null);  // We've successfully read them from the registry.
        }

        public void StoreProxyCredentials(string user, string pass)
        {
            string credentials = user + CredentialsSeparator + pass;
            byte[] utf8Data = new UTF8Encoding().GetBytes(credentials);
            byte[] entropy = new UTF8Encoding().GetBytes(ProxyCredentialsKey);
            byte[] protectData = ProtectedData.Protect(utf8Data, entropy, DataProtectionScope.CurrentUser);

            _rh.WriteCurrentUserBinary(ProxyCredentialsKey, protectData);
        }

        public bool GetProxyCredentials(ref string user, ref string pass)
        {
            byte[] value = _rh.ReadCurrentUserBinary(ProxyCredentialsKey);
            if (value != null)
            {
                byte[] entropy = new UTF8Encoding().GetBytes(ProxyCredentialsKey);
                byte[] utf8Data = ProtectedData.Unprotect(value, entropy, DataProtectionScope.CurrentUser);
                if (utf8Data != null)
                {
                    string data = new UTF8Encoding().GetString(utf8Data);
                    string[] tokens = data.Split(CredentialsSeparator);
                    if (tokens != null && tokens.Length == 2)
                    {
                        user = tokens[0];
                        pass = tokens[1];
                        return true;
                    }
                }
            }

            return false;
        }
     }
}
