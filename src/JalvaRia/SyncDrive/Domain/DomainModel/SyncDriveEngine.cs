/*
 * Keeps local watched folders and a remote Vault in step, using database rows for files and
 * folders whose status and operation fields serve as work queues. A low-priority monitor thread,
 * woken through a manual-reset event, runs passes that handle the sync origin and then the backup
 * origin. Each pass runs temp-file handling, remote deletes, renames, uploads, then downloads and
 * local deletes. Every step reads the shared _origin and _workingRepository fields, so both are
 * set before each pass. A timer-driven polling thread walks the Vault for changes since a
 * watermark and wakes the monitor when it moves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Timers;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Engine works as follows.
    /// Database monitor waits for pending events from the DB
    /// Whenever there is an event, it starts processing it
    /// The events are processed first for the sync origin (SQLDB_ORIGIN_SYNC) and then for the backup origin (SQLDB_ORIGIN_BACKUP)
    /// The process for each origin is:
    /// 1 process temp files (ProcessTempFiles)
    /// 2 delete remote files and folders
    /// 3 rename remote renaming needed files and folders
    /// 4 upload any new folders and files
    /// 5 download new files and delete any local files and folders that are no longer synced
    /// 6 and loop round starting with 1
    /// </summary>
    public class SyncDriveEngine : IFeatureManager, IDisposable
    {
        #region Declarations
        // database provider
        private IDBProvider _db;
        // vault provider
        private IVaultProvider _vault;
        // auth
        private UserAuth _auth;
        // VaultPollingPeriod
        private int _pollPeriod;

        // database monitor thread
        private Thread _monitorThread;
        /// <summary>
        /// Gate for the monitor loop in DoWork: while it is set, WaitOne returns at once and passes
        /// repeat. StartProcessing and Continue set it when work is pending; Continue and
        /// StopProcessing reset it. Being manual-reset, one Set lets any number of waits through
        /// until something resets it, unlike an auto-reset event, which would release a single
        /// wait.
        /// </summary>
        internal ManualResetEvent _startProcessingEvent = new ManualResetEvent(false);


        // origin to check when doing DeleteRemote, DeleteLocal... Sync or Backup operations
        private Repository _workingRepository = null;
        // on ProcessDatabaseChanges updates origin to SQLDB_ORIGIN_SYNC or SQLDB_ORIGIN_BACKUP
        private long _origin = 0;

        // vault polling thread
        private Thread _vaultpollingThread;

        // filestream to download a file
        private FileStream _downloadfs;

        // registry wrapper
        private IRegistryProvider _registryHandler;
        // Last time the usage was broadcast
        private DateTime _lastUsageBroadcast = DateTime.Now;
        // pointer to the VaultWalker
        private VaultWalker _delta;
        // timer for vault polling
        private System.Timers.Timer _timerVaultPolling = null;

        // indicates if the connection is lost
        private bool _connectionlost = false;

        // this timestamp represents the last time that we checked the Vault about any changes into the folders of the user
        // initially it is set to 1st Jan 2000
        private DateTime lastModified = new DateTime (2000, 1, 1);

        #endregion

        #region Properties
        /// <summary>
        /// Write-only; it must be assigned, here or through Activate, before Auth is set, because
        /// the Auth setter calls the vault at once.
        /// </summary>
        internal IVaultProvider Vault { set { _vault = value; } }

        /// <summary>
        /// Setting the user also fetches the current usage from the Vault, so _vault must already
        /// be non-null. A failing GetUsage call propagates to the caller and leaves _auth replaced
        /// but CurrentUsage unchanged.
        /// </summary>
        public UserAuth Auth
        {
            set
            {
                _auth = value;
                CurrentUsage = _vault.GetUsage(_auth.lcid, false);
            }
        }
        /// <summary>
        /// Last usage snapshot. BroadcastUsage replaces it only when allowed or total differ, and
        /// CheckForFreeSpaceAndUpdateVaultNoSpaceErrors uses its total as the upload budget; a null
        /// snapshot skips that check.
        /// </summary>
        public Usage CurrentUsage { get; set; }
        /// <summary>
        /// Checked by every queue loop and by the download copy loop. It is set true only by
        /// StopProcessing and cleared again by StartProcessing and Initialize.
        /// </summary>
        public bool IsExiting { get; private set; }
        /// <summary>
        /// True only after Activate has validated all its dependencies; StartProcessing,
        /// ProcessDatabaseChanges and StartPollingTheVault do no work until it is set.
        /// </summary>
        public bool Activated  { get; private set; }

        /// <summary>
        /// Repositories whose name is passed to every Vault call; Activate loads both from
        /// DomainDirector.WatchedFoldersCollection and refuses nulls.
        /// </summary>
        public Repository SyncRespository { get; set; }
        public Repository BackupRespository { get; set; }

        public IDBProvider DB
        {
            get
            {
                return _db;
            }
            set
            {
                _db = value;
            }
        }
        #endregion

        #region Events
        public delegate void UsageChanged(Usage usage);
        /// <summary>
        /// Raised from HandleUsageChanged after the minifilter manager has been given the new
        /// usage.
        /// </summary>
        public event UsageChanged OnUsageChanged;
        
        public delegate void ChangeProcessingStarted();
        /// <summary>
        /// Raised at the start of each ProcessDatabaseChanges pass, before any queue is worked, and
        /// by RaiseChangeProcessingStarted.
        /// </summary>
        public event ChangeProcessingStarted OnChangeProcessingStarted;

        public delegate void OutOfSpaceDetected(string filename);
        /// <summary>
        /// Receives the local file name of an upload refused with DVVaultNoSpaceException, after
        /// its row has been marked as an error.
        /// </summary>
        public event OutOfSpaceDetected OnOutOfSpaceDetected;

        public delegate void ConnectionLost();
        /// <summary>
        /// Raised by PollTheVault when the server is unreachable, paired with OnConnectionRestored
        /// on the next poll that completes, and by the Raise methods below.
        /// </summary>
        public event ConnectionLost OnConnectionLost;
        public delegate void ConnectionRestored();
        public event ConnectionRestored OnConnectionRestored;

        public delegate void FileDownloaded();
        /// <summary>
        /// Raised after each download completes and its row is stored as synced; it is not raised
        /// for failed or interrupted downloads.
        /// </summary>
        public event FileDownloaded OnFileDownloaded;
        #endregion

        #region Constructors
        public SyncDriveEngine ()
        {
            // A new engine stays inert until Activate succeeds.
            Activated = false;
        }
        #endregion

        #region Engine Lifecycle Methods

        public string Title
        {
            get { return "Database Monitor"; }
        }

        /// <summary>
        /// Stores every dependency first and validates afterwards, so a thrown
        /// ArgumentNullException leaves the fields assigned but Activated false. The repositories
        /// are not taken as arguments; they are read from DomainDirector.WatchedFoldersCollection,
        /// which must already hold both. Because Initialize resets Activated to false, Initialize
        /// has to run before Activate, not after it.
        /// </summary>
        public void Activate (int pollPeriod, IDBProvider db, IVaultProvider vault, IRegistryProvider registryHandler, UserAuth auth)
        {
            _db = db;
            _vault = vault;
            _registryHandler = registryHandler;
            _auth = auth;
            SyncRespository = DomainDirector.WatchedFoldersCollection.SyncRepository;
            BackupRespository = DomainDirector.WatchedFoldersCollection.BackupRepository;

            _pollPeriod = pollPeriod;

            if (_db == null)
            {
                throw new ArgumentNullException("SyncDriveEngine database");
            }
            if (_vault == null)
            {
                throw new ArgumentNullException("SyncDriveEngine vault");
            }
            if (_registryHandler == null)
            {
                throw new ArgumentNullException("SyncDriveEngine registry settings");
            }
            if (_auth == null)
            {
                throw new ArgumentNullException("SyncDriveEngine user auth");
            }
            if (SyncRespository == null)
            {
                throw new ArgumentNullException("SyncDriveEngine sync repository");
            }
            if (BackupRespository == null)
            {
                throw new ArgumentNullException("SyncDriveEngine backup repository");
            }

            Activated = true;
        }

        /// <summary>
        /// Only resets the two flags; the observable and observer arguments are not read here.
        /// </summary>
        public void Initialize (IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            IsExiting = false;
            Activated = false;
        }

        /// <summary>
        /// Writes nothing to the writer.
        /// </summary>
        public void StatusQuery (TextWriter writer)
        {
        }

        /// <summary>
        /// Creates the monitor thread on the first call and only sets the event on later ones, so
        /// repeated calls, such as one per Vault poll that finds changes, never start a second
        /// monitor. Nothing happens when the engine is not activated or
        /// DomainDirector.NetworkAccessManager forbids network access.
        /// </summary>
        public void StartProcessing ()
        {
            if (Activated && DomainDirector.NetworkAccessManager.AllowNetworkAccess)
            {   // if this class has been activated
                IsExiting = false;
                Log.LogDebug0("DataBaseMonitor.StartMonitoring");
                if (_monitorThread == null)
                {
                    // Lowest-priority background thread, so it does not keep the process alive on
                    // exit.
                    _monitorThread = new Thread(DoWork);
                    _monitorThread.Name = "Database Monitor thread";
                    _monitorThread.Priority = ThreadPriority.Lowest;
                    _monitorThread.IsBackground = true;
                    _monitorThread.Start();
                    Log.LogDebug1(_monitorThread.Name);
                }
                _startProcessingEvent.Set();
            }
        }

        /// <summary>
        /// The order matters. IsExiting is raised first so loops that check it stop, the event is
        /// reset so a restarted thread would block, the Vault walk and open Vault streams are cut,
        /// and only then are rows left in progress reset so the next start finds them queued again.
        /// </summary>
        public void StopProcessing ()
        {
            if (_monitorThread != null)
            {
                IsExiting = true;
                _monitorThread.Abort();
                _monitorThread = null;
            }
            _startProcessingEvent.Reset();

            // Abort communication with the Vault if there is any ongoing
            if (_delta != null)
            {
                _delta.Stop = true; // it might abort itself before sending this signal
                _delta.Dispose();
                _delta = null;
            }

            if (_vault != null)
            {
                _vault.CloseActiveStreams();
            }
            ResetAllInProgressOperations();
        }

        /// <summary>
        /// Decides whether the monitor loops again. It empties the provider queue buffer, then asks
        /// the database whether any operation is pending, which also fills the given set with local
        /// folders; the storage-limit flag is passed along. Pending work keeps the event set so
        /// DoWork runs another pass straight away; otherwise the event is reset and DoWork blocks
        /// until StartProcessing sets it. A missing database just resets the event.
        /// </summary>
        private void Continue(ref HashSet<string> folders)
        {
            DomainDirector.ProviderManager.Queue.EmptyBuffer();

            if (_db == null)
            {
                _startProcessingEvent.Reset();
                return;
            }
            if (!_db.AreTherePendingOperations(ref folders, DomainDirector.MinifilterCommsManager.IsVaultStorageLimitReached))
            {
                Log.LogDebug0("DataBaseMonitor.Continue: no pending operations");
                _startProcessingEvent.Reset();
            }
            else
            {
                _startProcessingEvent.Set(); // do it again...
            }
        }
        #endregion

        #region Database Monitoring Methods
        /// <summary>
        /// DoWork is the method in charge of starting to process all desired changes applied to
        /// the contents of the sync folders: a polling system monitors events in the database
        /// that represents actions performed on the local filesystem. The actions to be performed are dependent
        /// on the value of the Operation field: DELETE, RENAME, SYNC...
        /// </summary>
        internal void DoWork ()
        {
            // Each wake-up builds a fresh folder set, refreshes the event through Continue, and
            // returns when StopProcessing has raised IsExiting; otherwise it runs one full pass.
            // The Continue after the pass decides, through the event, whether the next WaitOne
            // returns at once or blocks.
            while (_startProcessingEvent.WaitOne())
            {
                HashSet<string> localFoldersToBeProcessed = new HashSet<string>();
                Continue (ref localFoldersToBeProcessed);
                if (IsExiting)
                {
                    Log.LogDebug0("DataBaseMonitor.DoWork: exiting");
                    return;
                }

                ProcessDatabaseChanges(ref localFoldersToBeProcessed);
 
                Continue(ref localFoldersToBeProcessed);
            }
        }

        /// <summary>
        /// Runs one pass over both origins. Assembled-job checks bracket the pass, usage is
        /// refreshed, and listeners are told a pass began. For each origin, _origin and
        /// _workingRepository are set together before Process, because every step reads them to
        /// choose rows and the target repository; setting them out of step would send one origin's
        /// rows to the other repository.
        /// </summary>
        private void ProcessDatabaseChanges(ref HashSet<string> foldersToBeProcessed)
        {
            if (!IsExiting && Activated)
            {
                CheckAssembledFiles();
                BroadcastUsage(true);

                if (OnChangeProcessingStarted != null)
                {
                    OnChangeProcessingStarted();
                }

                Log.LogDebug0("DataBaseMonitor.ProcessDatabaseChanges");
                _origin = Converters.SQLDB_ORIGIN_SYNC;
                _workingRepository = this.SyncRespository;
                Process();
                // Stored after the sync origin only, before the backup pass; PollTheVault reads
                // this value as the start time it hands to the VaultWalker.
                _registryHandler.LastVaultModified = DateTime.Now; // set the timeframe for the Vault polling for changes to be done by me
                
                _origin = Converters.SQLDB_ORIGIN_BACKUP;
                _workingRepository = this.BackupRespository;
                Process();

                // whenever a filesystem change occurs, assume that the folder is deleted, and check if something has removed it or not.
                UpdateFolderStatuses(ref foldersToBeProcessed);

                // Runs after both origins, so uploads still queued are checked against the usage
                // total.
                CheckForFreeSpaceAndUpdateVaultNoSpaceErrors();
                
                CheckAssembledFiles();
            }
        }

        /// <summary>
        /// Temp-file handling comes first so renamed temp rows are queued under their real names,
        /// deletions and renames reach the Vault before uploads, and downloads and local deletions
        /// run last. Sync always queries the sync origin, whatever _origin holds.
        /// </summary>
        private void Process()
        {
            ProcessTempFiles();
            Delete();
            Rename();
            Upload();
            Sync();
        }
        #endregion

        #region Rename Actions
        internal void Rename()
        {
            // Folders are renamed before files. Each loop re-queries the database after every
            // item, so it ends once no row of the current origin is left in rename status, or when
            // IsExiting is set.
            RenameFolders();
            RenameFiles();
        }

        internal void RenameFiles()
        {
            // A handled row must leave rename status, otherwise GetNextFile would return it again;
            // Rename(FileEntity) either changes the status or removes the row on every path.
            FileEntity file = _db.GetNextFile(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_RENAME, _origin);
            while (file != null && !IsExiting)
            {
                Rename(file);
                file = _db.GetNextFile(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_RENAME, _origin);
            }
        }

        internal void Rename(FileEntity file)
        {
            // Additional1 holds the old remote name and Remote the new one, as the Vault call and
            // log show; a row missing either, or whose parent has no remote path, is dropped from
            // the database. The status is written as in progress before the call so the shell can
            // show it, and the final update writes status and RemoteUpdate together whether or not
            // the rename succeeded.
            if (file.Parent.RemotePath.Length > 0 && file.Remote.Length > 0 && file.Additional1.Length > 0)
            {
                file.Status = Converters.SQLDB_STATUS_UNKNOWN;
                VaultFile renameResp;
                try
                {
                    file.Status = Converters.SQLDB_STATUS_PROGRESS;
                    _db.Update(file, new string[] { SQLDBEntityFactory.ENTITY_FILE_STATUS });
                    UpdateFileExplorer(Path.Combine(file.Parent.LocalPath, file.Local));
                    Log.LogInformation("Renaming " + file.Parent.RemotePath + "/" + file.Additional1 + " to " + file.Remote);
                    renameResp = _vault.RenameFile(_auth.lcid, _workingRepository.name, file.Parent.RemotePath, file.Additional1, file.Remote);
                    file.Status = Converters.SQLDB_STATUS_SYNCED;
                    Log.LogInformation("Renamed " + file.Parent.RemotePath + "/" + file.Additional1 + " to " + file.Remote);
                    // Keeps the Vault's new version timestamp on the row.
                    file.RemoteUpdate = renameResp.versionCreated;
                }
                catch (Exception e)
                {
                    Log.LogError("Failed to rename " + file.Parent.RemotePath + "/" + file.Additional1 + " to " + file.Remote, e);
                    file.Status = 4;
                    _db.Update(file, new string[] { SQLDBEntityFactory.ENTITY_FILE_STATUS });
                    UpdateFileExplorer(Path.Combine(file.Parent.LocalPath, file.Local));
                }
                _db.Update(file, new string[] { SQLDBEntityFactory.ENTITY_FILE_STATUS, SQLDBEntityFactory.ENTITY_FILE_REMOTEUPDATE });
                string file_fullname = Path.Combine(file.Parent.LocalPath, file.Local);
                Log.LogDebug0("Rename(DBFile): About to call UpdateFileExplorer(" + file_fullname + ")");
                UpdateFileExplorer(file_fullname);
            }
            else
            {
                Log.LogDebug0("Rename: Deleting " + file.Local + " from database, as it has not been synced with database");
                _db.Remove(file);
            }
        }

        internal void Rename(FolderEntity folder)
        {
            // Additional1 carries the old remote path and RemotePath the new one. Success and
            // failure both end with the folder synced, Additional1 cleared and the operation set
            // to none; only a success stores a new RemoteUpdate. A folder missing either path is
            // simply marked synced, so RenameFolders never returns it again.
            if (folder.RemotePath.Length > 0 && folder.Additional1.Length > 0)
            {
                Log.LogInformation("Renaming " + folder.Additional1 + " to " + folder.RemotePath);
                try
                {
                    folder.Status = Converters.SQLDB_STATUS_PROGRESS;
                    _db.UpdateFolderStatus(folder);
                    VaultFolder r = _vault.RenameFolder(_auth.lcid, _workingRepository.name, folder.Additional1, folder.RemotePath);
                    folder.Status = Converters.SQLDB_STATUS_FOLDER_SYNCED;
                    folder.Additional1 = "";
                    folder.Operation = Converters.SQLDB_OPERATION_NONE;
                    folder.RemoteUpdate = r.versionCreated;
                }
                catch (Exception)
                {
                    Log.LogDebug0("Failed to rename " + folder.Additional1 + " to " + folder.RemotePath);
                    folder.Additional1 = "";
                    folder.Operation = Converters.SQLDB_OPERATION_NONE;
                    folder.Status = Converters.SQLDB_STATUS_FOLDER_SYNCED;
                }
                // UpdateFromRename writes only the listed columns; its result only chooses which
                // log line is written.
                if (!_db.UpdateFromRename(folder, new string[] { SQLDBEntityFactory.ENTITY_FOLDER_STATUS, SQLDBEntityFactory.ENTITY_FOLDER_ADDITIONAL1, SQLDBEntityFactory.ENTITY_FOLDER_OPERATION, SQLDBEntityFactory.ENTITY_FOLDER_REMOTEUPDATE }))
                {
                    Log.LogError("Can't update folder");
                }
                else
                {
                    Log.LogDebug0("Updated folder");
                }
            }
            else
            {
                folder.Operation = Converters.SQLDB_OPERATION_NONE;
                folder.Status = Converters.SQLDB_STATUS_FOLDER_SYNCED;
                _db.UpdateFromRename(folder, new string[] { SQLDBEntityFactory.ENTITY_FOLDER_STATUS, SQLDBEntityFactory.ENTITY_FOLDER_OPERATION });
            }
        }

        internal void RenameFolders()
        {
            FolderEntity folder = _db.GetNextFolder(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_RENAME, _origin, Converters.SQLDB_IFOLDER_NOCHECK);
            while (folder != null && !IsExiting)
            {
                Rename(folder);
                folder = _db.GetNextFolder(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_RENAME, _origin, Converters.SQLDB_IFOLDER_NOCHECK);
            }
        }

        /// <summary>
        /// Shorthand for a notification about a file rather than a folder.
        /// </summary>
        private void UpdateFileExplorer(string file)
        {
            UpdateFileExplorer(file, false);
        }

        /// <summary>
        /// Tells the Windows shell an item changed so Explorer redraws it. The path is copied into
        /// unmanaged UTF-16 memory, which SHCNF_PATHW expects, and freed after the call returns;
        /// for folders SHCNE_RENAMEFOLDER is sent with the same path as both old and new name.
        /// </summary>
        public void UpdateFileExplorer(string file, bool isFolder)
        {
            IntPtr FilenamePtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(file);
            if (isFolder == false)
            {
                Imports.SHChangeNotify(Imports.HChangeNotifyEventID.SHCNE_ATTRIBUTES /* File Attributes changed */ , Imports.HChangeNotifyFlags.SHCNF_PATHW, FilenamePtr, IntPtr.Zero);
            }
            else
            {
                Imports.SHChangeNotify(Imports.HChangeNotifyEventID.SHCNE_RENAMEFOLDER, Imports.HChangeNotifyFlags.SHCNF_PATHW, FilenamePtr, FilenamePtr);
            }
            System.Runtime.InteropServices.Marshal.FreeHGlobal(FilenamePtr);
        }
        #endregion

        #region Upload Actions
        // this method changes files that are ready for upload, so that if they have been renamed then the sync engine
        // will rename the renamed entries as well. Old tmp file entries are deleted, a rename is a delete and a create
        private void ProcessTempFiles()
        {
            // Collects all temp-file rows into one list before handling any, so rows removed or
            // renamed while looping do not disturb the iteration; each is matched against rows of
            // the current _origin.
            List<FileEntity> tmpFiles = new List<FileEntity>();
            _db.GetTempFilesForProcessing(ref tmpFiles);
            foreach (FileEntity tmpfile in tmpFiles)
            {
                ProcessTempFile(tmpfile, _origin);
            }
        }
        
        internal void ProcessTempFile(FileEntity file, long origin)
        {
            // Handles a temp row whose Additional1 is the TEMP_FILE_RENAME marker followed by a
            // path, here oldName. When no row exists for that path, the temp row is renamed in the
            // database to the file name of oldName and queued for upload. When one exists and is
            // not in progress, it takes the temp row's size and time, is queued for upload, and
            // the temp row is deleted; an in-progress row is left alone. Rows without the marker
            // are ignored.
            if (file.Additional1.Contains(Converters.TEMP_FILE_RENAME))
            {
                // Example: with Additional1 holding the marker followed by C:\Docs\a.txt, oldName
                // becomes C:\Docs\a.txt, and FileInfo.Name below gives a.txt.
                string oldName = file.Additional1.Substring(Converters.TEMP_FILE_RENAME.Length);
                FileEntity oldFile = null;
                oldFile = _db.GetFileLocal(oldName, origin);

                if (oldFile == null)
                {
                    Log.LogDebug0("ProcessTempFile: No entry in DB renaming tmp.");
                    FileInfo fInfo = new FileInfo(oldName);
                    // change old file location to new location
                    if (_db.ChangeLocalAndRemoteFilename(file, fInfo.Name))
                    {
                        file.Local = fInfo.Name;
                        file.Additional1 = "";
                        file.Operation = Converters.SQLDB_OPERATION_UPLOAD;
                        file.Status = Converters.SQLDB_STATUS_UPLOAD;
                        _db.Update(file, new string[] { SQLDBEntityFactory.ENTITY_FILE_ADDITIONAL, SQLDBEntityFactory.ENTITY_FILE_OPERATION, SQLDBEntityFactory.ENTITY_FILE_STATUS });
                        UpdateFileExplorer(oldName);
                    }
                }
                else
                {
                    if (oldFile.Status != Converters.SQLDB_STATUS_PROGRESS)
                    {
                        Log.LogDebug0("PreprocessUpload: entry in DB setting for upload.");
                        oldFile.Operation = Converters.SQLDB_OPERATION_UPLOAD;
                        oldFile.Status = Converters.SQLDB_STATUS_UPLOAD;
                        oldFile.Length = file.Length;
                        oldFile.LastUpdate = file.LastUpdate;
                        _db.Update(oldFile, new string[] { SQLDBEntityFactory.ENTITY_FILE_LASTUPDATE, SQLDBEntityFactory.ENTITY_FILE_STATUS, SQLDBEntityFactory.ENTITY_FILE_OPERATION, SQLDBEntityFactory.ENTITY_FILE_SIZE });
                        // We can remove the entry corresponding to the temporal file entry (specified in the AdditionalFiles field)
                        _db.Remove(file);
                    }
                    else
                    {
                        Log.LogDebug0("PreprocessUpload: entry in DB already set for remote deletion.");
                    }
                    UpdateFileExplorer(oldFile.Local);
                }
            }
        }

        internal void Upload()
        {
            // Drains the folder upload queue of the current origin first, then the file queue.
            // Both loops stop when IsExiting is set or the minifilter manager reports the Vault
            // storage limit; a row whose local item has gone is removed instead of uploaded, which
            // also takes it off the queue. Pending chunked-upload jobs are checked after every
            // item, so finished jobs are settled while a long queue is worked.
            FolderEntity folder = _db.GetNextFolder(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_UPLOAD, _origin, Converters.SQLDB_IFOLDER_NOCHECK);
            while (folder != null && !IsExiting && !DomainDirector.MinifilterCommsManager.IsVaultStorageLimitReached)
            {
                if (new DirectoryInfo(folder.LocalPath).Exists)
                {
                    Upload(folder);
                }
                else
                {
                    Log.LogDebug2("Removing folder from DB: " + folder.LocalPath);
                    _db.RemoveFolder(folder.RowId);
                }
                folder = _db.GetNextFolder(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_UPLOAD, _origin, Converters.SQLDB_IFOLDER_NOCHECK);
                CheckAssembledFiles();
            }

            FileEntity file = _db.GetNextFile(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_UPLOAD, _origin);
            while (file != null && !IsExiting && !DomainDirector.MinifilterCommsManager.IsVaultStorageLimitReached)
            {
                string filename = Path.Combine(file.Parent.LocalPath, file.Local);
                if (new FileInfo(filename).Exists)
                {
                    Upload(file);
                    // Usage is refetched after each file, so the minifilter manager and listeners
                    // see usage change as files go up.
                    BroadcastUsage(true);
                }
                else
                {
                    Log.LogDebug2("Removing file from DB: " + filename);
                    _db.Remove(file);
                }
                file = _db.GetNextFile(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_UPLOAD, _origin);
                CheckAssembledFiles();
            }
        }

        private void Upload(FolderEntity folder)
        {
            // Creates one remote folder from RemotePath: the text after the last slash is the
            // name, and everything up to and including that slash is the parent. Example:
            // /Docs/Work gives idx 5, folderName Work and parent /Docs/. The row shows in progress
            // during the call; success clears the operation, stores RemoteUpdate and marks it
            // synced, while any exception removes the row.
            try
            {
                DirectoryInfo d = new DirectoryInfo(folder.LocalPath);
                if (d.Exists)
                {
                    int idx = folder.RemotePath.LastIndexOf('/');
                    if (idx == -1)
                    {
                        Log.LogError("No / found in folder.RemotePath - " + folder.RemotePath);
                        _db.RemoveFolder(folder.RowId);
                    }

                    if (idx == (folder.RemotePath.Length - 1))
                    {
                        Log.LogError("Unexpected - Last character is / - " + folder.RemotePath);
                        _db.RemoveFolder(folder.RowId);
                    }

                    folder.Status = Converters.SQLDB_STATUS_PROGRESS;
                    _db.SetFolderStatus(folder);
                    UpdateFileExplorer(folder.LocalPath, true);

                    int len = folder.RemotePath.Length - idx - 1;
                    string folderName = folder.RemotePath.Substring(idx + 1, len);
                    string parent = folder.RemotePath.Substring(0, idx + 1);

                    VaultFolder vf = _vault.CreateFolder(_auth.lcid, _workingRepository.name, parent, folderName);
                    if (vf == null)
                    {  // CreateFolder returns NULL when a folder with the same name already exists
                        folder.Status = Converters.SQLDB_STATUS_FOLDER_CREATE_ERROR;
                        _db.UpdateFolderStatus(folder);
                        UpdateFileExplorer(folder.LocalPath, true);
                    }
                    else
                    {
                        folder.Operation = Converters.SQLDB_OPERATION_NONE;
                        folder.RemoteUpdate = vf.versionCreated;
                        _db.Update(folder, new string[] { SQLDBEntityFactory.ENTITY_FOLDER_OPERATION, SQLDBEntityFactory.ENTITY_FOLDER_REMOTEUPDATE });

                        folder.Status = Converters.SQLDB_STATUS_FOLDER_SYNCED;
                        _db.SetFolderStatus(folder);
                        UpdateFileExplorer(folder.LocalPath, true);
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError("Engine.Upload(DBFolder) - Exception caught - " + e.ToString());

                if (folder != null && folder != null)
                {
                    _db.RemoveFolder(folder.RowId);
                }
            }
        }

        private string GetRemotePath(string parent)
        {
            // A non-empty parent is returned unchanged. Only an empty one is rewritten according
            // to _origin: the sync case finds no colon and yields an empty path, the backup case
            // yields a single slash, and any other origin keeps it empty.
            string tmp = parent;
            if (tmp.Length == 0)
            {
                switch (_origin)
                {
                    case Converters.SQLDB_ORIGIN_SYNC:
                        int sep = tmp.IndexOf(':');
                        if (sep > 0)
                        {
                            tmp = tmp.Substring(sep + 1);
                        }
                        tmp = tmp.Replace("\\", "/");
                        break;
                    case Converters.SQLDB_ORIGIN_BACKUP:
                        tmp = "/" + tmp.Replace(':', '\\');
                        break;
                }
                tmp = tmp.Replace("\\", "/");
            }
            return tmp;
        }

        private void CheckAssembledFiles()
        {

            // Settles chunked uploads that the Vault assembles as a job. When CheckAssembledFile
            // reports that a job failed, the job row is dropped and the file is set back to upload
            // status, so the next Upload pass sends it again. Jobs still running are left for a
            // later call, and any database error is logged and ends this round.
            if (_db != null)
            {
                try
                {
                    List<PendingUploadEntity> dbPendingUploads = _db.GetPendingUploads();
                    if (dbPendingUploads != null)
                    {
                        foreach (PendingUploadEntity dbPendingUpload in dbPendingUploads)
                        {
                            if (CheckAssembledFile(dbPendingUpload))
                            {
                                // the job failed: forget it and upload the file again
                                _db.RemoveJob(dbPendingUpload.Parent);
                                FileEntity failed = _db.GetFile(dbPendingUpload.Parent);
                                if (failed != null)
                                {
                                    _db.UpdateStatus(failed, Converters.SQLDB_STATUS_UPLOAD);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError("CheckAssembledFiles failed - ", ex);
                }
            }
        }

        private bool CheckAssembledFile(PendingUploadEntity dbPendingUpload)
        {
            // Looks the job up by the pending row's Rel and the file by its Parent, the file row
            // id stored through AddPendingUpload. On success it reads the assembled file's
            // checksum and version from the repository of the file's origin, removes the job and
            // marks the file synced with no operation. It returns true only for error or cancelled
            // jobs or an exception; success and other statuses return false.
            bool deletePendingUpload = false;
            if (_db != null)
            {
                try
                {
                    Log.LogDebug2("Checking job: " + dbPendingUpload.Rel);
                    Job job = _vault.GetJob(_auth.lcid, dbPendingUpload.Rel);
                    if (job != null)
                    {
                        Log.LogDebug2("Found job: " + dbPendingUpload.Rel + ", status is " + job.status);
                        if (job.status == "success")
                        {
                            Log.LogDebug2("Job: " + dbPendingUpload.Rel + "- setting parent to synced");
                            FileEntity dbParent = _db.GetFile(dbPendingUpload.Parent);
                            string repository = "";
                            switch (dbParent.Origin)
                            {
                                case Converters.SQLDB_ORIGIN_SYNC:
                                    repository = this.SyncRespository.name;
                                    break;
                                case Converters.SQLDB_ORIGIN_BACKUP:
                                    repository = this.BackupRespository.name;
                                    break;
                                default:
                                    Log.LogError("Invalid or no  origin");
                                    break;
                            }
                            if (dbParent != null)
                            {
                                VaultFile vaultFileMetadata = _vault.GetFileMetadata(_auth.lcid, repository, dbParent.Parent.RemotePath, dbParent.Remote, false);
                                _db.RemoveJob(dbParent.RowId);
                                dbParent.Hash = vaultFileMetadata.checksum;
                                dbParent.RemoteUpdate = vaultFileMetadata.versionCreated;
                                dbParent.Status = Converters.SQLDB_STATUS_SYNCED;
                                dbParent.Operation = Converters.SQLDB_OPERATION_NONE;
                                _db.Update(dbParent, new string[] { SQLDBEntityFactory.ENTITY_FILE_OPERATION, SQLDBEntityFactory.ENTITY_FILE_STATUS, SQLDBEntityFactory.ENTITY_FILE_HASH, SQLDBEntityFactory.ENTITY_FILE_REMOTEUPDATE });
                                UpdateFileExplorer(Path.Combine(dbParent.Parent.LocalPath, dbParent.Local));
                            }
                        }
                        else if (job.status == "error" || job.status == "cancelled")
                        {
                            Log.LogWarning ("Error handling job: " + dbPendingUpload.Rel + ": " + job.status);
                            deletePendingUpload = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogError("Exception handling job: " + dbPendingUpload.Rel, e);
                    deletePendingUpload = true;
                }
            }
            return deletePendingUpload;
        }

        private bool GetDelta(FileEntity file, ref long delta)
        {
            // Reads a size delta stored as text in Additional1 and clears the field. It returns
            // true whenever Additional1 is non-empty, even when parsing fails, in which case delta
            // stays 0. Example: Additional1 holding 4096 gives delta 4096 and true; an empty field
            // gives 0 and false, so Upload falls back to the file length.
            bool gotDelta =  false;
            delta = 0;
            if (!string.IsNullOrEmpty(file.Additional1))
            {
                gotDelta = true;
                try
                {
                    delta = Convert.ToInt64(file.Additional1);
                    file.Additional1 = "";
                    _db.Update(file, new string[]{ SQLDBEntityFactory.ENTITY_FILE_ADDITIONAL});
                }
                catch (Exception)
                {
                }
            }
            return gotDelta;
        }

        private void Upload(FileEntity file)
        {
            // Sends one file to the current repository. A file the Vault already holds with the
            // same checksum, or whose assembly job is still pending, is marked synced without a
            // transfer; a file that would exceed the usage level is left as it is. Files below
            // ChunkThreshold go up in one call; larger ones go through CreateFileChunked, which
            // returns either a file collection or a Job the Vault assembles later.
            string filename = null;
            if (ShouldUploadFile(file))
            {
                if (DomainDirector.MinifilterCommsManager.IsUsageLevelExceeded(file.Length))
                {
                    return;
                }

                filename = Path.Combine(file.Parent.LocalPath, file.Local);

                _db.UpdateStatus(file, Converters.SQLDB_STATUS_PROGRESS);
                UpdateFileExplorer(filename);
                try
                {
                    FilesCollection r = null;
                    string parent = GetRemotePath(file.Parent.RemotePath);
                    FileInfo inf = new FileInfo(filename);
                    if (inf.Length < _vault.ChunkThreshold)
                    {
                        Log.LogInformation("Uploading: " + filename + " to " + parent);
                        r = _vault.CreateFile(_auth.lcid, _workingRepository.name, file.Local, parent, file.Parent.LocalPath, true, "");

                        // Remote name, checksum and version come from the Vault response, and the
                        // parent's remote path is updated in cascade from the returned parentPath,
                        // so later calls use the names the Vault reports.
                        file.Remote = r.files[0].name;
                        file.Hash = r.files[0].checksum;
                        file.Status = Converters.SQLDB_STATUS_SYNCED;
                        file.RemoteUpdate = r.files[0].versionCreated;
                        file.SetLinks(r.files[0].links);
                        _db.UpdateFolderRemotePathCascade(file.Parent, r.files[0].parentPath);
                        _db.Update(file, new string[] { SQLDBEntityFactory.ENTITY_FILE_REMOTE, SQLDBEntityFactory.ENTITY_FILE_HASH, SQLDBEntityFactory.ENTITY_FILE_STATUS, SQLDBEntityFactory.ENTITY_FILE_REMOTEUPDATE });
                        Log.LogInformation("Uploaded: " + filename + " to " + parent);
                    }
                    else
                    {
                        Log.LogInformation("Uploading (chunked): " + filename + " to " + parent);
                        object response = _vault.CreateFileChunked(_auth.lcid, _workingRepository.name, file.Local, parent, file.Parent.LocalPath, true, "", new AsyncUpload(_db, file));
                        if (response == null)
                        {
                            Log.LogInformation("_vault.CreateFileChunked returned empty collection for " + file.Parent.LocalPath + "\\" + file.Local + " - it will be removed from the db");
                            _db.Remove(file);
                            return;
                        }
                        else if (response.GetType() == typeof(FilesCollection))
                        {
                            r = (FilesCollection)response;
                            if (r.files != null && r.files.Length != 1)
                            {
                                throw new Exception("Files collection from upload is malformed");
                            }
                            Log.LogInformation("Uploaded: " + filename + " to " + parent);

                            file.Remote = r.files[0].name;
                            file.Hash = r.files[0].checksum;
                            file.Status = Converters.SQLDB_STATUS_SYNCED;
                            file.RemoteUpdate = r.files[0].versionCreated;
                            file.SetLinks(r.files[0].links);
                            _db.UpdateFolderRemotePathCascade(file.Parent, r.files[0].parentPath);
                            _db.Update(file, new string[] { SQLDBEntityFactory.ENTITY_FILE_REMOTE, SQLDBEntityFactory.ENTITY_FILE_HASH, SQLDBEntityFactory.ENTITY_FILE_STATUS, SQLDBEntityFactory.ENTITY_FILE_REMOTEUPDATE });
                        }
                        else if (response.GetType() == typeof(Job))
                        {
                            // indicates that the file was large and a job to assemble the file was created by the Vault
                            _db.AddPendingUpload(file.RowId, ((Job)response).uid);
                            // Until the job finishes, Remote is set to the local name and the
                            // status to assemble; CheckAssembledFile later fills in hash, version
                            // and the synced status.
                            file.Remote = file.Local;
                            _db.Update(file, new string[] { SQLDBEntityFactory.ENTITY_FILE_REMOTE });
                            _db.UpdateStatus(file, Converters.SQLDB_STATUS_ASSEMBLE);
                        }
                    }
                    long deltaOfFilesOnDiskFromTheVault = 0;
                    // Example: uploading a 10,000-byte file with empty Additional1 changes the
                    // shared delta by -10000; with Additional1 holding 2048 it changes by -2048.
                    // This also runs for the job branch, before assembly finishes.
                    DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(file.Local, GetDelta(file, ref deltaOfFilesOnDiskFromTheVault)? -deltaOfFilesOnDiskFromTheVault: -file.Length);
                    if (filename != null)
                    {
                        UpdateFileExplorer(filename);
                    }
                }
                catch (Exception e)
                {
                    Log.LogError("exception type = " + e.GetType().ToString());
                    if (e.InnerException != null)
                    {
                        Log.LogError("InnerException exception type = " + e.InnerException.GetType().ToString());
                    }
                    else
                    {
                        Log.LogError("NULL InnerException");
                    }

                    // No-space errors are recognised at the top level or one level down in
                    // InnerException. Such files are parked in error status with a marker in
                    // Additional1 so they leave the upload queue, while any other failure puts the
                    // file straight back into it.
                    if (e.GetType() == typeof(DVVaultNoSpaceException) || (e.InnerException != null && e.InnerException.GetType() == typeof(DVVaultNoSpaceException)))
                    {
                        Log.LogError("VaultNoSpaceException detected", e);
                        file.Status = Converters.SQLDB_STATUS_ERROR;
                        file.Additional1 = "VaultNoSpaceException";
                        _db.Update(file, new string[] { SQLDBEntityFactory.ENTITY_FILE_ADDITIONAL, SQLDBEntityFactory.ENTITY_FILE_STATUS });
                        if (OnOutOfSpaceDetected != null)
                        {
                            OnOutOfSpaceDetected(file.Local);
                        }
                    }
                    else
                    {
                        //send it back to the queue
                        _db.UpdateStatus(file, Converters.SQLDB_STATUS_UPLOAD);
                        Log.LogInformation("Upload failed: " + e);
                    }
                }
            }
            else
            {
                // Reached when ShouldUploadFile finds the Vault already matches; no transfer
                // happens and the row leaves the queue.
                _db.UpdateStatus(file, Converters.SQLDB_STATUS_SYNCED);
            }
        }

        /// <summary>
        /// returns true if the file content checksum is different from the one stored
        /// in the vault
        /// returns false otherwise
        /// Remote and parent.RemotePath need to be defined
        /// </summary>
        internal bool ShouldUploadFile(FileEntity file)
        {
            // Without a remote name or parent remote path the file has never been uploaded, so it
            // must be. Any error fetching metadata or hashing also answers true, so doubt leads to
            // an upload. Example: matching checksums return false and Upload just marks the row
            // synced.
            if (file.Remote.Length > 0 && file.Parent.RemotePath.Length > 0)
            {
                try
                {
                    if (_db.GetPendingUploadByParent(file.RowId) != null)
                    {
                        return false;
                    }

                    VaultFile rv = _vault.GetFileMetadata(_auth.lcid, _workingRepository.name, file.Parent.RemotePath, file.Remote, false);
                    string path = Path.Combine(file.Parent.LocalPath, file.Local);
                    return rv.checksum != _vault.CalculateChecksum(path);
                }
                catch (Exception)
                {
                    return true;
                }
            }
            return true;
        }
        #endregion

        #region Delete Actions
        internal void Delete()
        {
            // File rows are handled before folder rows.
            DeleteRemoteFiles();
            DeleteRemoteFolders();
        }

        /// <summary>
        /// deletes the files marked for remote deletion and, for the sync origin,
        /// the files marked for local deletion
        /// </summary>
        internal void DeleteRemoteFiles()
        {
            // Each DeleteRemote call changes the row's status or removes it, which is what lets
            // the re-query move on; usage is refetched after each deletion because freed space
            // changes it.
            FileEntity file = _db.GetNextFile(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_DELETED_REMOTE, _origin);
            while (file != null && !IsExiting)
            {
                DeleteRemote(file);
                BroadcastUsage(true);
                file = _db.GetNextFile(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_DELETED_REMOTE, _origin);
            }
            
            // DELETE_LOCALS corresponds only to delete requests from the SYNC origin (not done in backups)
            if (_origin == Converters.SQLDB_ORIGIN_SYNC)
            {
                file = _db.GetNextFile(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_DELETED_LOCAL, _origin);
                while (file != null && !IsExiting)
                {
                    DeleteLocal(file);
                    BroadcastUsage(true);
                    file = _db.GetNextFile(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_DELETED_LOCAL, _origin);
                }
            }
        }

        internal void DeleteRemoteFolders()
        {
            // Runs two passes over folders marked for remote deletion, first with the
            // SQLITEDB_FALSE flag and then with SQLITEDB_TRUE; DeleteRemote(FolderEntity) removes
            // each row, so every re-query advances.
            FolderEntity folder = _db.GetNextFolder(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_DELETED_REMOTE, _origin, Converters.SQLDB_IFOLDER_NOCHECK);
            while (folder != null && !IsExiting)
            {
                DeleteRemote(folder);
                folder = _db.GetNextFolder(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_DELETED_REMOTE, _origin, Converters.SQLDB_IFOLDER_NOCHECK);
            }
            folder = _db.GetNextFolder(Converters.SQLITEDB_TRUE, Converters.SQLDB_STATUS_DELETED_REMOTE, _origin, Converters.SQLDB_IFOLDER_NOCHECK);
            while (folder != null && !IsExiting)
            {
                DeleteRemote(folder);
                folder = _db.GetNextFolder(Converters.SQLITEDB_TRUE, Converters.SQLDB_STATUS_DELETED_REMOTE, _origin, Converters.SQLDB_IFOLDER_NOCHECK);
            }
        }

        // it also removes the entry from the DB
        internal void DeleteRemote(FolderEntity folder)
        {
            // The database row is removed even when the Vault delete throws, because the two calls
            // sit in separate try blocks. A folder with no remote path only loses its row.
            if (folder.RemotePath.Length > 0)
            {
                try
                {
                    Log.LogDebug2("Deleting remote folder " + folder.RemotePath);
                    _vault.DeleteFolder(_auth.lcid, _workingRepository.name, folder.RemotePath, false);
                }
                catch (Exception e)
                {
                    Log.LogError("Cannot delete folder " + folder.RemotePath + " [Perhaps it does not exist in the Vault]", e);
                }
                try
                {
                    if (_db.RemoveFolder(folder.RowId))
                    {
                        Log.LogDebug2(folder.RemotePath + " was deleted successfully from DB");
                    }
                    else
                    {
                        Log.LogDebug2(folder.RemotePath + " cannot be deleted from DB");
                    }
                }
                catch (Exception e)
                {
                    Log.LogError("Cannot delete folder " + folder.RemotePath + " [Perhaps it does not exist in the Vault]", e);
                }
            }
            else
            {
                _db.RemoveFolder(folder.RowId);
            }
        }

        private void DeleteLocal(FileEntity file)
        {
            // A missing local file counts as done. A failed delete leaves the row in error status,
            // which takes it out of the deleted-local queue so the loop does not spin on it. After
            // removal the shell and the parent folder's status are refreshed.
            string fullname = Path.Combine(file.Parent.LocalPath, file.Local);
            FileInfo f = new FileInfo(fullname);
            if (f.Exists)
            {
                Log.LogDebug2("Deleting local: " + fullname);
                try
                {
                    f.Delete();
                }
                catch (Exception)
                {
                    file.Status = Converters.SQLDB_STATUS_ERROR;
                    _db.Update(file, new string[] { SQLDBEntityFactory.ENTITY_FILE_STATUS });
                    return;
                }
            }
            _db.Remove(file);
            UpdateFileExplorer(fullname);
            _db.UpdateFolderStatus(file.Parent);
        }

        // remote delete 
        private void DeleteRemote(FileEntity file)
        {
            string vaultFullPath = null;
            
            // Deletes the file in the Vault, hard when Additional1 contains DB_ADDITIONAL_HARD. If
            // FindTempFile finds a row for the same local path, this row is reused: it takes the
            // temp row's size and time, returns to the upload queue, the temp row is removed and
            // the file is uploaded at once; otherwise the row is removed. Either way the on-disk
            // delta grows by the file length and a set storage-limit flag is cleared.
            string fullname = Path.Combine(file.Parent.LocalPath, file.Local);
            Log.LogDebug2("Deleting remote: " + fullname);
            
            _db.UpdateStatus(file, Converters.SQLDB_STATUS_PROGRESS);
            UpdateFileExplorer(fullname);
            try
            {
                vaultFullPath = file.Parent.RemotePath;
                Log.LogDebug2("Calling vault.DeleteFile (" + _auth.lcid + ", " + _workingRepository.name + ", " + vaultFullPath + ", " + file.Remote + ", true)");

                bool hard = file.Additional1.Contains(Converters.DB_ADDITIONAL_HARD);
                _vault.DeleteFile(_auth.lcid, _workingRepository.name, vaultFullPath, file.Remote, hard);
                Log.LogInformation("Deleted " + fullname);

                FileEntity temp = _db.FindTempFile(fullname);
                if (temp == null)
                {
                    _db.UpdateStatus(file, Converters.SQLDB_STATUS_SYNCED);
                    _db.Remove(file);
                }
                else
                { // need to upload an already assembled file from the Vault side
                    file.Length = temp.Length;
                    file.LastUpdate = temp.LastUpdate;
                    file.Status = Converters.SQLDB_STATUS_UPLOAD;
                    file.Operation = Converters.SQLDB_OPERATION_UPLOAD;
                    _db.Update (file, 
                        new string[] 
                        { 
                            SQLDBEntityFactory.ENTITY_FILE_LASTUPDATE, 
                            SQLDBEntityFactory.ENTITY_FILE_STATUS, 
                            SQLDBEntityFactory.ENTITY_FILE_OPERATION, 
                            SQLDBEntityFactory.ENTITY_FILE_SIZE 
                        });
                    _db.Remove(temp);
                    Upload (file);
                }
                DomainDirector.SyncDriveEngine.ModifyTotalSizeOfFilesOnDisk(file.Local, file.Length);
                if (DomainDirector.MinifilterCommsManager.IsVaultStorageLimitReached)
                {
                    DomainDirector.MinifilterCommsManager.IsVaultStorageLimitReached = false;
                }
                UpdateFileExplorer(fullname);
            }
            catch (Exception e)
            {
                _db.UpdateStatus(file, Converters.SQLDB_STATUS_ERROR);
                Log.LogError("Delete failed", e);
                if (e.InnerException != null)
                {
                    Log.LogError("       InnerException: " + e.InnerException.ToString());
                }
            }
            UpdateFileExplorer(fullname);
        }
        #endregion

        #region Download Actions
        private bool Sync()
        {
            // Returns true when either step handled any row; DeleteLocal runs even when downloads
            // happened, because the ternary only combines results after both calls.
            Log.LogDebug0("Downloading required items");
            bool syncdata = Download();

            syncdata = (DeleteLocal() == true) ? true : syncdata;
            return syncdata;
        }

        internal bool Download()
        {
            // Works only the sync origin, whichever origin the pass is on. The loop does not check
            // IsExiting; it ends only when no row is left in download status, which relies on
            // Download(FileEntity) moving each row to another status or removing it.
            bool somedata = false;
            FileEntity file = _db.GetNextFile(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_DOWNLOAD, Converters.SQLDB_ORIGIN_SYNC);
            while (file != null)
            {
                Download(file);
                somedata = true;
                file = _db.GetNextFile(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_DOWNLOAD, Converters.SQLDB_ORIGIN_SYNC);
            }
            return somedata;
        }

        /// <summary>
        /// it downloads a remote file from the Vault and stores it in the location corresponding to the sync folder
        /// </summary>
        /// <param name="file"></param>
        private void Download(FileEntity file)
        {
            // Resolves the local path for the remote file, creates missing directories, and
            // records the parent's local path if the database had none. The row is set in progress
            // with its final local name before any byte is written, then the stream is copied in
            // DOWNLOAD_BUFFER_SIZE chunks. A complete copy is marked synced; an interrupted copy
            // or an exception goes through OnDownloadError, which deletes the partial file.
            _downloadfs = null;
            string localFilePath = null;
            Stream source = null;
            try
            {
                PathResolver resolver = new PathResolver(_db, DomainDirector.MappedDriveManager.SyncRoot);
                resolver.ResolveRemoteToLocal(file.Parent.RemotePath, file.Remote, out localFilePath, Converters.SQLDB_ORIGIN_SYNC);
                // Example: parent / with file a.txt gives /a.txt, while parent /Docs gives
                // /Docs/a.txt; a parent of length one gets no extra slash.
                string remoteFilePath = file.Parent.RemotePath + (file.Parent.RemotePath.Length > 1 ? "/" : "") + file.Remote;
                Log.LogInformation("Downloading: " + remoteFilePath + " to " + localFilePath);

                // check parent for existence
                FileInfo pathinf = new FileInfo(localFilePath);
                if (!pathinf.Directory.Exists)
                {
                    Log.LogDebug0(pathinf.Directory.FullName + " doesn't exist, creating it");
                    pathinf.Directory.Create();
                }

                if (file.Parent.LocalPath.Length == 0)
                {
                    file.Parent.LocalPath = pathinf.Directory.FullName;
                    // update the DB
                    if (!_db.Update(file.Parent, new string[] { SQLDBEntityFactory.ENTITY_FOLDER_LOCALPATH }))
                    {
                        Log.LogError("Cannot update folder with local path");
                    }
                    else
                    {
                        Log.LogDebug0(pathinf.Directory.FullName + " added to folders");
                    }
                }

                // assert and remove temporal files - This should never happen
                FileEntity dbPendingFile = _db.GetNextFile(Converters.SQLITEDB_TRUE, -1, Converters.SQLDB_ORIGIN_SYNC);
                if (dbPendingFile != null)
                {
                    Log.LogError("Download( " + remoteFilePath + " ) called while there is an existing SQLDB_STATUS_PROGRESS file");
                }

                // Always reads from the sync repository, matching the sync-only download queue.
                source = _vault.DownloadFile(_auth.lcid, SyncRespository.name, file.Parent.RemotePath, file.Remote, "", false);

                file.Status = Converters.SQLDB_STATUS_PROGRESS;
                file.Local = pathinf.Name;
                // Local changes here, so the row is found by its remote name through
                // UpdateFileStatus.
                UpdateFileStatus(file, new string[] { SQLDBEntityFactory.ENTITY_FILE_LOCAL, SQLDBEntityFactory.ENTITY_FILE_STATUS });

                // now tell the filesystem to create the file
                _downloadfs = new FileStream(pathinf.FullName, FileMode.Create);
                byte[] buf = new Byte[Converters.DOWNLOAD_BUFFER_SIZE];
                int bytesRead = 0;
                long totalBytesRead = 0;
                long lastBytesWrite = 0;
                while ((bytesRead = source.Read(buf, 0, buf.Length)) > 0 && !IsExiting)
                {
                    totalBytesRead += bytesRead;
                    _downloadfs.Write(buf, 0, bytesRead);
                    // Progress is saved at most once per buffer size of data. Example: with a
                    // buffer of size B and reads of B/2 each, progress is written on every second
                    // read.
                    if (totalBytesRead - lastBytesWrite >= Converters.DOWNLOAD_BUFFER_SIZE)
                    {
                        lastBytesWrite = totalBytesRead;
                        _db.UpdateFileProgress(file, totalBytesRead, file.Length);
                    }
                }
                // Final progress is written even for an interrupted copy, before the file stream
                // is closed.
                _db.UpdateFileProgress(file, totalBytesRead, file.Length);
                CloseDownloadFileStream();
                if (bytesRead != 0) // the read loop ended early (IsExiting), so the file is incomplete
                {
                    OnDownloadError(file, localFilePath, null);
                }
                else
                {
                    file.Status = Converters.SQLDB_STATUS_SYNCED;
                    pathinf = new FileInfo(localFilePath);
                    // The creation time is set to the Vault version time, while LastUpdate records
                    // the write time read back from the filesystem after the stream was closed.
                    pathinf.CreationTimeUtc = file.RemoteUpdate;
                    file.LastUpdate = pathinf.LastWriteTimeUtc;
                    _db.Update(file, new string[] { SQLDBEntityFactory.ENTITY_FILE_STATUS, SQLDBEntityFactory.ENTITY_FILE_LASTUPDATE });
                    Log.LogInformation("Downloaded: " + file.Parent.RemotePath + (file.Parent.RemotePath.Length > 1? "/":"") + file.Remote + " to " + localFilePath);
                    if (OnFileDownloaded != null)
                    {
                        OnFileDownloaded();
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogInformation("failed");
                // A resource missing from the Vault removes the row; OnDownloadError still runs
                // afterwards to remove the partial file.
                if (e is DVResourceNotFoundException)
                {
                    _db.Remove(file);
                }
                OnDownloadError(file, localFilePath, e);
            }
            finally
            {
                // The Vault stream is closed on every path, including interrupted and failed
                // downloads.
                if (source != null)
                {
                    source.Close();
                }
            }
        }

        private void CloseDownloadFileStream()
        {
            // Shared by the download path, ResetAllInProgressOperations and Dispose, which is why
            // the stream lives in a field. Errors while closing are swallowed, and the field is
            // cleared only after a clean close.
            try
            {
                if (_downloadfs != null) // the file stream needs to be closed and re-initialized
                {
                    _downloadfs.Close();
                    _downloadfs.Dispose();
                    _downloadfs = null;
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnDownloadError(FileEntity file, string localFilePath, Exception ex)
        {
            // Undoes a failed or interrupted download: the parent folder is set back to synced,
            // the file stream is closed, the row is set to upload status and any partial local
            // file is deleted. When the Vault reports the resource gone, the row is removed and
            // the parent refreshed through UpdateFolderStatus. ex is null for an interrupted copy.
            file.Parent.Status = Converters.SQLDB_STATUS_FOLDER_SYNCED;
            _db.UpdateFolderStatus(file.Parent);

            CloseDownloadFileStream();
            if (ex != null)
            {
                Log.LogDebug2("In Download(" + file.Remote + ") - Exception detected: " + ex.Message);
            }

            _db.UpdateStatus(file, Converters.SQLDB_STATUS_UPLOAD);
            FileInfo fInfo = new FileInfo(localFilePath);
            if (fInfo.Exists)
            {
                Log.LogDebug2("In Download(" + file.Local + ") - removing partially downloaded file");
                fInfo.Delete();
            }
            if(ex is DVResourceGoneException)
            {
                _db.Remove(file);
                _db.UpdateFolderStatus(file.Parent);
            }
        }
        #endregion

        #region Local Deletion Actions
        internal bool DeleteLocal ()
        {
            // True when any file or folder row was handled; folders run even when files did.
            bool filedata = DeleteLocalFiles();
            filedata = (DeleteLocalFolders() == true) ? true : filedata;
            return filedata;
        }

        internal bool DeleteLocalFiles()
        {
            // Sync origin only. The loop relies on DeleteLocalFile removing each row or moving it
            // to error status, or the same row would come back again.
            bool deleted = false;
            FileEntity file = _db.GetNextFile(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_DELETED_LOCAL, Converters.SQLDB_ORIGIN_SYNC);
            while (file != null)
            {
                deleted = true;
                DeleteLocalFile(file);
                file = _db.GetNextFile(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_DELETED_LOCAL, Converters.SQLDB_ORIGIN_SYNC);
            }
            return deleted;
        }

        internal void DeleteLocalFile(FileEntity file)
        {
            // Unlike DeleteLocal(FileEntity), this sends no shell notification and does not
            // refresh the parent folder's status.
            Log.LogInformation("Deleting file: " + file.Local);
            string localfilename = Path.Combine(file.Parent.LocalPath, file.Local);
            FileInfo f = new FileInfo(localfilename);
            if (!f.Exists)
            {
                _db.Remove(file);
                return;
            }
            try
            {
                f.Delete();
                _db.Remove(file);
            }
            catch (Exception)
            {
                file.Status = Converters.SQLDB_STATUS_ERROR;
                _db.Update(file, new string[] { SQLDBEntityFactory.ENTITY_FILE_STATUS });
            }
        }

        internal bool DeleteLocalFolders()
        {
            bool deleted = false;
            FolderEntity folder = _db.GetNextFolder(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_DELETED_LOCAL, Converters.SQLDB_ORIGIN_SYNC, Converters.SQLDB_IFOLDER_NOCHECK);
            while (folder != null)
            {
                deleted = true;
                DeleteLocalFolder(folder);
                folder = _db.GetNextFolder(Converters.SQLITEDB_FALSE, Converters.SQLDB_STATUS_DELETED_LOCAL, Converters.SQLDB_ORIGIN_SYNC, Converters.SQLDB_IFOLDER_NOCHECK);
            }
            return deleted;
        }

        private void DeleteLocalFolder(FolderEntity folder)
        {
            // Deletes the folder recursively with everything still inside, then drops the row and
            // sends SHCNE_RMDIR. A folder already gone only loses its row, and a failed delete
            // parks the row in error status.
            Log.LogInformation("Deleting folder: " + folder.LocalPath);
            DirectoryInfo f = new DirectoryInfo(folder.LocalPath);
            if (!f.Exists)
            {
                _db.RemoveFolder(folder.RowId);
                return;
            }
            try
            {
                f.Delete(true);
                _db.RemoveFolder(folder.RowId);
                UpdateFileExplorerForRmdir(folder.LocalPath);
            }
            catch (Exception)
            {
                folder.Status = Converters.SQLDB_STATUS_ERROR;
                _db.Update(folder, new string[] { SQLDBEntityFactory.ENTITY_FOLDER_STATUS });
            }
        }
        #endregion

        #region OutOfSpace
        // allow positive/negative delta values
        // delta value indicates the size of a previously unknown changed in the set of local files versus the Vault
        // positive for files removed remotely/added locally unknown only to the Vault
        // negative for files removed locally/added remotely
        // should be called when a file is uploaded to the Vault from the user's computer
        public void ModifyTotalSizeOfFilesOnDisk(string path, long delta)
        {
            // Adds delta to the shared DeltaOfFilesOnDiskFromTheVault counter and asks the
            // minifilter manager to recompute local usage. Example: uploading a 5,000-byte file
            // passes -5000, and deleting it remotely passes +5000, so the two cancel.
            DomainDirector.WatchedFoldersCollection.DeltaOfFilesOnDiskFromTheVault += delta;
            DomainDirector.MinifilterCommsManager.LocalUsageChanged();
        }
        #endregion

        /// <summary>
        /// resets the in-progress operations of both origins
        /// </summary>
        private void ResetAllInProgressOperations()
        {
            // Each call catches its own exceptions, so a database error in the sync origin does
            // not stop the backup reset.
            ResetAllInProgressOperations(Converters.SQLDB_ORIGIN_SYNC);
            ResetAllInProgressOperations(Converters.SQLDB_ORIGIN_BACKUP);
        }

        private void ResetAllInProgressOperations(long Origin)
        {
            // Moves the in-progress rows of one origin back to upload status so the next pass
            // retries them. For a download whose local file exists, the open stream is closed and
            // the partial file deleted. Each loop stops after SQLDB_PROGRESS_LIMIT rows, so it
            // ends even if the query keeps returning rows. Folders are reset the same way, with a
            // shell notification for each.
            Log.LogDebug0("Entering ResetAllInProgressOperations");
            if (_db != null)
            {
                try
                {
                    int cnt = 0;
                    // Note that when the SyncDrive engine is stopped then any pending operation needs
                    // to be reset, and partially downloaded files are deleted

                    // upload or download files that are progress
                    FileEntity file = _db.GetNextFile(Converters.SQLITEDB_TRUE, -1, Origin);
                    if (file == null)
                    {
                        Log.LogDebug0("No in-progress files discovered");
                    }
                    while (file != null && cnt < Converters.SQLDB_PROGRESS_LIMIT)
                    {
                        cnt++;
                        string localfilename = Path.Combine(file.Parent.LocalPath, file.Local);
                        if (file.Operation == Converters.SQLDB_OPERATION_DOWNLOAD)
                        {
                            try
                            {
                                if (File.Exists(localfilename))
                                {
                                    CloseDownloadFileStream();
                                    _db.UpdateStatus(file, Converters.SQLDB_STATUS_UPLOAD);
                                    Log.LogDebug0("Engine.ResetAllInProgressOperations: Deleting download in-progress file " + localfilename);
                                    File.Delete(localfilename);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.LogError("Error with Engine.ResetAllInProgressOperations: Deleting download in-progress file", e);
                            }
                        }
                        if (file.Operation != Converters.SQLDB_OPERATION_DOWNLOAD)
                        {
                            _db.UpdateStatus(file, Converters.SQLDB_STATUS_UPLOAD);
                            UpdateFileExplorer(localfilename);
                        }
                        file = _db.GetNextFile(Converters.SQLITEDB_TRUE, -1, Origin);
                    }
                    cnt = 0;
                    FolderEntity folder = _db.GetNextFolder(Converters.SQLITEDB_TRUE, -1, Origin, Converters.SQLDB_IFOLDER_NOCHECK);
                    if (folder == null)
                    {
                        Log.LogDebug0("No in-progress folders discovered");
                    }
                    while (folder != null && cnt < Converters.SQLDB_PROGRESS_LIMIT)
                    {
                        cnt++;
                        folder.Status = Converters.SQLDB_STATUS_UPLOAD;
                        _db.UpdateFolderStatus(folder);
                        UpdateFileExplorer(folder.LocalPath, true);
                        folder = _db.GetNextFolder(Converters.SQLITEDB_TRUE, -1, Origin, Converters.SQLDB_IFOLDER_NOCHECK);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError("Exception detected in ResetAllInProgressOperations", ex);
                }
            }
            Log.LogDebug0("Leaving ResetAllInProgressOperations");
        }

        private void UpdateFileExplorerForRmdir(string folderPath)
        {
            // Tells the shell the folder was removed, using the same unmanaged-string pattern as
            // UpdateFileExplorer.
            IntPtr FilenamePtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(folderPath);
            Imports.SHChangeNotify(Imports.HChangeNotifyEventID.SHCNE_RMDIR, Imports.HChangeNotifyFlags.SHCNF_PATHW, FilenamePtr, FilenamePtr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(FilenamePtr);
        }
        
        internal bool UpdateFileStatus(FileEntity file, string[] fields)
        {
            // Finds the row by its remote name rather than its row id; logs and returns false when
            // the update fails.
            if (!_db.UpdateByRemote(file, fields))
            {
                Log.LogError("Cannot update file " + file.Remote);
                return false;
            }
            Log.LogDebug0("updated the following file " + file.Remote + " with status=" + ProviderManager.StatusToString(file.Status));
            return true;
        }

        #region Folder Statuses
        private void UpdateFolderStatuses(ref HashSet<string> folders)
        {
            // Refreshes the status of each local folder that Continue collected before the pass,
            // looked up under the origin left in _origin by the last Process call.
            foreach (string path in folders)
            {
                FolderEntity f = _db.GetFolderByLocalPath(path, _origin);
                _db.UpdateFolderStatus(f);            
            }
        }
        #endregion

        #region CheckForFreeSpaceAndUpdateVaultNoSpaceErrors
        private void CheckForFreeSpaceAndUpdateVaultNoSpaceErrors()
        {
            // Walks upload-status files of any folder and, while their sizes fit under
            // CurrentUsage.total, clears Additional1 and rewrites their status. Example: with a
            // total of 1000 and files of 300, 400 and 500 bytes, the first two fit (sum 700) and
            // the walk stops at the third, since 500 is not below the remaining 300. A missing
            // local file also stops the walk.
            Log.LogDebug0("Entering CheckForFreeSpaceAndUpdateVaultNoSpaceErrors");
            long currentUploadingVaultItemsSize = 0;
            if (CurrentUsage != null)
            {
                FileEntity file = _db.GetNextFile(Convert.ToInt64(Converters.SQLITEDB_FOLDERS.SQLITEDB_ANY), Converters.SQLDB_STATUS_UPLOAD);
                while (file != null && currentUploadingVaultItemsSize < CurrentUsage.total)
                {
                    if (file.Local == null)
                    {
                        Log.LogDebug0("Local == null");
                    }
                    else
                    {
                        Log.LogDebug0("file.Local = " + file.Local);
                    }
                    FileInfo info = new FileInfo(Path.Combine(file.Parent.LocalPath, file.Local));
                    if (info.Exists)
                    {
                        if (info.Length < (CurrentUsage.total - currentUploadingVaultItemsSize))
                        {
                            currentUploadingVaultItemsSize += info.Length;
                            file.Status = Converters.SQLDB_STATUS_UPLOAD;
                            file.Additional1 = "";
                            _db.Update(file, new string[] { SQLDBEntityFactory.ENTITY_FILE_ADDITIONAL, SQLDBEntityFactory.ENTITY_FILE_STATUS });
                            file = _db.GetNextFile(Convert.ToInt64(Converters.SQLITEDB_FOLDERS.SQLITEDB_ANY), Converters.SQLDB_STATUS_UPLOAD);
                        }
                        else
                        { // detach from the file queue
                            file = null;
                        }
                    }
                    else
                    {
                        // detach from the file queue; if the file is not there this is not the right place to fix this
                        file = null;
                    }
                }
            }
            Log.LogDebug0("Leaving CheckForFreeSpaceAndUpdateVaultNoSpaceErrors");
        }
        #endregion

        #region Usage Information
        /// <summary>
        /// Broadcast current usage information
        /// </summary>
        /// <param name="force">Override the usage broadcast interval</param>
        private void BroadcastUsage(bool force)
        {
            // Throttled by DomainConstants.UsageUpdateInterval seconds unless force is set; every
            // call in this class passes true. Nothing is fetched when no one listens to
            // OnUsageChanged. A failed fetch returns without moving _lastUsageBroadcast, and
            // listeners are told only when allowed or total differ from the last snapshot.
            if (OnUsageChanged != null)
            {
                TimeSpan usageInterval = new TimeSpan(0, 0, DomainConstants.UsageUpdateInterval);
                if (force || DateTime.Now - _lastUsageBroadcast > usageInterval)
                {
                    Log.LogDebug2("Fetching usage details");
                    try
                    {
                        Log.LogDebug0("_auth.lcid: " + _auth.lcid);
                        Usage u = _vault.GetUsage(_auth.lcid, false);
                        if (u != null)
                        {
                            if (CurrentUsage == null || u.allowed != CurrentUsage.allowed || u.total != CurrentUsage.total)
                            {
                                CurrentUsage = u;
                                HandleUsageChanged(u);
                            }
                        }
                        else
                        {
                            Log.LogError("Failed to fetch user details");
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.LogError("Failed to fetch user details: ", ex);
                        return;
                    }
                    _lastUsageBroadcast = DateTime.Now;
                }
            }
        }
        #endregion

        #region Vault Polling

        public void ScheduleNextPollOfTheVault(int periodInSeconds)
        {
            // Creates the timer only when none exists, so a pending schedule is kept and a new
            // period is ignored. The period is in seconds: 30 gives an Interval of 30000 ms. A
            // System.Timers.Timer keeps firing until stopped.
            if (_timerVaultPolling == null)
            {
                _timerVaultPolling = new System.Timers.Timer();
                _timerVaultPolling.Interval = periodInSeconds * 1000;
                // Hook up the Elapsed event for the timer. 
                _timerVaultPolling.Elapsed += new ElapsedEventHandler(TriggerVaultPoll);
                _timerVaultPolling.Start();
            }
        }

        private void StopTimer()
        {
            // Disposes the timer and clears the field, so ScheduleNextPollOfTheVault can create a
            // fresh one.
            if (_timerVaultPolling != null)
            {
                _timerVaultPolling.Stop();
                _timerVaultPolling.Dispose();
                _timerVaultPolling = null;
            }
        }
            
        public void StopPollingTheVault()
        {
            // Also aborts the polling thread and clears its field; StartPollingTheVault only
            // creates a thread when that field is null.
            StopTimer();
            if (_vaultpollingThread != null)
            {
                _vaultpollingThread.Abort();
                _vaultpollingThread = null;
            }
        }

        /// <summary>
        /// Moves the vault watermark back to <paramref name="since"/>, so that the next poll walks the
        /// changes made since then; polls now when <paramref name="pollNow"/> is set.
        /// </summary>
        internal void PollTheVaultSince(DateTime since, bool pollNow)
        {
            // Polling is stopped first, so a poll started here reads the new watermark. Without
            // pollNow, nothing polls until polling is restarted, since the timer has been
            // disposed.
            StopPollingTheVault();
            lastModified = since.ToUniversalTime();
            if (pollNow)
            {
                StartPollingTheVault();
            }
        }

        private void TriggerVaultPoll(object sender, ElapsedEventArgs e)
        {
            // Timer callback, raised on a thread-pool thread. PollTheVault never clears the thread
            // field itself, so the previous thread is stopped and cleared here before
            // StartPollingTheVault can create a new one.
            StopPollingTheVault();
            StartPollingTheVault();
        }

        public void StartPollingTheVault()
        {
            // Starts a low-priority background thread running PollTheVault when none is recorded.
            // Before activation it retries through the timer after 5 seconds; a thread that fails
            // to start is retried after the normal poll period unless shutdown is under way.
            if (Activated)
            {
                Log.LogDebug0("DataBaseMonitor.StartPollingTheVault");

                if (_vaultpollingThread == null)
                {
                    try
                    {
                        _vaultpollingThread = new Thread(PollTheVault);
                        _vaultpollingThread.Name = "Vault Polling thread";
                        _vaultpollingThread.Priority = ThreadPriority.Lowest;
                        _vaultpollingThread.IsBackground = true;
                        _vaultpollingThread.Start();
                        Log.LogDebug1(_vaultpollingThread.Name);
                    }
                    catch (ThreadStartException ex)
                    {
                        if (!IsExiting)
                        {
                            Log.LogError("Thread Start error: rescheduling.", ex);
                            ScheduleNextPollOfTheVault(_pollPeriod);
                        }
                    }
                }
            }
            else
            {
                // Initialisation hasn't been completed. It can happen if the user has provided wrong credentials.
                // Try again in 5 seconds.
                ScheduleNextPollOfTheVault(5);
            }
        }

        /// <summary>
        /// Sync tries to synchronise with server
        /// </summary>
        internal void PollTheVault()
        {
            // Walks the Vault for changes in the sync repository since the watermark, repeating Go
            // until the walker reports all files processed. If the watermark moved, the time
            // captured before the walk is stored as LastVaultModified, usage is refreshed and the
            // database monitor is woken to apply the changes. Whatever happens, the walker is
            // released and the next poll is scheduled.
            try
            {
                // setting this ensures that only 1 instance of this thread exists
                StopTimer();
                CheckAssembledFiles();
                Log.LogDebug1("***Starting sync");

                // Taken before the walk, so the stored time does not lie past changes that arrive
                // while walking.
                DateTime fullModificationTimestamp = DateTime.Now;

                // we want to check the Vault for any changes in any related sync/backup folders
                _delta = new VaultWalker (_vault,
                                          _db,
                                          this.SyncRespository.name,
                                          _auth.lcid,
                                          _registryHandler.LastVaultModified.ToUniversalTime(),
                                          DomainDirector.MappedDriveManager.SyncRoot);
                _delta.LastModified = lastModified;

                do
                {
                    _delta.Go();
                }
                while (!_delta.AllFilesProcessed);

                if (lastModified != _delta.LastModified)
                {
                    lastModified = _delta.LastModified;
                    //We should set _registryHandler.LastVaultModified with the prev sync time, when the new sync result will be processed
                    _registryHandler.LastVaultModified = fullModificationTimestamp;                
                    _vault.GetUsage(_auth.lcid, false);
                    BroadcastUsage(true);
                    StartProcessing();
                }

                // OnConnectionRestored fires only after a poll that followed a server-unreachable
                // failure.
                if (_connectionlost)
                {
                    _connectionlost = false;
                    if (OnConnectionRestored != null)
                    {
                        OnConnectionRestored();
                    }
                }
            }
            catch (DVConnectionException dvc)
            {
                Log.LogError("Sync failed, DV Connection Exception: ", dvc);
                if (dvc.Code == DVConnectionException.ErrorCode.ServerUnreachable)
                {
                    _connectionlost = true;
                    if (OnConnectionLost != null)
                    {
                        OnConnectionLost();
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError("Sync failed, exception: ", e);
            }
            _delta = null;
            Log.LogDebug1("***Finished Sync");
            ScheduleNextPollOfTheVault(_pollPeriod);

        }


        private void HandleUsageChanged(Usage usage)
        {
            Log.LogDebug1("Entering uploader_OnUsageChanged");
            
            // sync with local server
            DomainDirector.MinifilterCommsManager.Usage = usage;
            // The minifilter manager gets the new usage before listeners of OnUsageChanged react,
            // so its limits are current when they do.
            DomainDirector.MinifilterCommsManager.LocalUsageChanged();
            if (OnUsageChanged != null)
            {
                OnUsageChanged(usage);
            }
            Log.LogDebug1("Leaving uploader_OnUsageChanged");
        }

        #endregion

        #region Event Handler Triggers
        public void RaiseConnectionRestored()
        {
            // These let other components fire the engine's events without access to the delegates.
            if (OnConnectionRestored != null)
            {
                OnConnectionRestored();
            }
        }

        public void RaiseConnectionLost()
        {
            if (OnConnectionLost != null)
            {
                OnConnectionLost();
            }
        }

        public void RaiseChangeProcessingStarted()
        {
            if (OnChangeProcessingStarted != null)
            {
                OnChangeProcessingStarted();
            }
        }
        #endregion

        public void Dispose()
        {
            // Stops the polling timer and thread, closes any download stream and disposes the
            // walker; every exception is swallowed, so Dispose does not throw.
            try
            {
                StopPollingTheVault();
                CloseDownloadFileStream();
                if (_delta != null)
                {
                    _delta.Dispose();
                    _delta = null;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
