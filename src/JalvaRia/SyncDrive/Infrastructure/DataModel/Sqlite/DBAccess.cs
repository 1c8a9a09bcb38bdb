using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    /// <summary>
    /// Implements IDBProvider over one long-lived SQLiteConnection. Nothing touches the file until
    /// Create calls Open, and every query method then runs on whatever connection Open left in
    /// _connection.
    /// </summary>
    public class DBAccess : IDBProvider, IDisposable
    {
        /// <summary>
        /// Handler type for OnRootStatus. The long it receives is a folder status value, such as a
        /// top-level folder's newly computed status or the pending status raised after a folder
        /// rename.
        /// </summary>
        public delegate void RootStatusHandler(long status);
        public event RootStatusHandler OnRootStatus;

        /// <summary>
        /// The one connection used for every command. It is null before Create and after Dispose,
        /// and Open builds a new one only while it is null.
        /// </summary>
        SQLiteConnection _connection;
        /// <summary>
        /// Location of the database file, checked for null or empty in the constructor. Open
        /// creates its directory and the file itself when they are missing.
        /// </summary>
        readonly string _pathToSQLDatabaseFile;
        string _folderFields;
        string _fileFields;
        string _folderMinimumFields;
        string _linkFields;
        /// <summary>
        /// Column list for a folder lookup that needs only identity, local path, status and parent.
        /// UpdateFolderStatus appends ",operation" to it when climbing the tree, so that climb
        /// reads fewer columns than FolderFields would. The string is built on first use and cached
        /// in _folderMinimumFields.
        /// </summary>
        internal string FolderMinimumFields
        {
            get
            {
                if (_folderMinimumFields == null)
                {
                    StringBuilder fields = new StringBuilder();
                    fields.Append("rowid");
                    fields.Append(",");
                    fields.Append("localpath");
                    fields.Append(",");
                    fields.Append("status");
                    fields.Append(",");
                    fields.Append("parent");
                    _folderMinimumFields = fields.ToString();
                }
                return _folderMinimumFields;
            }
        }
        /// <summary>
        /// Comma-separated folder columns placed after SELECT in path and queue lookups, starting
        /// with rowid. The string is built once and reused, so a change here alters every query
        /// that appends it.
        /// </summary>
        internal string FolderFields
        {
            get
            {
                if (_folderFields == null)
                {
                    StringBuilder fields = new StringBuilder();
                    fields.Append("rowid");
                    fields.Append(",");
                    fields.Append("localpath");
                    fields.Append(",");
                    fields.Append("additional1");
                    fields.Append(",");
                    fields.Append("remotepath");
                    fields.Append(",");
                    fields.Append("status");
                    fields.Append(",");
                    fields.Append("origin");
                    fields.Append(",");
                    fields.Append("lastupdate");
                    fields.Append(",");
                    fields.Append("parent");
                    fields.Append(",");
                    fields.Append("operation");
                    fields.Append(",");
                    fields.Append("error");
                    fields.Append(",");
                    fields.Append("remoteupdate");
                    _folderFields = fields.ToString();
                }
                return _folderFields;
            }
        }
        internal string LinkFields
        {
            get
            {
                if (_linkFields == null)
                {
                    StringBuilder fields = new StringBuilder();
                    fields.Append("rowid");
                    fields.Append(",");
                    fields.Append("checksum");
                    fields.Append(",");
                    fields.Append("href");
                    fields.Append(",");
                    fields.Append("parent_type");
                    fields.Append(",");
                    fields.Append("length");
                    fields.Append(",");
                    fields.Append("parent");
                    fields.Append(",");
                    fields.Append("range");
                    fields.Append(",");
                    fields.Append("rel");
                    _linkFields = fields.ToString();
                }
                return _linkFields;
            }
        }
        /// <summary>
        /// Comma-separated file columns used by the file SELECTs, starting with rowid. It is cached
        /// after the first build, so changing the list here changes every file query that appends
        /// it.
        /// </summary>
        internal string FileFields
        {
            get
            {
                if (_fileFields == null)
                {
                    StringBuilder fields = new StringBuilder();
                    fields.Append("rowid");
                    fields.Append(",");
                    fields.Append("error");
                    fields.Append(",");
                    fields.Append("additional1");
                    fields.Append(",");
                    fields.Append("hash");
                    fields.Append(",");
                    fields.Append("lastupdate");
                    fields.Append(",");
                    fields.Append("length");
                    fields.Append(",");
                    fields.Append("origin");
                    fields.Append(",");
                    fields.Append("local");
                    fields.Append(",");
                    fields.Append("operation");
                    fields.Append(",");
                    fields.Append("parent");
                    fields.Append(",");
                    fields.Append("progress");
                    fields.Append(",");
                    fields.Append("remote");
                    fields.Append(",");
                    fields.Append("remoteupdate");
                    fields.Append(",");
                    fields.Append("status");

                    _fileFields = fields.ToString();
                }
                return _fileFields;
            }
        }

        /// <summary>
        /// Transaction shared through the instance. A method that needs several statements to
        /// succeed together sets this field, and newSQLiteCommand attaches it to each command made
        /// meanwhile. The method then sets it back to null after Commit or Rollback, so later
        /// commands run outside it. Because it is a single field, one such transaction can be
        /// active per instance at a time.
        /// </summary>
        internal SQLiteTransaction trans = null;

        /// <summary>
        /// Only records the path; no connection is opened until Create. A null or empty path throws
        /// ArgumentNullException.
        /// </summary>
        public DBAccess(string pathToSQLDatabaseFile)
        {
            if (string.IsNullOrEmpty(pathToSQLDatabaseFile))
                throw new ArgumentNullException("pathToSQLDatabaseFile");

            _pathToSQLDatabaseFile = pathToSQLDatabaseFile;
        }

        /// <summary>
        /// Creates a command on _connection and enlists it in trans when that transaction belongs
        /// to the same connection. If trans belongs to a different connection, the mismatch is
        /// logged and the command runs outside the transaction instead of failing.
        /// </summary>
        internal SQLiteCommand newSQLiteCommand(string sql)
        {
            SQLiteCommand command = null;
            Debug.WriteLine("newSQLiteCommand : " + sql);
            if (trans != null)
            {
                if (trans.Connection != _connection)
                {
                    Log.LogDebug0("newSQLiteCommand: trans.Connection != _connection");
                    command = new SQLiteCommand(sql, _connection);
                }
                else
                {
                    command = new SQLiteCommand(sql, _connection, trans);
                }
            }
            else
            {
                command = new SQLiteCommand(sql, _connection);
            }
            return command;
        }

        /// <summary>
        /// Runs a statement that returns no rows and gives back SQLite's affected-row count. Any
        /// exception is logged together with the SQL and turned into -1. Callers therefore tell a
        /// failure from "nothing matched" by testing for -1, as the &gt;= 0 checks elsewhere do,
        /// while == 1 and &gt; 0 checks also demand a matching row.
        /// </summary>
        public int ExecuteCommand(string sql)
        {
            // The empty lock block waits until no other thread holds DBQueueProvider._bufferLock
            // and then releases it at once. The statements below therefore start after any current
            // holder has finished, but they run without keeping the lock. The same pattern opens
            // most methods here.
            lock (DBQueueProvider._bufferLock) { };
            try
            {
                SQLiteCommand command = newSQLiteCommand(sql);
                int result = command.ExecuteNonQuery();
                return result;
            }
            catch (Exception ex)
            {
                Log.LogError("Command:" + sql, ex);
            }
            return -1;
        }

        /// <summary>
        /// Works like ExecuteCommand(string) but binds one named parameter, which is how names and
        /// paths reach the SQL instead of being pasted into it. The same rule of -1 on an exception
        /// applies.
        /// </summary>
        internal int ExecuteCommand(string sql, string parameterName, object parameterValue)
        {
            lock (DBQueueProvider._bufferLock) { };
            try
            {
                SQLiteCommand command = newSQLiteCommand(sql);
                command.Parameters.AddWithValue(parameterName, parameterValue);
                int result = command.ExecuteNonQuery();
                return result;
            }
            catch (Exception ex)
            {
                Log.LogError("Command:" + sql, ex);
            }
            return -1;
        }

        /// <summary>
        /// Runs the embedded Resource.Schema script line by line through ExecuteBulkSQL. Open calls
        /// it only when the database file did not exist before that call.
        /// </summary>
        public bool CreateSchema()
        {
            lock (DBQueueProvider._bufferLock) { };
            Log.LogDebug0("CreateSchema");
            return ExecuteBulkSQL(Resource.Schema);
        }

        /// <summary>
        /// Treats the script as one statement per line: it is split on newline characters, blank
        /// entries are dropped and each piece goes to ExecuteCommand. A statement spread across
        /// several lines would reach SQLite as separate fragments. A failing statement is logged
        /// inside ExecuteCommand and the loop moves on, so false comes back only when something
        /// outside ExecuteCommand throws.
        /// </summary>
        internal bool ExecuteBulkSQL(string sql)
        {
            try
            {
                string[] commands = sql.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string command in commands)
                {
                    ExecuteCommand(command);
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the database when no connection exists. It creates the folder, creates an empty
        /// file if needed, connects (with UTF-16 text encoding on Windows) and lays down the schema
        /// for a new file. Whether or not it opened anything, it then re-applies
        /// Resource.SchemaDelta, so those statements run on every call. Returns whether a
        /// connection is now held.
        /// </summary>
        bool Open()
        {
            if (_connection == null)
            {
                FileInfo dbfile = new FileInfo(_pathToSQLDatabaseFile);
                if (dbfile.Directory != null && !dbfile.Directory.Exists)
                {
                    dbfile.Directory.Create();
                }
                // Remembered before CreateFile runs, so that the schema is built only for a file
                // this call created.
                bool exists = dbfile.Exists;
                if (!dbfile.Exists)
                {
                    SQLiteConnection.CreateFile(_pathToSQLDatabaseFile);
                }
                _connection = new SQLiteConnection
                {
                    ConnectionString = "Data Source="
                                       + _pathToSQLDatabaseFile
                                       + (OSDetails.IsWindows ? ";UseUTF16Encoding=True" : "")
                };

                _connection.Open();

                if (!exists)
                {
                    if (!CreateSchema())
                    {
                        // A new file whose schema step failed is not kept open. Dispose sets
                        // _connection to null, which skips the delta and makes Open return false.
                        Dispose();
                    }
                }

            }
            if (_connection != null)
            {
                ApplySchemaDelta();
            }
            return _connection != null;
        }

        /// <summary>
        /// Runs Resource.SchemaDelta through ExecuteBulkSQL. Open calls this after every successful
        /// open, so each delta statement runs every time; one that fails is logged and the others
        /// still run.
        /// </summary>
        public bool ApplySchemaDelta()
        {
            lock (DBQueueProvider._bufferLock) { };
            Log.LogDebug0("ApplySchemaDelta");
            return ExecuteBulkSQL(Resource.SchemaDelta);
        }

        public event EventHandler FileChangedEvent;
        public event FileModifiedHandler OnFileModified;

        /// <summary>
        /// Public entry point that opens or creates the database. Returns false when Open could not
        /// leave a connection in place.
        /// </summary>
        public bool Create()
        {
            lock (DBQueueProvider._bufferLock) { };
            return Open();
        }

        /// <summary>
        /// Closes and disposes the connection and sets it to null. A second call therefore does
        /// nothing, and a later Create opens a fresh connection.
        /// </summary>
        public void Dispose()
        {
            lock (DBQueueProvider._bufferLock) { };
            Log.LogDebug0("Entering DBAccess.Dispose()");
            if (_connection != null)
            {
                _connection.Close();
                Log.LogDebug0("About to call _connection.Dispose()");
                _connection.Dispose();
                _connection = null;
                Log.LogDebug0("Leaving DBAccess.Dispose()");
            }
        }

        /// <summary>
        /// Looks the key up in the folder's Raw dictionary; the argument has to be a DBFolder for
        /// that cast to yield an object.
        /// </summary>
        public bool FolderContainsKey(FolderEntity folder, string key)
        {
            return (folder as DBFolder).Raw.ContainsKey(key);
        }

        /// <summary>
        /// Moves a folder and its subtree to a new local path and a matching remote path in one
        /// transaction. The folder row is written first, then each direct child folder is rewritten
        /// through UpdateFolderPaths, which recurses. The first false result stops the loop and
        /// rolls everything back; on success the new path is refreshed in the shell. OnRootStatus
        /// is raised with the pending status whether the change committed or not.
        /// </summary>
        public bool ChangeLocalAndRemoteFolder(FolderEntity folder, string newPath, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            var fields = new string[] { "localpath", "remotepath" };
            string oldPath = folder.LocalPath;
            folder.LocalPath = newPath;
            // The remote path is derived from the new local path without the root prefix (withRoot
            // false). The child rewrites below pass true instead when origin is the backup origin.
            folder.RemotePath = DataModelUtilities.GenerateRemotePathOptionallyWithRoot(newPath, false);
            // Setting trans before Update makes every command issued by Update, GetFolders and
            // UpdateFolderPaths join this transaction through newSQLiteCommand.
            trans = _connection.BeginTransaction();
            bool result = Update(folder, fields);
            if (result)
            {
                var folders = GetFolders((folder as DBFolder).RowId);
                var enumerator = folders.GetEnumerator();
                while (enumerator.MoveNext() && result)
                {
                    result = result && UpdateFolderPaths(enumerator.Current.Value, oldPath, newPath, false, origin == DBConstants.ORIGIN_BACKUP);
                }
            }
            if (!result)
            {
                trans.Rollback();
            }
            else
            {
                trans.Commit();
                DataModelUtilities.UpdateExplorerObject(newPath);
            }
            trans.Dispose();
            trans = null;
            if (OnRootStatus != null)
            {
                OnRootStatus.Invoke(DBConstants.SQLDB_STATUS_PENDING);
            }
            return result;
        }

        /// <summary>
        /// Records a local folder rename as a pending remote rename. The folder is found by its old
        /// local path and keeps its previous remote path in Additional1. Its local and remote paths
        /// then move to the new location, together with all descendants, inside one transaction.
        /// Returns false, without raising OnRootStatus, when no folder has the old path; it also
        /// returns false when a row update fails.
        /// </summary>
        public bool MarkFolderForRenameFromLocalPath(string oldPath, string newPath, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            Log.LogDebug0("Entering MarkFolderForRenameFromLocalPath - origin = " + origin.ToString());
            Log.LogDebug0("oldPath = " + oldPath);
            Log.LogDebug0("newPath = " + newPath);
            bool result = false;
            bool updateAdditional1 = true;
            FolderEntity parent = GetFolderByLocalPath(oldPath, origin);
            if (parent != null)
            {
                // True only when the folder is neither pending nor already marked for remote
                // rename. In that case an Additional1 that is already filled is kept, and
                // updateAdditional1 is cleared so descendants also keep their stored old paths; an
                // empty Additional1 takes the current remote path. Otherwise the current remote
                // path is written over Additional1. Example: a synced folder with empty
                // Additional1 and remote path /A gets Additional1 /A.
                bool originalRemoteNotSet = parent.Status != DBConstants.SQLDB_STATUS_PENDING && parent.Operation != DBConstants.SQLDB_OPERATION_RENAME_REMOTE;
                if (originalRemoteNotSet)
                {
                    if (string.IsNullOrEmpty((parent as DBFolder).Additional1))
                    {
                        (parent as DBFolder).Additional1 = parent.RemotePath;
                    }
                    else updateAdditional1 = false;
                }
                else
                {
                    (parent as DBFolder).Additional1 = parent.RemotePath;
                }
                // The transaction starts after the lookup, so the read above runs outside it.
                // Everything from the row update to the descendant rewrites commits or rolls back
                // together.
                trans = _connection.BeginTransaction();
                // Unlike ChangeLocalAndRemoteFolder, this includes the root prefix when origin is
                // the backup origin.
                parent.RemotePath = DataModelUtilities.GenerateRemotePathOptionallyWithRoot(newPath, origin == DBConstants.ORIGIN_BACKUP);
                Log.LogDebug0("parent.RemotePath = " + parent.RemotePath);
                parent.LocalPath = newPath;
                parent.Operation = DBConstants.SQLDB_OPERATION_RENAME_REMOTE;
                parent.Status = DBConstants.SQLDB_STATUS_PENDING;
                result = Update(parent, new string[] { "localpath", "status", "operation", "remotepath", "additional1" });
                if (result)
                {
                    var folders = GetFolders((parent as DBFolder).RowId);
                    var enumerator = folders.GetEnumerator();
                    while (enumerator.MoveNext() && result)
                    {
                        result = result && UpdateFolderPaths(enumerator.Current.Value, oldPath, newPath, updateAdditional1, origin == DBConstants.ORIGIN_BACKUP);
                    }
                }
                if (!result)
                {
                    trans.Rollback();
                }
                else
                {
                    trans.Commit();
                    DataModelUtilities.UpdateExplorerObject(newPath);
                }
                trans.Dispose();
                trans = null;
                if (OnRootStatus != null) OnRootStatus.Invoke(DBConstants.SQLDB_STATUS_PENDING);
            }
            return result;
        }

        /// <summary>
        /// Rewrites one folder row whose local path starts with oldPath, swapping that prefix for
        /// newPath. It recomputes the remote path and, when asked, first saves the current remote
        /// path into Additional1, then recurses into the folder's own children using its own old
        /// and new paths. Returns false when the path does not start with oldPath or an update
        /// fails, which makes callers stop and roll back. Example: oldPath C:\A and newPath C:\B
        /// turn C:\A\x into C:\B\x, and its child C:\A\x\y is then matched against C:\A\x and
        /// becomes C:\B\x\y.
        /// </summary>
        internal bool UpdateFolderPaths(FolderEntity folder, string oldPath, string newPath, bool updateAdditional1, bool withRoot)
        {
            bool result = false;
            if (folder.LocalPath.IndexOf(oldPath) == 0)
            {
                var oldLocalPath = folder.LocalPath;
                var restOfLocalPath = folder.LocalPath.Substring(oldPath.Length);
                folder.LocalPath = newPath + restOfLocalPath;
                if (updateAdditional1) (folder as DBFolder).Additional1 = folder.RemotePath;
                folder.RemotePath = DataModelUtilities.GenerateRemotePathOptionallyWithRoot(folder.LocalPath, withRoot);
                result = Update(folder, new string[] { "localpath", "remotepath", "additional1" });
                if (result)
                {
                    Dictionary<string, FolderEntity> folders = GetFolders((folder as DBFolder).RowId);
                    var enumerator = folders.GetEnumerator();
                    while (result && enumerator.MoveNext())
                    {
                        result = result && UpdateFolderPaths(enumerator.Current.Value, oldLocalPath, folder.LocalPath, updateAdditional1, withRoot);
                    }
                }
            }
            return result;
        }

        public bool ChangeLocalAndRemoteFilename(FileEntity file, string newLocalAndRemoteFilename)
        {
            lock (DBQueueProvider._bufferLock) { };
            string[] fields = new string[] { "local", "remote" };
            string oldLocal = file.Local;
            StringBuilder clause = new StringBuilder();
            clause.Append("local");
            clause.Append(" = @name AND ");
            clause.Append("parent");
            clause.Append(" = ");
            clause.Append((file.Parent as DBFolder).RowId);

            DBFile f = file as DBFile;
            f.Local = newLocalAndRemoteFilename;
            f.Remote = newLocalAndRemoteFilename;

            string command = f.Update(fields, clause.ToString());

            return ExecuteCommand(command, "@name", oldLocal) == 1;
        }

        /// <summary>
        /// Handles a local file rename by loading the record for the old path, giving it the new
        /// local name and, depending on its state, queuing a remote rename. The row is matched by
        /// old local name and parent, so the record stays under the same folder row, and only the
        /// name part of newPath is stored. Returns false when no record exists, when the new path
        /// has no file name, or when the update does not hit exactly one row.
        /// </summary>
        public bool MarkFileForRenameFromLocalPath(string oldPath, string newPath, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            FileInfo oldFileInfo = new FileInfo(oldPath);
            // A .tmp path that is already gone from disk marks a temporary file being renamed into
            // place. For such files the stored length and origin are refreshed from the new file
            // further down.
            bool isTempFile = oldFileInfo.Extension == ".tmp" && !oldFileInfo.Exists;
            DBFile file = GetFileLocal(oldPath, origin) as DBFile;
            if (file != null)
            {
                FileInfo fi = new FileInfo(newPath);
                if (fi != null && !string.IsNullOrEmpty(fi.Name))
                {
                    // A file that is not pending, or that is only waiting to download, keeps its
                    // current remote name in Additional1 and becomes a pending remote rename.
                    // Example: remote 'a.txt' renamed locally to 'b.txt' gives Additional1 'a.txt'
                    // and Remote 'b.txt'.
                    if (file.Status != DBConstants.SQLDB_STATUS_PENDING || (file.Status == DBConstants.SQLDB_STATUS_PENDING && file.Operation == DBConstants.SQLDB_OPERATION_DOWNLOAD))
                    {
                        file.Additional1 = file.Remote;
                        file.Remote = fi.Name;
                        file.Operation = DBConstants.SQLDB_OPERATION_RENAME_REMOTE;
                        file.Status = DBConstants.SQLDB_STATUS_PENDING;
                    }
                    else
                    {
                        if (file.Operation == DBConstants.SQLDB_OPERATION_UPLOAD)
                        {
                        }
                        else if (file.Operation == DBConstants.SQLDB_OPERATION_RENAME_REMOTE)
                        {
                            // The file is already a pending remote rename, so Additional1 still
                            // holds the name from before the first rename and only the target
                            // remote name moves.
                            file.Remote = fi.Name;
                        }
                    }
                    // The old local name is captured before file.Local is overwritten, because the
                    // WHERE clause must match the row as it is currently stored.
                    string oldLocal = file.Local;
                    StringBuilder clause = new StringBuilder();
                    clause.Append("local");
                    clause.Append(" = @name AND ");
                    clause.Append("parent");
                    clause.Append(" = ");
                    clause.Append((file.Parent as DBFolder).RowId);

                    file.Local = fi.Name;
                    string[] fields = null;
                    if (isTempFile)
                    {
                        FileInfo newFileInfo = new FileInfo(newPath);
                        // FileInfo.Length throws for a file that does not exist, so the Exists
                        // check stores 0 instead in that case.
                        file.Length = newFileInfo.Exists ? newFileInfo.Length : 0;
                        file.Origin = origin;
                        fields = new string[] { "local", "remote", "status", "operation", "additional1", "length", "origin" };
                    }
                    else
                    {
                        fields = new string[] { "local", "remote", "status", "operation", "additional1" };
                    }

                    string command = file.Update(fields, clause.ToString());
                    return ExecuteCommand(command, "@name", oldLocal) == 1;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds a file record from a full local path. The directory part selects the folder row
        /// with that local path and origin, the name part selects the file by its local name, and
        /// the folder object is attached as Parent. Returns null when either lookup fails or the
        /// path has no directory.
        /// </summary>
        public FileEntity GetFileLocal(string path, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            FileEntity result = null;
            FileInfo fi = new FileInfo(path);
            if (fi.Directory != null)
            {
                var folder = GetFolderByLocalPath(fi.Directory.FullName, origin);
                if (folder != null)
                {
                    result = GetFileLocal((folder as DBFolder).RowId, fi.Name);
                    if (result != null)
                    {
                        result.Parent = folder;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reacts to a local file change by queuing an upload: the record's operation becomes
        /// upload, its status becomes pending and lastupdate becomes the file's last write time in
        /// UTC. Files in progress or marked for remote deletion are left alone but still report
        /// true. False means no record was found or the update did not change exactly one row.
        /// </summary>
        public bool FileChanged(string path, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            FileInfo fi = new FileInfo(path);
            if (fi.Directory != null)
            {
                FolderEntity folder = GetFolderByLocalPath(fi.Directory.FullName, origin);
                if (folder != null)
                {
                    var file = GetFileLocal((folder as DBFolder).RowId, fi.Name) as DBFile;
                    if (file != null)
                    {
                        if (file.Status == DBConstants.SQLDB_STATUS_PROGRESS)
                        {
                            Log.LogInformation("File changed. File operation in progress ignore...");
                            return true;
                        }
                        if (file.Operation == DBConstants.SQLDB_OPERATION_DELETE_REMOTE)
                        {
                            Log.LogInformation("File changed. File scheduled for remote deletion ignore...");
                            return true;
                        }

                        StringBuilder clause = new StringBuilder();
                        clause.Append("parent");
                        clause.Append(" = ");
                        clause.Append((folder as DBFolder).RowId);
                        clause.Append(" AND ");
                        clause.Append("local");
                        clause.Append(" = @name");
                        string oldLocal = file.Local;

                        file.Operation = DBConstants.SQLDB_OPERATION_UPLOAD;
                        file.LastUpdate = fi.LastWriteTimeUtc;
                        file.Status = DBConstants.SQLDB_STATUS_PENDING;
                        string command = file.Update(new string[] {  "operation", "status", "lastupdate" }, clause.ToString());
                        // Unlike the ExecuteCommand helpers, this runs the command directly, so a
                        // database exception reaches the caller instead of becoming -1.
                        SQLiteCommand s = newSQLiteCommand(command);
                        s.Parameters.AddWithValue("@name", oldLocal);
                        s.Prepare();
                        return 1 == s.ExecuteNonQuery();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Thin wrapper: MarkFolderForOperation locates the folder by its remote path and gives it
        /// the delete-remote operation with pending status.
        /// </summary>
        public bool MarkFolderForDeleteFromRemote(string remotePath, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            return MarkFolderForOperationRemote(remotePath, DBConstants.SQLDB_OPERATION_DELETE_REMOTE, origin);
        }

        /// <summary>
        /// Flags one file, found by remote name under the folder at remotePath, for remote deletion
        /// through MarkFileForOperationRemote.
        /// </summary>
        public bool MarkFileForDeleteFromRemote(string remotePath, string remoteName, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            return MarkFileForOperationRemote(remotePath, remoteName, DBConstants.SQLDB_OPERATION_DELETE_REMOTE, origin);
        }

        /// <summary>
        /// Same as the remote variant, but it locates the folder by local path and uses the
        /// delete-local operation.
        /// </summary>
        public bool MarkFolderForDeleteFromLocal(string localPath, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            return MarkFolderForOperationLocal(localPath, DBConstants.SQLDB_OPERATION_DELETE_LOCAL, origin);
        }

        /// <summary>
        /// Walks from the given folder up through its ancestors, the starting folder included, and
        /// stops at the first one that is pending with the remote-rename operation. That folder's
        /// Additional1 (its remote path before the rename) and its current remote path are written
        /// to the ref arguments. When no such folder exists, the walk ends at the top, the ref
        /// values stay as passed in and the result is false.
        /// </summary>
        public bool IsParentPendingRename(long parentRowId, ref string currentRemotePath, ref string oldRemotePath)
        {
            lock (DBQueueProvider._bufferLock) { };
            bool result = false;
            FolderEntity folder = GetFolderByRow(parentRowId);
            for (; folder != null; folder = GetFolderByRow(folder.Parent))
            {
                if (folder.Status == DBConstants.SQLDB_STATUS_PENDING && folder.Operation == DBConstants.SQLDB_OPERATION_RENAME_REMOTE)
                {
                    oldRemotePath = folder.Additional1;
                    currentRemotePath = folder.RemotePath;
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Sets operation 4 on the folder found by remote path and on the files whose parent is
        /// that folder, in one transaction. Status is left unchanged, and subfolders and their
        /// files are not touched.
        /// </summary>
        public bool MarkFolderForLocalDeleteByRemote(string path, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            var folder = GetFolderByRemotePath(path, origin);
            if (folder != null)
            {
                trans = _connection.BeginTransaction();
                StringBuilder command = new StringBuilder();
                command.Append("UPDATE ");
                command.Append("folder");
                command.Append(" SET ");
                command.Append("operation");
                command.Append(" = ");
                command.Append(4);
                command.Append(" WHERE ");
                command.Append("rowid");
                command.Append(" = ");
                command.Append((folder as DBFolder).RowId);
                // The folder update must hit exactly one row, but the file update is accepted with
                // zero rows (>= 0) so that a folder with no files still succeeds. A -1 from either
                // update rolls the transaction back.
                if (ExecuteCommand(command.ToString()) == 1)
                {
                    command = new StringBuilder();
                    command.Append("UPDATE ");
                    command.Append("file");
                    command.Append(" SET ");
                    command.Append("operation");
                    command.Append(" = ");
                    command.Append(4);
                    command.Append(" WHERE ");
                    command.Append("parent");
                    command.Append(" = ");
                    command.Append((folder as DBFolder).RowId);
                    if (ExecuteCommand(command.ToString()) >= 0)
                    {
                        trans.Commit();
                        trans.Dispose();
                        trans = null;
                        return true;
                    }
                }
                trans.Rollback();
                trans.Dispose();
                trans = null;
            }
            return false;
        }

        internal bool MarkFolderForOperationRemote(string remotePath, long operation, long origin)
        {
            return MarkFolderForOperation(remotePath, operation, false, origin);
        }

        internal bool MarkFolderForOperationLocal(string remotePath, long operation, long origin)
        {
            return MarkFolderForOperation(remotePath, operation, true, origin);
        }

        /// <summary>
        /// Locates the folder by remote path but marks it with the delete-local operation, unlike
        /// MarkFolderForDeleteFromRemote, which uses delete-remote.
        /// </summary>
        public bool MarkFolderForDeleteFromRemotePath(string remotePath, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            return MarkFolderForOperation(remotePath, DBConstants.SQLDB_OPERATION_DELETE_LOCAL, false, origin);
        }

        /// <summary>
        /// Looks the folder up by local or remote path with the given origin, sets its operation
        /// and pending status, and writes just those two columns by rowid. The folder's status is
        /// not rolled up to its ancestors here. A write that matches no row still counts as
        /// success; only a missing folder or -1 from ExecuteCommand gives false. The shell entry is
        /// refreshed when the folder has a local path.
        /// </summary>
        internal bool MarkFolderForOperation(string path, long operation, bool local, long origin)
        {
            var folder = local ? GetFolderByLocalPath(path, origin) : GetFolderByRemotePath(path, origin);
            if (folder != null)
            {
                folder.Operation = operation;
                folder.Status = DBConstants.SQLDB_STATUS_PENDING;
                StringBuilder clause = new StringBuilder();
                clause.Append("rowid");
                clause.Append(" = ");
                clause.Append((folder as DBFolder).RowId);
                if (ExecuteCommand((folder as DBFolder).Update(new string[] { "operation", "status" }, clause.ToString())) >= 0)
                {
                    if (folder.LocalPath.Length > 0)
                    {
                        DataModelUtilities.UpdateExplorerObject(folder.LocalPath);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Convenience overload that takes the minimum age in whole seconds and passes it on as a
        /// TimeSpan.
        /// </summary>
        public FolderEntity GetNextFolder(long status, long operation, long origin, int timeout)
        {
            lock (DBQueueProvider._bufferLock) { };

            return GetNextFolder(status, operation, origin, new TimeSpan(0, 0, timeout));
        }

        /// <summary>
        /// Returns one folder row with the given status and origin, optionally restricted to an
        /// operation (-1 means any) and to rows whose lastupdate is at least t old. The query has
        /// no ORDER BY, so when several rows match, the query itself does not fix which one comes
        /// back. Returns null when nothing matches.
        /// </summary>
        public FolderEntity GetNextFolder(long status, long operation, long origin, TimeSpan t)
        {
            lock (DBQueueProvider._bufferLock) { };
            FolderEntity result = null;
            StringBuilder command = new StringBuilder();
            command.Append("SELECT ");
            command.Append(FolderFields);
            command.Append(" FROM ");
            command.Append("folder");
            command.Append(" WHERE ");
            command.Append("status");
            command.Append(" = ");
            command.Append(status);
            if (operation != -1)
            {
                command.Append(" AND ");
                command.Append("operation");
                command.Append(" = ");
                command.Append(operation);
            }
            command.Append(" AND ");
            command.Append("origin");
            command.Append(" = ");
            command.Append(origin);
            // The branch is taken when t.Seconds, the seconds component of t, is positive. The
            // cutoff is local time now minus t, written as a quoted yyyy-MM-dd HH:mm:ss string.
            // Example: t of 30 s at 12:00:30 adds a condition of lastupdate <= that day's
            // 12:00:00.
            if (t.Seconds > 0)
            {
                command.Append(" AND ");
                command.Append("lastupdate");
                command.Append(" <= \"");
                var delta = DateTime.Now - t;
                command.Append(string.Format("{0:yyyy-MM-dd HH:mm:ss}", delta));
                command.Append("\"");
            }
            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    result = new DBFolder(reader);

                }
            }
            return result;
        }

        /// <summary>
        /// Sets a file's operation, status 1 and error 0, where the file is matched by remote name
        /// under the folder found at remotePath. True when the folder exists and the update did not
        /// fail, even if no file matched.
        /// </summary>
        internal bool MarkFileForOperationRemote(string remotePath, string remoteName, long operation, long origin)
        {
            bool result = false;
            FolderEntity folder = GetFolderByRemotePath(remotePath, origin);
            if (folder != null)
            {
                StringBuilder command = new StringBuilder();
                command.Append("UPDATE ");
                command.Append("file");
                command.Append(" SET ");
                command.Append("operation");
                command.Append(" = ");
                command.Append(operation);

                command.Append(", ");
                command.Append("status");
                command.Append(" = ");
                command.Append(1);

                command.Append(", ");
                command.Append("error");
                command.Append(" = ");
                command.Append(0);

                command.Append(" WHERE ");
                command.Append("parent");
                command.Append(" = ");
                command.Append((folder as DBFolder).RowId.ToString());

                command.Append(" AND ");
                command.Append("remote");
                command.Append(" = @remote");

                string sql = command.ToString();
                result = ExecuteCommand(sql, "@remote", remoteName) >= 0;
            }
            return result;
        }

        /// <summary>
        /// Deletes the file row named by the last part of path under the folder at its directory.
        /// Afterwards it recomputes the status of that folder's parent, not of the folder itself,
        /// and only when the folder has a parent. True unless the folder was not found or the
        /// delete failed; zero deleted rows still count as success.
        /// </summary>
        public bool Remove(string path, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            bool result = false;
            FileInfo fi = new FileInfo(path);
            if (fi.Directory != null)
            {
                FolderEntity folder = GetFolderByLocalPath(fi.Directory.FullName, origin);
                if (folder != null)
                {
                    StringBuilder command = new StringBuilder();
                    command.Append("DELETE FROM ");
                    command.Append("file");
                    command.Append(" WHERE ");
                    command.Append("parent");
                    command.Append(" = ");
                    command.Append((folder as DBFolder).RowId);
                    command.Append(" AND ");
                    command.Append("local");
                    command.Append(" = @local");
                    result = ExecuteCommand(command.ToString(), "@local", fi.Name) >= 0;
                    if (folder.Parent != 0)
                    {
                        UpdateFolderStatus(GetFolderByRow(folder.Parent));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes a file row within its parent folder, matching by local name when the record's
        /// Raw map has a local entry and by remote name otherwise. Success needs at least one
        /// deleted row, after which the parent folder's status is recomputed.
        /// </summary>
        public bool Remove(FileEntity file)
        {
            lock (DBQueueProvider._bufferLock) { };
            DBFile f = file as DBFile;
            StringBuilder clause = new StringBuilder();
            clause.Append(" DELETE FROM ");
            clause.Append("file");
            clause.Append(" WHERE ");
            clause.Append(f.Raw.ContainsKey("local") ? "local" : "remote");
            clause.Append(" = @name AND ");
            clause.Append("parent");
            clause.Append(" = ");
            clause.Append((f.Parent as DBFolder).RowId);
            var result = false;
            if (ExecuteCommand(clause.ToString(), "@name", f.Raw.ContainsKey("local") ? file.Local : file.Remote) > 0)
            {
                if (f.Links != null && file.RowId != null)
                {
                    if (DeleteLinks(file.RowId, DBConstants.LINK_PARENT_FILE))
                    {
                        UpdateFolderStatus(f.Parent);
                        result = true;
                    }
                }
                result = true;
            }
            if (result)
            {
                UpdateFolderStatus(file.Parent);
            }
            return result;
        }

        /// <summary>
        /// Writes the listed columns of a folder row by rowid and then rolls statuses up. A folder
        /// already marked synced also has its operation reset to 0 and its Additional1 emptied.
        /// Both columns are added to the list when absent so that the reset reaches the database.
        /// Returns true when at least one row changed.
        /// </summary>
        public bool Update(FolderEntity folder, string[] fields)
        {
            lock (DBQueueProvider._bufferLock) { };
            bool result = false;
            bool previousAdditional1Used = false;
            if (folder.Status == DBConstants.SQLDB_STATUS_SYNCED)
            {
                folder.Operation = 0; //reset the operation because it is no longer necessary
                (folder as DBFolder).Additional1 = "";   //empty the field "Additional1" because we use it to store the previous remote path in case of rename and not sync

                foreach (string field in fields)
                {
                    if (field == "operation")
                    {
                        result = true;
                        break;
                    }
                }
                if (!result)
                {
                    var temp = new List<string>(fields); //This is not as efficient as it could be but re-usability is more important than operation on 
                    temp.Add("operation");              //the pipeline so we will live with it until it becomes an issue                    
                    fields = temp.ToArray();
                }

                // In the synced case, previousAdditional1Used stays true when the caller already
                // listed additional1, so the rollup starts from the parent. When the column had to
                // be added here, the flag stays false and the rollup starts from the folder
                // itself.
                foreach (string field in fields)
                {
                    if (field == "additional1")
                    {
                        previousAdditional1Used = true; //in this case, we assume that the additional1 field was used to store the previous remote path in case of rename
                        break;
                    }
                }
                if (!previousAdditional1Used)
                {
                    var temp = new List<string>(fields); //This is not as efficient as it could be but re-usability is more important than operation on 
                    temp.Add("additional1");                    //the pipeline so we will live with it until it becomes an issue                    
                    fields = temp.ToArray();
                }
            }
            else
            {
                // For a folder that is not synced, a non-empty Additional1 among the written
                // columns marks a rename in progress, and the rollup then starts from the parent
                // instead of the folder.
                foreach (string field in fields)
                {
                    if (field == "additional1" && !string.IsNullOrEmpty((folder as DBFolder).Additional1))
                    {
                        previousAdditional1Used = true; //in this case, we assume that the additional1 field was used to store the previous remote path in case of rename
                        break;
                    }
                }
            }
            string clause = "rowid = " + (folder as DBFolder).RowId;
            if (ExecuteCommand((folder as DBFolder).Update(fields, clause)) > 0)
            {
                if (!previousAdditional1Used) UpdateFolderStatus(folder);
                else UpdateFolderStatus(GetFolderByRow(folder.Parent));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the listed columns by rowid for a renamed folder. It then recomputes the parent's
        /// status, not the folder's own, and refreshes the folder's local path in the shell. No
        /// synced-state reset is applied, unlike Update.
        /// </summary>
        public bool UpdateFromRename(FolderEntity folder, string[] fields)
        {
            lock (DBQueueProvider._bufferLock) { };
            string clause = "rowid = " + (folder as DBFolder).RowId;
            if (ExecuteCommand((folder as DBFolder).Update(fields, clause)) > 0)
            {
                var parent = GetFolderByRow(folder.Parent);
                UpdateFolderStatus(parent);
                DataModelUtilities.UpdateExplorerObject(folder.LocalPath);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Writes the listed file columns to the row matched by current remote name and parent
        /// rowid. It then recomputes the parent folder's status and raises OnFileModified. The
        /// parent folder row must still exist in the database, or nothing is written.
        /// </summary>
        public bool Update(FileEntity file, string[] fields, bool forceRemote)
        {
            lock (DBQueueProvider._bufferLock) { };
            DBFile f = file as DBFile;
            bool result = false;
            var folder = GetFolderByRow((file.Parent as DBFolder).RowId);
            if (folder != null)
            {
                StringBuilder clause = new StringBuilder();
                clause.Append("remote");
                clause.Append(" = @name AND ");
                clause.Append("parent");
                clause.Append(" = ");
                // The raw 'parent' value is handled both as a FolderEntity and as a plain number;
                // either way a rowid goes into the clause.
                clause.Append(f.ToObject("parent") is FolderEntity ? (f.Parent as DBFolder).RowId : f.ToLong("parent"));
                result = ExecuteCommand(f.Update(fields, clause.ToString()), "@name", file.Remote) > 0;
            }
            if (result)
            {
                UpdateLinks(f.RowId, DBConstants.LINK_PARENT_FILE, f.Links);
                UpdateFolderStatus(folder);
                if (OnFileModified != null)
                {
                    OnFileModified(file);
                }
            }
            return result;
        }

        bool UpdateLinks(long parent, long parentType, List<global::Domain.DataModel.LinkEntity> links)
        {
            return true;
        }

        /// <summary>
        /// General file update: the row is matched within the parent folder by local name when the
        /// record has one, and by remote name otherwise. Because the WHERE clause uses the
        /// in-memory name, a caller that changes the name column itself needs a method that matches
        /// on the old name, such as ChangeLocalAndRemoteFilename. On success the parent folder's
        /// status is rolled up and OnFileModified fires.
        /// </summary>
        public bool Update(FileEntity file, string[] fields)
        {
            lock (DBQueueProvider._bufferLock) { };
            DBFile f = file as DBFile;
            bool result = false;
            var folder = GetFolderByRow((file.Parent as DBFolder).RowId);
            if (folder != null)
            {
                StringBuilder clause = new StringBuilder();
                clause.Append(f.Local.Length > 0 ? "local" : "remote");
                clause.Append(" = @name AND ");
                string name = f.Local.Length > 0 ? file.Local : file.Remote;
                clause.Append("parent");
                clause.Append(" = ");
                clause.Append(f.ToObject("parent") is DBFolder ? (file.Parent as DBFolder).RowId : f.ToLong("parent"));
                result = ExecuteCommand(f.Update(fields, clause.ToString()), "@name", name) > 0;
            }
            if (result)
            {
                UpdateLinks(f.RowId, DBConstants.LINK_PARENT_FILE, f.Links);
                UpdateFolderStatus(folder);
                if (OnFileModified != null)
                {
                    OnFileModified(file);
                }
            }
            else
            {
                Log.LogDebug0("DbAccess.Update(FileEntity file, string[] fields): result is 0, UpdateFolderStatus not called"); 
            }
            return result;
        }

        /// <summary>
        /// Like Update, but it always matches by remote name and raises no OnFileModified. The
        /// folder status is rolled up on success.
        /// </summary>
        public bool UpdateByRemote(FileEntity file, string[] fields)
        {
            lock (DBQueueProvider._bufferLock) { };
            DBFile f = file as DBFile;
            var folder = GetFolderByRow((file.Parent as DBFolder).RowId);
            if (folder != null)
            {
                StringBuilder clause = new StringBuilder();
                clause.Append("remote");
                clause.Append(" = @name AND ");
                clause.Append("parent");
                clause.Append(" = ");
                clause.Append(f.ToObject("parent") is FolderEntity ? (f.Parent as DBFolder).RowId : f.ToLong("parent"));
                if (ExecuteCommand(f.Update(fields, clause.ToString()), "@name", f.Remote) > 0)
                {
                    UpdateFolderStatus(folder);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the next file with the given status and operation regardless of origin or age
        /// (origin -1 and zero wait).
        /// </summary>
        public FileEntity GetNextFile(long status, long operation)
        {
            lock (DBQueueProvider._bufferLock) { };
            return GetNextFile(status, operation, -1, new TimeSpan(0, 0, 0));
        }

        /// <summary>
        /// Selects file rows by status and returns the first, ordered by parent and then by length
        /// ascending. The operation and origin filters are switched off by -1, and an optional
        /// condition sets a minimum age. Example: pending uploads of 10 and 400 bytes under parent
        /// 5 and one of 1 byte under parent 7 give the 10-byte file under 5 first. The returned
        /// record gets its parent folder and links loaded.
        /// </summary>
        FileEntity GetNextFile(long status, long operation, long origin, TimeSpan t)
        {
            DBFile result = null;
            StringBuilder command = new StringBuilder();
            command.Append("SELECT ");
            command.Append(FileFields);
            command.Append(" FROM ");
            command.Append("file");
            command.Append("  WHERE ");
            command.Append("status");
            command.Append(" = ");
            command.Append(status);
            if (operation != -1)
            {
                command.Append(" AND ");
                command.Append("operation");
                command.Append(" = ");
                command.Append(operation);
            }
            if (origin != -1)
            {
                command.Append(" AND ");
                command.Append("origin");
                command.Append(" = ");
                command.Append(origin);
            }
            if (t.Seconds > 0)
            {
                command.Append(" AND ");
                command.Append("lastupdate");
                command.Append(" <= \"");
                var delta = DateTime.Now - t;
                command.Append(string.Format("{0:yyyy-MM-dd HH:mm:ss}", delta));
                command.Append("\"");
            }
            command.Append(" ORDER BY ");
            command.Append("parent");
            command.Append(",");
            command.Append("length");
            command.Append(" ASC");
            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    result = new DBFile(reader);
                    long parent = result.ToLong("parent");
                    result.Parent = GetFolderByRow(parent);
                    result.Links = GetLinks(result.RowId, DBConstants.LINK_PARENT_FILE);
                    (result.Parent as DBFolder).RowId = parent;
                }
            }
            return result;
        }

        /// <summary>
        /// Origin-filtered variant with no age limit; new TimeSpan(0) skips the lastupdate
        /// condition.
        /// </summary>
        public FileEntity GetNextFile(long status, long operation, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            return GetNextFile(status, operation, origin, new TimeSpan(0));
        }

        /// <summary>
        /// Sets the in-memory status and writes only that column through Update, so OnFileModified
        /// and the folder rollup follow as for any file update.
        /// </summary>
        public bool UpdateStatus(FileEntity file, long status)
        {
            lock (DBQueueProvider._bufferLock) { };
            file.Status = status;
            return Update(file, new string[] { "status" });
        }

        /// <summary>
        /// Adds or fetches a local file record with an empty Additional1.
        /// </summary>
        public FileEntity AddFileLocal(string path, long length, long operation, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            return AddFile(path, length, operation, true, origin, "");
        }

        public FileEntity AddFileLocal(string path, long length, long operation, long origin, string additional1)
        {
            lock (DBQueueProvider._bufferLock) { };
            return AddFile(path, length, operation, true, origin, additional1);
        }

        /// <summary>
        /// Registers a file known from the remote listing by building its full remote path from
        /// parentPath and name. It then records each of the file's links against the returned
        /// file's rowid.
        /// </summary>
        public FileEntity AddFileRemote(VaultFile f, long operation, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            // A parentPath of at most one character, such as '/', gets the name appended directly,
            // so '/' and 'a.txt' give '/a.txt'. A longer one gets a separator first, so '/docs'
            // and 'a.txt' give '/docs/a.txt'.
            FileEntity file = AddFile(f.parentPath.Length > 1 ? f.parentPath + "/" + f.name : f.parentPath + f.name, f.size, operation, false, origin, "");
            if (file != null)
            {
                if (f.links != null)
                {
                    foreach (var l in f.links)
                    {
                        var link = new DBLink(l);
                        link.Parent = file.RowId;
                        link.ParentType = DBConstants.LINK_PARENT_FILE;
                        InsertLink(link);
                    }
                }
            }

            return file;
        }

        /// <summary>
        /// Finds or creates a file record for a local or remote path. The path is split into parent
        /// folder and name. The parent folder row is found with the given origin or created through
        /// AddFolderLocal or AddFolderRemote, which use the sync origin, and an existing file of
        /// that name is reused. A new record is inserted as pending with the given operation,
        /// origin, length and Additional1. The result is read back from the database and the parent
        /// folder's status is rolled up.
        /// </summary>
        public FileEntity AddFile(string path, long length, long operation, bool local, long origin, string additional1)
        {
            lock (DBQueueProvider._bufferLock) { };
            FileEntity file = null;
            string parent = "";
            if (local)
            {
                FileInfo info = new FileInfo(path);
                if (info.Directory != null) parent = info.Directory.FullName;
                path = info.Name;
            }
            else
            {
                // Remote paths split at the last '/'. '/docs/a.txt' gives parent '/docs' and name
                // 'a.txt'; for '/a.txt' the slash is at index 0, so the parent is kept as '/'
                // instead of an empty string.
                int i = path.LastIndexOf('/');
                parent = path.Substring(0, i == 0 ? 1 : i);
                path = path.Substring(i + 1);
            }
            FolderEntity p = local ? GetFolderByLocalPath(parent, origin) as DBFolder : GetFolderByRemotePath(parent, origin) as DBFolder;
            if (p == null)
            {
                p = local ? AddFolderLocal(parent) : AddFolderRemote(parent);
            }
            if (p != null)
            {
                file = local ? GetFileLocal((p as DBFolder).RowId, path) : GetFileRemote((p as DBFolder).RowId, path);
                if (file != null)
                {
                    file.Parent = p;
                }
                else
                {
                    var dbFile = new DBFile();
                    dbFile.Add("parent", (p as DBFolder).RowId);
                    dbFile.Operation = operation;
                    dbFile.Status = DBConstants.SQLDB_STATUS_PENDING;
                    dbFile.Additional1 = additional1;
                    dbFile.Origin = origin;
                    dbFile.Add(local ? "local" : "remote", path);
                    dbFile.Length = length;

                    // The insert is skipped when a row with this name in the remote column already
                    // exists under the parent, so a local add does not create a second row beside
                    // a remote record of the same name. The unsaved object then stands in until
                    // the read-back below.
                    if (GetFileRemote((p as DBFolder).RowId, path) == null)
                    {
                        if (ExecuteCommand(dbFile.SqlInsert) > 0)
                        {
                            file = dbFile;
                            file.Parent = p;
                        }
                    }
                    else
                    {
                        file = dbFile;
                        file.Parent = p;
                    }
                }
            }
            if (file != null)
            {
                // Replaces the in-memory object with the stored row, searched in the same column
                // as before. If the insert was skipped and no row has the name in that column, the
                // result becomes null.
                file = local ? GetFileLocal((p as DBFolder).RowId, path) : GetFileRemote((p as DBFolder).RowId, path);
                if (file != null) UpdateFolderStatus(file.Parent);
            }
            return file;
        }

        /// <summary>
        /// Reads the first file under a parent rowid whose given column equals name, and attaches
        /// the parent folder. The column name is pasted into the SQL, so callers pass the literals
        /// 'local' or 'remote'; the name itself is bound as a parameter.
        /// </summary>
        internal FileEntity GetFile(long parent, string name, string field)
        {
            DBFile result = null;
            StringBuilder command = new StringBuilder();
            command.Append("SELECT ");
            command.Append(FileFields);
            command.Append(" FROM ");
            command.Append("file");
            command.Append(" WHERE ");
            command.Append("parent");
            command.Append(" = ");
            command.Append(parent);
            command.Append(" AND ");
            command.Append(field);
            command.Append(" = @name");
            var sql = newSQLiteCommand(command.ToString());
            sql.Parameters.AddWithValue("@name", name);
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    result = new DBFile(reader);
                    result.Parent = GetFolderByRow(parent);
                }
            }
            return result;
        }

        public FileEntity GetFileLocal(long parent, string name)
        {
            lock (DBQueueProvider._bufferLock) { };
            return GetFile(parent, name, "local");
        }

        internal FileEntity GetFileRemote(long parent, string name)
        {
            return GetFile(parent, name, "remote");
        }

        /// <summary>
        /// Lists the files directly under the folder found by local or remote path. Returns null
        /// when the folder is unknown and an empty list when it has no files, so callers can tell
        /// the two cases apart.
        /// </summary>
        public List<FileEntity> GetFiles(string parentPath, bool local, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            List<FileEntity> result = null;
            FolderEntity folder = local ? GetFolderByLocalPath(parentPath, origin) : GetFolderByRemotePath(parentPath, origin);
            if (folder != null)
            {
                result = new List<FileEntity>();
                StringBuilder command = new StringBuilder();
                command.Append("SELECT ");
                command.Append(FileFields);
                command.Append(" FROM ");
                command.Append("file");
                command.Append(" WHERE ");
                command.Append("parent");
                command.Append(" = ");
                command.Append((folder as DBFolder).RowId);
                var sql = newSQLiteCommand(command.ToString());
                sql.Prepare();
                SQLiteDataReader reader = sql.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        DBFile file = new DBFile(reader);
                        file.Parent = folder;
                        result.Add(file);
                    }
                }
            }
            return result;
        }

        public List<FileEntity> GetFilesLocal(string parentPath, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            return GetFiles(parentPath, true, origin);
        }

        public List<FileEntity> GetFilesRemote(string parentPath, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            return GetFiles(parentPath, false, origin);
        }

        /// <summary>
        /// Returns the files and folders directly under the folder at a local path, or null when
        /// that folder is unknown.
        /// </summary>
        public List<DBRecord> GetChildren(string localPath, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            List<DBRecord> result = null;
            FolderEntity folder = GetFolderByLocalPath(localPath, origin);
            if (folder != null)
            {
                result = GetChildren((folder as DBFolder).RowId);
            }
            return result;
        }

        public List<FileEntity> GetChildFiles(string localPath, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            List<FileEntity> result = null;
            FolderEntity folder = GetFolderByLocalPath(localPath, origin);
            if (folder != null)
            {
                result = GetChildFiles((folder as DBFolder).RowId);
            }
            return result;
        }

        public List<FolderEntity> GetChildFolders(string localPath, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            List<FolderEntity> result = null;
            FolderEntity folder = GetFolderByLocalPath(localPath, origin);
            if (folder != null)
            {
                result = GetChildFolders((folder as DBFolder).RowId);
            }
            return result;
        }

        /// <summary>
        /// Scans rows named like filter and returns one more than the highest number found after
        /// filter in a name. From each local name the filter text and the parentheses are removed
        /// and the extension is dropped; what remains must parse as an integer. Example: with
        /// filter 'report', 'report.txt' leaves an empty string that does not parse, while
        /// 'report(2).txt' and 'report(7).txt' give 2 and 7, so 8 is returned. With no numbered
        /// name the result is 1.
        /// </summary>
        int GetNextNormalizedIndexOf(string filter, ref SQLiteDataReader reader)
        {
            int result = 0;
            while (reader.HasRows)
            {
                if (reader.Read())
                {
                    DBFile file = new DBFile(reader);
                    string temp = file.Local.Replace(filter, "");
                    if (string.IsNullOrEmpty(temp))
                    {
                        continue;
                    }
                    else
                    {
                        temp = temp.Replace("(", "");
                        temp = temp.Replace(")", "");
                        string extension = Path.GetExtension(temp);
                        temp = temp.Substring(0, temp.Length - extension.Length);
                        int i;
                        if (int.TryParse(temp, out i) && i > result)
                        {
                            result = i;
                        }
                    }
                }
            }
            return result + 1;
        }

        /// <summary>
        /// Counts files with operation 1 or 2 and status 1 or 5, grouped by operation. Only the
        /// counters whose group appears are written, so a caller that wants zeros for absent groups
        /// sets both beforehand.
        /// </summary>
        public void GetCountOfFilesPending(ref int pendingUpload, ref int pendingDownload)
        {
            lock (DBQueueProvider._bufferLock) { };
            StringBuilder command = new StringBuilder();
            command.Append("SELECT ");
            command.Append("operation");
            command.Append(", COUNT(*) FROM ");
            command.Append("file");
            command.Append(" WHERE ");
            command.Append("operation");
            command.Append(" IN (");
            command.Append(1);
            command.Append(",");
            command.Append(2);
            command.Append(") AND ");
            command.Append("status");
            command.Append(" IN (");
            command.Append(1);
            command.Append(",");
            command.Append(5);
            command.Append(") GROUP BY ");
            command.Append("operation");
            command.Append(" ORDER BY ");
            command.Append("operation");
            command.Append(" ASC ");

            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    int operation = (int)reader.GetInt64(0);
                    switch (operation)
                    {
                        case 1:
                            //upload
                            {
                                pendingUpload = reader.GetInt32(1);
                                break;
                            }
                        case 2:
                            //download
                            {
                                pendingDownload = reader.GetInt32(1);
                                break;
                            }
                    }
                }
            }
        }

        public bool InsertLink(global::Domain.DataModel.LinkEntity link)
        {
            lock (DBQueueProvider._bufferLock) { };
            return true;
        }

        public List<global::Domain.DataModel.LinkEntity> GetLinks(long parent, long parentType)
        {
            lock (DBQueueProvider._bufferLock) { };

            return null;
        }

        public bool DeleteLinks(long parent, long parentType)
        {
            lock (DBQueueProvider._bufferLock) { };
            return true;
        }

        /// <summary>
        /// Returns the next free number for names containing filter under the folder whose rowid is
        /// passed as folder, by handing the matching rows to GetNextNormalizedIndexOf. '!' is the
        /// declared LIKE escape character, so '!' and '_' in the filter are prefixed with '!' to
        /// match literally; 'my_file' becomes 'my!_file'. The unescaped filter is what gets
        /// stripped from names afterwards.
        /// </summary>
        public int GetCountOfNormalizedEntriesLike(string filter, string folder)
        {
            lock (DBQueueProvider._bufferLock) { };
            string escapedFilter = filter.Replace("!", "!!");
            escapedFilter = escapedFilter.Replace("_", "!_");
            StringBuilder command = new StringBuilder();
            command.Append("SELECT ");
            command.Append(FileFields);
            command.Append(" FROM ");
            command.Append("file");
            command.Append(" WHERE ");
            command.Append("local");
            command.Append(" LIKE ");
            command.Append("'%' || @filter || '%'");
            command.Append(" escape '!'");
            command.Append(" AND ");
            command.Append("parent");
            command.Append("=");
            command.Append(folder);
            command.Append(" ORDER BY local DESC");

            var sql = newSQLiteCommand(command.ToString());
            sql.Parameters.AddWithValue("@filter", escapedFilter);
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();

            return GetNextNormalizedIndexOf(filter, ref reader);
        }

        /// <summary>
        /// Collects the direct child files of a parent rowid first and then its direct child
        /// folders, into one list of records.
        /// </summary>
        public List<DBRecord> GetChildren(long parent)
        {
            lock (DBQueueProvider._bufferLock) { };
            List<DBRecord> result = new List<DBRecord>();
            var files = GetChildFiles(parent);
            foreach (var f in files)
            {
                result.Add(f as DBFile);
            }
            var folders = GetChildFolders(parent);
            foreach (var f in folders)
            {
                result.Add(f as DBFolder);
            }
            return result;
        }

        /// <summary>
        /// Reads every file row whose parent is the given rowid. Parent objects are not attached
        /// here, unlike in GetFiles.
        /// </summary>
        public List<FileEntity> GetChildFiles(long parent)
        {
            lock (DBQueueProvider._bufferLock) { };
            var result = new List<FileEntity>();
            var command = new StringBuilder();
            command.Append("SELECT ");
            command.Append(FileFields);
            command.Append(" FROM ");
            command.Append("file");
            command.Append(" WHERE ");
            command.Append("parent");
            command.Append(" = ");
            command.Append(parent);
            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    result.Add(new DBFile(reader));
                }
            }
            return result;
        }

        public List<FolderEntity> GetChildFolders(long parent)
        {
            lock (DBQueueProvider._bufferLock) { };
            var result = new List<FolderEntity>();
            var command = new StringBuilder();
            command.Append("SELECT * FROM ");
            command.Append("folder");
            command.Append(" WHERE ");
            command.Append("parent");
            command.Append(" = ");
            command.Append(parent);

            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            while (reader.HasRows)
            {
                if (reader.Read())
                {
                    result.Add(new DBFolder(reader));
                }
            }
            return result;
        }

        /// <summary>
        /// Stores transfer progress and total size on the row with the file's rowid, using the
        /// Update overload that names the table. OnFileModified fires when exactly one row changed;
        /// folder status is not recomputed.
        /// </summary>
        public bool UpdateFileProgress(FileEntity file, long progress, long size)
        {
            lock (DBQueueProvider._bufferLock) { };
            string command;
            file.Progress = progress;
            file.Length = size;
            command = (file as DBFile).Update("file", new string[] { "length", "progress" }, "rowid=" + (file as DBFile).RowId.ToString());
            var sql = newSQLiteCommand(command);
            sql.Prepare();

            if (sql.ExecuteNonQuery() == 1)
            {
                if (OnFileModified != null)
                {
                    OnFileModified(file);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves the folder by its remote path, then matches the file by its local name under it
        /// and attaches the folder as Parent.
        /// </summary>
        public FileEntity GetFileLocal(string parent, string name, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            FileEntity result = null;
            DBFolder f = GetFolderByRemotePath(parent, origin) as DBFolder;
            if (f != null)
            {
                result = GetFileLocal(f.RowId, name);
                if (result != null)
                {
                    result.Parent = f;
                }
            }
            return result;
        }

        /// <summary>
        /// Resolves the folder by remote path and the file by remote name under it, and attaches
        /// the folder as Parent. Returns null if either lookup fails.
        /// </summary>
        public FileEntity GetFileRemote(string parent, string name, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            FileEntity result = null;
            DBFolder f = GetFolderByRemotePath(parent, origin) as DBFolder;
            if (f != null)
            {
                result = GetFileRemote(f.RowId, name);
                if (result != null)
                {
                    result.Parent = f;
                }
            }
            return result;
        }

        /// <summary>
        /// Ensures that a sync-origin folder row exists for a local path, together with any missing
        /// ancestors up to the sync root.
        /// </summary>
        public FolderEntity AddFolderLocal(string path)
        {
            lock (DBQueueProvider._bufferLock) { };
            return AddFolderForSync(path, "localpath");
        }

        /// <summary>
        /// Ensures that sync-origin folder rows exist for every segment of a remote path.
        /// </summary>
        public FolderEntity AddFolderRemote(string path)
        {
            lock (DBQueueProvider._bufferLock) { };
            return AddFolderForSync(path, "remotepath");
        }

        /// <summary>
        /// Creates or finds the remote folder and, when its local path is still empty, fills in
        /// localPath. A failed write makes the result null, and an existing local path is left
        /// unchanged.
        /// </summary>
        public FolderEntity AddFolderRemote(string remotePath, string localPath)
        {
            lock (DBQueueProvider._bufferLock) { };
            FolderEntity result = AddFolderForSync(remotePath, "remotepath");
            if (result != null && result.LocalPath.Length == 0)
            {
                result.LocalPath = localPath;
                if (!Update(result, new string[] { "localpath" }))
                {
                    result = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the existing record for a local file, or adds one queued for upload with its
        /// current size. For the backup origin the folder chain is created first through
        /// AddFolderForBackup, because AddFile would otherwise create a missing parent through
        /// AddFolderLocal with the sync origin. FileInfo.Length throws if the file does not exist.
        /// </summary>
        public FileEntity AddFileForUpload(string path, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            FileEntity file = GetFileLocal(path, origin);
            if (file == null)
            {
                FileInfo info = new FileInfo(path);
                if (DBConstants.ORIGIN_BACKUP == origin)
                {
                    AddFolderForBackup(info.Directory.FullName);
                }
                file = AddFileLocal(path, info.Length, DBConstants.SQLDB_OPERATION_UPLOAD, origin);
            }
            return file;
        }

        /// <summary>
        /// Registers a local temporary file with operation PROCESS_TEMP_FILE and length 0, then
        /// writes its status as synced through Update. An existing record for the path is returned
        /// as it is.
        /// </summary>
        public FileEntity AddTempFileForProcessing(string path, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            var file = GetFileLocal(path, origin);
            if (file == null)
            {
                file = AddFileLocal(path, 0, DBConstants.SQLDB_OPERATION_PROCESS_TEMP_FILE, origin);
                if (file != null)
                {
                    file.Status = DBConstants.SQLDB_STATUS_SYNCED;
                    Update(file, new string[]{"status"}); 
                }
            }
            return file;
        }

        /// <summary>
        /// Deletes every file row with operation 12. Returns true only when at least one row was
        /// removed.
        /// </summary>
        public bool PurgeTempFiles()
        {
            lock (DBQueueProvider._bufferLock) { };
            // delete all the outstanding temp files
            var sql = new StringBuilder();
            sql.Append("DELETE FROM ");
            sql.Append("file");
            sql.Append(" WHERE ");
            sql.Append("operation");
            sql.Append(" = ");
            sql.Append(12);
            return ExecuteCommand(sql.ToString()) > 0;
        }

        /// <summary>
        /// Refills the caller's list with the file rows whose operation is 12. Each file gets its
        /// parent folder loaded, with the folder's RowId set from the file's parent column. The
        /// list is cleared first, so it ends up empty when no such rows exist.
        /// </summary>
        public void GetTempFilesForProcessing(ref List<FileEntity> Files)
        {
            lock (DBQueueProvider._bufferLock) { };
            Files.Clear();
            var command = new StringBuilder();
            command.Append("SELECT rowid,* FROM ");
            command.Append("file");
            command.Append(" WHERE ");
            command.Append("operation");
            command.Append(" = ");
            command.Append(12);

            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    var file = new DBFile(reader);
                    long parent = file.ToLong("parent");
                    file.Parent = GetFolderByRow(parent);
                    (file.Parent as DBFolder).RowId = parent;
                    Files.Add(file);
                }
            }
            reader.Dispose();
        }
        /// <summary>
        /// Finds the file whose Additional1 holds the 'TEMP_FILE_RENAME:' marker for path, as
        /// written by PrepareTempFileForUpload. If several rows match, the last one read is
        /// returned.
        /// </summary>
        public FileEntity FindTempFile(string path)
        {
            lock (DBQueueProvider._bufferLock) { };
            var command = new StringBuilder();
            command.Append("SELECT rowid,* FROM ");
            command.Append("file");
            command.Append(" WHERE ");
            command.Append("additional1");
            command.Append(" = @additional1");

            var sql = newSQLiteCommand(command.ToString());
            sql.Parameters.AddWithValue("@additional1", "TEMP_FILE_RENAME:" + path);
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            DBFile result = null;
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    result = new DBFile(reader);
                    long parent = result.ToLong("parent");
                    result.Parent = GetFolderByRow(parent);
                    (result.Parent as DBFolder).RowId = parent;
                }
            }
            reader.Dispose();
            return result;
        }
        /// <summary>
        /// Links a temporary file to the file it will become. The temp file's record gets the
        /// target's current length, and its Additional1 is set to 'TEMP_FILE_RENAME:' followed by
        /// the target path, which is the value FindTempFile searches for. The target must exist,
        /// because FileInfo.Length throws otherwise. For the backup origin the target's folder
        /// chain is ensured first, and the result is false when no record exists for tempPath.
        /// </summary>
        public bool PrepareTempFileForUpload(string tempPath, string targetPath, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            var retVal = false;
            FileInfo info = new FileInfo(targetPath);
            if (DBConstants.ORIGIN_BACKUP == origin)
            {
                AddFolderForBackup(info.Directory.FullName);
            }
            var file = GetFileLocal(tempPath, origin);
            if (file != null)
            {
                file.Length = info.Length;
                file.Additional1 = "TEMP_FILE_RENAME:" + targetPath;
                retVal = Update(file, new string[] { "length", "additional1" });
            }
            return retVal;
        }

        /// <summary>
        /// True when a watcher's Path equals path under C#'s ordinal string equality, with no
        /// handling of trailing separators.
        /// </summary>
        bool FolderIsWatcher(ref List<WatcherEntity> watchers, string path)
        {
            bool result = false;
            watchers.ForEach(w => { if (w.Path == path) result = true; });
            return result;
        }

        /// <summary>
        /// Ensures that a backup-origin folder row exists for path, creating missing ancestors
        /// first, and returns that row. An awaiting-processing row for the same path is first
        /// removed together with its subtree, so the path moves from that origin to the backup
        /// origin.
        /// </summary>
        public FolderEntity AddFolderForBackup(string path)
        {
            lock (DBQueueProvider._bufferLock) { };
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");

            Log.LogDebug0("Entering AddFolderForBackup( " + path + " )");
            DBFolder parent = GetFolderByLocalPath(path, DBConstants.ORIGIN_AWAITING_PROCESSING) as DBFolder;
            if (parent != null)
            {
                RemoveFolder(parent.RowId);
            }
            parent = GetFolderByLocalPath(path, DBConstants.ORIGIN_BACKUP) as DBFolder;
            if (parent == null)
            {
                Log.LogDebug0("AddFolderForBackup(" + path + ") called");
                // 1. Create entries completely from root
                DirectoryInfo d = new DirectoryInfo(path);

                // If running in Manual Backup mode we want to create all folders down to the backup folder so that we can rename the backup folder
                // as desired.  We therefore search backwards to the root folder.  In normal Backup mode where the backup folder is always called
                // Backup we can stop at the Watcher folder
                List<DirectoryInfo> runner = new List<DirectoryInfo>();
                List<WatcherEntity> watchers = GetWatchers();
                Log.LogDebug0("Watcher list: count = " + watchers.Count.ToString());
                // Which ancestors get rows depends on the watcher table. With no watchers only the
                // path itself is queued; otherwise the walk climbs until it reaches a folder that
                // is a watcher, or the drive root if none matches. Example: path C:\W\Backup\x
                // with watcher C:\W gives C:\W, C:\W\Backup and C:\W\Backup\x, top first.
                if (watchers.Count == 0)
                {
                    runner.Insert(0, d);
                }
                else
                {
                    watchers.ForEach(w => Log.LogDebug0(w.Path == null ? "<NULL>" : w.Path));
                    while (d != null)
                    {
                        runner.Insert(0, d);
                        if (FolderIsWatcher(ref watchers, d.FullName)) d = null; else d = d.Parent;
                    }
                }

                Log.LogDebug0("runner's folders: count = " + runner.Count.ToString());
                runner.ForEach(f => Log.LogDebug0(f.FullName == null ? "<NULL>" : f.FullName));

                // Rows are created top-down so that each one can point at the rowid of the row
                // above it; the topmost row gets parent 0.
                long parentId = 0;
                foreach (DirectoryInfo f in runner)
                {
                    parent = GetFolderByLocalPath(f.FullName, DBConstants.ORIGIN_BACKUP) as DBFolder;
                    if (parent == null)
                    {
                        parent = new DBFolder();
                        parent.Origin = DBConstants.ORIGIN_BACKUP;
                        parent.LocalPath = f.FullName;
                        // The remote path is the local path with colons dropped, a leading
                        // separator added and backslashes turned into slashes, minus any trailing
                        // slash. Example: C:\Users\Docs gives /C/Users/Docs, and the drive root
                        // C:\ gives /C/, which is trimmed to /C.
                        string remotePath = ("\\" + f.FullName.Replace(":", "")).Replace("\\", "/");
                        if (remotePath.Length > 1 && remotePath.EndsWith("/"))
                        {
                            remotePath = remotePath.Substring(0, remotePath.Length - 1);
                        }
                        parent.RemotePath = remotePath;
                        parent.Status = DBConstants.SQLDB_STATUS_PENDING;
                        parent.Operation = DBConstants.SQLDB_OPERATION_UPLOAD;
                        parent.Parent = parentId;
                        Log.LogDebug0("Creating folder [loop]: " + parent.LocalPath);
                        if (ExecuteCommand(parent.InsertSql) > 0)
                        {
                            parent = GetFolderByLocalPath(f.FullName, DBConstants.ORIGIN_BACKUP) as DBFolder;
                        }
                    }
                    parentId = parent.RowId;
                }

                //2. Create entry from the path specifed
                if (parent == null)
                {
                    DBFolder dBFolder = new DBFolder();
                    dBFolder.LocalPath = path;
                    // Same remote-path rule as in the loop, but without trimming a trailing slash.
                    dBFolder.RemotePath = ("\\" + path.Replace(":", "")).Replace("\\", "/");
                    dBFolder.Status = DBConstants.SQLDB_STATUS_PENDING;
                    dBFolder.Operation = DBConstants.SQLDB_OPERATION_UPLOAD;
                    dBFolder.Origin = DBConstants.ORIGIN_BACKUP;
                    dBFolder.Parent = parentId;
                    Log.LogDebug0("Creating folder [null result]: " + dBFolder.LocalPath);

                    if (ExecuteCommand(dBFolder.Insert("folder")) == 1)
                    {
                        parent = GetFolderByLocalPath(path, DBConstants.ORIGIN_BACKUP) as DBFolder;
                    }
                }
                Log.LogDebug0("Returning from AddFolderForBackup");
            }
            return parent;
        }

        /// <summary>
        /// Records path as a single top-level folder row with the awaiting-processing origin and a
        /// pending upload, unless such a row already exists. No ancestors are created and nothing
        /// is returned. AddFolderForBackup removes this row when the same path is later added for
        /// backup.
        /// </summary>
        public void AddFolderForAwaitingProcessing(string path)
        {
            lock (DBQueueProvider._bufferLock) { };
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");

            Log.LogDebug0("Entering AddFolderForAwaitingProcessing( " + path + " )");
            DBFolder parent = GetFolderByLocalPath(path, DBConstants.ORIGIN_AWAITING_PROCESSING) as DBFolder;
            if (parent == null)
            {
                DBFolder dBFolder = new DBFolder();
                dBFolder.LocalPath = path;
                dBFolder.RemotePath = ("\\" + path.Replace(":", "")).Replace("\\", "/");
                dBFolder.Status = DBConstants.SQLDB_STATUS_PENDING;
                dBFolder.Operation = DBConstants.SQLDB_OPERATION_UPLOAD;
                dBFolder.Origin = DBConstants.ORIGIN_AWAITING_PROCESSING;
                dBFolder.Parent = 0;
                Log.LogDebug0("Creating folder [null result]: " + dBFolder.LocalPath);
                ExecuteCommand(dBFolder.Insert("folder"));
            }
            Log.LogDebug0("Returning from AddFolderForBackup");
        }

        /// <summary>
        /// Finds or creates a sync-origin folder row for a path stored in the given column
        /// ('localpath' or 'remotepath'), creating missing ancestors first. The row is read back
        /// from the database after any creation.
        /// </summary>
        internal FolderEntity AddFolderForSync(string path, string field)
        {
            DBFolder result = GetFolderByPath(path, field, DBConstants.ORIGIN_SYNC) as DBFolder;
            if (result == null)
            {
                bool useLocal = field == "localpath";
                if (useLocal)
                {
                    DirectoryInfo d = new DirectoryInfo(path);
                    List<DirectoryInfo> runner = new List<DirectoryInfo>();
                    // For local paths the chain stops at DataModelUtilities.SyncRoot (an exact
                    // string match) and otherwise climbs to the drive root. The topmost row gets
                    // parent 0, and each later row points at the one above it.
                    while (d != null)
                    {
                        runner.Insert(0, d);
                        d = d.FullName == DataModelUtilities.SyncRoot ? null : d.Parent;
                    }

                    long parentId = 0;
                    foreach (DirectoryInfo f in runner)
                    {
                        DBFolder parent = GetFolderByLocalPath(f.FullName, DBConstants.ORIGIN_SYNC) as DBFolder;
                        if (parent == null)
                        {
                            parent = new DBFolder();
                            parent.LocalPath = f.FullName;
                            parent.Origin = DBConstants.ORIGIN_SYNC;

                            parent.RemotePath = DataModelUtilities.GenerateRemotePathOptionallyWithRoot(parent.LocalPath, false);
                            // A three-character path such as C:\, or the sync root itself, is
                            // stored as synced with no operation; deeper folders are stored as
                            // pending upload.
                            if (parent.LocalPath.Length == 3 || parent.LocalPath == DataModelUtilities.SyncRoot)
                                parent.Status = DBConstants.SQLDB_STATUS_SYNCED;
                            else
                            {
                                parent.Status = DBConstants.SQLDB_STATUS_PENDING;
                                parent.Operation = DBConstants.SQLDB_OPERATION_UPLOAD;
                            }
                            parent.Parent = parentId;
                            if (ExecuteCommand(parent.InsertSql) > 0)
                            {
                                parent = GetFolderByPath(f.FullName, field, DBConstants.ORIGIN_SYNC) as DBFolder;
                            }
                        }
                        parentId = parent.RowId;
                    }
                }

                else
                {
                    // For remote paths, '/' has no segments and becomes a single top-level row
                    // with status NONE that holds only the remote path.
                    string[] folders = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (folders.Length == 0)
                    {
                        DBFolder dBFolder = new DBFolder();
                        dBFolder.Add(field, path);
                        dBFolder.Status = DBConstants.SQLDB_STATUS_NONE;
                        dBFolder.Origin = DBConstants.ORIGIN_SYNC;
                        dBFolder.Parent = 0;

                        if (ExecuteCommand(dBFolder.InsertSql) > 0)
                        {
                        }
                    }
                    else
                    {
                        // Splitting without dropping empty entries makes the leading '/' yield an
                        // empty first segment, which leaves runningPath at '/' and so ensures that
                        // the root row exists too. Example: '/a/b' gives segments '', 'a' and 'b',
                        // and rows for '/', '/a' and '/a/b', each linked to the previous one. New
                        // rows get status NONE and no local path.
                        folders = path.Split(new char[] { '/' });
                        string runningPath = "/";
                        long parentId = 0;
                        foreach (string str in folders)
                        {
                            runningPath += (runningPath.EndsWith("/") ? "" : "/") + str;

                            DBFolder parent = GetFolderByRemotePath(runningPath, DBConstants.ORIGIN_SYNC) as DBFolder;
                            if (parent == null)
                            {
                                parent = new DBFolder();
                                parent.Add(field, runningPath);
                                parent.Status = DBConstants.SQLDB_STATUS_NONE;
                                parent.Origin = DBConstants.ORIGIN_SYNC;
                                parent.Parent = parentId;
                                if (ExecuteCommand(parent.InsertSql) > 0)
                                {
                                    parent = GetFolderByRemotePath(runningPath, DBConstants.ORIGIN_SYNC) as DBFolder;
                                }
                            }
                            parentId = parent.RowId;
                        }
                    }
                }
                result = (useLocal ? GetFolderByLocalPath(path, DBConstants.ORIGIN_SYNC) : GetFolderByRemotePath(path, DBConstants.ORIGIN_SYNC)) as DBFolder;
            }
            return result;
        }

        public FolderEntity GetFolderByLocalPath(string path, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            return GetFolderByPath(path, "localpath", origin);
        }

        public FolderEntity GetFolderByRemotePath(string path, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            return GetFolderByPath(path, "remotepath", origin);
        }

        /// <summary>
        /// Returns the first folder row whose given column equals path for that origin, or null.
        /// The column name is concatenated into the SQL and only path is bound, so callers pass
        /// 'localpath' or 'remotepath'. Matching is by equality, so a trailing separator that the
        /// stored path lacks gives no match.
        /// </summary>
        internal FolderEntity GetFolderByPath(string path, string field, long origin)
        {
            StringBuilder command = new StringBuilder();
            command.Append("SELECT ");
            command.Append(FolderFields);
            command.Append(" FROM ");
            command.Append("folder");
            command.Append(" WHERE ");
            command.Append(field);
            command.Append(" = @path");
            command.Append(" AND ");
            command.Append("origin");
            command.Append(" = ");
            command.Append(origin);

            var sql = newSQLiteCommand(command.ToString());
            sql.Parameters.AddWithValue("@path", path);
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    return new DBFolder(reader);
                }
            }
            return null;
        }

        /// <summary>
        /// Sets operation 4 on each listed file under the folder found by remote path, matching by
        /// remote name, in one transaction. Each file must match exactly one row; the first one
        /// that does not rolls back the whole batch and returns false. An empty list commits
        /// nothing and returns true, and a folder that is not found returns false without opening a
        /// transaction.
        /// </summary>
        public bool MarkFilesForRemovalFromFolder(string path, List<FileEntity> files, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            var parent = GetFolderByRemotePath(path, origin);
            if (parent != null)
            {
                trans = _connection.BeginTransaction();
                StringBuilder command = new StringBuilder();
                command.Append("UPDATE ");
                command.Append("file");
                command.Append(" SET ");
                command.Append("operation");
                command.Append(" = ");
                command.Append(4);
                command.Append(" WHERE ");
                command.Append("parent");
                command.Append(" = ");
                command.Append((parent as DBFolder).RowId);
                command.Append(" AND ");
                command.Append("remote");
                command.Append(" = @remote");

                foreach (DBFile f in files)
                {
                    if (ExecuteCommand(command.ToString(), "@remote", f.Remote) != 1)
                    {
                        trans.Rollback();
                        trans.Dispose();
                        trans = null;
                        return false;
                    }
                }
                trans.Commit();
                trans.Dispose();
                trans = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loads a folder by rowid with all its columns, and assigns RowId from the requested id
        /// after reading. Parent 0 marks a top-level folder, and a lookup of 0 normally returns
        /// null because automatically assigned rowids start at 1; this is what ends the upward
        /// walks in this class.
        /// </summary>
        public FolderEntity GetFolderByRow(long id)
        {
            lock (DBQueueProvider._bufferLock) { };
            DBFolder result = null;
            StringBuilder command = new StringBuilder();
            command.Append("SELECT * FROM ");
            command.Append("folder");
            command.Append(" WHERE ");
            command.Append("rowid");
            command.Append(" = ");
            command.Append(id);

            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    result = new DBFolder(reader);
                    result.RowId = id;
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the folder's status with lastupdate set to now, then rolls statuses up starting
        /// from this folder.
        /// </summary>
        public void SetFolderStatus(FolderEntity folder)
        {
            lock (DBQueueProvider._bufferLock) { };
            folder.LastUpdate = DateTime.Now;
            StringBuilder clause = new StringBuilder();
            clause.Append("rowid");
            clause.Append(" = ");
            clause.Append((folder as DBFolder).RowId);
            ExecuteCommand((folder as DBFolder).Update(new string[] { "status", "lastupdate" }, clause.ToString()));
            UpdateFolderStatus(folder);
        }

        /// <summary>
        /// Writes status and lastupdate as SetFolderStatus does, but skips the rollup and reports
        /// the folder's status through OnRootStatus directly.
        /// </summary>
        public void SetCurrentFolderStatus(FolderEntity folder)
        {
            lock (DBQueueProvider._bufferLock) { };
            folder.LastUpdate = DateTime.Now;
            StringBuilder clause = new StringBuilder();
            clause.Append("rowid");
            clause.Append(" = ");
            clause.Append((folder as DBFolder).RowId);
            ExecuteCommand((folder as DBFolder).Update(new string[] { "status", "lastupdate" }, clause.ToString()));
            OnRootStatus.Invoke(folder.Status);
        }

        /// <summary>
        /// Recomputes folder statuses from this folder upward. A folder that is pending with the
        /// upload or remote-rename operation is left as it is, and nothing above it is touched. At
        /// each level the statuses of the child folders and files are counted and the winning
        /// status is stored if it changed. The climb ends at the top or at an ancestor that is
        /// itself a pending remote rename.
        /// </summary>
        public void UpdateFolderStatus(FolderEntity folder)
        {
            lock (DBQueueProvider._bufferLock) { };
            if (folder != null)
            {
                if (folder.Operation == DBConstants.SQLDB_OPERATION_RENAME_REMOTE || folder.Operation == DBConstants.SQLDB_OPERATION_UPLOAD)
                {
                    if (folder.Status == DBConstants.SQLDB_STATUS_PENDING)
                    {
                        return;
                    }
                }

                // Top-level folders report their current status before the recount, and report
                // again from the per-level step if the status changes.
                if (folder.Parent == 0 && OnRootStatus != null)
                {
                    OnRootStatus.Invoke(folder.Status);
                }

                DBFolder dBFolder = folder as DBFolder;
                // The counts array is created once and passed to every level without being
                // cleared. Each ancestor's status therefore comes from its own children's counts
                // added to those tallied at the levels below it.
                var values = new long[6];
                do
                {
                    if (!UpdateFolderStatus(dBFolder, ref values))
                    {
                    }
                    // Ancestors are read with FolderMinimumFields plus operation, which gives the
                    // per-level step the rowid, status, parent, local path and operation that it
                    // uses.
                    dBFolder = GetFolderByRow(dBFolder.Parent, FolderMinimumFields + ",operation") as DBFolder;
                    if (dBFolder != null)
                    {
                        if (dBFolder.Operation == DBConstants.SQLDB_OPERATION_RENAME_REMOTE && dBFolder.Status == DBConstants.SQLDB_STATUS_PENDING)
                            dBFolder = null;
                    }
                }
                while (dBFolder != null);
            }
        }

        /// <summary>
        /// Reads a folder by rowid with a caller-chosen column list and sets RowId from id.
        /// </summary>
        FolderEntity GetFolderByRow(long id, string fields)
        {
            DBFolder result = null;
            StringBuilder command = new StringBuilder();
            command.Append("SELECT ");
            command.Append(fields);
            command.Append(" FROM ");
            command.Append("folder");
            command.Append(" WHERE ");
            command.Append("rowid");
            command.Append(" = ");
            command.Append(id);

            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    result = new DBFolder(reader);
                    result.RowId = id;
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes a folder row and all its descendant folder rows in one transaction. Once that
        /// commits, it recomputes the status of the former parent, if there was one. Returns false
        /// when the folder does not exist or any delete fails, and in that case nothing is removed.
        /// File rows under these folders are not deleted here.
        /// </summary>
        public bool RemoveFolder(long rowId)
        {
            lock (DBQueueProvider._bufferLock) { };
            bool result = false;
            trans = _connection.BeginTransaction();
            var folder = GetFolderByRow(rowId) as DBFolder;
            if (folder == null)
            {
                Log.LogDebug0("null folder, rowId = " + rowId.ToString());
                trans.Rollback();
                trans.Dispose();
                trans = null;
                return false;
            }
            else
            {
                var current = GetFolderByRow(rowId);
                if (current != null)
                {
                    long parentId = GetFolderByRow(rowId).Parent;
                    result = DeleteRecursive(rowId);
                    if (result)
                    {
                        trans.Commit();
                        trans.Dispose();
                        trans = null;
                        if (parentId != 0)
                        {
                            UpdateFolderStatus(GetFolderByRow(parentId));
                        }
                    }
                    else
                    {
                        trans.Rollback();
                        trans.Dispose();
                        trans = null;
                    }
                }
                else
                {
                    trans.Rollback();
                    trans.Dispose();
                    trans = null;
                }
                return result;
            }
        }

        /// <summary>
        /// Deletes the subtree depth-first: child folder rowids are read and deleted recursively
        /// before the folder itself, whose own delete must hit exactly one row. Once a child fails,
        /// the &amp;&amp; stops later children from being deleted and the result stays false. It
        /// opens no transaction of its own; RemoveFolder wraps it in one.
        /// </summary>
        public bool DeleteRecursive(long rowId)
        {
            lock (DBQueueProvider._bufferLock) { };
            bool result = true;
            StringBuilder command = new StringBuilder();
            command.Append("SELECT ");
            command.Append("rowid");
            command.Append(" FROM ");
            command.Append("folder");
            command.Append(" WHERE ");
            command.Append("parent");
            command.Append(" = ");
            command.Append(rowId);

            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    result = result && DeleteRecursive(reader.GetInt32(0));
                }
            }
            command = new StringBuilder();
            command.Append("DELETE FROM ");
            command.Append("folder");
            command.Append(" WHERE ");
            command.Append("rowid");
            command.Append(" = ");
            command.Append(rowId);

            return result && (ExecuteCommand(command.ToString()) == 1);
        }

        /// <summary>
        /// Sets the folder's operation to 0 in memory and in its row. Status and ancestors are not
        /// touched.
        /// </summary>
        public void ClearFolderOperation(FolderEntity folder)
        {
            lock (DBQueueProvider._bufferLock) { };
            folder.Operation = 0;
            StringBuilder clause = new StringBuilder();
            clause.Append("rowid");
            clause.Append(" = ");
            clause.Append((folder as DBFolder).RowId);
            ExecuteCommand((folder as DBFolder).Update(new string[] { "operation" }, clause.ToString()));
        }

        /// <summary>
        /// Recounts one folder's direct child folders and files into values, picks a status with
        /// DetermineStatus and, if it differs from the folder's, writes it with lastupdate set to
        /// now. A folder marked for remote deletion keeps its stored status, though the method
        /// still reports a difference. After a one-row write the shell entry is refreshed, and
        /// top-level folders report the new status through OnRootStatus.
        /// </summary>
        bool UpdateFolderStatus(FolderEntity folder, ref long[] values)
        {
            DBFolder dbfolder = folder as DBFolder;
            bool result = false;
            ReadStatuses(ref values, dbfolder.RowId, "folder", "status", "parent");
            ReadStatuses(ref values, dbfolder.RowId, "file", "status", "parent");
            long status = this.DetermineStatus(ref values);
            if (status != folder.Status)
            {
                result = true;
                if (folder.Operation != DBConstants.SQLDB_OPERATION_DELETE_REMOTE)
                {
                    folder.Status = status;
                    folder.LastUpdate = DateTime.Now;

                    StringBuilder clause = new StringBuilder();
                    clause.Append("rowid");
                    clause.Append(" = ");
                    clause.Append(dbfolder.RowId);
                    if (ExecuteCommand(dbfolder.Update(new string[] { "status", "lastupdate" }, clause.ToString())) == 1)
                    {
                        DataModelUtilities.UpdateExplorerObject(folder.LocalPath);
                    }
                    if (folder.Parent == 0 && OnRootStatus != null)
                    {
                        OnRootStatus.Invoke(folder.Status);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Picks one status from the tallies by a fixed priority: error, then progress, then
        /// pending assembly, then pending, then synced. Tallies that are all zero, as for an empty
        /// folder, also give synced. Example: error 0, progress 0, pending 2 and synced 5 give
        /// pending.
        /// </summary>
        internal long DetermineStatus(ref long[] values)
        {
            long status = DBConstants.SQLDB_STATUS_SYNCED;
            if (values[DBConstants.INDEX_SQLDB_STATUS_ERROR] > 0)
            {
                status = DBConstants.SQLDB_STATUS_ERROR;
            }
            else if (values[DBConstants.INDEX_SQLDB_STATUS_PROGRESS] > 0)
            {
                status = DBConstants.SQLDB_STATUS_PROGRESS;
            }
            else if (values[DBConstants.INDEX_SQLDB_STATUS_PENDING_ASSEMBLY] > 0)
            {
                status = DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY;
            }
            else if (values[DBConstants.INDEX_SQLDB_STATUS_PENDING] > 0)
            {
                status = DBConstants.SQLDB_STATUS_PENDING;
            }
            else if (values[DBConstants.INDEX_SQLDB_STATUS_SYNCED] > 0)
            {
                status = DBConstants.SQLDB_STATUS_SYNCED;
            }
            return status;
        }

        /// <summary>
        /// Summarises all file rows into one status according to which statuses occur at all, with
        /// the priority error, pending, pending assembly, synced. Other statuses are ignored, and
        /// an empty table gives synced. This order differs from DetermineStatus, which ranks
        /// pending assembly above pending and also considers progress.
        /// </summary>
        public long GetPrevailingFileStatus()
        {
            lock (DBQueueProvider._bufferLock) { };
            long result = DBConstants.SQLDB_STATUS_SYNCED;
            var command = new StringBuilder();
            command.Append("SELECT COUNT(");
            command.Append("status");
            command.Append("), ");
            command.Append("status");
            command.Append(" FROM ");
            command.Append("file");
            command.Append(" GROUP BY ");
            command.Append("status");
            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                var dictionary = new Dictionary<long, long>();
                while (reader.Read())
                {
                    // GROUP BY yields each status once, so Dictionary.Add never meets a duplicate
                    // key.
                    dictionary.Add(reader.GetInt32(1), reader.GetInt32(0));
                }
                if (dictionary.Count > 0)
                {
                    if (dictionary.ContainsKey(DBConstants.SQLDB_STATUS_ERROR))
                    {
                        result = DBConstants.SQLDB_STATUS_ERROR;
                    }
                    else if (dictionary.ContainsKey(DBConstants.SQLDB_STATUS_PENDING))
                    {
                        result = DBConstants.SQLDB_STATUS_PENDING;
                    }
                    else if (dictionary.ContainsKey(DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY))
                    {
                        result = DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY;
                    }
                    else if (dictionary.ContainsKey(DBConstants.SQLDB_STATUS_SYNCED))
                    {
                        result = DBConstants.SQLDB_STATUS_SYNCED;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Adds to values the count of rows in table for each status, counting rows whose parent
        /// column equals parent. The table and column names are pasted into the SQL. Only the five
        /// statuses in the switch are tallied; any other status value is skipped.
        /// </summary>
        internal void ReadStatuses(ref long[] values, long parent, string table, string statusField, string parentField)
        {
            StringBuilder command = new StringBuilder();
            command.Append("SELECT COUNT(");
            command.Append(statusField);
            command.Append("), ");
            command.Append(statusField);
            command.Append(" FROM ");
            command.Append(table);
            command.Append(" WHERE ");
            command.Append(parentField);
            command.Append(" = ");
            command.Append(parent);
            command.Append(" GROUP BY ");
            command.Append(statusField);
            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();

            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    int count = reader.GetInt32(0);
                    if (count > 0)
                    {
                        long status = reader.GetInt32(1);
                        switch (status)
                        {
                            case DBConstants.SQLDB_STATUS_ERROR:
                                {
                                    values[DBConstants.INDEX_SQLDB_STATUS_ERROR] += count;
                                    break;
                                }
                            case DBConstants.SQLDB_STATUS_PENDING:
                                {
                                    values[DBConstants.INDEX_SQLDB_STATUS_PENDING] += count;
                                    break;
                                }
                            case DBConstants.SQLDB_STATUS_PROGRESS:
                                {
                                    values[DBConstants.INDEX_SQLDB_STATUS_PROGRESS] += count;
                                    break;
                                }
                            case DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY:
                                {
                                    values[DBConstants.INDEX_SQLDB_STATUS_PENDING_ASSEMBLY] += count;
                                    break;
                                }
                            case DBConstants.SQLDB_STATUS_SYNCED:
                                {
                                    values[DBConstants.INDEX_SQLDB_STATUS_SYNCED] += count;
                                    break;
                                }
                        }
                    }
                }
            }
        }

        public Dictionary<string, FolderEntity> GetFoldersLocal(string path, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            return GetFolders(path, true, origin);
        }

        public Dictionary<string, FolderEntity> GetFoldersRemote(string path, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            return GetFolders(path, false, origin);
        }

        /// <summary>
        /// Returns the direct child folders of the folder at a local or remote path, or null when
        /// that folder is unknown.
        /// </summary>
        public Dictionary<string, FolderEntity> GetFolders(string path, bool local, long origin)
        {
            lock (DBQueueProvider._bufferLock) { };
            Dictionary<string, FolderEntity> result = null;
            FolderEntity parent = GetFolderByPath(path, local ? "localpath" : "remotepath", origin);
            if (parent != null)
            {
                result = GetFolders((parent as DBFolder).RowId);
            }
            return result;
        }

        /// <summary>
        /// Returns the direct child folders of a rowid, keyed by remote path. Children with an
        /// empty remote path are left out. Because Dictionary.Add throws on a repeated key, two
        /// children with the same remote path make the call throw.
        /// </summary>
        public Dictionary<string, FolderEntity> GetFolders(long rowId)
        {
            lock (DBQueueProvider._bufferLock) { };
            Dictionary<string, FolderEntity> result = new Dictionary<string, FolderEntity>();
            StringBuilder command = new StringBuilder();
            command.Append("SELECT ");
            command.Append("rowid");
            command.Append(",");
            command.Append("localpath");
            command.Append(",");
            command.Append("remotepath");
            command.Append(",");
            command.Append("status");
            command.Append(",");
            command.Append("lastupdate");
            command.Append(",");
            command.Append("parent");
            command.Append(",");
            command.Append("operation");
            command.Append(",");
            command.Append("error");
            command.Append(",additional1");
            command.Append(" FROM ");
            command.Append("folder");
            command.Append(" WHERE ");
            command.Append("parent");
            command.Append(" =");
            command.Append(rowId);
            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    var f = new DBFolder(reader);
                    if (f.RemotePath.Length > 0)
                    {
                        result.Add(f.RemotePath, f);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Joins the first count segments, each with a leading slash. Example: ['a','b','c'] with
        /// count 2 gives '/a/b', and count 0 gives '/'.
        /// </summary>
        internal string ConstructPath(string[] folders, int count)
        {
            string path = "";
            for (int i = 0; i < count; i++)
            {
                path += "/" + folders[i];
            }
            if (path.Length == 0)
            {
                path = "/";
            }
            return path;
        }

        /// <summary>
        /// Writes a remote path onto a folder and then onto each ancestor in turn, one segment
        /// shorter each time, through Update so that statuses roll up at every step. Example:
        /// '/a/b/c' on folder F gives F '/a/b/c', its parent '/a/b', the grandparent '/a' and the
        /// next ancestor '/'. The walk stops when a parent is not found or the segments run out.
        /// </summary>
        public void UpdateFolderRemotePathCascade(FolderEntity folder, string path)
        {
            lock (DBQueueProvider._bufferLock) { };
            if (folder != null)
            {
                string[] folders = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                int count = folders.Length;
                while (count >= 0)
                {
                    folder.RemotePath = ConstructPath(folders, count);
                    Update(folder, new string[] { "remotepath" });
                    folder = GetFolderByRow(folder.Parent);
                    if (folder == null)
                    {
                        break;
                    }
                    count--;
                }
            }
        }

        /// <summary>
        /// Returns the status of the sync-origin folder at the given local path, or 0 when none
        /// exists.
        /// </summary>
        public long GetRootStatus(string root)
        {
            lock (DBQueueProvider._bufferLock) { };
            var folder = GetFolderByLocalPath(root, DBConstants.ORIGIN_SYNC);
            if (folder == null)
            {
                return 0;
            }
            return folder.Status;
        }

        /// <summary>
        /// Lists up to limit files with operation 2 or 1 and status 1 or 3, newest lastupdate
        /// first. Each row is read again by rowid through GetFile so that its parent folder is
        /// attached.
        /// </summary>
        public List<FileEntity> GetLastModified(long limit)
        {
            lock (DBQueueProvider._bufferLock) { };
            var result = new List<FileEntity>();
            var command = new StringBuilder();
            command.Append("SELECT ");
            command.Append(FileFields);
            command.Append(" FROM ");
            command.Append("file");
            command.Append(" WHERE ");
            command.Append("operation");
            command.Append(" IN (");
            command.Append(2);
            command.Append(",");
            command.Append(1);
            command.Append(") AND ");
            command.Append("status");
            command.Append(" IN (");
            command.Append(1);
            command.Append(",");
            command.Append(3);
            command.Append(") ORDER BY ");
            command.Append("lastupdate");
            command.Append(" DESC LIMIT ");
            command.Append(limit);
            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    FileEntity file = new DBFile(reader);
                    file = GetFile(file.RowId);
                    result.Add(file);
                }
            }
            return result;
        }

        public TodoEntity AddTodo(string data, long operation)
        {
            lock (DBQueueProvider._bufferLock) { };
            Trace.WriteLine("Entering DBAccess.AddTodo - " + data);
            Trace.WriteLine("DBAccess.AddTodo - Calling RemoveTodo");
            RemoveTodo(data);
            var todo = new SqliteDBTodo(data, operation);
            if (ExecuteCommand(todo.Insert) > 0)
            {
                Trace.WriteLine("Exiting DBAccess.AddTodo - ExecuteCommand > 0");
                return todo;
            }
            else
            {
                Trace.WriteLine("ExitingDBAccess.AddTodo - ExecuteCommand = 0");
                return null;
            }
        }

        public void RemoveTodo(string data)
        {
            lock (DBQueueProvider._bufferLock) { };
            if (string.IsNullOrEmpty(data))
                throw new ArgumentNullException("data");
            Log.LogDebug0("Entering DBAccess.RemoveTodo( " + data + " )");
            trans = _connection.BeginTransaction();
            Trace.WriteLine("Entering DBAccess.RemoveTodo - " + data);
            var command = new StringBuilder();
            command.Append("DELETE FROM ");
            command.Append("todo");
            command.Append(" WHERE ");
            command.Append("data");
            command.Append(" = @data");
            var result = ExecuteCommand(command.ToString(), "@data", data);
            if (result > 0)
                Trace.WriteLine("Exiting DBAccess.RemoveTodo - ExecuteCommand > 0");
            else
                Trace.WriteLine("Exiting DBAccess.RemoveTodo - ExecuteCommand = 0");

            trans.Commit();
            trans.Dispose();
            trans = null;
        }

        public List<TodoEntity> GetTodo()
        {
            lock (DBQueueProvider._bufferLock) { };
            var list = new List<SqliteDBTodo>();
            var command = new StringBuilder();
            command.Append("SELECT ");
            command.Append("rowid");
            command.Append(",");
            command.Append("operation");
            command.Append(",");
            command.Append("data");
            command.Append(" FROM ");
            command.Append("todo");
            command.Append(" ORDER BY ");
            command.Append("operation");
            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            while (reader.HasRows)
            {
                if (reader.Read())
                {
                    list.Add(new SqliteDBTodo(reader));
                }
            }
            return Covariance.ConvertList<SqliteDBTodo, TodoEntity>(list);
        }

        /// <summary>
        /// Returns the watcher for path, creating it first if none exists. Returns null when the
        /// insert does not add exactly one row.
        /// </summary>
        public WatcherEntity AddWatcher(string path)
        {
            lock (DBQueueProvider._bufferLock) { };
            Log.LogDebug0("Entering AddWatcher");
            WatcherEntity result = GetWatcher(path);
            if (result == null)
            {
                Log.LogDebug0("result == null");
                SqliteWatcher watcher = new SqliteWatcher(path);
                if (ExecuteCommand(watcher.Insert) == 1)
                {
                    result = GetWatcher(path);
                }
            }
            Log.LogDebug0("Leaving AddWatcher");
            return result;
        }

        /// <summary>
        /// True only when exactly one watcher row with that path is deleted.
        /// </summary>
        public bool RemoveWatcher(string path)
        {
            lock (DBQueueProvider._bufferLock) { };
            var command = new StringBuilder();
            command.Append("DELETE FROM ");
            command.Append("watcher");
            command.Append(" WHERE ");
            command.Append("path");
            command.Append(" = @path");
            return ExecuteCommand(command.ToString(), "@path", path) == 1;
        }

        /// <summary>
        /// Reads the watcher rows; AddFolderForBackup uses this list to decide where its ancestor
        /// walk stops.
        /// </summary>
        public List<WatcherEntity> GetWatchers()
        {
            lock (DBQueueProvider._bufferLock) { };
            var result = new List<WatcherEntity>();
            var command = new StringBuilder();
            command.Append("SELECT ");
            command.Append("rowid");
            command.Append(",");
            command.Append("path");
            command.Append(",");
            command.Append("repository");
            command.Append(" FROM ");
            command.Append("watcher");
            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    var w = new SqliteWatcher(reader);
                    result.Add(w);
                }
            }
            return result;
        }

        /// <summary>
        /// Looks up one watcher by exact path, returning null when there is none.
        /// </summary>
        public WatcherEntity GetWatcher(string path)
        {
            lock (DBQueueProvider._bufferLock) { };
            WatcherEntity result = null;
            var command = new StringBuilder();
            command.Append("SELECT ");
            command.Append("rowid");
            command.Append(",");
            command.Append("path");
            command.Append(",");
            command.Append("repository");
            command.Append(" FROM ");
            command.Append("watcher");
            command.Append(" WHERE ");
            command.Append("path");
            command.Append(" = @path");
            var sql = newSQLiteCommand(command.ToString());
            sql.Parameters.AddWithValue("@path", path);
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    result = new SqliteWatcher(reader);
                }
            }
            return result;
        }

        public List<PendingUploadEntity> GetPendingUploads()
        {
            lock (DBQueueProvider._bufferLock) { };
            var result = new List<PendingUploadEntity>();
            var command = new StringBuilder();
            command.Append("SELECT ");
            command.Append("rowid");
            command.Append(",");
            command.Append("parent");
            command.Append(",");
            command.Append("additional1");
            command.Append(" FROM ");
            command.Append("pending_uploads");
            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    result.Add(new SqlitePendingUpload(reader));
                }
            }
            return result;
        }

        /// <summary>
        /// Inserts a pending upload with the given parent and Rel, returning true when exactly one
        /// row is inserted. ExecuteCommand already turns database errors into -1, so the catch here
        /// covers failures while the insert statement is being built.
        /// </summary>
        public bool AddPendingUpload(long parent, string rel)
        {
            lock (DBQueueProvider._bufferLock) { };
            SqlitePendingUpload pendingUpload = new SqlitePendingUpload();
            pendingUpload.Parent = parent;
            pendingUpload.Rel = rel;

            try
            {
                return ExecuteCommand(pendingUpload.Insert("pending_uploads")) == 1;
            }
            catch (Exception ex)
            {
                Log.LogError("AddPendingUpload", ex);
            }

            return false;
        }

        /// <summary>
        /// Fills folders with the local paths that still have pending work and returns whether any
        /// exists. Files with status 1 contribute their parent folder's local path, optionally
        /// excluding those with operation 1. Folders with status 1 and a non-zero operation
        /// contribute their own local path. The set is cleared first and absorbs duplicates.
        /// </summary>
        public bool AreTherePendingOperations(ref HashSet<string> folders, bool excludeUploads)
        {
            lock (DBQueueProvider._bufferLock) { };
            folders.Clear();
            var command = new StringBuilder();
            command.Append("SELECT ");
            command.Append("origin");
            command.Append(",");
            command.Append("parent");
            command.Append(" FROM ");
            command.Append("file");
            command.Append(" WHERE ");
            command.Append("status");
            command.Append(" = ");
            command.Append(1);
            // excludeUploads drops rows with operation 1 from the file query only; the folder
            // query below is unaffected.
            if (excludeUploads)
            {
                command.Append(" AND ");
                command.Append("operation");
                command.Append(" != ");
                command.Append(1);
            }
            var stmt = newSQLiteCommand(command.ToString());
            stmt.Prepare();
            SQLiteDataReader reader = stmt.ExecuteReader();
            bool pendingFiles = false;
            if (reader.HasRows)
            {
                pendingFiles = true;
                while (reader.Read())
                {
                    var file = new DBFile(reader);
                    var folder = GetFolderByRow(file.ToLong("parent"));
                    folders.Add(folder.LocalPath);
                }
            }
            reader.Dispose();

            command = new StringBuilder();
            command.Append("SELECT ");
            command.Append("origin");
            command.Append(",");
            command.Append("localpath");
            command.Append(" FROM ");
            command.Append("folder");
            command.Append(" WHERE ");
            command.Append("status");
            command.Append(" = ");
            command.Append(1);
            command.Append(" AND ");
            command.Append("operation");
            command.Append(" != ");
            command.Append(0);

            stmt = newSQLiteCommand(command.ToString());
            stmt.Prepare();
            reader = stmt.ExecuteReader();
            bool pendingFolder = false;
            if (reader.HasRows)
            {
                pendingFolder = true;
                while (reader.Read())
                {
                    var folder = new DBFolder(reader);

                    folders.Add(folder.LocalPath);
                }
            }
            reader.Dispose();

            return (pendingFiles || pendingFolder);
        }

        /// <summary>
        /// Loads a file by rowid with its parent folder attached. Returns null when no row has that
        /// id.
        /// </summary>
        public FileEntity GetFile(long rowID)
        {
            lock (DBQueueProvider._bufferLock) { };
            DBFile result = null;
            StringBuilder command = new StringBuilder();
            command.Append("SELECT ");
            command.Append(FileFields);
            command.Append(" FROM ");
            command.Append("file");
            command.Append(" WHERE ");
            command.Append("rowid");
            command.Append(" = ");
            command.Append(rowID);

            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.Read())
            {
                result = new DBFile(reader);
                long p = result.ToLong("parent");
                result.Parent = GetFolderByRow(p);
            }
            return result;
        }

        /// <summary>
        /// Deletes the pending upload for parent. Returns true only when exactly one row was
        /// removed.
        /// </summary>
        public bool RemoveJob(long parent)
        {
            lock (DBQueueProvider._bufferLock) { };
            var command = new StringBuilder();
            command.Append("DELETE FROM ");
            command.Append("pending_uploads");
            command.Append(" WHERE ");
            command.Append("parent");
            command.Append(" = ");
            command.Append(parent);

            return ExecuteCommand(command.ToString()) == 1;
        }

        /// <summary>
        /// Returns the first pending upload for parent, or null.
        /// </summary>
        public PendingUploadEntity GetPendingUploadByParent(long parent)
        {
            lock (DBQueueProvider._bufferLock) { };
            PendingUploadEntity result = null;
            StringBuilder command = new StringBuilder();
            command.Append("SELECT * FROM ");
            command.Append("pending_uploads");
            command.Append(" WHERE ");
            command.Append("parent");
            command.Append(" = ");
            command.Append(parent);
            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.Read())
            {
                result = new SqlitePendingUpload(reader);
                reader.Close();
            }
            return result;
        }

        /// <summary>
        /// Sums length over files with status 1 and operation 1 or 3. SQLite's SUM returns NULL
        /// when no row matches, GetInt64 then throws, and the catch turns that into 0.
        /// </summary>
        public long DeltaOfFilesOnDiskFromTheVault()
        {
            lock (DBQueueProvider._bufferLock) { };
            StringBuilder command = new StringBuilder();
            var size = 0L;
            command.Append("SELECT SUM(");
            command.Append("length");
            command.Append(") FROM ");
            command.Append("file");
            command.Append(" WHERE ");
            command.Append("status");
            command.Append(" = ");
            command.Append(1);
            command.Append(" AND ");
            command.Append("(");
            command.Append("operation");
            command.Append(" = ");
            command.Append(1);
            command.Append(" OR ");
            command.Append("operation");
            command.Append(" = ");
            command.Append(3);
            command.Append(")");

            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                if (reader.Read())
                {
                    try
                    {
                        size = reader.GetInt64(0);
                    }
                    catch (Exception)
                    { size = 0; }
                }
            }
            return size;
        }


        /// <summary>
        /// Finds one sync-origin file that is in progress with the download operation. When a file
        /// exists at its local path, it resets the record's status to pending and deletes that
        /// file. Returns the path it computed even if nothing was on disk, or null when no such
        /// record or parent exists. Errors from the status write or the delete are swallowed.
        /// </summary>
        public string ResetPartialDownload()
        {
            lock (DBQueueProvider._bufferLock) { };
            string result = null;

            FileEntity file = GetNextFile(DBConstants.SQLDB_STATUS_PROGRESS, DBConstants.SQLDB_OPERATION_DOWNLOAD, DBConstants.ORIGIN_SYNC);
            if (file != null)
            {
                var parent = GetFolderByRow((file.Parent as DBFolder).RowId);
                if (parent != null)
                {
                    result = Path.Combine(parent.LocalPath, file.Local);
                    if (!string.IsNullOrEmpty(result))
                    {
                        if (File.Exists(result))
                        {
                            try
                            {
                                // The status is written before the delete, so a delete that fails
                                // leaves the record pending while the file is still present.
                                UpdateStatus(file, DBConstants.SQLDB_STATUS_PENDING);
                                File.Delete(result);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Completes a pending upload, using parent both as the file's rowid and as the
        /// pending_uploads key. Inside a transaction the pending row must be deleted exactly once,
        /// after which the file is marked synced through Update. The transaction commits whatever
        /// Update returns, and that value becomes the result. Exceptions are logged and roll back
        /// an open transaction.
        /// </summary>
        public bool ApplyPendingUpload(long parent)
        {
            lock (DBQueueProvider._bufferLock) { };
            try
            {
                DBFile f = GetFile(parent) as DBFile;
                if (f != null)
                {
                    trans = _connection.BeginTransaction();
                    // Remove Pending
                    StringBuilder command = new StringBuilder();
                    command.Append("DELETE FROM ");
                    command.Append("pending_uploads");
                    command.Append(" WHERE ");
                    command.Append("parent");
                    command.Append(" = ");
                    command.Append(parent);
                    if (ExecuteCommand(command.ToString()) == 1)
                    {
                        f.Status = DBConstants.SQLDB_STATUS_SYNCED;
                        bool result = Update(f, new string[] { "status" });
                        trans.Commit();
                        trans.Dispose();
                        trans = null;
                        return result;
                    }
                    trans.Rollback();
                    trans.Dispose();
                    trans = null;
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                if (trans != null)
                {
                    trans.Rollback();
                    trans.Dispose();
                    trans = null;
                }
            }
            return false;
        }

        /// <summary>
        /// Inserts an I/O record and returns it when exactly one row was added, otherwise null.
        /// </summary>
        public IIoOperationEntity AddIO(long parent, long operation, long size, string token, string checksum)
        {
            lock (DBQueueProvider._bufferLock) { };

            var entity = new DBIoOperation(parent, operation, size, token, checksum);
            return ExecuteCommand(entity.SqlInsert) == 1 ? entity : null;
        }

        /// <summary>
        /// Lists the I/O rows for a parent and operation in ascending offset order.
        /// </summary>
        public List<IIoOperationEntity> GetIOs(long parent, long operation)
        {
            lock (DBQueueProvider._bufferLock) { };
            var list = new List<IIoOperationEntity>();

            var command = new StringBuilder();
            command.Append("SELECT * FROM ");
            command.Append("io_operations");
            command.Append(" WHERE ");
            command.Append("parent");
            command.Append(" = ");
            command.Append(parent);
            command.Append(" AND ");
            command.Append("operation");
            command.Append(" = ");
            command.Append(operation);
            command.Append(" ORDER BY  ");
            command.Append("offset");
            command.Append(" ASC");

            var sql = newSQLiteCommand(command.ToString());
            sql.Prepare();
            SQLiteDataReader reader = sql.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    list.Add(new DBIoOperation(reader));
                }
            }
            reader.Close();
            return list;
        }

        /// <summary>
        /// Deletes the I/O rows for a parent and operation. Returns true when at least one row was
        /// removed.
        /// </summary>
        public bool RemoveIOs(long parent, long operation)
        {
            lock (DBQueueProvider._bufferLock) { };
            var command = new StringBuilder();
            command.Append("DELETE FROM ");
            command.Append("io_operations");
            command.Append(" WHERE ");
            command.Append("parent");
            command.Append(" = ");
            command.Append(parent);
            command.Append(" AND ");
            command.Append("operation");
            command.Append(" = ");
            command.Append(operation);
            return ExecuteCommand(command.ToString()) > 0;
        }
    }
}
