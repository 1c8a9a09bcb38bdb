using System;
using System.Collections.Generic;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.Common;
using System.IO;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public class BackupHelper
    {
        private IDBProvider _db;
        private BackupManager.WatcherAdded _eventWatcherAdded;
        private BackupManager.WatcherRemoved _eventWatcherRemoved;
        private BackupManager.WatcherListChanged _eventWatchListChanged;

        public BackupHelper(
            IDBProvider db,
            BackupManager.WatcherAdded added,
            BackupManager.WatcherRemoved removed,
            BackupManager.WatcherListChanged changed)
        {
            _db = db;
            _eventWatcherAdded = added;
            _eventWatcherRemoved = removed;
            _eventWatchListChanged = changed;
            Log.LogDebug0("BackupHelper.BackupHelper");
        }

        #region Todo processing
        public void ConsumeTodo()
        {
            bool watchersUpdated = false;
            List<TodoEntity> listToDo = _db.GetTodo();
            foreach (TodoEntity todo in listToDo)
            {
                watchersUpdated = true;
                ProcessTodo(todo);
            }
            if (watchersUpdated == true && _eventWatchListChanged != null)
            {
                _eventWatchListChanged();
            }
        }

        internal void ProcessTodo(TodoEntity todo)
        {
            switch (todo.Operation)
            {
                // Backup add
                case DBConstants.SQLDB_OPERATION_BACKUP_TODO:
                    Add(todo.Data);
                    break;

                // Backup remove
                case DBConstants.SQLDB_OPERATION_REMOVE_BACKUP_TODO:
                    Remove(todo.Data);
                    break;
            }

            Log.LogDebug0("Backuphelper.ProcessTodo: Calling  _db.RemoveTodo(" + todo.Data + ")");
            _db.RemoveTodo(todo.Data);
        }


        internal void Add(string path)
        {
            List<WatcherEntity> watchers = _db.GetWatchers();
            WatcherEntity watcher = null;

            // Both branches do the same work. With no watchers, PathInWatchers would also return
            // false.
            if(watchers.Count == 0) {
                watcher = _db.AddWatcher(path);
                _db.AddFolderForBackup(path);
            } else if(PathInWatchers(path, watchers)==false) {
                watcher = _db.AddWatcher(path);
                _db.AddFolderForBackup(path);
            }


            // watcher stays null when the path is already covered, so no added event is raised.
            if (watcher != null && _eventWatcherAdded != null)
            {
                _eventWatcherAdded(watcher);
            }
        }

        /// <summary>
        /// Returns true when the path or any of its ancestors equals a watcher path by exact string
        /// comparison. For example, a watcher on C:\Docs covers C:\Docs\Work, which is found on the
        /// first parent step.
        /// </summary>
        internal bool PathInWatchers(string path, List<WatcherEntity> watchers)
        {
            foreach(WatcherEntity watcher in watchers) {
		        if(watcher.Path==path) {
			        return true;
                }
		        DirectoryInfo dirInfo = new DirectoryInfo(path);
		        while(dirInfo!=null) {
			        if(watcher.Path==dirInfo.FullName) {
				        return true;
                    }
			        dirInfo = dirInfo.Parent;
		        }
            }
	        return false;
        }


        internal void Remove(string path)
        {
            List<WatcherEntity> watchers = _db.GetWatchers();
            FolderEntity folder;

            foreach (WatcherEntity watcher in watchers)
            {
                // Only an exact path match removes a watcher. The folder removal and the explorer
                // refresh are skipped when no backup folder record exists.
                if (watcher.Path == path)
                {
                    folder = _db.GetFolderByLocalPath(path, DBConstants.ORIGIN_BACKUP);
                    if (folder != null)
                    {
                        _db.RemoveFolder(folder.RowId);
                        DataModelUtilities.UpdateExplorerObject(path);
                    }
                    _db.RemoveWatcher(path);

                    if (_eventWatcherRemoved != null)
                    {
                        _eventWatcherRemoved(watcher);
                    }
                    return;
                }
            }
            // If path not found, we detected a deleted watcher folder.
            ReApplyChildren(path);
        }

        // Handles deletion of a watcher folder
        internal void ReApplyChildren(string path)
        {
            // Replaces a watcher on the parent with watchers on each sibling. For C:\A\B with
            // siblings C:\A\C and C:\A\D, the C:\A watcher is removed, and the two siblings get
            // watchers unless they already have one. No added or removed callbacks are raised
            // here.
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(path);
                DirectoryInfo parent = dirInfo.Parent;
                if (parent != null)
                {
                    _db.RemoveWatcher(parent.FullName);

                    List<WatcherEntity> watchers = _db.GetWatchers();
                    DirectoryInfo[] dirs = parent.GetDirectories();
                    foreach (DirectoryInfo child in dirs)
                    {
                        if (child.FullName != path && _db.GetWatcher(child.FullName) == null)
                        {
                            _db.AddWatcher(child.FullName);
                        }
                    }
                }
            }
            catch (Exception rexc)
            {
                Log.LogError("Reapply children for path " + path, rexc);
            }
        }

        #endregion
    }
}
