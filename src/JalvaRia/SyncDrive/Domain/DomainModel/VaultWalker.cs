using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Wraps the interaction between the Rest vault and the database.
    /// </summary>
    public class VaultWalker : IDisposable
    {
        #region CTORs
        /// <summary>
        /// CTOR for the VaultWalker.
        /// </summary>
        /// <param name="vault">Vault implmentation.</param>
        /// <param name="db">Database implmentation.</param>
        /// <param name="repo">Name of the repo we are getting the changes for.</param>
        /// <param name="userUid">User UID for the person we are going to get the changes for.</param>
        /// <param name="start">Date to be considered as last sync date if no other is passed.</param>
        /// <param name="drivePath">Local path of the drive the remote folders are mapped to.</param>
        public VaultWalker(IVaultProvider vault, IDBProvider db, string repo, string userUid, DateTime start, string drivePath)
        {
            _vault = vault;
            _db = db;
            _repo = repo;
            _userUid = userUid;
            _startTime = start;
            _drivePath = drivePath;

            LastModified = start;
            AllFilesProcessed = true;
            Stop = false;
        }
        #endregion

        #region Properties
        /// <summary>
        /// This version comes filled with the repo last modified or the DeltaSync "_start."
        /// </summary>
        public DateTime LastModified { get; set; }

        /// <summary>
        /// When this is set is because the walker processed all the pending files. 
        /// The file queue is full by default.. 
        /// and intake takes it down.
        /// </summary>
        public bool AllFilesProcessed { get; set; }

        /// <summary>
        /// Indicates that the walker could not to finish synching down because there's more work to do. It will be "rescheduled."
        /// </summary>
        public bool Interrupted { get; set; }

        /// <summary>
        /// Indicates that the walker had a fatal error and requires to be stopped.
        /// </summary>
        public bool Stop { get; set; }
        #endregion

        #region Methods
        public bool Go()
        {
            AllFilesProcessed = true;
            Interrupted = false;
            _pendingFileCount = 0u;
            
            // First compare latest modified against snapshot of repo taken in Synch run start.., because this may change during sync down
            _currentRepo = _vault.GetRepository(_userUid, _repo);
            if ((_currentRepo != null) &&(_currentRepo.lastModified > LastModified))
            {
                GetDelta();

                // Possible out of memory. Lets leave next sync intake to proceed by not updating the latest processed.
                if (_pendingFileCount > MAX_FILES_IN_ONE_TURN)
                {
                    Log.LogDebug0("DeltaSyncDB.Go: AllFilesProcessed = false");
                    AllFilesProcessed = false;
                }
                else if (!Interrupted )
                {
                    LastModified = _currentRepo.lastModified;
                }

                return true;
            }

            // We could not get the current repo or the current repo lastModified wasnt repo.. don't do anything and don't mark..
            return true;
        }

        /// <summary>
        /// Calculates the path for a given file/folder so we can re-create the structure when updating the database.
        /// </summary>
        /// <param name="parent">The folder's parent path.</param>
        /// <param name="name">The name of the folder.</param>
        /// <returns>Combined path.</returns>
        private string GetPath(string parent, string name)
        {
            if (name == "/")
                return name;

            string path = name;
            if (!string.IsNullOrEmpty(parent))
            {
                path = parent + (parent != "/" ? "/" : "") + name;
            }
            return path;
        }

        private void ApplyToDB(VaultFolder parent, VaultFile[] files)
        {
            if (_pendingFileCount > MAX_FILES_IN_ONE_TURN)
                return;

            if (files != null)
            {
                foreach (VaultFile f in files)
                {
                    if (_pendingFileCount > MAX_FILES_IN_ONE_TURN)
                        return;

                    if (f != null)
                        ProcessFile(f);
                }
            }
            MarkFoldersForDeletion(parent);
            MarkFilesForDeletion(parent);

            // Update remote Update field for the Folder. 
            FolderEntity folder = _db.GetFolderByRemotePath(DataModelUtilities.GetFolderPath(parent.name, parent.parentPath), SyncDirection.Down);
            if (folder != null)
            {
                folder.RemoteUpdate = parent.versionCreated;
                _db.Update(folder, new string[] { "remoteupdate" });
            }
        }

        internal void MarkFoldersForDeletion(VaultFolder folder)
        {
            string folderPath = DataModelUtilities.GetFolderPath(folder.name, folder.parentPath);
            FolderEntity remoteFolder = _db.GetFolderByRemotePath(folderPath, SyncDirection.Down);
            if (remoteFolder != null)
            {
                if (folder.deleted)
                {
                    _db.MarkFolderForDeleteFromRemotePath(remoteFolder.RemotePath, SyncDirection.Down);
                }
                else
                {
                    Dictionary<string, FolderEntity> cloudFolders = _db.GetFoldersRemote(remoteFolder.RemotePath, SyncDirection.Down);

                    if (folder.folders != null)
                    {
                        string fullPath;
                        foreach (VaultFolder f in folder.folders)
                        {
                            if (f != null)
                            {
                                fullPath = f.parentPath + (f.parentPath.EndsWith("/") ? "" : "/") + f.name;
                                if (cloudFolders.ContainsKey(fullPath))
                                {
                                    cloudFolders.Remove(fullPath);
                                }
                            }
                        }
                    }

                    foreach(string s in cloudFolders.Keys)
                    {
                        // A folder uploaded after the repository snapshot is missing from this listing, not deleted.
                        if ((SyncStatus.inProgress != cloudFolders[s].Status) && (SyncStatus.added != cloudFolders[s].Status)
                            && cloudFolders[s].RemoteUpdate <= _currentRepo.lastModified.ToUniversalTime())
                        {
                            _db.MarkFolderForDeleteFromRemotePath(s, SyncDirection.Down);
                        }
                    }
                }
            }
        } // End function MarkFoldersForDeletion


        /// <summary>
        /// Considering we read before the deletion of a file in the cloud, we want to continw the loop, assuming file will be deleted infintely 
        /// until the loop finishes which will inevitabally happen. After the loop we need to walk these files and mark them for deletion.
        /// </summary>
        internal void MarkFilesForDeletion(VaultFolder folder)
        {
            string folderPath = DataModelUtilities.GetFolderPath(folder.name, folder.parentPath);
            List<FileEntity> cloudFiles = _db.GetFilesRemote(folderPath, SyncDirection.Down);
            if (cloudFiles != null)
            {
                // put em into a dic.
                Dictionary<string, FileEntity> files = new Dictionary<string, FileEntity>();
                foreach (FileEntity f in cloudFiles)
                {
                    if ((f != null) && (f.Remote.Length > 0))
                        files.Add(f.Remote, f);
                }

                // remove the non deleted
                if (folder.files != null)
                {
                    foreach (VaultFile f in folder.files)
                    {
                        if ((f != null) && (files.ContainsKey(f.name)) && (!f.deleted))
                            files.Remove(f.name);
                    }
                }

                // now mark the rest for deletion
                foreach (string s in files.Keys)
                {
                    FileEntity local = _db.GetFileLocal(files[s].Parent.RemotePath, files[s].Remote, SyncDirection.Down);
                    if (local != null)
                    {
                        // Can't delete files during download or uploading 
                        if ((local.Status != SyncStatus.inProgress) && (local.Status != SyncStatus.added))
                        {
                            // If the remote update of the "delete-change'"  is newer than repository snapshot at beginning of syncing we should't mark for delete, because syncing will eventually notice this change.
                            // In case the file has been modified twice before above happens we miss one update, however this will be catched by sycing next time.
                            if ((local.RemoteUpdate > _currentRepo.lastModified.ToUniversalTime()) && (local.Operation == (long)SyncOperation.upload))
                            {
                                Log.LogDebug0("File modified AFTER repo-snapshot: NOT acting on...");
                            }
                            else
                            {
                                local.Operation = (long)SyncOperation.localDelete;
                                local.Status = SyncStatus.added;
                                _db.Update(local, new string[] { "operation", "status" });
                            }
                        }
                        else
                        {
                            Log.LogDebug0("File being processed sync not completed. Reschedule...");
                            Interrupted = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the locally mapped folders to see which one are updated with the latest check in. Stores it in a dictionary to be accesed by whoever needs it.
        /// </summary>
        /// <param name="path">Path of the current folder through the recursive ride.</param>
        /// <param name="createFolder">Establishes if we should actually create the folder or only map it locally.</param>
        internal void GenerateRemoteFolders(string path, bool createFolder)
        {
            if (createFolder)
            {
                Log.LogDebug0("GenerateRemoteFolders(" + path + ", true)");
            }

            Dictionary<string, string> folderSet = PathResolver.ResolveRemotePathToLocal(_drivePath, path);
            foreach(KeyValuePair<string, string> folder in folderSet)
            {
                _db.AddFolderRemote(folder.Key, folder.Value);
                if (createFolder)
                {
                    if (!System.IO.Directory.Exists(folder.Value))
                    {
                        System.IO.Directory.CreateDirectory(folder.Value);
                    }
                }
            }
        } // End function GenerateRemoteFolders

        /// <summary>
        /// Essentially saves the file into the database.. Or attempts to save it to the database. The database will decide what to do with it.
        /// </summary>
        private void ProcessFile(VaultFile f)
        {

            if (f.deleted)
            {
                return;
            }
            
            FileEntity file = _db.GetFileRemote(f.parentPath, f.name, SyncDirection.Down);
            if (file == null)
            {
                file = _db.GetFileLocal(f.parentPath, f.name, SyncDirection.Down);
                if (file != null)
                {
                    if (file.Operation == (long)SyncOperation.upload)
                    {
                        if ((file.Status == SyncStatus.added) || (file.Status == SyncStatus.inProgress) || (file.Status == SyncStatus.pendingAssembly))
                        {
                            Log.LogDebug0("Upload in progress or pending: NOT Synching down...");
                            return;
                        }
                    }
                    if (file.Operation == (long)SyncOperation.remoteDelete)
                    {
                        Log.LogDebug0("Marked for remote delete : NOT Synching down...");
                        return;
                    }
                }

                // Local path wasn't found. Create it..
                GenerateRemoteFolders(f.parentPath, false);
                file = _db.AddFileRemote(f, SyncStatus.inProgress, SyncDirection.Down);
                if (file == null)
                {
                    Log.LogWarning("Could not mark for download " + f.name + " from " + f.parentPath);
                }
                else
                {
                    file.Hash = f.checksum;
                    file.Local = f.name;
                    file.RemoteUpdate = f.versionCreated.ToUniversalTime();
                    _db.Update(file, new string[] { "hash", "local", "remoteupdate" }, true);
                    Log.LogDebug0("Marked for download " + f.name + " from " + f.parentPath);
                }
                _pendingFileCount++;
            }
            else
            {
                //Previously modified locally.. let it pass this time..
                //Possible chance of overriding..
                // Rest will never be returning inProgress state, so we don't care about that state when checking the db.
                if ((file.Operation == (long)SyncOperation.remoteDelete)
                     || (_db.GetPendingUploadByParent(file.RowId) != null))
                {
                    return;
                }

                // Only update hash when we're asked to modify! Because inself we want to modify...  face it.
                if (f.versionCreated.ToUniversalTime() > file.RemoteUpdate)
                {
                    if ((file.Hash == null) || (file.Hash != f.checksum))
                    {
                        file.RemoteUpdate = f.versionCreated;
                        file.Operation = (long)SyncOperation.download;
                        file.Status = SyncStatus.added;
                        if (!_db.Update(file, new string[] { "status", "operation", "remoteupdate" }))
                        {
                            Log.LogWarning("Could not mark for download " + f.name + " from " + f.parentPath);
                        }
                        else
                        {
                            Log.LogDebug0("Marked for download " + f.name + " from " + f.parentPath);
                        }
                        _pendingFileCount++;
                    }
                    else
                    {
                        // Override file's remote update as we stamp it modified, but the hash is the same. "Fake" update.
                        file.RemoteUpdate = f.versionCreated;
                        _db.Update(file, new string[] { "remoteupdate" });
                        Log.LogDebug0("The following file is up to date " + f.name + " from " + f.parentPath + ". Updating remote update field.");
                    }
                }
            }
        } // End function ProcessFile

        /// <summary>
        /// Gets the root folder of the repo and walks it down.
        /// </summary>
        private VaultFolder GetDelta()
        {
            VaultFolder folderObjectModel = _vault.GetFolder(_userUid, _repo, "/", "", "");
            ProcessFolder(folderObjectModel);
            return folderObjectModel;
        } // End function GetDelta

        /// <summary>
        /// Recursive method that walks down the folders in a vault path.
        /// </summary>
        private void ProcessFolder(VaultFolder folder)
        {
            if (folder == null)
                return;

            string path = GetPath(folder.parentPath, folder.name);
            Log.LogDebug2("Processing folder " + DataModelUtilities.GetFolderPath(folder.name, folder.parentPath) + ", last modified at " + folder.versionCreated.ToShortDateString());

            // First if we have folders, prepare them.
            if (folder.folders != null)
            {
                int len = folder.folders.Length;
                for (int i = 0; i < len; ++i)
                {
                    VaultFolder vfldr = _vault.GetFolder(_userUid, _repo, GetPath(path, folder.folders[i].name), "", "");
                    if (FolderInDelta(vfldr))
                    {
                        vfldr.Tag = folder;
                        ProcessFolder(vfldr);
                        folder.folders[i] = vfldr;
                    }
                    else
                    {
                        folder.folders[i] = null;
                    }
                }
            }

            // Then that parent folder to the database for this folder, '
            // create the local folder if its not there, mark the ones in the db as deleted if not given in the folder
            // This object.
            int fileLen = folder.files == null ? 0 : folder.files.Length;
            if ((fileLen == 0) && !folder.deleted)
            {
                // Missing files.. For some reason the servers are taking the deleted files and returning them when querying.. 
                // so we will add the folder, but not sync that one.

                // No.. files will be empty, but we dont mark it of course for deletion if its delete.
                if (folder.name != "/")
                {
                    GenerateRemoteFolders(path, true);
                } 
                // If we are only dealing with folders, it means we need to sync all the files inside it.
            }
            else
            {
                for (int i = 0; i < fileLen; ++i)
                {
                    if (!FileInDelta(folder.files[i]))
                    {
                        folder.files[i] = null;
                    }
                }
            }
            ApplyToDB(folder, folder.files);
        } // End function ProcessFolder

        /// <summary>
        /// Checks to see if the folder that was returned should be in the delta. 
        /// Basically we are going to return folders that were not returned because the server is doing so, 
        /// unless those ones were modified in the local system.. If that's the case.. they'll be flagged as in delta!!!!
        /// </summary>
        private bool FolderInDelta(VaultFolder f)
        {
            bool isInDelta = false;
            if (f != null)
            {
                isInDelta = !f.deleted;
                if (isInDelta)
                {
                    // See if it was updated locally!, then leave it up there. As we are doing a pass if we have modifications on the way down.
                    FolderEntity folderEntity = _db.GetFolderByRemotePath(DataModelUtilities.GetFolderPath(f.name, f.parentPath), SyncDirection.Down);
                    if ((folderEntity != null) && (_db.FolderContainsKey(folderEntity, "remoteupdate")))
                        isInDelta = folderEntity.RemoteUpdate <= f.versionCreated;
                }
            }
            return isInDelta;
        } // End function FolderInDelta


        /// <summary>
        /// Checks to see if the file that was returned should be in the delta.  Go ahead and map it..
        /// </summary>
        private bool FileInDelta(VaultFile f)
        {
            bool isInDelta = false;
            if (f != null)
            {
                isInDelta = !f.deleted;
            }
            return isInDelta;
        } // End function FileInDelta

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        #region members
        private const uint MAX_FILES_IN_ONE_TURN = DomainConstants.MaxPendingFiles;

        private IVaultProvider _vault;
        private IDBProvider _db;
        private string _repo;
        private string _userUid;
        private DateTime _startTime;
        private string _drivePath;
        
        /// <summary>
        /// Number of pending files we've got up to now.
        /// </summary>
        private uint _pendingFileCount;

        /// <summary>
        /// Snapshot of the current repository when synch run starts.
        /// </summary>
        private Repository _currentRepo;

        #endregion

    } // End Class VaultWalker
}
