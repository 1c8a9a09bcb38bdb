/*
 * Wraps one row of the folder table in the same column-dictionary form as the file record,
 * exposing paths, status, timestamps and the parent folder's id as a plain long. InsertSql and
 * Update produce SQL text for the folder table. SetLinks converts links into DBLink records tagged
 * as folder-owned.
 */
using System;
using System.Collections.Generic;
using JalvaRia.SyncDrive.Domain.DataModel;
using System.Data.SQLite;
using JalvaRia.SyncDrive.Domain.RESTModel;
using Domain.DataModel;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{ 
    public class DBFolder : DBRecord, FolderEntity, VaultEntity
    {
        public string LocalPath
        {
            get { return this.ToString("localpath", ""); }
            set { this.Add("localpath", value); }
        }

        public string RemotePath
        {
            get { return this.ToString("remotepath", ""); }
            set { this.Add("remotepath", value); }
        }

        public long Status
        {
            get { return ToLong("status"); }
            set { Add("status", value); }
        }

        public DateTime LastUpdate
        {
            // Unlike RemoteUpdate, this entry is stored as a local-time FILETIME, so it
            // round-trips only through this getter. The constructor seeds it from local
            // DateTime.Now.
            get { return DateTime.FromFileTime(ToLong("lastupdate")); }
            set { Add("lastupdate", value.ToFileTime()); }
        }

        public DateTime RemoteUpdate
        {
            get { return DateTime.FromFileTimeUtc(ToLong("remoteupdate")); }
            set { Add("remoteupdate", value.ToFileTimeUtc()); }
        }

        public long Error
        {
            get { return ToLong("error"); }
            set { Add("error", value); }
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

        public string InsertSql
        {
            get { return Insert("folder"); }
        }

        public DBFolder(SQLiteDataReader reader) : base(reader)
        {
        }

        public DBFolder()
        {
            LastUpdate = DateTime.Now;
        }

        public string Update(string[] fields, string where)
        {
            return Update("folder", fields, where);
        }

        public string VaultPath => RemotePath;

        /// <summary>
        /// The created links take Parent from RowId, so RowId must already be present. A null array
        /// leaves Links null.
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
                    link.ParentType = DBConstants.LINK_PARENT_FOLDER;

                    _links.Add(link);
                }
            }
        }

        public List<LinkEntity> Links { get => _links; set => _links = value; }
    }
}
