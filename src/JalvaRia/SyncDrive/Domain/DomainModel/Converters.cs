using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// The database codes under the names the sync engine uses. The engine passes these as the status,
    /// operation and origin arguments of IDBProvider, so each one carries the code of the role it is
    /// passed in (DBConstants).
    /// </summary>
    public static class Converters
    {
        #region Statuses

        /// <summary>Status "pending": a row not yet processed.</summary>
        public const long SQLITEDB_FALSE = DBConstants.SQLDB_STATUS_PENDING;

        /// <summary>Status "in progress": a row being processed.</summary>
        public const long SQLITEDB_TRUE = DBConstants.SQLDB_STATUS_PROGRESS;

        /// <summary>Status "pending", also operation "upload": a row to send to the vault.</summary>
        public const long SQLDB_STATUS_UPLOAD = DBConstants.SQLDB_STATUS_PENDING;

        public const long SQLDB_STATUS_UNKNOWN = DBConstants.SQLDB_STATUS_NONE;

        public const long SQLDB_STATUS_PROGRESS = DBConstants.SQLDB_STATUS_PROGRESS;

        public const long SQLDB_STATUS_SYNCED = DBConstants.SQLDB_STATUS_SYNCED;

        public const long SQLDB_STATUS_FOLDER_SYNCED = DBConstants.SQLDB_STATUS_SYNCED;

        public const long SQLDB_STATUS_ERROR = DBConstants.SQLDB_STATUS_ERROR;

        /// <summary>A folder the vault refused to create: the error status, the only one the folder roll-up reports.</summary>
        public const long SQLDB_STATUS_FOLDER_CREATE_ERROR = DBConstants.SQLDB_STATUS_ERROR;

        public const long SQLDB_STATUS_ASSEMBLE = DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY;

        /// <summary>
        /// Status values that stand for a group of rows.
        /// </summary>
        public enum SQLITEDB_FOLDERS : long
        {
            /// <summary>The rows that failed (DBConstants.SQLDB_STATUS_ERROR), whatever the error.</summary>
            SQLITEDB_ANY = DBConstants.SQLDB_STATUS_ERROR
        }

        #endregion

        #region Operations

        /// <summary>Operation "download" (passed as the operation argument).</summary>
        public const long SQLDB_STATUS_DOWNLOAD = DBConstants.SQLDB_OPERATION_DOWNLOAD;

        /// <summary>Operation "delete on the vault" (passed as the operation argument).</summary>
        public const long SQLDB_STATUS_DELETED_REMOTE = DBConstants.SQLDB_OPERATION_DELETE_REMOTE;

        /// <summary>Operation "delete locally" (passed as the operation argument).</summary>
        public const long SQLDB_STATUS_DELETED_LOCAL = DBConstants.SQLDB_OPERATION_DELETE_LOCAL;

        /// <summary>Operation "rename on the vault" (passed as the operation argument).</summary>
        public const long SQLDB_STATUS_RENAME = DBConstants.SQLDB_OPERATION_RENAME_REMOTE;

        public const long SQLDB_OPERATION_NONE = 0;

        public const long SQLDB_OPERATION_UPLOAD = DBConstants.SQLDB_OPERATION_UPLOAD;

        public const long SQLDB_OPERATION_DOWNLOAD = DBConstants.SQLDB_OPERATION_DOWNLOAD;

        #endregion

        #region Origins

        public const long SQLDB_ORIGIN_SYNC = DBConstants.ORIGIN_SYNC;

        public const long SQLDB_ORIGIN_BACKUP = DBConstants.ORIGIN_BACKUP;

        #endregion

        #region Limits and markers

        /// <summary>Back-off in seconds for GetNextFolder: none.</summary>
        public const int SQLDB_IFOLDER_NOCHECK = 0;

        /// <summary>Most in-progress rows reset in one pass.</summary>
        public const int SQLDB_PROGRESS_LIMIT = (int)DomainConstants.MaxPendingFiles;

        public const int DOWNLOAD_BUFFER_SIZE = DomainConstants.DownloadBufferSize;

        /// <summary>Prefix of additional1 for a temp file that is to replace the file named after it.</summary>
        public const string TEMP_FILE_RENAME = DBConstants.TABLE_ADDITIONAL_OPERATION_RENAME_TEMP_FILE;

        /// <summary>Marker in additional1 of a file to delete from the vault permanently.</summary>
        public const string DB_ADDITIONAL_HARD = "HARD_DELETE";

        #endregion
    }

    /// <summary>
    /// Column names of the file and folder rows, as the database records key them.
    /// </summary>
    public static class SQLDBEntityFactory
    {
        #region File

        public const string ENTITY_FILE_STATUS = DBConstants.TABLE_FILE_STATUS;

        public const string ENTITY_FILE_OPERATION = DBConstants.TABLE_FILE_OPERATION;

        public const string ENTITY_FILE_ADDITIONAL = DBConstants.TABLE_FIELD_ADDITIONAL1;

        public const string ENTITY_FILE_HASH = DBConstants.TABLE_FILE_HASH;

        public const string ENTITY_FILE_LASTUPDATE = DBConstants.TABLE_FILE_LAST_UPDATE;

        public const string ENTITY_FILE_LOCAL = DBConstants.TABLE_FILE_LOCAL;

        public const string ENTITY_FILE_REMOTE = DBConstants.TABLE_FILE_REMOTE;

        public const string ENTITY_FILE_REMOTEUPDATE = DBConstants.TABLE_REMOTE_UPDATE;

        public const string ENTITY_FILE_SIZE = DBConstants.TABLE_FILE_LENGTH;

        #endregion

        #region Folder

        public const string ENTITY_FOLDER_STATUS = DBConstants.TABLE_FOLDER_STATUS;

        public const string ENTITY_FOLDER_OPERATION = DBConstants.TABLE_FOLDER_OPERATION;

        public const string ENTITY_FOLDER_ADDITIONAL1 = DBConstants.TABLE_FIELD_ADDITIONAL1;

        public const string ENTITY_FOLDER_REMOTEUPDATE = DBConstants.TABLE_FOLDER_REMOTE_UPDATE;

        public const string ENTITY_FOLDER_LOCALPATH = DBConstants.TABLE_FOLDER_LOCAL_PATH;

        #endregion
    }
}
