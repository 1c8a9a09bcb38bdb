namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
    using System;


    [Serializable]
    public class ConfigDetails
    {
        public string upgradeStoragePercentage { get; set; }

        public string modempollperiod { get; set; }

        public string dvendpoint { get; set; }

        public string atpendpoint { get; set; }

        public string upgradeURL { get; set; }

        public string forgottenpassword { get; set; }

        public string registration { get; set; }

        public string webpageURL { get; set; }

        public string androidURL { get; set; }

        public string iphoneURL { get; set; }

        public string faqURL { get; set; }


        public string popupWarningIntervalMinutes { get; set; }

        public string updateCheckPeriodMinutes { get; set; }

        public string vaultpollingperiodseconds { get; set; }

        public string updateappfromsncconfig { get; set; }

        public string granttype { get; set; }
    }
}
