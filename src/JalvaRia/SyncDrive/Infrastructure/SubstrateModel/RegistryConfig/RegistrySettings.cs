using System;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig
{
    /// <summary>
    /// Defines Registry settings (keys for values and default values)
    /// </summary>
    public static class RegistrySettings
    {
        /// <summary>
        /// The key for Registry entry 'firstRun'.
        /// </summary>
        public const String REGKEY_FIRST_RUN = "firstRun";

        /// <summary>
        /// The default value for the 'firstRun' Registry entry.
        /// </summary>
        public const bool DEFAULT_FIRST_RUN = true;

        /// <summary>
        /// The key for Registry entry 'showWizard'.
        /// </summary>
        public const String REGKEY_SHOW_WIZARD = "showWizard";

        /// <summary>
        /// The default value for the 'showWizard' Registry entry.
        /// </summary>
        public const bool DEFAULT_SHOW_WIZARD = false;

        /// <summary>
        /// The key for Registry entry 'RecreateDB'.
        /// </summary>
        public const String REGKEY_RECREATE_DB = "RecreateDB";

        /// <summary>
        /// The default value for the 'RecreateDB' Registry entry.
        /// </summary>
        public const bool DEFAULT_RECREATE_DB = true;

        /// <summary>
        /// The key for Registry entry 'RequireReboot'.
        /// </summary>
        public const String REGKEY_REQUIRE_REBOOT = "RequireReboot";

        /// <summary>
        /// The default value for the 'RequireReboot' Registry entry.
        /// </summary>
        public const bool DEFAULT_REQUIRE_REBOOT = false;

        /// <summary>
        /// The key for Registry entry 'defaultLayout' = user name.
        /// </summary>
        public const string REGKEY_USER_NAME = "defaultLayout";

        /// <summary>
        /// The key for Registry entry 'standardLayout' = proxy credentials.
        /// </summary>
        public const String REGKEY_PROXY_CREDENTIALS = "standardLayout";

        /// <summary>
        /// The key for Registry entry 'DBSchema' = application tokens.
        /// </summary>
        public const string REGKEY_APP_TOKENS = "DBSchema";

        /// <summary>
        /// The key for Registry entry 'tenant'
        /// </summary>
        public const string REGKEY_TENANT_ID = "tenant";

        /// <summary>
        /// The key for Registry entry 'LcidString'
        /// </summary>
        public const string REGKEY_LCID_STRING = "LcidString";

        /// <summary>
        /// The key for Registry entry ApplicationIdentifer which identifies the syncdrive id within the cloud
        /// </summary>
        public const string REGKEY_APP_GUID = "ApplicationIdentifer";

        /// <summary>
        /// The default value for the 'defaultServerTimeout' Registry entry.
        /// </summary>
        public const int DEFAULT_SERVER_TIMEOUT = 30000;

        // The key for Registry entry 'defaultServerTimeout'
        public const string REGKEY_DEFAULT_SERVER_TIMEOUT = "defaultServerTimeout";

        /// <summary>
        /// The default value for the 'defaultDVPollInterval' Registry entry.
        /// </summary>
        public const int DEFAULT_DV_POLL_INTERVAL = 60000;

        // The key for Registry entry 'defaultDvPollInterval'
        public const string REGKEY_DV_POLL_INTERVAL = "defaultDvPollInterval";

        /// <summary>
        /// The key for Registry entry 'vaultLastModified'.
        /// </summary>
        public const String REGKEY_VAULT_LAST_MODIFIED = "vaultLastModified";
        /// <summary>
        /// The key for Registry entry 'languageToUse'.
        /// </summary>
        public const String REGKEY_LANGUAGE_TO_USE = "languageToUse";

        /// <summary>
        /// The key for Registry entry 'keepSignedIn'.
        /// </summary>
        public const String REGKEY_KEEP_SIGNED_IN = "keepSignedIn";
        /// <summary>
        /// The default value for the 'keepSignedIn' Registry entry.
        /// </summary>
        public const bool DEFAULT_KEEP_SIGNED_IN = true;

        /// <summary>
        /// The key for Registry entry 'enablePopupNotifications'.
        /// </summary>
        public const String REGKEY_ENABLE_POPUP_NOTIFICATIONS = "enablePopupNotifications";
        /// <summary>
        /// The default value for the 'enablePopupNotifications' Registry entry.
        /// </summary>
        public const bool DEFAULT_ENABLE_POPUP_NOTIFICATIONS = true;

        /// <summary>
        /// The key for Registry entry 'PauseSyncOnUsingUSBModem'.
        /// </summary>
        public const String REGKEY_PAUSE_SYNC_ON_USING_USB_MODEM = "PauseSyncOnUsingUSBModem";
        /// <summary>
        /// The default value for the 'PauseSyncOnUsingUSBModem' Registry entry.
        /// </summary>
        public const bool DEFAULT_PAUSE_SYNC_ON_USING_USB_MODEM = true;

        /// <summary>
        /// The key for Registry entry 'pauseSyncWhenRoaming'.
        /// </summary>
        public const String REGKEY_PAUSE_SYNC_WHEN_ROAMING = "pauseSyncWhenRoaming";
        /// <summary>
        /// The default value for the 'pauseSyncWhenRoaming' Registry entry.
        /// </summary>
        public const bool DEFAULT_PAUSE_SYNC_WHEN_ROAMING = true;

        /// <summary>
        /// The key for Registry entry 'SNCConfigHost'.
        /// </summary>
        public const string REGKEY_SNC_CONFIG_HOST = "SNCConfigHost";

        /// <summary>
        /// The key for Registry entry 'SNCConfigClient'.
        /// </summary>
        public const string REGKEY_SNC_CONFIG_CLIENT = "SNCConfigClient";

        /// <summary>
        /// The key for Registry entry 'SNCConfigClientVersion'.
        /// </summary>
        public const string REGKEY_SNC_CONFIG_CLIENT_VERSION = "SNCConfigClientVersion";
        /// <summary>
        /// The default value for the 'SNCConfigClientVersion' Registry entry.
        /// </summary>
        public const string DEFAULT_SNC_CONFIG_CLIENT_VERSION = "0";

        /// <summary>
        /// The key for Registry entry 'SNCConfigLocale'.
        /// </summary>
        public const string REGKEY_SNC_CONFIG_LOCALE = "SNCConfigLocale";
        /// <summary>
        /// The default value for the 'SNCConfigLocale' Registry entry.
        /// </summary>
        public const string DEFAULT_SNC_CONFIG_LOCALE = "en_US";

        /// <summary>
        /// The key for Registry entry 'SNCConfigOS'.
        /// </summary>
        public const string REGKEY_SNC_CONFIG_OS = "SNCConfigOS";
        /// <summary>
        /// The default value for the 'SNCConfigOS' Registry entry.
        /// </summary>
        public const string DEFAULT_SNC_CONFIG_OS = "Android";

        /// <summary>
        /// The key for Registry entry 'SNCConfigPlatform'.
        /// </summary>
        public const string REGKEY_SNC_CONFIG_PLATFORM = "SNCConfigPlatform";
        /// <summary>
        /// The default value for the 'SNCConfigPlatform' Registry entry.
        /// </summary>
        public const string DEFAULT_SNC_CONFIG_PLATFORM = "Samsung";

        /// <summary>
        /// The key for Registry entry 'SNCConfigPlatformVersion'.
        /// </summary>
        public const string REGKEY_SNC_CONFIG_PLATFORM_VERSION = "SNCConfigPlatformVersion";
        /// <summary>
        /// The default value for the 'SNCConfigPlatformVersion' Registry entry.
        /// </summary>
        public const string DEFAULT_SNC_CONFIG_PLATFORM_VERSION = "SGH-T839";

        /// <summary>
        /// The key for Registry entry 'OpCo'.
        /// </summary>
        public const string REGKEY_SNC_CONFIG_OPCO = "OpCo";
        /// <summary>
        /// The default value for the 'OpCo' Registry entry.
        /// </summary>
        public const string DEFAULT_SNC_CONFIG_OPCO = "ie";

        /// <summary>
        /// The key for Registry entry 'LogLevel'.
        /// </summary>
        public const string REGKEY_LOG_LEVEL = "LogLevel";
        /// <summary>
        /// The default value for the 'LogLevel' Registry entry.
        /// </summary>
        public const int DEFAULT_LOG_LEVEL = 0;

        /// <summary>
        /// The key for Registry entry 'REGKEY_LOG_TO_PIPE'.
        /// </summary>
        public const string REGKEY_LOG_TO_PIPE = "LogToPipe";
        /// <summary>
        /// The default value for the 'REGKEY_LOG_TO_PIPE' Registry entry.
        /// </summary>
        public const bool DEFAULT_LOG_TO_PIPE = true;

        /// <summary>
        /// The key for Registry entry 'REGKEY_LOG_TO_FILE'.
        /// </summary>
        public const string REGKEY_LOG_TO_FILE = "LogToFile";
        /// <summary>
        /// The default value for the 'REGKEY_LOG_TO_FILE' Registry entry.
        /// </summary>
        public const bool DEFAULT_LOG_TO_FILE = true;

        /// <summary>
        /// The key for Registry entry 'REGKEY_PROXY_TYPE'.
        /// </summary>
        public const string REGKEY_PROXY_TYPE = "ProxyType";
        /// <summary>
        /// The default value for the 'REGKEY_PROXY_TYPE' Registry entry.
        /// </summary>
        public const int DEFAULT_PROXY_TYPE = 1;
        
        /// <summary>
        /// The key for Registry entry 'REGKEY_PROXY_HOST'.
        /// </summary>
        public const string REGKEY_PROXY_HOST = "ProxyHost";
        /// <summary>
        /// The default value for the 'REGKEY_PROXY_HOST' Registry entry.
        /// </summary>
        public const string DEFAULT_PROXY_HOST = "";

        /// <summary>
        /// The key for Registry entry 'REGKEY_PROXY_PORT'.
        /// </summary>
        public const string REGKEY_PROXY_PORT = "ProxyPort";
        /// <summary>
        /// The default value for the 'REGKEY_PROXY_PORT' Registry entry.
        /// </summary>
        public const int DEFAULT_PROXY_PORT = 8080;

        /// <summary>
        /// The key for Registry entry 'REGKEY_MAX_FILES_PER_SYNC'.
        /// </summary>
        public const string REGKEY_MAX_FILES_PER_SYNC = "MaxFilesPerSync";
        /// <summary>
        /// The default value for the 'REGKEY_MAX_FILES_PER_SYNC' Registry entry.
        /// </summary>
        public const int DEFAULT_MAX_FILES_PER_SYNC = 1024;

        
        /// <summary>
        /// The key for Registry entry 'REGKEY_ASSIGNED_VDRIVE'.
        /// </summary>
        public const string REGKEY_ASSIGNED_VDRIVE = "AssignedVDrive";
        /// <summary>
        /// The default value for the 'REGKEY_ASSIGNED_VDRIVE' Registry entry.
        /// </summary>
        public const string DEFAULT_ASSIGNED_VDRIVE = "-";



        /// <summary>
        /// The key for Registry entry 'UPDATE_VERSION'.
        /// </summary>
        public const string UPDATE_VERSION = "UpdateVersion";
        /// <summary>
        /// The default value for the 'UpdateVersion' Registry entry.
        /// </summary>
        public const string DEFAULT_UPDATE_VERSION = "0.0.0.0";

        /// <summary>
        /// The key for Registry entry 'PollInterval'; folder poll interval time that default to 30 seconds.
        /// </summary>
        public const string REGKEY_POLL_INTERVAL = "PollInterval";
        /// <summary>
        /// The default value for the 'PollInterval' Registry entry (30 seconds).
        /// </summary>
        public const int DEFAULT_POLL_INTERVAL = 30;

        /// <summary>
        /// The key for Registry entry 'LayoutRoot'.
        /// </summary>
        public const string REGKEY_SNC_CONFIG = "LayoutRoot";


        #region AUTORUN

        /// <summary>
        /// The registry path of the applications started with Windows.
        /// </summary>
        public const string START_WITH_WINDOWS_ROOT_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run\";

        /// <summary>
        /// The system's (enable/disable starting SD at system start up) setting in the REG_KEY.
        /// </summary>
        public const string REGKEY_START_WITH_WINDOWS = @"SyncDrive";

        /// <summary>
        /// The default setting in the REG_KEY = SD starts with Windows.
        /// </summary>
        public const string DEFAULT_START_WITH_WINDOWS = "";

        #endregion
    }

    /// <summary>
    /// Defines SncConfig Registry settings (keys for values and default values)
    /// </summary>
    public static class SncConfigRegistrySettings
    {
        /// <summary>
        /// The default value for the 'SNCConfigHost' Registry entry.
        /// </summary>
        public const string DEFAULT_SNC_CONFIG_HOST = "https://cfg.cloud.sp.galrotro.com/";
        
        /// <summary>
        /// The default value for the 'SNCConfigClient' Registry entry.
        /// </summary>
        public const string DEFAULT_SNC_CONFIG_CLIENT = "VFCloud";


    }

}
