using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    #region Origins

    /// <summary>
    /// The origin of a watched folder and of its rows in the database (DBConstants.ORIGIN_*).
    /// </summary>
    public enum FolderOrigin
    {
        /// <summary>The sync drive (DBConstants.ORIGIN_SYNC).</summary>
        Local = (int)DBConstants.ORIGIN_SYNC,

        /// <summary>A backed-up folder (DBConstants.ORIGIN_BACKUP).</summary>
        Backup = (int)DBConstants.ORIGIN_BACKUP
    }

    /// <summary>
    /// The direction the vault walker works in, given as the origin of the rows it reads and writes.
    /// </summary>
    public static class SyncDirection
    {
        /// <summary>From the vault down to the sync drive: the sync origin.</summary>
        public const long Down = DBConstants.ORIGIN_SYNC;
    }

    #endregion

    #region Statuses

    /// <summary>
    /// The status of a file row as the drive monitor reads it.
    /// </summary>
    public enum EntityStatus : long
    {
        /// <summary>
        /// An operation recorded and not yet sent to the vault (DBConstants.SQLDB_STATUS_PENDING).
        /// The drive monitor undoes or rewrites such an operation in place.
        /// </summary>
        Pending = DBConstants.SQLDB_STATUS_PENDING,

        /// <summary>Sent to the vault (DBConstants.SQLDB_STATUS_SYNCED).</summary>
        Uploaded = DBConstants.SQLDB_STATUS_SYNCED
    }

    /// <summary>
    /// The status of a row as the vault walker reads it.
    /// </summary>
    public static class SyncStatus
    {
        /// <summary>Recorded and waiting (DBConstants.SQLDB_STATUS_PENDING).</summary>
        public const long added = DBConstants.SQLDB_STATUS_PENDING;

        /// <summary>Being sent or fetched (DBConstants.SQLDB_STATUS_PROGRESS).</summary>
        public const long inProgress = DBConstants.SQLDB_STATUS_PROGRESS;

        /// <summary>Uploaded and waiting for the vault to assemble it (DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY).</summary>
        public const long pendingAssembly = DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY;
    }

    /// <summary>
    /// The status of the sync root, as MappedDriveManager.RootStatus reports it.
    /// </summary>
    public enum SyncRootT : long
    {
        /// <summary>Something under the root is being transferred (DBConstants.SQLDB_STATUS_PROGRESS).</summary>
        SYNCING = DBConstants.SQLDB_STATUS_PROGRESS,

        /// <summary>Everything under the root is in the vault (DBConstants.SQLDB_STATUS_SYNCED).</summary>
        SYNCED = DBConstants.SQLDB_STATUS_SYNCED,

        /// <summary>Comms are off or paused (DBConstants.SQLDB_STATUS_PAUSED).</summary>
        IDLE = DBConstants.SQLDB_STATUS_PAUSED
    }

    #endregion

    #region Operations

    /// <summary>
    /// The operation of a row (DBConstants.SQLDB_OPERATION_*), under the names the drive monitor
    /// and the vault walker use.
    /// </summary>
    public enum SyncOperation : long
    {
        /// <summary>Added locally, to upload.</summary>
        Add = DBConstants.SQLDB_OPERATION_UPLOAD,

        /// <summary>To upload.</summary>
        upload = DBConstants.SQLDB_OPERATION_UPLOAD,

        /// <summary>To download.</summary>
        download = DBConstants.SQLDB_OPERATION_DOWNLOAD,

        /// <summary>Deleted locally, to delete on the vault.</summary>
        Delete = DBConstants.SQLDB_OPERATION_DELETE_REMOTE,

        /// <summary>To delete on the vault.</summary>
        remoteDelete = DBConstants.SQLDB_OPERATION_DELETE_REMOTE,

        /// <summary>Deleted on the vault, to delete locally.</summary>
        localDelete = DBConstants.SQLDB_OPERATION_DELETE_LOCAL,

        /// <summary>Renamed locally, to rename on the vault.</summary>
        Rename = DBConstants.SQLDB_OPERATION_RENAME_REMOTE
    }

    #endregion
}
