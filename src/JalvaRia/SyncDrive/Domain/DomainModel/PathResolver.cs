using System;
using System.Collections.Generic;
using System.IO;
using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Maps vault paths ("/a/b") to paths under the sync drive, and tells which local files are never synced.
    /// </summary>
    public class PathResolver
    {
        #region Fields

        private readonly IDBProvider _db;
        private readonly string _drivePath;

        #endregion

        #region Constructors

        /// <param name="db">The database whose folder rows give the local paths already known.</param>
        /// <param name="drivePath">Root of the sync drive ("X:" or a directory).</param>
        public PathResolver(IDBProvider db, string drivePath)
        {
            _db = db;
            _drivePath = drivePath;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The local path of the vault file <paramref name="remoteName"/> in the vault folder
        /// <paramref name="remoteParentPath"/>: under the folder row's local path when it has one,
        /// otherwise under the drive at the same relative path.
        /// </summary>
        public void ResolveRemoteToLocal(string remoteParentPath, string remoteName, out string localFilePath, long origin)
        {
            FolderEntity folder = _db.GetFolderByRemotePath(remoteParentPath, origin);
            string localFolder = (folder != null && !string.IsNullOrEmpty(folder.LocalPath))
                ? folder.LocalPath
                : ToLocal(_drivePath, remoteParentPath);
            localFilePath = Join(localFolder, remoteName);
        }

        /// <summary>
        /// The vault path and local path of every folder level of <paramref name="remotePath"/>,
        /// from the top down: "/a/b" gives "/a" and "/a/b".
        /// </summary>
        public static Dictionary<string, string> ResolveRemotePathToLocal(string drivePath, string remotePath)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            string running = "";
            foreach (string name in remotePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                running += "/" + name;
                result[running] = ToLocal(drivePath, running);
            }
            return result;
        }

        /// <summary>
        /// True for files that are never synced: system and temporary files, editor lock and temp files,
        /// and the shell's own folder files.
        /// </summary>
        public static bool ShouldFilter(FileInfo file)
        {
            if ((file.Attributes & (FileAttributes.System | FileAttributes.Temporary)) != 0)
            {
                return true;
            }
            string name = file.Name.ToLowerInvariant();
            return name.StartsWith("~$")
                || name.EndsWith(".tmp")
                || name == "desktop.ini"
                || name == "thumbs.db";
        }

        private static string ToLocal(string drivePath, string remotePath)
        {
            return Join(drivePath, remotePath.Trim('/').Replace('/', Path.DirectorySeparatorChar));
        }

        private static string Join(string folder, string name)
        {
            return folder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar + name;
        }

        #endregion
    }
}
