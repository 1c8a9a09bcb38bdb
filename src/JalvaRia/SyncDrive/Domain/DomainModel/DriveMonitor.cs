/*
 * Watches one folder tree with a FileSystemWatcher and turns create, change, delete and rename
 * events into database records that the sync engine later acts on. Each watcher handler first
 * drops events outside Path. It then puts the event, together with the Mark* or
 * AddFolderToBackupSet callback that handles it, into the shared queue buffer and asks the
 * provider queue to empty that buffer. The callbacks look up FileEntity or FolderEntity records by
 * local path under the owning WatchedFolder's DBOrigin, adjust any pending operation, update the
 * disk-size total, and call StartProcessing when the database changed. Start must run before any
 * event is handled, because it supplies the queue. A watcher error reconciles the whole folder,
 * and renaming a watched backup folder restarts this monitor on the new path.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;

#endregion

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// One monitor is created per WatchedFolder and reports every change back through that folder's
    /// DBOrigin.
    /// </summary>
    public class DriveMonitor
    {
        /// <summary>
        /// Set by Start and reused unchanged when MarkForRename restarts the monitor, so every
        /// handler depends on Start having run first.
        /// </summary>
        private IDBQueueProvider _queue;
        /// <summary>
        /// Supplies DBOrigin for every database lookup here, and its Path is rewritten when a
        /// watched backup folder is renamed.
        /// </summary>
        private WatchedFolder _folder;
        private string _dbName;
        private IDBProvider _db;
        /// <summary>
        /// Null before Start, after Stop, and when Start finds the path missing; in those states no
        /// events arrive.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// The directory actually given to the watcher, which is usually the parent of Path, so
        /// events for sibling folders also arrive and must be filtered out.
        /// </summary>
        private string _watchedPath;


        /// <summary>
        /// The folder whose changes are processed; IsChangeForThisFolder compares every event path
        /// against it.
        /// </summary>
        public string Path { get; set; }


        public DriveMonitor(WatchedFolder folder, IDBProvider db)
        {
            if (folder == null)
                throw new ArgumentNullException("engine");
            if (db == null)
                throw new ArgumentNullException("db");

            _folder = folder;
            _db = db;
        }

        /// <summary>
        /// The path and queue are stored before the existence check, so a later Stop or restart
        /// still has them even when no watcher is created.
        /// </summary>
        public void Start(string path, IDBQueueProvider existingQueue)
        {
            if (existingQueue == null)
                throw new ArgumentNullException("existingQueue");
            if (path == null)
                throw new ArgumentNullException("path");

            Path = path;
            _queue = existingQueue;

            // A missing folder is only logged: the method returns with _watcher still null, so
            // nothing is watched until Start is called again.
            if (!Directory.Exists(path))
            {
                Log.LogDebug0("DriveMonitor.Start: Path does not exist - " + Path);
                return;
            }

            DirectoryInfo di_root;
            DirectoryInfo di_dirToWatch;
            di_dirToWatch = new DirectoryInfo(path);
            di_root = di_dirToWatch.Root;
            // For any folder below a drive root, its parent is watched, so events about the folder
            // itself (its rename or deletion) are reported as well. For example, Path C:\Data\Docs
            // gives a watched path of C:\Data, while a Path equal to the root's FullName is
            // watched directly.
            if (di_root.FullName != path)
            {
                _watchedPath = di_dirToWatch.Parent.FullName;
            }
            else
            {
                _watchedPath = path;
            }
            Log.LogDebug0(di_root.FullName);

            _watcher = new FileSystemWatcher(_watchedPath);
            _watcher.Filter = "*.*";
            // A 2 MiB buffer (2 * 1024 * 1024 bytes) makes overflow less likely; when it does
            // overflow, the watcher raises Error, which reconciles the folder.
            _watcher.InternalBufferSize = 2 * 1024 * 1024;
            // Attribute and last-write changes raise Changed, and name changes for files and
            // directories raise Created, Deleted and Renamed; other kinds of change are not
            // reported.
            _watcher.NotifyFilter = (NotifyFilters.Attributes | NotifyFilters.LastWrite
                                    | NotifyFilters.FileName | NotifyFilters.DirectoryName);
            // Subdirectories are included, so one watcher covers the whole tree below
            // _watchedPath.
            _watcher.IncludeSubdirectories = true;

            _watcher.EnableRaisingEvents = true;

            _watcher.Created += new FileSystemEventHandler(WatcherCreated);
            _watcher.Changed += new FileSystemEventHandler(WatcherChanged);
            _watcher.Renamed += new RenamedEventHandler(WatcherRenamed);
            _watcher.Deleted += new FileSystemEventHandler(WatcherDeleted);
            _watcher.Error += new ErrorEventHandler(WatcherError);

            Log.LogInformation("Started DriveMonitor watching " + Path);
        }

        /// <summary>
        /// Can be called more than once: the watcher is disposed only when present, and Path is
        /// kept so Start can be called again.
        /// </summary>
        public void Stop()
        {
            Log.LogInformation("Stopped DriveMonitor watching " + Path);
            if (_watcher != null)
                _watcher.Dispose();
            _watcher = null;
        }

        /// <summary>
        /// Only Changed events for files already recorded in the database are handled; unknown
        /// files enter through WatcherCreated instead.
        /// </summary>
        internal void WatcherChanged(object sender, FileSystemEventArgs e)
        {
            if (!IsChangeForThisFolder(e.FullPath))
                return;

            Log.LogDebug0("DriveMonitor.WatcherChanged(" + e.FullPath + ") called");
            if (e.ChangeType != WatcherChangeTypes.Changed)
                return;

            FileEntity fe;
            // A file with no record is ignored here, so a change to a path that was filtered or
            // never added does nothing.
            fe = _db.GetFileLocal(e.FullPath, _folder.DBOrigin);
            if (fe != null)
            {
                //File changed on disk
                _queue.AddToBuffer(e, MarkFileChanged);
                DomainDirector.ProviderManager.Queue.EmptyBuffer();
            }
        }

        /// <summary>
        /// Whatever the cause, events may have been lost, so the whole folder is reconciled rather
        /// than individual files being repaired.
        /// </summary>
        private void WatcherError(object sender, ErrorEventArgs e)
        {
            string message = "";
            // Buffer overflow is matched by exact exception type; any other error just logs the
            // exception's message.
            if ((e.GetException().GetType() == typeof(InternalBufferOverflowException)))
            {
                // A file change event was lost due to an overflow in the FileSystemWatcher's internal buffer. 
                // If we could determine which file it was, we could fire events (useful when using FileSystemWatcher 
                // to update application-specific file indexes or views), or just rescan the whole directory (useful when 
                // running on a network share).
                message = "Error: File System Watcher internal buffer overflow at " + DateTime.Now;
            }
            else
            {
                // All other errors are just exceptions thrown from the watcher - see also
                // FileSystemWatcher.ErrorEventArgs.
                message = e.GetException().Message;
            }
            Log.LogInformation("DriveMonitor.WatcherError called: '" + message + "'.");

            DomainDirector.WatchedFoldersCollection.ReconcileFolder(_folder);
        }

        /// <summary>
        /// A new folder in a backup set that has no record is walked recursively to add its files.
        /// Files, and folders in other sets, go through MarkForUpload. A new backup folder that
        /// already has a record is ignored.
        /// </summary>
        internal void WatcherCreated(object sender, FileSystemEventArgs e)
        {
            if (!IsChangeForThisFolder(e.FullPath))
                return;

            try
            {
                // IsFolder checks the disk at event time, so a folder that is deleted before this
                // runs is treated as a file and sent to MarkForUpload.
                if (IsFolder(e.FullPath) && _folder.DBOrigin == (int)FolderOrigin.Backup)
                {
                    if (_db.GetFolderByLocalPath(e.FullPath, (int)FolderOrigin.Backup) == null)
                    {
                        _queue.AddToBuffer(e.FullPath, AddFolderToBackupSet);
                        DomainDirector.ProviderManager.Queue.EmptyBuffer();
                    }
                }
                else // ELSE for directory exists
                {
                    Log.LogInformation("DriveMonitor.WatcherCreated called for file: " + e.FullPath);
                    _queue.AddToBuffer(e, MarkForUpload);
                    DomainDirector.ProviderManager.Queue.EmptyBuffer();
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Exception accessing file", ex);
            }
        }

        /// <summary>
        /// The path no longer exists, so no disk checks are made here; MarkForDelete works only
        /// from the database record.
        /// </summary>
        private void WatcherDeleted(object sender, FileSystemEventArgs e)
        {
            if (!IsChangeForThisFolder(e.FullPath))
                return;

            Log.LogInformation("DriveMonitor.WatcherDeleted called for file: " + e.FullPath);
            _queue.AddToBuffer(e, MarkForDelete);
            DomainDirector.ProviderManager.Queue.EmptyBuffer();
        }

        /// <summary>
        /// Returns the recorded Length when the path has a file record. Without a record, it
        /// returns the file's length on disk if a plain file still exists there. Otherwise it
        /// returns 0: for example, a deleted path with no record gives 0, so the size total is left
        /// unchanged.
        /// </summary>
        private long FileSize(ref FileSystemEventArgs eventArgs)
        {
            FileEntity fe = _db.GetFileLocal(eventArgs.FullPath, _folder.DBOrigin);
            if (fe == null)
            {
                if ((!Directory.Exists(eventArgs.FullPath)) && (File.Exists(eventArgs.FullPath)))
                {
                    var fi = new FileInfo(eventArgs.FullPath);
                    if (fi != null)
                        return fi.Length;
                }
            }
            else
                return fe.Length;

            return 0;
        }

        /// <summary>
        /// Note: For a file rename, this is called twice - the first time when the option is
        ///  picked and again after the new filename has been entered and the rename is being 
        ///  applied.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void WatcherRenamed(object sender, RenamedEventArgs e)
        {
            if (!IsChangeForThisFolder(e.OldFullPath))
                return;

            Log.LogDebug0("DriveMonitor.WatcherRenamed(OldPath=" + e.OldFullPath
                            + "; NewPath" + e.FullPath + ") called");

            // The rename is buffered before the directory check, so it is handled ahead of the
            // restart below.
            _queue.AddToBuffer(e, MarkForRename);


            // When the new name is a directory, every watcher is stopped, the buffer is emptied so
            // the queued rename runs against the old watchers' state, and watching restarts under
            // the new names. The final EmptyBuffer below covers the file case.
            if (Directory.Exists(e.FullPath))
            {
                // Backup won't get here
                //Taking a brute force approach. We stop then start again, since we need to watch 
                // the folder by name
                DomainDirector.WatchedFoldersCollection.StopWatchingFolders();

                //Make sure any prior commands related to this are de-queued first
                DomainDirector.ProviderManager.Queue.EmptyBuffer();
                DomainDirector.WatchedFoldersCollection.StartWatchingFolders(false);
            }
            DomainDirector.ProviderManager.Queue.EmptyBuffer();
        }

        /// <summary>
        /// A path matches when it equals Path or begins with Path plus one separator. Trimming
        /// trailing separators first stops a doubled separator. For Path C:\Data\Doc, the path
        /// C:\Data\Doc\a.txt matches but C:\Data\Docs\a.txt does not.
        /// </summary>
        private bool IsChangeForThisFolder(string fullPath)
        {
            bool bRet = false;
            if (fullPath == Path || fullPath.StartsWith(Path.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar))
                bRet = true;

            return bRet;
        }

        /// <summary>
        /// Adds a record for a newly created file or folder, then starts processing. Temporary
        /// files are recorded separately, and hidden, vanished, filtered or already-known items are
        /// skipped.
        /// </summary>
        private void MarkForUpload(object args)
        {
            try
            {
                var eventArgs = (FileSystemEventArgs)args;

                FileAttributes fileAttribs = FileAttributes.Normal;
                var fi = new FileInfo(eventArgs.FullPath);
                // The comparison is case-sensitive, so only the exact extension .tmp marks a
                // temporary file; a.TMP is treated as a normal file.
                bool isTempFile = (0 == string.Compare(fi.Extension, @".tmp", false));

                if (!isTempFile)
                {
                    bool fileExists = File.Exists(eventArgs.FullPath);
                    bool folderExists = Directory.Exists(eventArgs.FullPath);

                    try
                    {
                        // GetAttributes throws FileNotFoundException when the path is already
                        // gone, which ends the method quietly. Temporary files skip this block, so
                        // their attributes stay Normal and they always take the file branch below.
                        fileAttribs = File.GetAttributes(eventArgs.FullPath);
                        if ((fileAttribs & FileAttributes.Hidden) == FileAttributes.Hidden)
                            return;
                    }
                    catch (FileNotFoundException)
                    {
                        return;
                    }

                    // Neither a file nor a folder exists any more (for example, it was deleted
                    // straight after creation), so there is nothing to record.
                    if ((!fileExists) && (!folderExists) && !isTempFile)
                        return;

                    // PathResolver.ShouldFilter is consulted only for files; folders are never
                    // filtered here.
                    if (fileExists && PathResolver.ShouldFilter(new FileInfo(eventArgs.FullPath)))
                        return;

                    Log.LogDebug1("MarkForUpload - " + eventArgs.FullPath);
                }
                else
                    Log.LogDebug1("MarkForUpload - " + eventArgs.FullPath + " is a temporary file.");

                bool result = false;
                // The Directory attribute read above chooses between file and folder handling.
                if ((fileAttribs & FileAttributes.Directory) != FileAttributes.Directory)
                {
                    FileEntity fe = _db.GetFileLocal(eventArgs.FullPath, _folder.DBOrigin);
                    // A path that already has a record returns at once, without StartProcessing or
                    // an error log, so repeated Created events add nothing.
                    if (fe == null)
                    {
                        if (isTempFile)
                        {
                            FileEntity fe2;
                            // Temporary files get their own record; when one is later renamed away
                            // from .tmp, MarkForRename turns it into an upload through
                            // PrepareTempFileForUpload.
                            fe2 = _db.AddTempFileForProcessing(eventArgs.FullPath, _folder.DBOrigin);
                            if (fe2 != null)
                            {
                                result = true;
                            }
                        }
                        else
                        {
                            if (_db.AddFileForUpload(eventArgs.FullPath, _folder.DBOrigin) != null)
                            {
                                // FileSize runs after the record has been added, so it returns the
                                // recorded Length when the lookup finds the new record, and
                                // otherwise the length on disk.
                                if (_folder != null)
                                    DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(eventArgs.FullPath, FileSize(ref eventArgs));
                                result = true;
                            }
                        }
                    }
                    else
                        return;
                }
                else
                {
                    // Folders are added only when no record exists for the path under this
                    // DBOrigin; an existing one is just logged.
                    FolderEntity fe = _db.GetFolderByLocalPath(eventArgs.FullPath, _folder.DBOrigin);
                    if (fe == null)
                    {
                        //For folders, there's no size to track.
                        switch (_folder.DBOrigin)
                        {
                            case (int)FolderOrigin.Local:
                                // The walk below runs whether or not AddFolderLocal returned a
                                // record.
                                if (_db.AddFolderLocal(eventArgs.FullPath) != null)
                                    result = true;
                                // Files written into a new folder before its watch is set (inotify) raise no event: walk it.
                                new SyncDriveWalker(eventArgs.FullPath, int.MaxValue, null, _db).Go();
                                break;
                            case (int)FolderOrigin.Backup:
                                if (_db.AddFolderForBackup(eventArgs.FullPath) != null)
                                    result = true;
                                break;
                        }
                    }
                    else
                        Log.LogDebug0("Folder " + eventArgs.FullPath + " already exists");
                }

                // Processing starts only when a record was added; a skipped duplicate returned
                // earlier, so reaching the else means an add failed.
                if (result)
                    DomainDirector.SyncDriveEngine.StartProcessing();
                else
                    Log.LogError("Could not add file " + eventArgs.FullPath + " to " + _dbName);
            }
            catch (Exception ex)
            {
                Log.LogError("MarkForUpload failed", ex);
            }
        }

        /// <summary>
        /// Updates the record of an already-known file after a write, keeping the size total in
        /// step, and marks the file changed. Directories, read-only files, filtered files, files
        /// pending deletion and writes that did not move the timestamp are skipped.
        /// </summary>
        private void MarkFileChanged(object args)
        {
            try
            {
                var eventArgs = (FileSystemEventArgs)args;
                Log.LogDebug1("FileModified - " + eventArgs.FullPath);

                // A Changed event can arrive after the file was removed; such events are dropped.
                if (!File.Exists(eventArgs.FullPath))
                    return;

                FileAttributes fileAttribs = File.GetAttributes(eventArgs.FullPath);
                if (((fileAttribs & FileAttributes.Directory) != FileAttributes.Directory)
                        && ((fileAttribs & FileAttributes.ReadOnly) != FileAttributes.ReadOnly))
                {
                    FileEntity fe = _db.GetFileLocal(eventArgs.FullPath, _folder.DBOrigin);
                    if (fe != null)
                    {
                        var fi = new FileInfo(eventArgs.FullPath);

                        if (PathResolver.ShouldFilter(fi))
                            return;

                        // A file whose record is an Uploaded or Pending delete is left alone, so a
                        // late write does not bring back a file that is queued for deletion.
                        if ((fe.Status == (long)EntityStatus.Uploaded)
                            || (fe.Status == (long)EntityStatus.Pending))
                        {
                            if (fe.Operation == (long)SyncOperation.Delete)
                                return;
                        }

                        // An unchanged last-write time means nothing new was written, as with an
                        // attribute-only change, so nothing is recorded.
                        if (fi.LastWriteTimeUtc == fe.LastUpdate)
                            return;

                        //Handle Weird Macromedia site files where writes don't get picked up, but 
                        // we get a change anyway
                        if (fe.Length != fi.Length)
                        {
                            Log.LogDebug0("File: " + eventArgs.FullPath + ", FileEntity Length: " + fe.Length
                                            + ", FileInfo Length: " + fi.Length + ".");
                            // For example, a recorded length of 1000 and a length on disk of 1500
                            // give a sizeDifference of 500. Length is stored as 1500, Additional1
                            // as "500", and the total grows by 500; a file that shrank gives a
                            // negative difference.
                            long sizeDifference = fi.Length - fe.Length;
                            fe.Length = fi.Length;
                            fe.Additional1 = sizeDifference.ToString();
                            _db.Update(fe, new string[2] { "length", "additional1" });

                            DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(eventArgs.FullPath, sizeDifference);
                        }

                        // Processing starts only when the database accepts the change; otherwise
                        // the failure is logged.
                        if (_db.FileChanged(eventArgs.FullPath, _folder.DBOrigin))
                            DomainDirector.SyncDriveEngine.StartProcessing();
                        else
                            Log.LogError("Could not modify file " + eventArgs.FullPath + " to " + _dbName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("FileModified failed", ex);
            }
        }

        /// <summary>
        /// Checks whether the folder's parent has a pending rename. If so, it rewrites the folder's
        /// remote path by replacing the old parent path with the new one, rebuilds the local path
        /// under SyncRoot, applies both, and reloads the folder from the new local path. For
        /// example, remote /A/B with parent /A pending rename to /C becomes /C/B and SyncRoot\C\B.
        /// It returns whether a pending rename was found.
        /// </summary>
        private bool HandlePendingRename(ref FolderEntity folder)
        {
            string oldParentPath = "";
            string newParentPath = "";
            var result = _db.IsParentPendingRename(folder.Parent, ref oldParentPath, ref newParentPath);
            // The folder is no longer in sync, and we need to fix it's
            // local and remote path up
            if (result)
            {
                string remotedest = folder.RemotePath.Replace(oldParentPath, newParentPath);

                var sb_newlocaldrivename = new StringBuilder(System.IO.Path.Combine(DomainDirector.MappedDriveManager.SyncRoot,
                    remotedest.TrimStart('/').Replace('/', System.IO.Path.DirectorySeparatorChar)));

                // need to send an APPLY
                _db.ChangeLocalAndRemoteFolder(folder, sb_newlocaldrivename.ToString(), _folder.DBOrigin);
                // Then requery
                folder = _db.GetFolderByLocalPath(sb_newlocaldrivename.ToString(), _folder.DBOrigin);
            }
            return result;
        }

        /// <summary>
        /// Turns a deletion into the matching database action. The action depends on the record's
        /// pending state: a pending delete is skipped, a never-uploaded add is dropped, and a
        /// pending rename is reverted before the delete. Any other file is queued for remote
        /// deletion. A folder is queued for remote deletion once any pending parent rename has been
        /// applied.
        /// </summary>
        private void MarkForDelete(object args)
        {
            try
            {
                var eventArgs = (FileSystemEventArgs)args;
                Log.LogDebug1("MarkForDelete - " + eventArgs.FullPath);
                var result = false;

                FileEntity fe = _db.GetFileLocal(eventArgs.FullPath, _folder.DBOrigin);
                if (fe != null)
                {
                    // A delete is already pending, so another one is not queued.
                    if (fe.Operation == (long)SyncOperation.Delete && (fe.Status == (long)EntityStatus.Pending))
                        return;
                    else if (fe.Operation == (long)SyncOperation.Add && (fe.Status == (long)EntityStatus.Pending))
                    {
                        // The add was never uploaded, so dropping the record is enough and no
                        // remote delete is queued. result stays false here, so the method ends
                        // with the error log instead of starting processing.
                        DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(eventArgs.FullPath, -FileSize(ref eventArgs));
                        _db.Remove(fe);
                    }
                    else if (fe.Operation == (long)SyncOperation.Rename && (fe.Status == (long)EntityStatus.Pending))
                    {
                        // Additional1 is used as the file name to set back on the record; that
                        // name then becomes both Local and Remote before the remote delete is
                        // queued.
                        var fn = fe.Additional1;
                        if (_db.ChangeLocalAndRemoteFilename(fe, fn))
                        {
                            fe.Remote = fn;
                            fe.Local = fn;
                            if (_db.MarkFileForDeleteFromRemote(fe.Parent.RemotePath, fe.Remote, _folder.DBOrigin))
                            {
                                if (_folder != null)
                                    DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(eventArgs.FullPath, -FileSize(ref eventArgs));
                                result = true;
                            }
                        }
                    }
                    else
                    {
                        // Every other state queues a remote delete using the parent's remote path
                        // and the stored remote name, then takes the file's size off the total.
                        if (_db.MarkFileForDeleteFromRemote(fe.Parent.RemotePath, fe.Remote, _folder.DBOrigin))
                        {
                            if (_folder != null)
                                DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(eventArgs.FullPath, -FileSize(ref eventArgs));
                            result = true;
                        }
                    }
                }
                else
                {
                    FolderEntity folder;
                    // With no file record, the path is tried as a folder; a path with neither
                    // record leaves result false.
                    folder = _db.GetFolderByLocalPath(eventArgs.FullPath, _folder.DBOrigin);
                    if (folder != null)
                    {
                        // A pending rename of the parent is applied first, so the delete is queued
                        // against the folder's current remote path.
                        HandlePendingRename(ref folder);

                        {
                            if (_db.MarkFolderForDeleteFromRemote(folder.RemotePath, _folder.DBOrigin))
                                result = true;
                            else
                                Log.LogDebug0("Folder deletion FAILED:" + folder.LocalPath);
                        }
                    }
                }

                if (result)
                    DomainDirector.SyncDriveEngine.StartProcessing();
                else
                    Log.LogError("Could not delete file " + eventArgs.FullPath + " to " + _dbName);
            }
            catch (Exception ex)
            {
                Log.LogError("MarkForDelete", ex);
            }
        }

        /// <summary>
        /// Records a rename of a file or folder. The old name's record decides whether a temp file
        /// becomes an upload, an unknown file becomes a new add, a pending add or rename is
        /// rewritten in place, or a fresh rename is queued. For a watched backup folder, a
        /// successful rename also moves the watcher and restarts this monitor.
        /// </summary>
        private void MarkForRename(object args)
        {
            var eventArgs = (RenamedEventArgs)args;

            Log.LogInformation("Entering MarkForRename - From " + eventArgs.OldFullPath + " to " + eventArgs.FullPath);
            try
            {
                bool isFile = File.Exists(eventArgs.FullPath);
                bool isFolder = Directory.Exists(eventArgs.FullPath);
                // If the new name no longer exists (for example, it was renamed again or deleted),
                // nothing is recorded; this early return also skips the closing log line.
                if (!isFile && !isFolder)
                    return;

                bool result = false;
                FileAttributes entityAttributes;
                entityAttributes = File.GetAttributes(eventArgs.FullPath);
                // Hidden items are ignored and leave result false, so an error is logged.
                if ((entityAttributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    if ((entityAttributes & FileAttributes.Directory) != FileAttributes.Directory)
                    {
                        var fi = new FileInfo(eventArgs.FullPath);
                        if (!PathResolver.ShouldFilter(fi))
                        {
                            var fio = new FileInfo(eventArgs.OldFullPath);
                            // Here the old extension is compared with ==, which is case-sensitive,
                            // so only an exact .tmp is treated as a temporary file.
                            if (fio.Extension == ".tmp")
                            {
                                result = _db.PrepareTempFileForUpload(eventArgs.OldFullPath, eventArgs.FullPath, _folder.DBOrigin);
                            }
                            else
                            {
                                // This implies the old name wasn't a tmp file
                                FileEntity fe = _db.GetFileLocal(eventArgs.OldFullPath, _folder.DBOrigin);
                                // Not known under the old name (never registered, e.g. a filtered name): add it as new
                                if (fe == null)
                                {
                                    if (_db.AddFileForUpload(eventArgs.FullPath, _folder.DBOrigin) != null)
                                    {
                                        // A new add also grows the size total by the current
                                        // length on disk.
                                        DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(eventArgs.FullPath, fi.Length);
                                        result = true;
                                    }
                                }
                                else if (fe.Status == (long)EntityStatus.Pending)
                                {
                                    // If it was an add that wasn't uploaded yet, just remove the add and create a new add
                                    if ((fe.Operation == (long)SyncOperation.Add))
                                    {
                                        if (_db.Remove(fe))
                                            if (_db.AddFileForUpload(eventArgs.FullPath, _folder.DBOrigin) != null)
                                            {
                                                result = true;
                                            }
                                    }
                                    else if ((fe.Operation == (long)SyncOperation.Rename))
                                        result = _db.ChangeLocalAndRemoteFilename(fe, fi.Name);
                                }
                                else
                                    result = _db.MarkFileForRenameFromLocalPath(eventArgs.OldFullPath, eventArgs.FullPath,
                                        _folder.DBOrigin);
                            }
                        }
                    }
                    else
                    {
                        FolderEntity fe;
                        // Folders are looked up by their old path, because that is the path their
                        // record still holds.
                        fe = _db.GetFolderByLocalPath(eventArgs.OldFullPath, _folder.DBOrigin);
                        // If the folder didn't exist, just make it
                        if (fe == null)
                        {
                            object r = null;
                            // Only the Local and Backup origins add a folder; any other origin
                            // leaves r null and result false.
                            switch (_folder.DBOrigin)
                            {
                                case (int)FolderOrigin.Local:
                                    r = _db.AddFolderLocal(eventArgs.FullPath);
                                    break;
                                case (int)FolderOrigin.Backup:
                                    r = _db.AddFolderForBackup(eventArgs.FullPath);
                                    break;
                            }
                            if (r != null)
                                result = true;
                        }
                        else
                        {
                            if (fe.Status == (long)EntityStatus.Pending)
                            {
                                if (fe.Operation == (long)SyncOperation.Add)
                                {
                                    // A pending add has not reached the remote yet, so its stored
                                    // paths are rewritten in place. The remote path is generated
                                    // from the new local path without the root.
                                    fe.LocalPath = eventArgs.FullPath;
                                    fe.RemotePath = DataModelUtilities.GenerateRemotePathOptionallyWithRoot(eventArgs.FullPath, false);
                                    result = _db.Update(fe, new string[2] { "localpath", "remotepath" });
                                }
                                else if (fe.Operation == (long)SyncOperation.Rename)
                                    result = _db.ChangeLocalAndRemoteFolder(fe, eventArgs.FullPath, _folder.DBOrigin);
                            }
                            else
                                result = _db.MarkFolderForRenameFromLocalPath(eventArgs.OldFullPath,
                                    eventArgs.FullPath, _folder.DBOrigin);

                            // When a renamed backup folder is itself a watcher root, the watcher
                            // record moves to the new path. This monitor is stopped first so the
                            // old watcher is disposed, and the folder's Path is updated before
                            // Start is called with the same queue, so later lookups use the new
                            // location.
                            if (result && _folder.DBOrigin == (int)FolderOrigin.Backup)
                            {
                                WatcherEntity we = _db.GetWatcher(eventArgs.OldFullPath);
                                if (we != null)
                                {
                                    Stop();
                                    _db.RemoveWatcher(eventArgs.OldFullPath);
                                    _db.AddWatcher(eventArgs.FullPath);
                                    _folder.Path = eventArgs.FullPath;
                                    Start(eventArgs.FullPath, this._queue);
                                }

                            }
                        }
                    }
                }

                if (result)
                    DomainDirector.SyncDriveEngine.StartProcessing();
                else
                    Log.LogError("Could not rename " + eventArgs.OldFullPath + " to " + eventArgs.FullPath);
            }
            catch (Exception ex)
            {
                Log.LogError("MarkForRename", ex);
            }

            // Logged after the try finishes or an exception is caught; the early return for a
            // vanished path skips it.
            Log.LogInformation("Leaving MarkForRename - From " + eventArgs.OldFullPath + " to " + eventArgs.FullPath);
        }

        /// <summary>
        /// Only checks the disk at the time of the call; a path removed since the event reads as
        /// not a folder.
        /// </summary>
        private bool IsFolder(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        /// <summary>
        /// The buffer passes its item as an object, so the path is recovered with ToString before
        /// the recursive walk.
        /// </summary>
        private void AddFolderToBackupSet(object path)
        {
            AddFolderToBackupSet(new DirectoryInfo(path.ToString()));
        }

        /// <summary>
        /// Walks the tree depth first: it adds every file as a backup upload before descending into
        /// each subdirectory. Folders themselves get no record here, and the result of each
        /// AddFileForUpload is not checked.
        /// </summary>
        private void AddFolderToBackupSet(DirectoryInfo path)
        {
            var files = path.GetFiles();
            foreach (var file in files)
            {
                _db.AddFileForUpload(file.FullName, (int)FolderOrigin.Backup);
            }

            {
                var dirs = path.GetDirectories();
                foreach (var dir in dirs)
                {
                    AddFolderToBackupSet(dir);
                }
            }
        }
    }
}
