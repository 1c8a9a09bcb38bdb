/*
 * Two domain managers sit here. WatchedFoldersCollection keeps a lock-guarded list of
 * WatchedFolder objects. The sync folder is expected at index 0, and backup folders are built from
 * DB watcher records. The class finds or creates the sync and per-machine backup repositories,
 * starts and stops watching, and runs reconciliation on low-priority background threads: one walks
 * the sync folder, and one drains a queue of backup folders, woken by a ManualResetEvent.
 * MappedDriveManager maps the drive folder to a drive letter on Windows, or uses the folder itself
 * as sync root elsewhere, and reports root status to subscribers. AddRepositories must run before
 * the folders are created, since each folder is handed a repository.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Owns every watched folder and their reconciliation; IsExiting, Stop and Dispose fan out to
    /// each folder under _folderListLockObj.
    /// </summary>
    public class WatchedFoldersCollection : IFeatureManager, IDisposable
    {
        private bool _isExiting;
        /// <summary>
        /// Index of the sync folder in _folderList. This relies on CreateSyncDriveWatchedFolder
        /// adding it while the list is still empty; HandleWatcherAddedEvent skips watchers until
        /// the list has an entry.
        /// </summary>
        private const Int32 SYNC_FOLDER = 0;
        #region Properties

        public bool IsExiting
        {
            get
            {
                return _isExiting;
            }
            // The flag is stored first, then pushed to every folder under the list lock, so
            // folders added later do not inherit it.
            set
            {
                _isExiting = value;
                lock (_folderListLockObj)
                {
                    _folderList.ForEach(
                        (WatchedFolder folder) =>
                        {
                            folder.IsExiting = value;
                        }
                    );
                }
            }
        }
        /// <summary>
        /// Both repositories are filled by AddRepositories and handed to new WatchedFolder objects:
        /// _vDriveRepository to the sync folder, _backupRepository to backup folders.
        /// </summary>
        internal Repository _vDriveRepository;
        internal Repository _backupRepository;
        /// <summary>
        /// Created once by ReconcileSyncDrive and cleared only by StopWatchingFolders, which aborts
        /// it.
        /// </summary>
        private System.Threading.Thread _reconcilliationThreadVDrive;
        /// <summary>
        /// Created once by ReconcileWatchedFolders; its loop never ends, so the field stays set for
        /// the life of the process.
        /// </summary>
        private System.Threading.Thread _reconcilliationThreadWatchedFolders;

        public Repository SyncRepository
        {
            get
            {
                return _vDriveRepository;
            }
        }

        public Repository BackupRepository
        {
            get
            {
                return _backupRepository;
            }
        }

        /// <summary>
        /// Compares only the first character, case-sensitively: with DriveLetter 'X', "X:\a" gives
        /// true and "x:\a" gives false. An empty path throws IndexOutOfRangeException.
        /// </summary>
        public bool IsInSyncFolder(string path)
        {
            return DomainDirector.MappedDriveManager.DriveLetter == path[0];
        }

        /// <summary>
        /// Read without the list lock. With an empty list this throws ArgumentOutOfRangeException
        /// rather than returning null.
        /// </summary>
        public WatchedFolder SyncFolder
        {
            get
            {
                return _folderList[SYNC_FOLDER];
            }
        }
        /// <summary>
        /// Added to the server-reported usage in GetFreeCapacity.
        /// </summary>
        public long DeltaOfFilesOnDiskFromTheVault { get; set; }

        private List<WatchedFolder> _folderList = new List<WatchedFolder>();
        private object _folderListLockObj = new object();
        /// <summary>
        /// Folders waiting for a drive walk. Guarded by locking the queue itself, not
        /// _folderListLockObj.
        /// </summary>
        private Queue<WatchedFolder> _queueReconcilliation = new Queue<WatchedFolder>();
        /// <summary>
        /// Starts unsignalled. ReconcileWatchedFolders sets it, and the worker resets it once it
        /// finds the queue empty.
        /// </summary>
        private ManualResetEvent _startProcessingReconcilliationQueue = new ManualResetEvent(false);
        #endregion Properties

        public WatchedFoldersCollection()
        {
        }
        
        #region IFeatureManager Members
		public string Title
		{
			get{
				return "WatchedFoldersCollection";
			}
		}

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void StatusQuery(System.IO.TextWriter writer)
        {
        }

        /// <summary>
        /// Disposes each folder under the lock; the list and both reconciliation threads are left
        /// as they are.
        /// </summary>
        public void Dispose()
        {
            lock (_folderListLockObj)
            {
                _folderList.ForEach(
                    (WatchedFolder folder) =>
                    {
                        folder.Dispose();
                    }
                );
            }
        }
        #endregion

        /// <summary>
        /// Matches names exactly, case-sensitively: VDRIVE_REPO_NAME becomes the sync repository
        /// and the machine name becomes the backup repository; if several match, the last one wins.
        /// Any missing one, including both when repos is null, is created in the vault with the
        /// user's lcid.
        /// </summary>
        public void AddRepositories(RepositoryCollection repos)
        {
			Log.LogDebug0("WatchedFoldersCollection.AddRepositories");
            if (repos != null)
            {
                Log.LogDebug0("Retrieved repositories:");
                foreach (Repository r in repos.repositories)
                {
				    Log.LogDebug0(r.name);
					if(r.name == DomainConstants.VDRIVE_REPO_NAME)
					{
						_vDriveRepository = r;
					}
					if(r.name == System.Environment.MachineName)
					{
						_backupRepository = r;	
					}
				}
            }
            if (_vDriveRepository == null)
            {
                Log.LogDebug0("_vDriveRepository is null, creating...");
        		_vDriveRepository = DomainDirector.ProviderManager.Vault.CreateRepository(DomainDirector.ProviderManager.UserAuth.lcid,
        				DomainConstants.VDRIVE_REPO_NAME);
                Log.LogDebug0("_vDriveRepository created, name :" + _vDriveRepository.name);
            }
            if (_backupRepository == null)
            {
                Log.LogDebug0("_backupRepository is null, creating...");
        		_backupRepository = DomainDirector.ProviderManager.Vault.CreateRepository(DomainDirector.ProviderManager.UserAuth.lcid,
        				System.Environment.MachineName);
                Log.LogDebug0("_backupRepository created, name :" + _backupRepository.name);
            }
		}

        /// <summary>
        /// Stops every folder, then aborts the sync reconciliation thread so ReconcileSyncDrive can
        /// start a new one; the watched-folder worker is left running.
        /// </summary>
        public void StopWatchingFolders()
        {
			Log.LogDebug0("StopWatchingFolders");
            lock (_folderListLockObj)
            {
                _folderList.ForEach(
                    (WatchedFolder folder) =>
                    {
                        folder.Stop();
                    }
                );
            }
            if (_reconcilliationThreadVDrive != null)
            {
                _reconcilliationThreadVDrive.Abort();
                _reconcilliationThreadVDrive = null;
            }
        }

        /// <summary>
        /// Sync folders get their path refreshed to SyncRoot before starting, since the drive
        /// letter may have changed. The condition reduces to "!exceptSync or backup origin". With
        /// exceptSync true, the sync folder is retargeted but not started.
        /// </summary>
        public void StartWatchingFolders(bool exceptSync)
        {
            Log.LogDebug0("StartWatchingFolders called");
            lock (_folderListLockObj)
            {
                _folderList.ForEach(
                    (WatchedFolder folder) =>
                    {
						if(folder.DBOrigin == DBConstants.ORIGIN_SYNC)
						{
							folder.Path = DomainDirector.MappedDriveManager.SyncRoot;
						}
                        if (!exceptSync || exceptSync && folder.DBOrigin == DBConstants.ORIGIN_BACKUP)
                        {
                            folder.Start();
                        }
                    }
                );
            }
        }

        // WatchedFolder Reconcilliation

        public void ReconcileFolders()
        {
            // Starts the sync walk on its own thread, then wakes the queue worker if backup
            // folders are waiting.
            ReconcileSyncDrive();
            ReconcileWatchedFolders();
        }

        /// <summary>
        /// Enqueued under the queue lock before signalling, so the worker is sure to see the
        /// folder.
        /// </summary>
        public void ReconcileFolder(WatchedFolder folder)
        {
            lock (_queueReconcilliation)
            {
                _queueReconcilliation.Enqueue(folder);
            }
            ReconcileWatchedFolders();
        }

        public void ReconcileWatchedFolders()
        {
            // Count is read without the lock. With an empty queue nothing happens, so
            // HandleWatcherListChangedEvent only acts on folders already queued.
            if (_queueReconcilliation.Count > 0)
            {
                if (_reconcilliationThreadWatchedFolders == null)
                {
                    // The worker is made once as a lowest-priority background thread, so it never
                    // keeps the process alive; later calls only set the event.
                    ThreadStart tsRecFolder = new ThreadStart(ReconcileWatchedFolder);
                    _reconcilliationThreadWatchedFolders = new Thread(tsRecFolder);
                    _reconcilliationThreadWatchedFolders.Name = "WatchedFolderReconcilliation thread";
                    _reconcilliationThreadWatchedFolders.Priority = ThreadPriority.Lowest;
                    _reconcilliationThreadWatchedFolders.IsBackground = true;
                    _reconcilliationThreadWatchedFolders.Start();
                    Log.LogDebug1("Watched Folder Reconcilliation started");
                    _startProcessingReconcilliationQueue.Set();
                }
                else
                {
                    Log.LogDebug1("Watched Folder Reconcilliation thread already running");
                    _startProcessingReconcilliationQueue.Set();
                }
            }
        }

        /// <summary>
        /// Worker loop. WaitOne with no timeout returns true each time the event is signalled. Each
        /// pass handles at most one folder: it walks the folder and then asks the engine to process
        /// what was found. When the queue is empty, the pass resets the event and blocks until the
        /// next signal.
        /// </summary>
        public void ReconcileWatchedFolder()
        {
            while (_startProcessingReconcilliationQueue.WaitOne())
            {
                WatchedFolder folder = null;
                // Taken and reset under the queue's lock, so a folder enqueued (and signalled) meanwhile is not missed
                lock (_queueReconcilliation)
                {
                    if (_queueReconcilliation.Count > 0)
                    {
                        folder = this._queueReconcilliation.Dequeue();
                    }
                    else
                    {
                        _startProcessingReconcilliationQueue.Reset();
                    }
                }
                if (folder != null)
                {
                    folder.RunDriveWalker();
                    DomainDirector.SyncDriveEngine.StartProcessing();
                }
            }
        }

        /// <summary>
        /// The thread is bound to the folder at index 0 when it is created. A second call while the
        /// field is set only logs, even if the earlier walk has finished.
        /// </summary>
        private void ReconcileSyncDrive()
        {
            if (this.SyncFolder != null)
            {
                if (_reconcilliationThreadVDrive == null)
                {
                    ThreadStart tsRec = new ThreadStart(SyncFolder.RunDriveWalker);
                    _reconcilliationThreadVDrive = new Thread(tsRec);
                    _reconcilliationThreadVDrive.Name = "SyncDriveReconcilliation thread";
                    _reconcilliationThreadVDrive.Priority = ThreadPriority.Lowest;
                    _reconcilliationThreadVDrive.IsBackground = true;
                    _reconcilliationThreadVDrive.Start();
                    Log.LogDebug1("SyncDrive Reconcilliation started");
                }
                else
                {
                    Log.LogDebug1("SyncDrive Reconcilliation thread already running");
                }
            }
        }

        /// <summary>
        /// Free space is allowed minus (server total plus the local delta), clamped at zero.
        /// Example: allowed 100, total 80, delta 30 gives -10, which returns 0. Usage is not
        /// null-checked here, unlike StoragePercentage.
        /// </summary>
        public long GetFreeCapacity()
        {
            long storageUsed = DomainDirector.MinifilterCommsManager.Usage.total +
                DomainDirector.WatchedFoldersCollection.DeltaOfFilesOnDiskFromTheVault;
            long sFree = DomainDirector.MinifilterCommsManager.Usage.allowed - storageUsed;
            if (sFree < 0)
            {
                return 0;
            }
            return sFree;
        }

        public void HandleWatcherAddedEvent(WatcherEntity watcher)
        {
            // The list lock is held across ConsumeWatcher, which adds to _folderList without
            // locking.
            lock (_folderListLockObj)
            {
                // At start-up (no sync folder nor repositories yet) the watchers are consumed from the DB later.
                if (_folderList.Count > 0)
                {
                    ConsumeWatcher(watcher, true);
                }
            }
        }

        public void HandleWatcherRemovedEvent(WatcherEntity watcher)
        {
            lock (_folderListLockObj)
            {
                RemoveWatchedFolder(watcher);
            }
        }

        public void HandleWatcherListChangedEvent()
        {
            ReconcileWatchedFolders();
        }

        /// <summary>
        /// A watcher whose directory no longer exists is deleted from the DB and skipped. Otherwise
        /// a backup-origin folder is built on _backupRepository, added, and queued for
        /// reconciliation without signalling the worker. It is started only when start is true.
        /// </summary>
        private void ConsumeWatcher(WatcherEntity watcher, bool start)
        {
            if (!System.IO.Directory.Exists(watcher.Path))
            {
                DomainDirector.ProviderManager.DB.RemoveWatcher(watcher.Path);
                return;
            }
            WatchedFolder watchedFolder = new WatchedFolder(watcher.Path, DBConstants.ORIGIN_BACKUP, DomainDirector.ProviderManager.DB, DomainDirector.ProviderManager.RegistryHandler, DomainDirector.ProviderManager.Vault, this._backupRepository, DomainDirector.ProviderManager.Queue);
            _folderList.Add(watchedFolder);
            lock (_queueReconcilliation)
            {
                _queueReconcilliation.Enqueue(watchedFolder);
            }
            if (start)
            {
                watchedFolder.Start();
            }
        }

        /// <summary>
        /// Adds each folder unstarted and unsignalled; StartWatchingFolders starts them and
        /// ReconcileWatchedFolders walks them. No lock is taken here.
        /// </summary>
        public void ConsumeWatchers(List<WatcherEntity> watchers)
        {
            foreach (WatcherEntity watcher in watchers)
            {
                ConsumeWatcher(watcher, false);
            }
        }

        /// <summary>
        /// Linear search using culture-sensitive, case-sensitive CompareTo; returns the first
        /// match, which can be the sync folder, or null. No lock is taken inside.
        /// </summary>
        internal WatchedFolder FindWatchedFolder(string path)
        {
            foreach (WatchedFolder watchedFolder in _folderList)
            {
                if (watchedFolder.Path.CompareTo(path) == 0)
                {
                    return watchedFolder;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes the folder from the list before stopping and disposing it; an unknown path does
        /// nothing.
        /// </summary>
        internal void RemoveWatchedFolder(WatcherEntity watcher)
        {
            WatchedFolder watchedFolder = FindWatchedFolder(watcher.Path);
            if (watchedFolder != null)
            {
                _folderList.Remove(watchedFolder);
                watchedFolder.Stop();
                watchedFolder.Dispose();
            }
        }

        public void CreateSyncDriveWatchedFolder()
        {
            lock (_folderListLockObj)
            {
                // Created at the drive folder and immediately retargeted to SyncRoot. The code
                // assumes the list is empty, so that the new folder lands at SYNC_FOLDER.
                // _vDriveRepository must already be set by AddRepositories.
                _folderList.Add(new WatchedFolder(DomainDirector.MappedDriveManager.DriveFolderUnderAppData,
                    DBConstants.ORIGIN_SYNC,
                    DomainDirector.ProviderManager.DB, DomainDirector.ProviderManager.RegistryHandler, DomainDirector.ProviderManager.Vault, this._vDriveRepository, DomainDirector.ProviderManager.Queue));
				_folderList[SYNC_FOLDER].Path = DomainDirector.MappedDriveManager.SyncRoot;
            }
        }

        /// <summary>
        /// Returns null, not an empty list, when no DB is available.
        /// </summary>
        public List<WatcherEntity> GetWatchers()
        {
            if (DomainDirector.ProviderManager.DB != null)
            {
                List<WatcherEntity> watchers = DomainDirector.ProviderManager.DB.GetWatchers();
                return watchers;
            }
            return null;
        }
    }


    /// <summary>
    /// Maps the drive folder to a drive letter, maintains Explorer label and icon keys, and reports
    /// sync-root status through OnRootStatus.
    /// </summary>
    public class MappedDriveManager : IFeatureManager, IDisposable
    {
        /// <summary>
        /// Holds DomainConstants.UnassignedDrive until MapDrive succeeds on Windows, and again
        /// after UnMapDrive.
        /// </summary>
        public char DriveLetter { get; set; }

        public string DriveFolderUnderAppData { get; set; }

        /// <summary>
        /// Root of the sync folder: the mapped drive ("X:\"), or where no drive letter is mapped
        /// (off Windows) the drive folder itself.
        /// </summary>
        public string SyncRoot
        {
            get { return DataModelUtilities.SyncRoot ?? DriveLetter + ":\\"; }
        }

        public delegate void RootStatusHandler(Int64 status);

        /// <summary>
        /// Backing delegate for OnRootStatus; only the accessors below and _db_OnRootStatus touch
        /// it.
        /// </summary>
        private event RootStatusHandler _onRootStatus;

        public event RootStatusHandler OnRootStatus
        {
            // Lock-free add: combine with a snapshot, then CompareExchange it in. If another
            // thread changed the field meanwhile, retry with the value it returned. Remove works
            // the same way.
            add
            {
                RootStatusHandler _p;
                RootStatusHandler p;
                _p = _onRootStatus;
                do
                {
                    p = _p;
                    RootStatusHandler _n = (RootStatusHandler)System.Delegate.Combine(p, value);
                    _p = System.Threading.Interlocked.CompareExchange<RootStatusHandler>(ref _onRootStatus, _n, p);
                }while( _p != p );
            }
            remove
            {
                RootStatusHandler _p;
                RootStatusHandler p;

                _p = _onRootStatus;
                do
                {
                    p = _p;
                    RootStatusHandler _n = (RootStatusHandler)System.Delegate.Remove(p, value);
                    _p = System.Threading.Interlocked.CompareExchange<RootStatusHandler>(ref _onRootStatus, _n, p);
                }while( _p != p );
            }
        }

        /// <summary>
        /// Example: total 25 and allowed 100 give 25. With allowed 0, the float division gives
        /// Infinity or NaN rather than throwing.
        /// </summary>
        public float StoragePercentage
        {
            get
            {
                float p = 0;
                if (DomainDirector.MinifilterCommsManager.Usage != null)
                {
                    p = DomainDirector.MinifilterCommsManager.Usage.total / (float)DomainDirector.MinifilterCommsManager.Usage.allowed * 100;
                }
                return p;
            }
        }

        /// <summary>
        /// Empty string until usage has been reported.
        /// </summary>
        public string StorageCapacity
        {
            get
            {
                string storage = "";
                if (DomainDirector.MinifilterCommsManager.Usage != null)
                {
                    storage = DataModelUtilities.FormatSize(DomainDirector.MinifilterCommsManager.Usage.allowed);
                }
                return storage;
            }
        }

        #region IFeatureManager Members
        public string Title
        {
            get
            {
                return "MappedDriveManager";
            }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void StatusQuery(System.IO.TextWriter writer)
        {
        }

        /// <summary>
        /// Unmapping also stops folder watching and the sync engine.
        /// </summary>
        public void Dispose()
        {
            UnMapDrive();
        }
        #endregion

        public MappedDriveManager()
        {
            this.DriveLetter = DomainConstants.UnassignedDrive;
        }

        /// <summary>
        /// Subkeys of HKCU\Network name persistent network-drive letters, matched
        /// case-insensitively. If the key is missing, the null dereference is caught and the result
        /// is false.
        /// </summary>
        private bool CheckCurrentUserNetworkDrive(char targetDrive)
        {
            Log.LogDebug0("Entering CheckCurrentUserNetworkDrive");
            try
            {
                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser;
                regKey = regKey.OpenSubKey("Network");
                string[] drives = regKey.GetSubKeyNames();
                foreach (string drive in drives)
                {
                    if (String.Compare(drive, targetDrive.ToString(), true) == 0)
                    {
                        Log.LogInformation("Drive '" + targetDrive + ":\\' mapped to network drive. Ignore");
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Log.LogDebug2("CheckCurrentUserNetworkDrive exception - " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the letter has a DriveIcons entry whose DefaultLabel differs from
        /// label. A matching label marks the letter as ours, so it may be reused, and a missing
        /// DefaultLabel key is skipped. Any exception gives false.
        /// </summary>
        private bool CheckCurrentUserExplorerDrive(char targetDrive, string label)
        {
            Log.LogDebug0("Entering CheckCurrentUserExplorerDrive");
            try
            {
                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser;
                regKey = regKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\DriveIcons");
                if (regKey == null)
                {
                    Log.LogDebug2("Registry key not found - HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\DriveIcons");
                    return false;
                }
                string[] drives = regKey.GetSubKeyNames();
                foreach (string drive in drives)
                {
                    if (String.Compare(drive, targetDrive.ToString(), true) == 0)
                    {
                        Microsoft.Win32.RegistryKey driveLabelKey = Microsoft.Win32.Registry.CurrentUser;
                        driveLabelKey = driveLabelKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\DriveIcons\\" + targetDrive + "\\DefaultLabel");
                        if (driveLabelKey == null)
                        {
                            Log.LogDebug2("driveLabelKey is empty");
                            continue;
                        }
                        string v = (string)driveLabelKey.GetValue("", "");
                        if (String.Compare(v, label, true) == 0)
                        {
                            Log.LogInformation("Drive '" + targetDrive + ":\\' mapped in Explorer by us");
                            return false;
                        }
                        else
                        {
                            Log.LogInformation("Drive '" + targetDrive + ":\\' already mapped in Explorer");
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Log.LogDebug2("CheckCurrentUserExplorerDrive exception = " + e.Message);
                return false;
            }
        }

        #region DosDevice Imports
        /// <summary>
        /// Flags for DefineDosDevice; only DDD_REMOVE_DEFINITION is used, in UnMapDrive, while
        /// MapDrive passes 0.
        /// </summary>
        public const uint DDD_RAW_TARGET_PATH = 0x00000001;
        public const uint DDD_REMOVE_DEFINITION = 0x00000002;
        public const uint DDD_EXACT_MATCH_ON_REMOVE = 0x00000004;
        public const uint DDD_NO_BROADCAST_SYSTEM = 0x00000008;
        #endregion

        /// <summary>
        /// Empty path or label fails at once. On Windows, letters are tried downward from
        /// initialDrive, stopping before 'G': 'Z' tries Z through H, and 'G' tries nothing. Success
        /// records the letter, persists it, raises root status and notifies the shell.
        /// </summary>
        public bool MapDrive(char initialDrive, string driveFolderUnderAppData, string iconDll, int iconIndex, string label)
        {
            if (string.IsNullOrEmpty(driveFolderUnderAppData))
            {
                Log.LogInformation("path is empty");
                return false;
            }
            if (string.IsNullOrEmpty(label))
            {
                Log.LogInformation("label is empty");
                return false;
            }
            bool driveMapped;
            if (!OSDetails.IsWindows)
            {
                // No drive letters here: the drive folder itself is the sync root.
                DriveFolderUnderAppData = Directory.CreateDirectory(driveFolderUnderAppData).FullName.TrimEnd(Path.DirectorySeparatorChar);
                DataModelUtilities.SyncRoot = DriveFolderUnderAppData;
                _db_OnRootStatus(RootStatus);
                return true;
            }

            Log.LogInformation("Requested map to drive " + initialDrive);
            for (char targetDrive = initialDrive; targetDrive != 'G'; targetDrive--)
            {
                driveMapped = false;

                try
                {
                    Log.LogDebug1("Before QueryDosDevice");
                    // If the letter already has a DOS device, it counts as ours when its target
                    // contains the folder path minus its first character, compared in lower case.
                    StringBuilder sb = new StringBuilder();
                    sb.Capacity = DomainConstants.MaxPathLength;
                    //check if already created with us
                    if (Imports.QueryDosDevice(targetDrive + ":", sb, DomainConstants.MaxPathLength) > 0)
                    {
                        // figure out if we are responsible for that drive letter
                        driveMapped = sb.ToString().ToLower().IndexOf(driveFolderUnderAppData.Substring(1).ToLower()) >= 0;
                    }
                    Log.LogDebug1("After QueryDosDevice");
                }
                catch (Exception e)
                {
                    Log.LogDebug2("Exception after QueryDosDevice - " + e.Message);
                }

                try
                {
                    // An existing drive is only logged. It is still used if the QueryDosDevice
                    // check above marked it ours.
                    FileAttributes attributes = File.GetAttributes(targetDrive + ":\\");
                    if ((attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        Log.LogInformation("Drive '" + targetDrive + ":\\' exists - ignore");
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    // DirectoryNotFoundException means the letter is free. It is taken only if
                    // neither a persistent network mapping nor a foreign Explorer label claims it.
                    if (!CheckCurrentUserNetworkDrive(targetDrive) &&
                        !CheckCurrentUserExplorerDrive(targetDrive, label))
                    {
                        Log.LogInformation("Mapping Drive '" + targetDrive + ":\\'");
                        //try to create
                        DirectoryInfo createdFolder = Directory.CreateDirectory(driveFolderUnderAppData);
                        if (createdFolder == null)
                        {
                            Log.LogError("Attempting to map to drive " + targetDrive + " to " + driveFolderUnderAppData + " failed");
                            return false;
                        }
                        else
                        {
                            driveMapped = Imports.DefineDosDevice(0, targetDrive + ":", driveFolderUnderAppData);
                        }
                    }
                }
                catch (IOException e)
                {
                    // Other IO errors, such as a device not ready, leave the letter untried.
                    Log.LogDebug2("IOException acquiring attributes of '" + targetDrive + ":\\': " + e.Message + " - ignore");
                }
                Log.LogDebug1("After probing");

                if (driveMapped)
                {
                    try
                    {
                        // Label and icon are written under both HKCU and HKLM; a failure in either
                        // block is only logged and does not stop the mapping.
                        Microsoft.Win32.RegistryKey driveLabelKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\DriveIcons\\" + targetDrive + "\\DefaultLabel");
                        driveLabelKey.SetValue("", label);
                        driveLabelKey.Close();
                        driveLabelKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\DriveIcons\\" + targetDrive + "\\DefaultLabel");
                        driveLabelKey.SetValue("", label);
                        driveLabelKey.Close();
                    }
                    catch (Exception e)
                    {
                        Log.LogDebug0("Exception when setting SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\DriveIcons\\" + targetDrive + "\\DefaultLabel");
                        Log.LogDebug1(e.Message);
                    }
                    try
                    {
                        Microsoft.Win32.RegistryKey driveIconKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\DriveIcons\\" + targetDrive + "\\DefaultIcon");
                        // Icon value has the form "dll,index", e.g. "icons.dll,3".
                        driveIconKey.SetValue("", iconDll + "," + iconIndex.ToString());
                        driveIconKey.Close();
                        driveIconKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\DriveIcons\\" + targetDrive + "\\DefaultIcon");
                        driveIconKey.SetValue("", iconDll + "," + iconIndex.ToString());
                        driveIconKey.Close();
                    }
                    catch (Exception e)
                    {
                        Log.LogDebug0("Exception when setting SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\DriveIcons\\" + targetDrive + "\\DefaultIcon");
                        Log.LogDebug1(e.Message);

                    }
                    Log.LogDebug1("After registry operations");
                    DriveFolderUnderAppData = driveFolderUnderAppData;
                    DriveLetter = targetDrive;
                    DomainDirector.ProviderManager.RegistryHandler.AssignedVDrive = DriveLetter.ToString();
                    _db_OnRootStatus(RootStatus);
                    BroadcastDriveAdded(DriveLetter);
                    return true;
                }
            }
            // Every letter down to H was tried without a mapping.
            return false;
        }

        internal void BroadcastDriveAdded(char letter)
        {
            // The path has the form "X:\". The unmanaged copy is freed right after SHChangeNotify
            // returns.
            IntPtr p1 = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(letter.ToString() + ":\\");
            Imports.SHChangeNotify(Imports.HChangeNotifyEventID.SHCNE_DRIVEADD, Imports.HChangeNotifyFlags.SHCNF_PATH, p1, IntPtr.Zero);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(p1);

        }

        public void _db_OnRootStatus(Int64 status)
        {
            if (_onRootStatus != null)
            {
                // When comms are disabled or paused, subscribers get SQLDB_STATUS_PAUSED instead
                // of the real status.
                status = DomainDirector.NetworkAccessManager.IsCommsEnabled && DomainDirector.NetworkAccessManager.IsNotPaused ? status : DBConstants.SQLDB_STATUS_PAUSED;
                _onRootStatus(status);
            }
        }

        public Int64 RootStatus
        {
            get
            {
                if (DomainDirector.ProviderManager.DB != null)
                {
                    return DomainDirector.ProviderManager.DB.GetRootStatus(SyncRoot);
                }
                // 0 when no DB is available.
                return 0;
            }
        }

        //		 "I:\Some Folder\gogo\par"p -> "X:\Some Folder\gogo\par"p 
        private void UpdateFolderForCurrentDriveLetter(FolderEntity folder)
        {
            // Paths shorter than two characters are left alone.
            if (folder == null)
            {
                return;
            }
            string p = folder.LocalPath;
            if (p == null || p.Length < 2)
            {
                return;
            }
            folder.LocalPath = this.DriveLetter + p.Substring(1, p.Length - 1);
            // If a row already exists at the new path, this row is deleted rather than updated, so
            // two rows never share one local path.
            if (DomainDirector.ProviderManager.DB.GetFolderByLocalPath(folder.LocalPath, DBConstants.ORIGIN_SYNC) == null)
            {
                DomainDirector.ProviderManager.DB.Update(folder, new string[] { "localpath" });
            }
            else
            {
                DomainDirector.ProviderManager.DB.RemoveFolder(folder.RowId);
            }


            // Recurses into the child folders listed under the rewritten path, applying the same
            // letter swap to each.
            Dictionary<string, FolderEntity> childrenFolders = DomainDirector.ProviderManager.DB.GetFoldersLocal(folder.LocalPath, DBConstants.ORIGIN_SYNC);
            if (childrenFolders != null)
            {
                foreach (FolderEntity childFolder in childrenFolders.Values)
                {
                    UpdateFolderForCurrentDriveLetter(childFolder);
                }
            }
        }

        public void UpdateAllFoldersForCurrentDriveLetter()
        {
            try
            {
                FolderEntity rootFolder = DomainDirector.ProviderManager.DB.GetFolderByRemotePath("/", DBConstants.ORIGIN_SYNC);
                if (rootFolder != null)
                {
                    // Rewrites only when the root's local path does not start with SyncRoot; e.g.
                    // root "I:\" with SyncRoot "X:\" is rewritten. Exceptions are logged and
                    // swallowed, so a partial rewrite can remain.
                    if (!rootFolder.LocalPath.StartsWith(SyncRoot))
                    {
						UpdateFolderForCurrentDriveLetter(rootFolder);
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogDebug0("Error in UpdateAllFoldersForCurrentDriveLetter: " + e.Message);
            }
        }

        public void BroadcastDriveCapacity()
        {
            // Uses "X:" without a trailing backslash, unlike BroadcastDriveAdded.
            string driveName = this.DriveLetter + ":";
            IntPtr p1 = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(driveName);
            Imports.SHChangeNotify(Imports.HChangeNotifyEventID.SHCNE_FREESPACE, Imports.HChangeNotifyFlags.SHCNF_PATH, p1, IntPtr.Zero);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(p1);
        }

        public bool UnMapDrive()
        {
            Log.LogInformation("Unmapping drive...");
            // With no letter assigned, nothing is stopped or removed; only the persisted letter is
            // reset below.
            if (this.DriveLetter != DomainConstants.UnassignedDrive)
            {
                DomainDirector.WatchedFoldersCollection.StopWatchingFolders();
                DomainDirector.SyncDriveEngine.StopProcessing();
                DomainDirector.SyncDriveEngine.StopPollingTheVault();
                DomainDirector.MinifilterCommsManager.Detach(DriveLetter);

                // The Explorer keys are deleted and the letter is cleared only after the DOS
                // device is removed. On failure, the method returns false with the letter and
                // persisted value unchanged.
                bool r = Imports.DefineDosDevice(DDD_REMOVE_DEFINITION, this.DriveLetter + ":", this.DriveFolderUnderAppData);
                if (r)
                {
                    string regVal = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\DriveIcons\\" + this.DriveLetter;
                    try
                    {
                        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(regVal);
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(regVal);
                    }
                    catch (Exception)
                    { }
                    Log.LogDebug1("Request to unmap drive successful");
                    this.DriveLetter = DomainConstants.UnassignedDrive;
                }
                else
                {
                    Log.LogError("Unable to unmap drive");
                    return false;
                }
            }
            if (DomainDirector.ProviderManager != null && DomainDirector.ProviderManager.RegistryHandler != null)
            {
                DomainDirector.ProviderManager.RegistryHandler.AssignedVDrive = DomainConstants.UnassignedDrive.ToString();
            }
            Log.LogInformation("Drive unmapped");
            return true;
        }

        public void Activate(string driveFolderUnderAppData)
        {
            // Records the folder without mapping anything; a null folder throws
            // ArgumentNullException.
            if (driveFolderUnderAppData == null)
            {
                throw new ArgumentNullException("driveFolderUnderAppData");
            }
            this.DriveFolderUnderAppData = driveFolderUnderAppData;
        }
    }

}
