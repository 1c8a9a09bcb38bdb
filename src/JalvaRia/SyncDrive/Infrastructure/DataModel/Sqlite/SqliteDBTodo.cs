using JalvaRia.SyncDrive.Domain.DataModel;
using System.Data.SQLite;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class SqliteDBTodo : DBRecord, TodoEntity
    {
        public SqliteDBTodo(SQLiteDataReader reader) : base(reader)
        {
        }

        /// <summary>
        /// The property setters store both values in the base record, ready for Insert.
        /// </summary>
        public SqliteDBTodo(string data, long operation)
        {
            Data = data;
            Operation = operation;
            
        }

        public string Insert
        {
            get { return base.Insert("todo"); }
        }

        public string Data
        {
            get { return ToString("data", ""); }
            set { Add("data", value); }
        }

        public long Operation
        {
            get { return ToLong("operation"); }
            set { Add("operation", value); }
        }
    }
}
