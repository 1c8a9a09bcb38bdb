/*
 * Repeats the backup operation codes 10 and 11 from DBConstants; the two copies must keep equal
 * values.
 */
namespace JalvaRia.SyncDrive.Domain.DataModel
{
    public class EntityConstants
    {
          #region SQLDB Operations
        public const long SQLDB_OPERATION_BACKUP_TODO = 10;
        public const long SQLDB_OPERATION_REMOVE_BACKUP_TODO = 11;
        #endregion
    }
}
