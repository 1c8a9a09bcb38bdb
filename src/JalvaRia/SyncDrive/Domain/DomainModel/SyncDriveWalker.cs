using System;
using System.Collections.Generic;
using System.IO;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Walks the sync drive and records in the database what the drive monitor could not see:
    /// untracked folders and files are added for upload, files written after their last sync are
    /// marked changed, and rows of vanished files that never reached the vault are dropped.
    /// </summary>
    public class SyncDriveWalker : DriveWalker
    {
        public SyncDriveWalker(string path, int maxFilesPerSync, IVaultProvider vault, IDBProvider db)
            :
            base(path, maxFilesPerSync, vault, db)
        {
        }

        #region DriveWalker overrides

        public override void Go()
        {
            Go(_parentFolder);
        }

        protected override void Go(string parentFolder)
        {
            try
            {
                FolderEntity dirInDb = _db.GetFolderByLocalPath(parentFolder, (int)FolderOrigin.Local);
                if (dirInDb == null)
                {
                    dirInDb = _db.AddFolderLocal(parentFolder);
                }

                DirectoryInfo dir = new DirectoryInfo(parentFolder);
                foreach (DirectoryInfo subDir in dir.GetDirectories())
                {
                    if ((subDir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    {
                        Go(subDir.FullName);
                    }
                }

                foreach (FileInfo file in dir.GetFiles())
                {
                    if ((file.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden || PathResolver.ShouldFilter(file))
                    {
                        continue;
                    }

                    FileEntity fileInDb = _db.GetFileLocal(dirInDb.RowId, file.Name);
                    if (fileInDb == null)
                    {
                        if (_walkedFilesToUpdate++ >= _maxFilesPerSync)
                        {
                            return;
                        }
                        _db.AddFileForUpload(file.FullName, (int)FolderOrigin.Local);
                    }
                    else if (fileInDb.Status == SyncStatus.added)
                    {
                        Log.LogDebug2("SyncDriveWalker: pending operation " + fileInDb.Operation + " for " + file.FullName);
                    }
                    else if (fileInDb.Status == Converters.SQLDB_STATUS_SYNCED && file.LastWriteTimeUtc > fileInDb.LastUpdate)
                    {
                        _db.FileChanged(file.FullName, (int)FolderOrigin.Local);
                    }
                }

                List<FileEntity> list = _db.GetFilesLocal(parentFolder, (int)FolderOrigin.Local);
                if (list != null)
                {
                    foreach (FileEntity file in list)
                    {
                        if (file.Status != SyncStatus.added &&
                            !string.IsNullOrEmpty(file.Local) &&
                            string.IsNullOrEmpty(file.Remote) &&
                            !File.Exists(Path.Combine(parentFolder, file.Local)))
                        {
                            _db.Remove(file);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.LogError("SyncDriveWalker: " + parentFolder, exc);
            }
        }

        #endregion
    }
}
