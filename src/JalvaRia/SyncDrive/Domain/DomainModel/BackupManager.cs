using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.Common;
namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Under the following circumstances, we need to look up for changes in the local
    /// folder 
    ///     - device startup,
    ///     - incoming notifications (in our particular case, um messages
    ///     - backup location changes, the direction we first create folder structure and the we upload
    ///     - events where filesystem watcher don't capture changes (docking to external hard drive, side loading)
    /// </summary>
    public class BackupManager : IFeatureManager, IDisposable
    {
        #region Events handling
        public delegate void WatcherAdded(WatcherEntity entity);
        public event WatcherAdded OnWatcherAdded;

        public delegate void WatcherRemoved(WatcherEntity entity);
        public event WatcherRemoved OnWatcherRemoved;

        public delegate void WatcherListChanged();
        public event WatcherListChanged OnWatcherListChanged;
        #endregion

        private Thread _backupThread;
        private AutoResetEvent _backupEvent;
        private IDBProvider _db;
        private IDBQueueProvider _queue;

        public BackupManager()
        {
            _backupEvent = new AutoResetEvent(false);
        }

        #region IFeatureManager impl

        public bool IsBackupManagerFinished { get; private set; }

        public IObservable<IFeatureEvent> Observable
        {
            get;
            set;
        }

        public IObserver<IFeatureEvent> Observer
        {
            get;
            set;
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            IsBackupManagerFinished = false;
            _backupThread = new Thread(BackupManagerThreadProc);
            _backupThread.Priority = ThreadPriority.Lowest;
            _backupThread.Name = "BackupManager thread";
            _backupThread.IsBackground = true;

            Observer = observer;
            Observable = observable;

            _backupThread.Start();
        }

        public void Dispose()
        {
            Log.LogDebug0("Entering BackupManager.Dispose();");
            IsBackupManagerFinished = true;
            if (_backupEvent != null)
            {
                _backupEvent.Set();
                _backupEvent.Close();
            }
            Log.LogDebug0("Leaving BackupManager.Dispose();");
        }

        public string Title
        {
            get { return "BackupManager"; }
        }

        public void StatusQuery(TextWriter writer)
        {
        }
        #endregion

        public void Activate(IDBProvider db, 
            WatcherAdded watcherAdded, 
            WatcherRemoved watcherRemoved, 
            WatcherListChanged watchListChanged,
            IDBQueueProvider existingQueue)
        {

            if (db == null)
            {
                throw new ArgumentNullException("db");
            }

            if (existingQueue == null)
            {
                throw new ArgumentNullException("existingQueue");
            }

            _db = db;
            _queue = existingQueue;

            // Set up event handlers
            OnWatcherAdded += watcherAdded;
            OnWatcherRemoved += watcherRemoved;
            OnWatcherListChanged += watchListChanged;

            // Scan todo dir 
            ConsumeTodoAction(null);    // We always want at least once loop for ToDos because a todo should set the event before the process if up. For this process is up and running, we require an additional call to the ConsumeToDo()
        }

        public void SetBackupEvent()
        {
            _backupEvent.Set();
        }

        /// <summary>
        /// True when the folder fits in the space left in the vault. Otherwise raises
        /// BackupOfTooLargeFolderDisallowedFeatureEvent through the observer and returns false.
        /// </summary>
        public bool FitsInVault(string path)
        {
            if (DomainDirector.MinifilterCommsManager.Usage == null)
            {
                return true;
            }
            long free = DomainDirector.WatchedFoldersCollection.GetFreeCapacity();
            long size = 0;
            try
            {
                foreach (FileInfo file in new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    size += file.Length;
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Cannot size the whole of " + path, ex);
            }
            if (size <= free)
            {
                return true;
            }
            Log.LogInformation("Backup of " + path + " disallowed: " + size + " bytes, " + free + " free");
            if (Observer != null)
            {
                Observer.OnNext(new BackupOfTooLargeFolderDisallowedFeatureEvent(this, path, free, size));
            }
            return false;
        }

        internal void ConsumeTodoAction(object args)
        {
            BackupHelper bh = new BackupHelper(_db, OnWatcherAdded, OnWatcherRemoved, OnWatcherListChanged);
            bh.ConsumeTodo();
            List<TodoEntity> listToDo = _db.GetTodo();
            Log.LogDebug0("ConsumeTodoAction: listToDo.Count = " + listToDo.Count);
        }

        // WaitOn backup event in a background thread so as to...
	    // wait on backup event to trigger getting list of folders to backup
        private void BackupManagerThreadProc()
        {
            Log.LogDebug0("Entering BackupManagerThreadProc");
            do
            {
                try
                {
                    Log.LogDebug0("BackupManagerThreadProc: Waiting for next Backup Event");
                    _backupEvent.WaitOne();
                    Log.LogDebug0("BackupManagerThreadProc: Backup Event detected");
                    if (_db != null && !IsBackupManagerFinished)
                    {
                        ConsumeTodoAction(null);
                    }
                }
                catch (Exception ex)
                {
                    // One failed pass (e.g. a database error) must not end the thread: the next event retries the todos
                    Log.LogError("BackupManagerThreadProc exception detected", ex);
                }
            } while (IsBackupManagerFinished == false);
            Log.LogDebug0("Leaving BackupManagerThreadProc");
        }
    }
}
