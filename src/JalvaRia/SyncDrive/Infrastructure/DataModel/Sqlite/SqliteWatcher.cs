/*
 * Represents a watcher table row holding a path and a repository id. The path constructor sets
 * only the path entry, so Insert then writes just that column. Reading Repository throws until it
 * is set or the row comes from a reader.
 */
using JalvaRia.SyncDrive.Domain.DataModel;
using System.Data.SQLite;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class SqliteWatcher : DBRecord, WatcherEntity
    {
        public SqliteWatcher(SQLiteDataReader reader) : base(reader)
        {
        }

        public SqliteWatcher(string path)
        {
            Path = path;
        }

        public string Insert
        {
            get { return base.Insert("watcher"); }
        }

        public string Path
        {
            get { return ToString("path", ""); }
            set { Add("path", value); }
        }

        public long Repository
        {
            get { return ToLong("repository"); }
            set { Add("repository", value); }
        }        
    }
}
