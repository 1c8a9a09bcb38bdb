/*
 * Walks a backup folder tree depth first. It makes sure each folder has a backup record, queues
 * untracked files for upload, reports newer local files as changed, and drops database records
 * whose local file or folder is gone. Go() starts at the folder given to the constructor, and the
 * protected overload recurses into every subfolder before handling the folder's own files. The
 * _walkedFilesToUpdate counter inherited from DriveWalker is shared by all recursive calls of one
 * walker, so the per-sync file limit applies to the whole tree, not to each folder. Errors are
 * caught per folder and only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.Common;
using System.Web;
namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Scans a given 'parent' folder. If all folders are walked and
    /// new or updated files are detected they will be added to
    /// upload in the db.
    /// </summary>
    public class BackupDriveWalker : DriveWalker
    {
        public BackupDriveWalker(string path, int maxFilesPerSync, IVaultProvider vault, IDBProvider db)
            :
            base(path, maxFilesPerSync, vault, db)
        {
        }

        #region DriveWalker overrides
        /// <summary>
        /// Entry point. The walk limit counter is not reset here, so a second Go() on the same
        /// instance starts from the count left by the first.
        /// </summary>
        public override void Go()
        {
            Go(_parentFolder);
        }

        protected override void Go(string parentFolder)
        {
            try
            {
                // The folder record is looked up by exact local path with backup origin. An
                // unknown folder gets a new record so its files can be linked by RowId below.
                FolderEntity dirInDb = _db.GetFolderByLocalPath(parentFolder, DBConstants.ORIGIN_BACKUP);

                // Folder tracking
                if (dirInDb == null)
                {
                    dirInDb = _db.AddFolderForBackup(parentFolder);
                }
                else
                {
                    Log.LogDebug0("BackupDriveWalker: Folder    = " + parentFolder);
                    Log.LogDebug0("BackupDriveWalker: Operation = " + dirInDb.Operation);
                    Log.LogDebug0("BackupDriveWalker: Status    = " + dirInDb.Status);
                    // Recursive backup operation (5) still pending (1)
                    if (dirInDb.Operation == 5 && dirInDb.Status == DBConstants.SQLDB_STATUS_PENDING)
                    {
                        // Returning skips this folder's subfolders, files and deletion checks
                        // entirely until the pending operation clears.
                        return;
                    }
                    // Regression on 09/09/2011 which caused operation to stay to 1 at device creation.
                    // Here checking consistency as well as correcting potentially stucked operations
                    if ((dirInDb.Operation == 0) == (dirInDb.Status == DBConstants.SQLDB_STATUS_PENDING))
                    {
                        Log.LogError(
                            "BackupDriveWalker : " + dirInDb.LocalPath +
                            ": A non-zero operation detected without status set to pending");
                        dirInDb.Operation = 0;
                        dirInDb.Status = DBConstants.SQLDB_STATUS_SYNCED;
                        _db.Update(dirInDb, new[] { "status", "operation" });
                        Log.LogError(
                            "BackupDriveWalker : " + dirInDb.LocalPath +
                            ": Operation reset to 0 and status reset to synced");
                    }
                }

                // Sub folder processing
                DirectoryInfo dir = new DirectoryInfo(parentFolder);
                DirectoryInfo[] localFolders = dir.GetDirectories();
                // Subfolders are walked before this folder's files. A failure inside one subfolder
                // is caught in that recursive call, so its siblings are still walked.
                foreach (DirectoryInfo subDir in localFolders)
                {
                    // Special case for c:\, else fails to recurse properly with c:\\
                    if (parentFolder.Length > 3)
                        Go(dir.FullName + Path.DirectorySeparatorChar + subDir.Name);
                    else
                        Go(dir.FullName + subDir.Name);
                }

                // File processing
                FileInfo[] localFiles = dir.GetFiles();
                foreach (FileInfo file in localFiles)
                {
                    // Files the resolver filters out are neither tracked nor counted.
                    if (!PathResolver.ShouldFilter(file))
                    {
                        FileEntity fileInDb = _db.GetFileLocal(dirInDb.RowId, file.Name);

                        // File is untracked
                        if (fileInDb == null)
                        {
                           // This is a post-increment, so walkedFiles holds the count before this
                           // file. With a limit of 100, untracked files numbered 0 to 99 are
                           // admitted and the 101st triggers the return. Hidden files are counted
                           // too, though they are not queued.
                           int walkedFiles = _walkedFilesToUpdate++;

                           // If we have reach the max specified in this sync operation
                           // then bail out.
                           if (walkedFiles >= _maxFilesPerSync)
                           {
                               // This ends only the current folder's call and skips its remaining
                               // files and its deletion checks. The caller's loop carries on, but
                               // every further untracked file also hits the limit because the
                               // counter keeps growing.
                               return;
                           }

                           if ((file.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                           {
                               _db.AddFileForUpload(file.FullName, DBConstants.ORIGIN_BACKUP);
                           }
                            // A file queued in this pass needs no status or change checks.
                            continue;
                        }

                        // Check the status code
                        if (fileInDb.Status == DBConstants.SQLDB_STATUS_PENDING)
                        {
                            if (string.IsNullOrEmpty(fileInDb.Remote) == true)
                            {
                                Log.LogDebug2("BackupDriveWalker: Empty remote " + fileInDb.Remote);
                            }
                            else if (string.IsNullOrEmpty(fileInDb.Local) == true)
                            {
                                Log.LogDebug2("BackupDriveWalker: Empty local " + fileInDb.Local);
                            }
                            else
                            {
                                Log.LogDebug2("BackupDriveWalker: SQLDB_STATUS_PENDING for " + fileInDb.Operation + " operation for " + fileInDb.Local);
                            }
                            // Pending records are left as they are. The branches above only choose
                            // what to log.
                            continue;
                        }

                        // Synced and error detected at this point, we don't need to check for error anymore
                        bool errorDetected = false;
                        if (string.IsNullOrEmpty(fileInDb.Remote) == true)
                        {
                            Log.LogError("BackupDriveWalker: Empty remote " + fileInDb.Remote + " - Local = " + fileInDb.Local);
                            errorDetected = true;
                        }

                        if (string.IsNullOrEmpty(fileInDb.Local) == true)
                        {
                            Log.LogError("BackupDriveWalker: Empty local " + fileInDb.Local + " - Remote = " + fileInDb.Remote);
                            errorDetected = true;
                        }

                        // The file-time zero value counts as an unset timestamp.
                        if (fileInDb.LastUpdate == DateTime.FromFileTimeUtc(0))
                        {
                            Log.LogError("BackupDriveWalker: file.LastUpdate is null");
                            errorDetected = true;
                        }

                        if (fileInDb.RemoteUpdate == DateTime.FromFileTimeUtc(0))
                        {
                            Log.LogError("BackupDriveWalker: file.RemoteUpdate is null");
                            errorDetected = true;
                        }

                        if (errorDetected == true)
                        {
                            // Records with this value in Additional1 are kept despite the missing
                            // fields. Removing them would make the next walk find the file
                            // untracked and queue it again.
                            if (fileInDb.Additional1 != "VaultNoSpaceException")
                            {
                                // Are we to assume the error yielded from vault ? Invoke vault here.
                                Log.LogError("BackupDriveWalker: errorDetected - Removing record from database");
                                _db.Remove(fileInDb);
                            }
                        }
                        else if (file.LastWriteTimeUtc > fileInDb.LastUpdate)
                        {
                            _db.FileChanged(file.FullName, DBConstants.ORIGIN_BACKUP);
                        }
                    }
                }

                // Check for deleted items
                List<FileEntity> list = _db.GetFilesLocal(parentFolder, DBConstants.ORIGIN_BACKUP);
                if (list != null)
                {
                    foreach (FileEntity file in list)
                    {
                        // Pending operations are handled through the db instead of processing on the fly
                        if (file.Status != DBConstants.SQLDB_STATUS_PENDING)
                        {
                            // A record is dropped only when it has a local name, that name no
                            // longer exists in this folder, and it has no remote value. Records
                            // with a remote value are kept.
                            if (!string.IsNullOrEmpty(file.Local) &&
                                !System.IO.File.Exists(parentFolder +
                                System.IO.Path.DirectorySeparatorChar +
                                file.Local) &&
                                string.IsNullOrEmpty(file.Remote))
                            {
                                _db.Remove(file);
                            }
                        }
                    }
                }

                Dictionary<string, FolderEntity> folders = _db.GetFoldersLocal(parentFolder, DBConstants.ORIGIN_BACKUP);
                if (folders != null)
                {
                    foreach (FolderEntity folder in folders.Values)
                    {
                        // Paths of three characters or fewer, such as a drive root, are never
                        // removed.
                        if (folder != null && folder.LocalPath.Length > 3)
                        {
                            // Pending operations are handled through the db instead of processing on the fly
                            if (folder.Status != DBConstants.SQLDB_STATUS_PENDING &&
                                !string.IsNullOrEmpty(folder.LocalPath) &&
                                !Directory.Exists(folder.LocalPath) &&
                                string.IsNullOrEmpty(folder.RemotePath))
                            {
                                Log.LogDebug0(
                                    "BackupDriveWalker:  [REMOVE]: False returned by System.IO.Directory.Exists(" +
                                    folder.LocalPath + "); - deleting [local]");
                                _db.RemoveFolder(folder.RowId);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception, for example from a folder that cannot be listed, ends the work on
                // this folder only and is logged with its stack trace.
                Log.LogError("BackupDriveWalker: " + exc.Message);
                Log.LogError("BackupDriveWalker: " + exc.ToString());
            }
        }
        #endregion
    }
}
