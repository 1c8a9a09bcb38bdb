/*
 * Represents one folder that is either synced or backed up; its DBOrigin picks the handling, with
 * FolderOrigin.Local for sync and FolderOrigin.Backup for backup. Start builds a DriveMonitor
 * bound to this folder and the shared queue, and Stop stops it; the _started flag makes repeated
 * calls do nothing. RunDriveWalker runs a full pass with the walker type for its origin, built by
 * DriveWalkerFactory. DriveMonitor reads DBOrigin for every lookup and may rewrite Path when a
 * watched backup folder is renamed.
 */
using System;
using System.IO;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Text;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public class WatchedFolder : IDisposable
    {
        private IVaultProvider _vault;
        private long _dborigin;
        private IDBQueueProvider _queue;
        // There is a folder monitor (in this case is always one) per WatchedFolder
        private DriveMonitor _folderMonitor;
        private IDBProvider _db;
        private bool _started;
        private IRegistryProvider _registryHandler;
        /// <summary>
        /// Used as is by the internal constructor; the public constructor replaces it with the
        /// registry's MaxFilesPerSync.
        /// </summary>
        private int _maxFilesPerSync = 128;

        public bool IsExiting { get; set; }
        public bool IsActive { get; set; }

        //Used for sync Manager
        public Usage CurrentUsage { get; set; }

        private DateTime _lastUsageBroadcast = DateTime.Now;

        
        /// <summary>
        /// Does no null checks and leaves the vault and registry handler unset, so RunDriveWalker
        /// on such an instance passes a null vault.
        /// </summary>
        internal WatchedFolder(string path, long dbOrigin, IDBProvider db, IDBQueueProvider queue)
        {
            Path = path;
            _dborigin = dbOrigin;
            _db = db;
            _queue = queue;
        }
        
        public WatchedFolder(string path, long dbOrigin, IDBProvider db, IRegistryProvider registryHandler, 
            IVaultProvider vault, Repository repository, IDBQueueProvider queue)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            if (db == null)
                throw new ArgumentNullException("db");
            if (registryHandler == null)
                throw new ArgumentNullException("registryHandler");
            if (vault == null)
                throw new ArgumentNullException("vault");
            if (repository == null)
                throw new ArgumentNullException("repository");
            if (queue == null)
                throw new ArgumentNullException("queue");
            if (string.IsNullOrEmpty(repository.name))
                throw new ArgumentNullException("repository.name");

            Path = path;
            _dborigin = dbOrigin;
            _vault = vault;
            _db = db;
            _registryHandler = registryHandler;
            _queue = queue;

            _maxFilesPerSync = _registryHandler.MaxFilesPerSync;
        }

        public long DBOrigin
        {
            get { return _dborigin; }
        }

        /// <summary>
        /// Settable because DriveMonitor moves it to the new path when a watched backup folder is
        /// renamed.
        /// </summary>
        public string Path { get; set; }

        public bool Started
        {
            get { return _started; }
            set { _started = value; }
        }


        /// <summary>
        /// Produces text such as [Path:&lt;path&gt;][DB Origin:&lt;number&gt;].
        /// </summary>
        public sealed override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("[Path:");
            sb.Append(Path);
            sb.Append("][DB Origin:");
            sb.Append(_dborigin.ToString());
            sb.Append("]");
            return sb.ToString();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A new DriveMonitor is created on each start. _started becomes true even when the path is
        /// missing and the monitor is left without a watcher.
        /// </summary>
        public void Start()
        {
            if (!_started)
            {
                _folderMonitor = new DriveMonitor(this, _db);
                _folderMonitor.Start(Path, _queue);
                _started = true;
            }
        }

        /// <summary>
        /// Stop only acts after a successful Start, so calling it twice or before Start does
        /// nothing.
        /// </summary>
        public void Stop()
        {
            if (_started)
            {
                _folderMonitor.Stop();
                _started = false;
            }
        }

        public void RunDriveWalker()
        {
            // Origins other than Local and Backup match no case, and no walk runs.
            switch (_dborigin)
            {
                // A sync folder
                case (int)FolderOrigin.Local:
                    DriveWalker sdw = DriveWalkerFactory.Create(DriveWalkerFactory.WalkerType.Sync, Path, 
                        _maxFilesPerSync, _vault, _db);
                    sdw.Go();
                    break;
                // A backup folder
                case (int)FolderOrigin.Backup:
                    DriveWalker bdw = DriveWalkerFactory.Create(DriveWalkerFactory.WalkerType.Backup, Path,
                                            _maxFilesPerSync, _vault, _db);
                    bdw.Go();
                    break;
            }
        }
    }
}
