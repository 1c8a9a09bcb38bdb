/*
 * Represents a pending-upload row with a parent id and a rel string. Rel is stored in the
 * additional1 column, the same entry the inherited Additional1 property uses, so setting one
 * changes the other.
 */
using JalvaRia.SyncDrive.Domain.DataModel;
using System.Data.SQLite;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class SqlitePendingUpload : DBRecord, PendingUploadEntity
    {
        public SqlitePendingUpload()
        {
        }

        /// <summary>
        /// Same effect as chaining to the base reader constructor: the default base constructor
        /// runs, then Populate loads the row.
        /// </summary>
        public SqlitePendingUpload(SQLiteDataReader reader)
        {
            Populate(reader);
        }

        public long Parent
        {
            get { return ToLong("parent"); }
            set { Add("parent", value); }
        }

        public string Rel
        {
            get { return ToString("additional1", ""); }
            set { Add("additional1", value); }
        }
    }
}
