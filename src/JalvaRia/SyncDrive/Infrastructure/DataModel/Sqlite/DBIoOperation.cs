/*
 * Holds one row of the io_operations table: a parent id and operation code with a size, token and
 * checksum. The five-argument constructor sets exactly these five entries, so SqlInsert then
 * yields an insert with those five columns.
 */
using System.Data.SQLite;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class DBIoOperation : DBRecord, IIoOperationEntity
    {
        public DBIoOperation(SQLiteDataReader reader) : base(reader)
        {
        }

        public DBIoOperation(long parent, long operation, long size, string token, string checksum)
        {
            Parent = parent;
            Operation = operation;
            Size = size;
            Token = token;
            Checksum = checksum;
        }

        public string SqlInsert
        {
            get { return Insert("io_operations"); }
        }

        public long Parent
        {
            get { return ToLong("parent"); }
            set { Add("parent", value); }
        }

        public long Operation
        {
            get { return ToLong("operation"); }
            set { Add("operation", value); }
        }

        public long Size
        {
            // Size is kept in the offset column, so SQL and queries must use that name.
            get { return ToLong("offset"); }
            set { Add("offset", value); }
        }

        public string Token
        {
            // Token is kept in the additional2 column. A DBNull column reads as an empty string,
            // but an entry never set throws.
            get { return this.ToString("additional2", ""); }
            set { Add("additional2", value); }
        }

        public string Checksum
        {
            get { return this.ToString("checksum", ""); }
            set { Add("checksum", value); }
        }
    }
}
