/*
 * Wraps one row of the file table as a key/value record. Each property reads or writes one column
 * entry in the inherited dictionary, and SqlInsert and Update turn those entries into SQL text. A
 * row read from a SQLiteDataReader holds every selected column, but a newly built instance holds
 * only the entries set so far, so reading an unset property throws. Links are kept in a separate
 * list that the generated SQL does not include.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using JalvaRia.SyncDrive.Domain.DataModel;
using Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class DBFile : DBRecord, FileEntity, VaultEntity
    {        
        public string Local
        {
            get { return this.ToString("local", ""); }
            set { this.Add("local", value); }
        }

        public string Remote
        {
            get { return this.ToString("remote", ""); }
            set { this.Add("remote", value); }
        }

        public string Hash
        {
            get { return this.ToString("hash", ""); }
            set { this.Add("hash", value); }
        }

        public long Status
        {
            get { return ToLong("status"); }
            set { Add("status", value); }
        }

        public long Operation
        {
            get { return ToLong("operation"); }
            set { Add("operation", value); }
        }

        public long Error
        {
            get { return ToLong("error"); }
            set { Add("error", value); }
        }

        public long Length
        {
            get { return ToLong("length"); }
            set { Add("length", value); }
        }

        public long Progress
        {
            get { return ToLong("progress"); }
            set { Add("progress", value); }
        }

        public DateTime LastUpdate
        {
            // Stored as a UTC FILETIME tick count. A DBNull column reads as 0, which converts to
            // 1601-01-01 UTC.
            get { return DateTime.FromFileTimeUtc(ToLong("lastupdate")); }
            set { Add("lastupdate", value.ToFileTimeUtc()); }
        }

        public DateTime RemoteUpdate
        {
            get { return DateTime.FromFileTimeUtc(ToLong("remoteupdate")); }
            set { Add("remoteupdate", value.ToFileTimeUtc()); }
        }

        public FolderEntity Parent
        {
            // The cast succeeds only if the stored object is a FolderEntity or null. A value
            // loaded from the database is whatever the reader produced for that column.
            get { return (FolderEntity)ToObject("parent"); }
            set { Add("parent", value); }
        }

        /// <summary>
        /// Each Link becomes a DBLink tagged with this file's RowId and the file parent type, so
        /// RowId must be set before the call or reading it throws. A null array sets the list to
        /// null rather than to an empty list.
        /// </summary>
        public void SetLinks(Link[] links)
        {
            if (links == null)
                _links = null;
            else
            {
                _links = new List<LinkEntity>();

                foreach (var vaultLink in links)
                {
                    DBLink link = new DBLink(vaultLink);

                    link.Parent = RowId;
                    link.ParentType = DBConstants.LINK_PARENT_FILE;

                    _links.Add(link);
                }
            }
        }

        public List<LinkEntity> Links
        {
            get { return _links; }
            set { _links = value; }
        }

        public long Origin { get => ToLong("origin"); set => Add("origin", value); }

        public string SqlInsert
        {
            get { return Insert("file"); }
        }

        public DBFile(SQLiteDataReader reader) : base(reader)
        {
        }

        public DBFile()
        {
            // A new record starts with only the lastupdate entry, so Local, Remote and the other
            // columns throw until they are assigned.
            LastUpdate = DateTime.UtcNow;
        }

        public string Update(string[] fields, string where)
        {
            return Update("file", fields, where);
        }

        public DBFile Clone()
        {
            // Copies the column dictionary shallowly, and the copied lastupdate entry replaces the
            // one the constructor set. The links list is not carried over, so the clone's Links is
            // null.
            return new DBFile() { _data = new Dictionary<string, object>(_data) };
        }

        public string VaultPath => Remote;
    }
}
