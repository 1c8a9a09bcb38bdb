/*
 * Holds the names of database tables and columns, and the numeric codes stored in them, as
 * constants shared by the data layer. Table and column names are plain strings for building
 * queries. The status, origin, operation and link-parent codes are longs, matching the long
 * properties of the entity interfaces. These are const fields, so every assembly that uses them
 * keeps the values it was built with. Changing a value therefore means rebuilding every user of it
 * and keeping rows already stored in the database readable.
 */
using System;

namespace JalvaRia.SyncDrive.Domain.DataModel
{
    public class DBConstants
    {
        #region Table Additional Operations
        /// <summary>
        /// The trailing colon is part of the value, so any text compared against it must include
        /// the colon.
        /// </summary>
        public const string TABLE_ADDITIONAL_OPERATION_RENAME_TEMP_FILE = "TEMP_FILE_RENAME:";
        #endregion

        #region Table Folders
        /// <summary>
        /// Several tables reuse the same column text, such as "parent", "status", "operation",
        /// "origin" and "error"; each table still has its own constant holding that text.
        /// </summary>
        public const string TABLE_FOLDER = "folder";
        public const string TABLE_FOLDER_LOCAL_PATH = "localpath";
        public const string TABLE_FOLDER_REMOTE_PATH = "remotepath";
        public const string TABLE_FOLDER_STATUS = "status";
        public const string TABLE_FOLDER_OPERATION = "operation";
        public const string TABLE_FOLDER_ORIGIN = "origin";
        public const string TABLE_FOLDER_LAST_UPDATE = "lastupdate";
        public const string TABLE_FOLDER_ERROR = "error";
        public const string TABLE_FOLDER_PARENT = "parent";
        public const string TABLE_FOLDER_REMOTE_UPDATE = "remoteupdate";
        #endregion
        #region Table Files
        public const string TABLE_FILE = "file";
        public const string TABLE_FILE_PARENT = "parent";
        public const string TABLE_FILE_LOCAL = "local";
        public const string TABLE_FILE_REMOTE = "remote";
        public const string TABLE_FILE_STATUS = "status";
        public const string TABLE_FILE_LAST_UPDATE = "lastupdate";
        public const string TABLE_FILE_HASH = "hash";
        public const string TABLE_FILE_OPERATION = "operation";
        public const string TABLE_FILE_ERROR = "error";
        public const string TABLE_FILE_ORIGIN = "origin";
        /// <summary>
        /// Holds the same "remoteupdate" text as TABLE_FOLDER_REMOTE_UPDATE, although its name has
        /// no FILE in it.
        /// </summary>
        public const string TABLE_REMOTE_UPDATE = "remoteupdate";
        public const string TABLE_FILE_PROGRESS = "progress";
        public const string TABLE_FILE_LENGTH = "length";
        #endregion
        #region Field Origins
        /// <summary>
        /// Has the same text as TABLE_FOLDER_ORIGIN and TABLE_FILE_ORIGIN, so it names the origin
        /// column in either table. The origin codes below are 1 to 3, and ORIGIN_UNDEFINED (-1)
        /// sits further down in the status region.
        /// </summary>
        public const string FIELD_ORIGIN = "origin";
        public const long ORIGIN_SYNC = 1;
        public const long ORIGIN_BACKUP = 2;
        public const long ORIGIN_AWAITING_PROCESSING = 3;
        #endregion
        #region Table Watcher
        public const string TABLE_WATCHER = "watcher";
        public const string TABLE_WATCHER_PATH = "path";
        public const string TABLE_WATCHER_REPOSITORY = "repository";

        #endregion

        #region Table Todo
        public const string TABLE_TODO = "todo";
        public const string TABLE_TODO_OPERATION = "operation";
        public const string TABLE_TODO_DATA = "data";
        #endregion
        /// <summary>
        /// The pending-upload column TABLE_PENDING_UPLOAD_ADDITIONAL1 holds the same "additional1"
        /// text.
        /// </summary>
        public const string TABLE_FIELD_ADDITIONAL1 = "additional1";
        public const string ROWID = "rowid";
        #region Table Pending_Uploads
        public const string TABLE_PENDING_UPLOADS = "pending_uploads";
        public const string TABLE_PENDING_UPLOAD_ADDITIONAL1 = "additional1";
        public const string TABLE_PENDING_UPLOAD_PARENT = "parent";
        #endregion


