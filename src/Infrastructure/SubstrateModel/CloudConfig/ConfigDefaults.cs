using System.Linq;

namespace Infrastructure.SubstrateModel.CloudConfig
{
    class ConfigDefaults
    {
        //Default value for upgrade storage is 85 %
        public const string DEFAULT_UPGRADE_STORAGE_PERCENTAGE = "0.85";

        //Default value for modem poll period is 3 s
        public const string DEFAULT_MODEM_POLL_PERIOD ="3000";

        //Default value for popup warning interval is 10 mins
        public const string DEFAULT_POPUP_WARNING_INTERVAL_MINUTES = "10";

        //Default value for update check period is 360 mins
        public const string DEFAULT_UPDATE_CHECK_PERIOD_MINUTES = "360";

        //Default value for vault fullness polling is 15 sec
        public const string DEFAULT_VAULT_POLLING_PERIOD_SECONDS = "15";

        //Default value of whether to update the application from the SNC Config XML or not
        public const string DEFAULT_KEY_UPDATE_APP_FROM_SNC_CONFIG = "true";

        //Default value of the authentication grant type from the XML.
        public const string DEFAULT_GRANT_TYPE = "http://purl.oclc.org/webdata/auth/sso";
    }
}
