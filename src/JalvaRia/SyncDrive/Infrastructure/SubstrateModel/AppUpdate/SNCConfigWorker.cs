/*
 * Decides on a background thread whether the offered application version is newer than the running
 * one, and reports the result through the update-available handler.
 * ApplicationUpdate.DoApplicationUpdate fills an ApplicationUpdateData with type, URL and version,
 * passes it here with the install folder, file name and its OnUpdateAvailable event, and starts
 * getUpdatedApplication as the thread procedure. That shared data object gets LocationOnDisk
 * written before it is handed on, and the handler gets null when no update applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.AppUpdate
{
    //This class implmements the functionality required within the daemon thread
    //It basically implements a background thread.
    public class SNCConfigWorker
    {
        public ApplicationUpdateData _data;
        private string _folderRootPath=null;
        private RegistryProvider _rh = null;
        private string _tempInstallFile;
        /// <summary>
        /// When set, replaces the entry assembly's version as the running version in
        /// getUpdatedApplication.
        /// </summary>
        internal string _applicationVersion = null;
        ApplicationUpdate.UpdateAvailableNotificationHandler _handler;

        public SNCConfigWorker(ApplicationUpdateData data, string folderRootPath, string tempInstallFile, ApplicationUpdate.UpdateAvailableNotificationHandler handler)
        {
            _tempInstallFile = tempInstallFile;
            _data = data;
            _handler = handler;
            _folderRootPath = folderRootPath;
            _rh = new RegistryProvider();
        }

        public void getUpdatedApplication()
        {
            try
            {
                //This runs as a thread procedure so that the main thread is not held up
                //while the update details are being evaluated.
                string oldVersion = (null == _applicationVersion) ? (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString() : _applicationVersion;

                string newVersion = _data.Version;

                bool updateAvailable = false;
                if (UpdateType.Mandatory == _data.Type)
                {
                    updateAvailable = isNewVersion(oldVersion, newVersion);
                }
                else
                {
                    if (isNewVersion(oldVersion, newVersion))
                    {
                        updateAvailable = true;
                    }
                }

                if (updateAvailable)
                {
                    Log.LogInformation("We have a new version available...");
                    // Plain concatenation, so the root path must end with a separator: C:\Data\
                    // plus setup.exe gives C:\Data\setup.exe.
                    _data.LocationOnDisk = _folderRootPath + _tempInstallFile;
                    if (null != _handler)
                    {
                        _handler(_data);
                    }
                }
                else
                {
                    // Null tells the listener that no newer version exists; any exception, such as
                    // from an unparsable version string, skips both calls and is only logged.
                    if (null!=_handler){_handler(null);}
                }
            }
            catch (Exception ex)
            {
                //Exception is just used to signal an intentional error having occurred....
                Log.LogDebug0("SNCConfigWorker.getUpdatedApplication exception -" + ex.ToString());
            }
        }

        internal string extractFilename(String URL)
        {
            int lastIndexOfSlash = URL.LastIndexOf('/');
            return URL.Substring(lastIndexOfSlash + 1);
        }

        internal string extractVersionNumber(String URL)
        {
            // The version sits between the first and last underscore: in app_1.2.3_setup.exe the
            // underscores are at 3 and 9, so Substring(4, 5) gives 1.2.3.
            int firstIndexOfUnderscore = URL.IndexOf('_');
            int lastIndexOfUnderscore = URL.LastIndexOf('_');
            return URL.Substring(firstIndexOfUnderscore + 1, (lastIndexOfUnderscore - 1 - firstIndexOfUnderscore));
        }

        internal List<T> splitToList<T>(string s, char separator)
        {
            string[] res = s.Split(new char[] { separator });

            // Each piece goes through Convert.ChangeType, so "1,2,3" with ',' and int gives [1, 2,
            // 3], and a piece that cannot convert throws.
            return res.Select(v => (T)Convert.ChangeType(v, typeof(T))).ToList<T>();
        }

        internal bool isNewVersion(string oldVersionString, string newVersionString)
        {
            if (string.IsNullOrEmpty(oldVersionString)) throw new ArgumentException("Old version string was null or empty.");
            if (string.IsNullOrEmpty(newVersionString)) throw new ArgumentException("New version string was null or empty.");

            Version oldVersion = new Version(oldVersionString);
            Version newVersion = new Version(newVersionString);

            // Version compares its components numerically, so 1.2.3 against 1.2.10 reports an
            // update; both strings must parse as a Version or the constructor throws.
            bool res = (oldVersion.CompareTo(newVersion) == -1);
            Log.LogInformation((true == res) ? "Update available" : "No update available");

            return res;
        }

    }
}