        #region Table IO_Operations
        public const string TABLE_IO_OPERATIONS = "io_operations";
        public const string TABLE_IO_OPERATIONS_PARENT = "parent";
        public const string TABLE_IO_OPERATIONS_OPERATION = "operation";
        public const string TABLE_IO_OPERATIONS_OFFSET = "offset";
        public const string TABLE_IO_OPERATIONS_CHECKSUM = "checksum";
        /// <summary>
        /// The token is kept in the column named "additional2"; there is no column called token.
        /// </summary>
        public const string TABLE_IO_OPERATIONS_TOKEN = "additional2";
        #endregion

        #region Table Links
        public const string TABLE_LINK = "links";
        public const string TABLE_LINK_PARENT = "parent";
        public const string TABLE_LINK_PARENT_TYPE = "parent_type";
        public const string TABLE_LINK_REL = "rel";
        public const string TABLE_LINK_HREF = "href";
        public const string TABLE_LINK_RANGE = "range";
        public const string TABLE_LINK_LENGTH = "length";
        public const string TABLE_LINK_CHECKSUM = "checksum";
        #endregion

        #region SQLDB Parents
        /// <summary>
        /// These are longs so that they match LinkEntity.ParentType and the parentType parameter of
        /// GetLinks and DeleteLinks.
        /// </summary>
        public const long LINK_PARENT_FILE = 1;
        public const long LINK_PARENT_FOLDER = 2;
        #endregion
        #region SQLDB Status
        /// <summary>
        /// These codes are written into status columns, so renumbering any of them changes the
        /// meaning of rows already stored. Error is the only negative code.
        /// </summary>
        public const long SQLDB_STATUS_ERROR = -1;
        public const long SQLDB_STATUS_NONE = 0;
        public const long SQLDB_STATUS_PENDING = 1;
        public const long SQLDB_STATUS_PROGRESS = 2;
        public const long SQLDB_STATUS_SYNCED = 3;
        public const long SQLDB_STATUS_PAUSED = 4;
        public const long SQLDB_STATUS_PENDING_ASSEMBLY = 5;

        /// <summary>
        /// This is an origin value placed among the status codes; -1 lies outside the origin codes
        /// 1 to 3.
        /// </summary>
        public const long ORIGIN_UNDEFINED = -1;
        #endregion
        #region SQLDB Status Index

        /// <summary>
        /// These are ints, not longs. Error is 4 here but -1 as a status code, so an error status
        /// can't be used as an index without mapping it. Pending, progress, synced and
        /// pending-assembly have the same numbers in both sets.
        /// </summary>
        public const int INDEX_SQLDB_STATUS_PENDING = 1;
        public const int INDEX_SQLDB_STATUS_PROGRESS = 2;
        public const int INDEX_SQLDB_STATUS_SYNCED = 3;
        public const int INDEX_SQLDB_STATUS_ERROR = 4;
        public const int INDEX_SQLDB_STATUS_PENDING_ASSEMBLY = 5;

        #endregion

		#region SQLDB Operations
        /// <summary>
        /// The codes run 1 to 6, then jump to 10 to 12. Codes 10 and 11 are repeated in
        /// EntityConstants, and the two copies must stay equal.
        /// </summary>
        public const long SQLDB_OPERATION_UPLOAD = 1;
        public const long SQLDB_OPERATION_DOWNLOAD = 2;
        public const long SQLDB_OPERATION_DELETE_REMOTE = 3;
        public const long SQLDB_OPERATION_DELETE_LOCAL = 4;
        public const long SQLDB_OPERATION_RENAME_REMOTE = 5;
        public const long SQLDB_OPERATION_RENAME_LOCAL = 6;
        public const long SQLDB_OPERATION_BACKUP_TODO = 10;
        public const long SQLDB_OPERATION_REMOVE_BACKUP_TODO = 11;
        public const long SQLDB_OPERATION_PROCESS_TEMP_FILE = 12;


        #endregion
    }
}
