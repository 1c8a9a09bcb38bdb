using System;
using System.IO;

using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    /// <summary>
    /// PathManager
    /// Provides central point for obtaining paths for the PathManager.  
    /// Not all paths are managed here, however.
    /// Some are defined in XML configuration files. 
    /// The paths provided here are paths used by multiple functional areas.  
    /// Usage is static.
    /// </summary>
    public class PathManager : IFeatureManager, IDisposable
    {
        /// <summary>
        /// Gets the root path for local foldering. (i.e, for $Drive$)
        /// </summary>
        /// <returns></returns>
        public static string GetFolderRootPath()
        {
            return
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                Path.DirectorySeparatorChar +
                ApplicationUtilities.AssemblyPublisherRoot() +
                Path.DirectorySeparatorChar +
                ApplicationUtilities.AssemblyProduct +
                Path.DirectorySeparatorChar;
        }

        public string GetDrivePath()
        {
            return GetFolderRootPath() + "Drive";
        }

        public static string GetDBPath()
        {
            return GetFolderRootPath() + ApplicationUtilities.AssemblyProductWithoutSpaces + ".db";
        }

        /// <summary>
        /// Gets the path for the log file.
        /// </summary>
        /// <returns></returns>
        public static string GetLogPath()
        {
            return
            GetFolderRootPath() +
                Path.DirectorySeparatorChar +
                ApplicationUtilities.AssemblyProductWithoutSpaces + ".log";
        }

        /// <summary>
        /// Gets the registry key path.
        /// </summary>
        /// <returns></returns>
        public static string GetRegistryPath()
        {
            return
                "Software\\" +
                ApplicationUtilities.AssemblyPublisherRoot() +
                Path.DirectorySeparatorChar +
                ApplicationUtilities.AssemblyProduct +
                Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// GetCrashReportPath
        /// </summary>
        /// <returns></returns>
        public static string GetCrashReportPath()
        {
            return
            GetFolderRootPath() + ApplicationUtilities.AssemblyProductWithoutSpaces + "CrashReport.txt";
        }

        #region IFeatureManager Members

        public string Title
        {
            get { return "PathManager"; }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void StatusQuery(TextWriter writer)
        {
        }

        public void Dispose()
        {
        }

        #endregion
    }
}
