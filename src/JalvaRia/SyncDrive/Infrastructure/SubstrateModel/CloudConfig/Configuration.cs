using System;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
    using System.Collections.Generic;
    using System.Reflection;

    public class Configuration : IConfiguration
    {
        private bool _isLoaded = false;
        private bool _updateAvailable = false;
        private Dictionary<string, string> _values = new Dictionary<string, string>();
        /// <summary>The feature list parsed at start, kept for every configuration loaded after it.</summary>
        private static string _npValues;

        public Configuration(SNCConfig sncConfig)
        {
            Log.LogDebug0("Entering Configuration");

            // Map the SNC values to keys that are recognised in the application

            string serviceUrl = sncConfig.CarrierDetails.serviceURL;
            _values.Add(SNCConfig.KEY_SERVICE_URL, serviceUrl);
            _values.Add(KEY_SCOPE_SERVICE, sncConfig.CarrierDetails.service);
            _values.Add(SNCConfig.KEY_HELP_URL, sncConfig.CarrierDetails.helpURL);
            _values.Add(SNCConfig.KEY_REGISTRATION_URL, sncConfig.CarrierDetails.registrationURL);
            _values.Add(SNCConfig.KEY_TANDC_URL, sncConfig.CarrierDetails.tandcURL);
            _values.Add(KEY_AUTH_URI, string.Format("{0}{1}", serviceUrl, sncConfig.ConfigDetails.atpendpoint));
            _values.Add(KEY_VAULT_URI, string.Format("{0}{1}", serviceUrl, sncConfig.ConfigDetails.dvendpoint));
            _values.Add(SNCConfig.KEY_SERVICE_WEB_PAGE, sncConfig.ConfigDetails.webpageURL);
            _values.Add(SNCConfig.KEY_UPGRADE_URL, sncConfig.ConfigDetails.upgradeURL);
            _values.Add(SNCConfig.KEY_FORGOTTEN_PASSWORD_URL, sncConfig.ConfigDetails.forgottenpassword);
            _values.Add(SNCConfig.KEY_USER_NOT_REG_URL, sncConfig.ConfigDetails.registration);
            _values.Add(SNCConfig.KEY_ANDROID_URL, sncConfig.ConfigDetails.androidURL);
            _values.Add(SNCConfig.KEY_IPHONE_URL, sncConfig.ConfigDetails.iphoneURL);
            _values.Add(SNCConfig.KEY_FAQ_URL, sncConfig.ConfigDetails.faqURL);

            _values.Add(SNCConfig.KEY_UPGRADE_WARNING_LEVEL, sncConfig.ConfigDetails.upgradeStoragePercentage);
            _values.Add(SNCConfig.KEY_MODEM_POLL_PERIOD, sncConfig.ConfigDetails.modempollperiod);

            // Grab the three config-driven timer values that remain 
            _values.Add(SNCConfig.KEY_POPUP_WARNING_INTERVAL_MINUTES, sncConfig.ConfigDetails.popupWarningIntervalMinutes);
            _values.Add(SNCConfig.KEY_UPDATE_CHECK_PERIOD_MINUTES, sncConfig.ConfigDetails.updateCheckPeriodMinutes);
            _values.Add(SNCConfig.KEY_VAULT_POLLING_PERIOD_SECONDS, sncConfig.ConfigDetails.vaultpollingperiodseconds);

            // If this one has a value in the config, rather than it being null, then configured value will override App.Config
            _values.Add(SNCConfig.KEY_UPDATE_APP_FROM_SNC_CONFIG, sncConfig.ConfigDetails.updateappfromsncconfig);

            // Additional configurable value to indicate protocol used to construct Activate tokens for custom Trusted Clients
            _values.Add(SNCConfig.KEY_GRANT_TYPE, sncConfig.ConfigDetails.granttype);

            if (sncConfig.UpdateDetails != null)        
            {
                _values.Add(SNCConfig.KEY_UPDATE_VERSION, sncConfig.UpdateDetails.Version);
                _values.Add(SNCConfig.KEY_UPDATE_LOCATION, sncConfig.UpdateDetails.UpdateLocation);
                _values.Add(SNCConfig.KEY_UPDATE_MANDATORY, sncConfig.UpdateDetails.Mandatory);
                _updateAvailable = true;
            }

            // Grab the tenant ID for use in UserAgent also used to validate recently activated account to tenant. 
            string tenantId = sncConfig.CarrierDetails.OpCo;
            _values.Add(KEY_TENANT_ID, tenantId);

            string currentVersion = (Assembly.GetEntryAssembly() == null) ? "??" : Assembly.GetEntryAssembly().GetName().Version.ToString();
            string userAgent = string.Format("{0}/{1} ({2}_{3}; Desktop) Windows/Win7", 
                sncConfig.Client,
                currentVersion,
                tenantId.ToLower(),
                tenantId.ToUpper());

            _values.Add(KEY_USERAGENT, userAgent);
            var clientIdentifier = "Windows/" + OSDetails.GetOSPlatformIdentifier();
            _values.Add(KEY_CLIENT_IDENTIFIER, clientIdentifier);
            _values.Add(KEY_CLIENT_PLATFORM, "DESKTOP");
            if (_npValues != null)
                ParseNpValues(_npValues);

            _isLoaded = true;
        }

        private static string KEY_AUTH_URI = "uri";
        private static string KEY_TIMEOUT = "timeout";
        private static string KEY_USERAGENT = "UserAgent";
        private static string KEY_CLIENT_PLATFORM = "ClientPlatform";
        private static string KEY_CLIENT_IDENTIFIER = "ClientIdentifier";
        private static string KEY_SCOPE_SERVICE = "ScopeService";
        private static string KEY_TENANT_ID = "TenantId";
        private static string KEY_VAULT_URI = "VaultServer";

        public static string RECENT_ACTIVITY_KEY = "RecentActivity";
        public static string ALLOW_OFFLINE_KEY = "AllowOffline";

        public string GetAuthUri()
        {
            return _values[KEY_AUTH_URI];
        }

        public string GetVaultUri()
        {
            return _values[KEY_VAULT_URI];
        }

        public int GetTimeout()
        {
            return int.Parse(_values[KEY_TIMEOUT]);
        }

        public void SetTimeout(int timeout)
        {
            _values.Add(KEY_TIMEOUT, timeout.ToString());
        }

        public string GetUserAgent()
        {
            return _values[KEY_USERAGENT];
        }

        public string GetClientPlatform()
        {
            return _values[KEY_CLIENT_PLATFORM];
        }

        public string GetClientIdentifier()
        {
            return _values[KEY_CLIENT_IDENTIFIER];
        }

        public string GetGrant()
        {
            return _values[SNCConfig.KEY_GRANT_TYPE];
        }

        /// <summary>Get the TenantId (OpCo/Carrier) for the CurrentApplication</summary>
        public string GetTenantId()
        {
            return _values[KEY_TENANT_ID];
        }

        /// <summary>Get the Scope (HomeCloudAndroidApp/HCloud) for the CurrentApplication</summary>
        public string GetScopeService()
        {
            return _values[KEY_SCOPE_SERVICE];
        }

        public bool IsLoaded()
        {
            return _isLoaded;
        }

        /// <summary>Get the a named value as a string</summary>
        public string GetAsString(string key)
        {
            if (_values.ContainsKey(key))
                return _values[key];
            return null;
        }

        /// <summary>Get the a named value as a boolean</summary>
        public bool GetAsBool(string key)
        {
            var value = GetAsString(key);
            if (value != null)
                return bool.Parse(value);

            return false;
        }

        /// <summary>Get the a named value as a long</summary>
        public long GetAsLong(string key)
        {
            var value = GetAsString(key);
            if (value != null)
                return long.Parse(value);

            return 0;
        }


        public void ParseNpValues(string values)
        {
            _npValues = values;
            string[] pairs = values.Replace(Environment.NewLine, ",").Split(new[] { ',' },
                                                                             StringSplitOptions.RemoveEmptyEntries);

            if (pairs.Length % 2 != 0)
            {
                throw new ArgumentException("Named pairs are uneven :" + values);
            }
            for (int i = 0; i < pairs.Length; i += 2)
            {
                _values.Add(pairs[i].Trim(), pairs[i + 1].Trim());

            }
        }

        /// <summary>Determines if we are periodically connecting to the cloud for information (to keep the session alive)</summary>
        public long RecentActivity
        {
            get { return GetAsLong(RECENT_ACTIVITY_KEY); }
        }

        /// <summary>Determines if we are operating on the filesystem when the cloud connect then fails.  (will queue up operations for later attempt at connection)</summary>
        public bool AllowOffline
        {
            get { return GetAsBool(ALLOW_OFFLINE_KEY); }
        }

        public double GetUpgradeWarningLevelPercentage()
        {
            var level = Convert.ToDouble(_values[SNCConfig.KEY_UPGRADE_WARNING_LEVEL]);
            var percent = 100 * level; // convert the fraction to a percentage

            return percent; //  Stay as a double for the time being
        }

        public string GetUpgradeURL()
        {
            return _values[SNCConfig.KEY_UPGRADE_URL];
        }

        public string GetHelpURL()
        {
            return _values[SNCConfig.KEY_HELP_URL];
        }

        public string GetRegistrationURL()
        {
            return _values[SNCConfig.KEY_REGISTRATION_URL];
        }

        public string GetTermsAndConditionsURL()
        {
            return _values[SNCConfig.KEY_TANDC_URL];
        }


        public int GetModemPollPeriod()
        {
            int milliseconds = Convert.ToInt32(_values[SNCConfig.KEY_MODEM_POLL_PERIOD]);
            return milliseconds;
        }

        public int GetPopupWarningIntervalMinutes()
        {
            int minutes = Convert.ToInt32(_values[SNCConfig.KEY_POPUP_WARNING_INTERVAL_MINUTES]);
            return minutes;
        }

        public int GetUpdateCheckPeriodMinutes()
        {
            int minutes = Convert.ToInt32(_values[SNCConfig.KEY_UPDATE_CHECK_PERIOD_MINUTES]);
            return minutes;
        }

        public int GetVaultPollingPeriodSeconds()
        {
            int seconds = Convert.ToInt32(_values[SNCConfig.KEY_VAULT_POLLING_PERIOD_SECONDS]);
            return seconds;
        }

        public bool UpdateAppFromSncConfig()
        {
            try
            {
                // If we're missing the key entirely, or the value we find is malformed.  Default to true, for current product 'stock' behaviour
                return Convert.ToBoolean(_values[SNCConfig.KEY_UPDATE_APP_FROM_SNC_CONFIG]);
            }
            catch (Exception)
            {
                return true;
            }

        }
        
        public bool UpdateAvailable()
        {
            return _updateAvailable;
        }

        public string GetUpdateVersion()
        {
            return _values[SNCConfig.KEY_UPDATE_VERSION];
        }

        public string GetUpdateLocation()
        {
            return _values[SNCConfig.KEY_UPDATE_LOCATION];
        }

        public int GetUpdateLevel()
        {
            return 1;
        }

        public string GetServiceURL()
        {
            return _values[SNCConfig.KEY_SERVICE_URL];
        }

        public string GetServiceWebPage()
        {
            return _values[SNCConfig.KEY_SERVICE_WEB_PAGE];
        }

        public string GetAndroidURL()
        {
            return _values[SNCConfig.KEY_ANDROID_URL];
        }

        public string GetiPhoneURL()
        {
            return _values[SNCConfig.KEY_IPHONE_URL];
        }

        public string GetFaqURL()
        {
            return _values[SNCConfig.KEY_FAQ_URL];
        }

        public string GetForgottenPasswordURL()
        {
            return _values[SNCConfig.KEY_FORGOTTEN_PASSWORD_URL];
        }

        public string GetNotRegisteredURL()
        {
            return _values[SNCConfig.KEY_USER_NOT_REG_URL];
        }
    }
}
