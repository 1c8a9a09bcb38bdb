/*
 * Stores one row of the links table: a link's rel, href, range, length and checksum, plus the id
 * and type of the owning file or folder. Building from a Link turns null or empty strings into "",
 * so every string column is inserted as a quoted value rather than NULL. The Link constructor
 * leaves Parent and ParentType unset; the owner's SetLinks fills them.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using JalvaRia.SyncDrive.Domain.RESTModel;
using Domain.DataModel;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class DBLink : DBRecord, LinkEntity
    {
        public DBLink(SQLiteDataReader reader) : base(reader)
        {
        }

        public DBLink()
        {
        }

        public DBLink(Link vaultLink)
        {
            this.Checksum = string.IsNullOrEmpty(vaultLink.checksum) ? "" : vaultLink.checksum;
            this.Length = vaultLink.length;
            this.Range =  string.IsNullOrEmpty(vaultLink.range) ? "" : vaultLink.range;
            this.Rel = string.IsNullOrEmpty(vaultLink.rel) ? "" : vaultLink.rel;

            ExtractHRef(vaultLink);
        }

        /// <summary>
        /// Takes href when it is non-empty and otherwise falls back to content. For example, href
        /// null with content "x" gives Href "x", and both empty gives "".
        /// </summary>
        internal void ExtractHRef(Link vaultLink)
        {
            Href = "";

            if (String.IsNullOrEmpty(vaultLink.href))
            {
                string link = vaultLink.content;

                Href = string.IsNullOrEmpty(link) ? "" : link;
            }
            else
                Href = vaultLink.href;

        }

        public string Update(string[] fields, string where)
        {
            return Update("links", fields, where);
        }

        /// <summary>
        /// Shallow copy of the column entries into a fresh record.
        /// </summary>
        public DBLink Clone()
        {
            return new DBLink() { _data = new Dictionary<string, object>(_data) };
        }

        public long Parent
        {
            get { return ToLong("parent"); }
            set { Add("parent", value); }
        }

        /// <summary>
        /// Holds one of the DBConstants link parent type values assigned by the file or folder
        /// SetLinks.
        /// </summary>
        public long ParentType
        {
            get { return ToLong("parent_type"); }
            set { Add("parent_type", value); }
        }

        public string Rel
        {
            get { return this.ToString("rel", ""); }
            set { Add("rel", value); }
        }

        public string Href
        {
            get { return this.ToString("href", ""); }
            set { Add("href", value); }
        }

        public string Range
        {
            get { return this.ToString("range", ""); }
            set { Add("range", value); }
        }

        public long Length
        {
            get { return ToLong("length"); }
            set { Add("length", value); }
        }

        public string Checksum
        {
            get { return this.ToString("checksum", ""); }
            set { Add("checksum", value); }
        }
    }
}
