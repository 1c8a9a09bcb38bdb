/*
 * Reads and writes the client's settings as named values under one shared root key path:
 * HKEY_CURRENT_USER holds per-user options and HKEY_LOCAL_MACHINE holds machine-wide ones such as
 * the config host, language and poll interval. Every property goes through the internal get/set
 * helpers. These open the key on each call, return the supplied default when the key or value is
 * missing, and create the key on first write. The static SyncDriveRootKey must be set before the
 * first instance is built, because the constructor already reads and writes the logging values
 * under it.
 */
using System;
using Microsoft.Win32;
using JalvaRia.SyncDrive.Domain.DomainModel;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig
{
    public class RegistryProvider : IRegistryProvider
    {
        /// <summary>
        /// These initial values are what the logging properties report if LoadLoggingSettings fails
        /// before reading the registry.
        /// </summary>
        private int _logLevel = 0;
        private bool _logToFile = true;
        private bool _logToPipe = true;
        /// <summary>
        /// Static, so one root path serves every instance and RegistryDefaults as well; while it is
        /// null, every helper call fails inside OpenSubKey or CreateSubKey.
        /// </summary>
        private static string _SyncDriveRootKey;
        public static string SyncDriveRootKey
        {
            get { return _SyncDriveRootKey; }
            set { _SyncDriveRootKey = value; }
        }

        public int LogLevel
        {
            get
            {
                return _logLevel;
            }
        }

        public bool LogToFile
        {
            get
            {
                return _logToFile;
            }
        }

        public bool LogToPipe
        {
            get
            {
                return _logToPipe;
            }
        }

        /// <summary>
        /// Logging settings are read only once, here; the three logging properties return the
        /// cached fields and do not see later registry changes.
        /// </summary>
        public RegistryProvider()
        {
            LoadLoggingSettings();
        }
        internal void LoadLoggingSettings()
        {
            // Each logging value is read with its default and then written back, so a missing
            // value gets created with that default; for example, with no LogLevel value, 0 is read
            // and 0 is stored.
            try
            {
                _logToFile = getBool(Registry.CurrentUser, SyncDriveRootKey, "LogToFile", true);
                _logToPipe = getBool(Registry.LocalMachine, SyncDriveRootKey, "LogToPipe", true);
                _logLevel = getInt(Registry.CurrentUser, SyncDriveRootKey, "LogLevel", RegistrySettings.DEFAULT_LOG_LEVEL);

                // This is to make sure the logging keys exist in the registry
                setBool(Registry.CurrentUser, SyncDriveRootKey, "LogToFile", _logToFile);
                // LogToPipe lives under HKEY_LOCAL_MACHINE while the other two live under
                // HKEY_CURRENT_USER. Any exception ends the sequence and is swallowed, so a failed
                // write skips the writes after it and the fields keep what was read before the
                // failure.
                setBool(Registry.LocalMachine, SyncDriveRootKey, "LogToPipe", _logToPipe);
                setInt(Registry.CurrentUser, SyncDriveRootKey, "LogLevel", _logLevel);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Empty string when nothing is stored; the setter is internal, so only this assembly
        /// changes it.
        /// </summary>
        public string LanguageToUse
        {
            get { return (getstring(Registry.LocalMachine, SyncDriveRootKey, "languageToUse", "")); }
            internal set { setstring(Registry.LocalMachine, SyncDriveRootKey, "languageToUse", value); }
        }
        public int MaxFilesPerSync
        {
            get { return (getInt(Registry.LocalMachine, SyncDriveRootKey, "MaxFilesPerSync", RegistrySettings.DEFAULT_MAX_FILES_PER_SYNC)); }
        }
        /// <summary>
        /// RegistryDefaults captures this value once per process, so changes made through the
        /// setter are not reflected there.
        /// </summary>
        public int DefaultServerTimeout
        {
            get { return (getInt(Registry.LocalMachine, SyncDriveRootKey, "defaultServerTimeout", RegistrySettings.DEFAULT_SERVER_TIMEOUT)); }
            internal set { setInt(Registry.LocalMachine, SyncDriveRootKey, "defaultServerTimeout", value); }
        }

        public string UpdateVersion
        {
            get { return (getstring(Registry.CurrentUser, SyncDriveRootKey, "UpdateVersion", "0.0.0.0")); }
            set { setstring(Registry.CurrentUser, SyncDriveRootKey, "UpdateVersion", value); }
        }
        public bool ShowWizard
        {
            get { return (getBool(Registry.CurrentUser, SyncDriveRootKey, "showWizard", false)); }
            set { setBool(Registry.CurrentUser, SyncDriveRootKey, "showWizard", value); }
        }
        public bool RecreateDB
        {
            get { return (getBool(Registry.CurrentUser, SyncDriveRootKey, "RecreateDB", true)); }
            set { setBool(Registry.CurrentUser, SyncDriveRootKey, "RecreateDB", value); }
        }
        public bool RequireReboot
        {
            get { return (getBool(Registry.LocalMachine, SyncDriveRootKey, "RequireReboot", false)); }
            set { setBool(Registry.LocalMachine, SyncDriveRootKey, "RequireReboot", value); }
        }
        public bool FirstRun
        {
            get { return (getBool(Registry.CurrentUser, SyncDriveRootKey, "firstRun", true)); }
            set { setBool(Registry.CurrentUser, SyncDriveRootKey, "firstRun", value); }
        }
        public bool KeepSignedIn
        {
            get { return (getBool(Registry.CurrentUser, SyncDriveRootKey, "keepSignedIn", true)); }
            set { setBool(Registry.CurrentUser, SyncDriveRootKey, "keepSignedIn", value); }
        }
        /// <summary>
        /// Uses the "SyncDrive" entry of the current user's Windows Run key, which Windows launches
        /// at sign-in; an empty string means there is no entry. Setting an empty string stores an
        /// empty value rather than deleting the entry.
        /// </summary>
        public string StartWithWindows
        {
            get { return (getstring(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Run\\", "SyncDrive", "")); }
            set { setstring(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run\", "SyncDrive", value); }
        }

        public bool EnablePopupNotifications
        {
            get { return (getBool(Registry.CurrentUser, SyncDriveRootKey, "enablePopupNotifications", true)); }
            set { setBool(Registry.CurrentUser, SyncDriveRootKey, "enablePopupNotifications", value); }
        }

        public int ProxyType
        {
            get { return (getInt(Registry.CurrentUser, SyncDriveRootKey, "ProxyType", RegistrySettings.DEFAULT_PROXY_TYPE)); }
            set { setInt(Registry.CurrentUser, SyncDriveRootKey, "ProxyType", value); }
        }
        public string ProxyHost
        {
            get { return (getstring(Registry.CurrentUser, SyncDriveRootKey, "ProxyHost", "")); }
            set { setstring(Registry.CurrentUser, SyncDriveRootKey, "ProxyHost", value); }
        }
        public int ProxyPort
        {
            get { return (getInt(Registry.CurrentUser, SyncDriveRootKey, "ProxyPort", RegistrySettings.DEFAULT_PROXY_PORT)); }
            set { setInt(Registry.CurrentUser, SyncDriveRootKey, "ProxyPort", value); }
        }

        public bool PauseSyncOnUsingUSBModem
        {
            get { return getBool(Registry.CurrentUser, SyncDriveRootKey, "PauseSyncOnUsingUSBModem", true); }
            set { setBool(Registry.CurrentUser, SyncDriveRootKey, "PauseSyncOnUsingUSBModem", value); }
        }

        public bool PauseSyncWhenRoaming
        {
            get { return getBool(Registry.CurrentUser, SyncDriveRootKey, "pauseSyncWhenRoaming", true); }
            set { setBool(Registry.CurrentUser, SyncDriveRootKey, "pauseSyncWhenRoaming", value); }
        }

        public string AssignedVDrive
        {
            get { return (getstring(Registry.CurrentUser, SyncDriveRootKey, "AssignedVDrive", "-")); }
            set { setstring(Registry.CurrentUser, SyncDriveRootKey, "AssignedVDrive", value); }
        }

        // SNC Config/HTTPManager related keys
        public string SNCConfigHost
        {
            // This and the following SNCConfig values are read-only here and come from
            // HKEY_LOCAL_MACHINE, except SNCConfigClientVersion, which is per user and writable;
            // each returns its hard-coded default when no value is stored.
            get { return (getstring(Registry.LocalMachine, SyncDriveRootKey, "SNCConfigHost", "https://cfg.cloud.config.example/")); }
        }

        public string SNCConfigOpCo
        {
            get { return (getstring(Registry.LocalMachine, SyncDriveRootKey, "OpCo", "ie")); }
        }

        public string SNCConfigClient
        {
            get { return (getstring(Registry.LocalMachine, SyncDriveRootKey, "SNCConfigClient", "YOUR_CONFIG_CLIENT")); }
        }
        public string SNCConfigClientVersion
        {
            get { return (getstring(Registry.CurrentUser, SyncDriveRootKey, "SNCConfigClientVersion", "0")); }
            set { setstring(Registry.CurrentUser, SyncDriveRootKey, "SNCConfigClientVersion", value); }
        }

        public string SNCConfigLocale
        {
            get { return (getstring(Registry.LocalMachine, SyncDriveRootKey, "SNCConfigLocale", "en_US")); }
        }

        public string SNCConfigOS
        {
            get { return (getstring(Registry.LocalMachine, SyncDriveRootKey, "SNCConfigOS", "Android")); }
        }

        public string SNCConfigPlatform
        {
            get { return (getstring(Registry.LocalMachine, SyncDriveRootKey, "SNCConfigPlatform", "Samsung")); }
        }

        public string SNCConfigPlatformVersion
        {
            get { return (getstring(Registry.LocalMachine, SyncDriveRootKey, "SNCConfigPlatformVersion", "SGH-T839")); }
        }

        public string LcidString
        {
            get { return getstring(Registry.CurrentUser, SyncDriveRootKey, "LcidString", ""); }
        }

        /// <summary>
        /// Removes the LcidString value from the current user's root key so that LcidString falls
        /// back to the empty string; nothing happens if the value is already absent.
        /// </summary>
        public void DeleteLcidStringKey()
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(SyncDriveRootKey, true);
            DeleteValueIfPresent(key, "LcidString");
        }

        public string TenantId
        {
            get { return (getstring(Registry.CurrentUser, SyncDriveRootKey, "tenant", "")); }
            set { setstring(Registry.CurrentUser, SyncDriveRootKey, "tenant", value); }
        }

        /// <summary>
        /// Stored as a decimal string of UTC Windows file-time ticks: the setter writes it via
        /// ToFileTimeUtc and the getter parses it back with FromFileTimeUtc. An empty or unparsable
        /// value yields the current local time minus ten days; for example, "abc" fails
        /// Int64.TryParse and takes the else branch.
        /// </summary>
        public DateTime LastVaultModified
        {
            get
            {
                // Every branch below replaces this initial value.
                DateTime d = DateTime.Now;
                string t = getstring(Registry.CurrentUser, SyncDriveRootKey, "vaultLastModified", "");
                if (t.Length > 0)
                {
                    long outTicks;

                    if (Int64.TryParse(t, out outTicks))
                    {
                        d = DateTime.FromFileTimeUtc(outTicks);
                    }
                    else
                    {
                        //invalid string - make it ten days ago to force re-synch
                        d = DateTime.Now - new TimeSpan(10, 0, 0, 0);
                    }
                }
                else
                {
                    //unknown time - make it ten days ago to force re-synch
                    d = DateTime.Now - new TimeSpan(10, 0, 0, 0);
                }
                return d;
            }
            set { setstring(Registry.CurrentUser, SyncDriveRootKey, "vaultLastModified", value.ToFileTimeUtc().ToString()); }
        }

        public int VaultPollInterval
        {
            get { return getInt(Registry.LocalMachine, SyncDriveRootKey, "PollInterval", RegistrySettings.DEFAULT_POLL_INTERVAL); }
        }

        public string ApplicationGUID
        {
            get { return getstring(Registry.CurrentUser, SyncDriveRootKey, "ApplicationIdentifer", ""); }
            set { setstring(Registry.CurrentUser, SyncDriveRootKey, "ApplicationIdentifer", value); }
        }
        /// <summary>
        /// Opens the key read-only and returns def when the key or the value is missing. ToString
        /// turns any stored kind into text, so a DWORD 5 comes back as "5".
        /// </summary>
        internal string getstring(RegistryKey rootKey, string keyName, string name, string def)
        {
            string val = def;
            RegistryKey key = rootKey.OpenSubKey(keyName, false);
            if (key != null)
            {
                val = key.GetValue(name, def).ToString();
            }
            return val;
        }
        /// <summary>
        /// Serialises the registry writes.
        /// </summary>
        private static readonly object _writeLock = new object();

        /// <summary>
        /// Opens the key for writing, or creates it along with any missing parent keys, then stores the value as
        /// <paramref name="kind"/> and flushes the key so the change is committed before Close. False when the key
        /// could be neither opened nor created.
        /// </summary>
        private static bool setValue(RegistryKey rootKey, string keyName, string name, object value, RegistryValueKind kind)
        {
            // Mono's registry throws when two threads write the same key at once (the engine and poll threads)
            lock (_writeLock)
            {
                RegistryKey key = rootKey.OpenSubKey(keyName, true);
                if (key == null)
                {
                    key = rootKey.CreateSubKey(keyName);
                }
                if (key == null)
                {
                    return false;
                }
                key.SetValue(name, value, kind);
                key.Flush();
                key.Close();
                return true;
            }
        }

        /// <summary>
        /// Opens the key for writing, or creates it along with any missing parent keys. It then
        /// stores a string value and flushes the key so the change is committed before Close.
        /// </summary>
        internal void setstring(RegistryKey rootKey, string keyName, string name, string value)
        {
            setValue(rootKey, keyName, name, value, RegistryValueKind.String);
        }
        /// <summary>
        /// Booleans live as DWORDs. The default maps to 1 or 0, and any nonzero stored number reads
        /// as true, so 7 gives true and 0 gives false. The stored value is cast to int, so it must
        /// be a DWORD.
        /// </summary>
        internal bool getBool(RegistryKey rootKey, string keyName, string name, bool def)
        {
            bool val = def;
            RegistryKey key = rootKey.OpenSubKey(keyName, false);
            if (key != null)
            {
                int defaultValue = def ? 1 : 0;
                int valueRead = (int)key.GetValue(name, defaultValue);
                val = (valueRead == 0 ? false : true);
            }
            return val;
        }
        /// <summary>
        /// Same open-or-create pattern as setstring; the bool is written as a DWORD so getBool can
        /// read it back as a number.
        /// </summary>
        internal void setBool(RegistryKey rootKey, string keyName, string name, bool value)
        {
            setValue(rootKey, keyName, name, value, RegistryValueKind.DWord);
        }
        /// <summary>
        /// Returns def when the key or value is missing; a stored value is cast straight to int, so
        /// it must be a DWORD.
        /// </summary>
        internal int getInt(RegistryKey rootKey, string keyName, string name, int def)
        {
            int val = def;
            RegistryKey key = rootKey.OpenSubKey(keyName, false);
            if (key != null)
            {
                val = (int)key.GetValue(name, def);
            }
            return val;
        }
        /// <summary>
        /// Same open-or-create pattern as setstring, storing a DWORD.
        /// </summary>
        internal void setInt(RegistryKey rootKey, string keyName, string name, int value)
        {
            setValue(rootKey, keyName, name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Collects the subkey names under Explorer's ShellIconOverlayIdentifiers key into keylist,
        /// each followed by a space, and returns their count; subkeys A and B give "A B " and 2. If
        /// the key cannot be opened, keylist is empty and the result is 0.
        /// </summary>
        public int IterateShellOverlayIds(ref string keylist)
        {
            int count = 0;
            keylist = "";
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers", false);
            if (key != null)
            {
                count = key.SubKeyCount;
                string[] keys = key.GetSubKeyNames();
                for (int i = 0; i < count; i++)
                {
                    keylist += keys[i] + " ";
                }
            }
            return count;
        }

        /// <summary>
        /// Writes a binary value directly under SyncDriveRootKey of the given hive, creating the
        /// key if needed. Returns false for a null array or when the key can be neither opened nor
        /// created.
        /// </summary>
        public bool WriteBinary(RegistryKey rootKey, string name, byte[] value)
        {
            return value != null && setValue(rootKey, SyncDriveRootKey, name, value, RegistryValueKind.Binary);
        }

        public bool WriteCurrentUserBinary(string name, byte[] value)
        {
            return WriteBinary(Registry.CurrentUser, name, value);
        }

        /// <summary>
        /// Returns null when the root key or the value is missing; an existing value is cast to
        /// byte[], so it must be binary.
        /// </summary>
        public byte[] ReadBinary(RegistryKey rootKey, string name)
        {
            RegistryKey key = rootKey.OpenSubKey(SyncDriveRootKey, false);
            if (key != null)
            {
                return (byte[])key.GetValue(name, null);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the bytes in the current user's "LayoutRoot" value, storing and returning them
        /// unchanged; the getter yields null when nothing has been cached.
        /// </summary>
        public byte[] CachedSncConfig
        {
            get
            {
                return ReadCurrentUserBinary("LayoutRoot");
            }
            set
            {
                WriteCurrentUserBinary("LayoutRoot", value);
            }
        }

        public byte[] ReadCurrentUserBinary(string name)
        {
            return ReadBinary(Registry.CurrentUser, name);
        }

        /// <summary>
        /// Removes a value, not a subkey, from rootKey; passing false to
        /// DeleteValue turns a missing value into a no-op.
        /// </summary>
        public void DeleteValueIfPresent(RegistryKey rootKey, string name)
        {
            rootKey.DeleteValue(name, false);
        }
    }
}
