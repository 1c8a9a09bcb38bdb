/*
 * Base for every SQLite row type here: a dictionary from column name to value, filled from a data
 * reader or through Add, read back by typed getters, and turned into INSERT or UPDATE SQL text
 * with the literals written inline. Getters throw when a key was never set, and turn DBNull into 0
 * or a default string. Derived classes share the optional links list, but no generated SQL
 * includes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using Domain.DataModel;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class DBRecord
    {
        /// <summary>
        /// Keys are column names exactly as the reader reports them or as derived properties pass
        /// them. Insert writes every entry as a column.
        /// </summary>
        protected Dictionary<string, object> _data = new Dictionary<string, object>();

        protected List<LinkEntity> _links;

        /// <summary>
        /// Exposes the live dictionary, not a copy, so changes made by callers alter the generated
        /// SQL.
        /// </summary>
        public Dictionary<string, object> Raw
        {
            get { return _data; }
        }

        /// <summary>
        /// The stored value must be a boxed long or DBNull. A boxed int or other numeric type
        /// throws InvalidCastException on unboxing, and a missing key throws from GetValue.
        /// </summary>
        public long ToLong(string key)
        {
            object o = GetValue(key);

            if (o is DBNull) return 0;

            return (long)GetValue(key);
        }

        public long RowId
        {
            get { return ToLong("rowid"); }
            set { Add("rowid", value); }
        }

        public long Origin
        {
            get { return ToLong("origin"); }
            set { Add("origin", value); }
        }

        public string Additional1
        {
            get { return this.ToString("additional1", ""); }
            set { Add("additional1", value); }
        }

        /// <summary>
        /// DBNull gives def; for example, ToString("hash", "") on a NULL hash column returns "". A
        /// non-string value throws InvalidCastException.
        /// </summary>
        public string ToString(string key, string def)
        {
            object o = GetValue(key);

            if (o is DBNull) return def;

            return (string)GetValue(key);
        }

        public object ToObject(string key)
        {
            return GetValue(key);
        }

        private object GetValue(string key)
        {
            object o;

            if (!_data.TryGetValue(key, out o)) throw new Exception("Cannot retrieve field for " + key);

            return o;
        }

        public bool Empty
        {
            get { return _data.Count == 0; }
        }

        public DBRecord()
        {
        }

        public DBRecord(SQLiteDataReader reader)
        {
            Populate(reader);
        }

        /// <summary>
        /// Clears earlier entries and adds one per result column. A reader with two columns of the
        /// same name throws ArgumentException from Dictionary.Add.
        /// </summary>
        public void Populate(SQLiteDataReader reader)
        {
            _data.Clear();

            for (int i = 0; i < reader.FieldCount; i++) _data.Add(reader.GetName(i), reader.GetValue(i));
        }

        public string Insert(string table)
        {
            return Insert(table, null);
        }

        /// <summary>
        /// Builds "UPDATE table SET k=v,..." over only the listed fields, each of which must
        /// already be in the dictionary or the indexer throws KeyNotFoundException. Returns null
        /// for an empty record. The where text is appended as given.
        /// </summary>
        public string Update(string table, string[] fields, string where)
        {
            if (_data.Count == 0) return null;

            StringBuilder sql = new StringBuilder();
            sql.Append("UPDATE ");
            sql.Append(table);
            sql.Append(" SET ");

            int j = 0;

            foreach (string key in fields)
            {
                object o = _data[key];

                sql.Append(key);
                sql.Append("=");

                // Strings are single-quoted with embedded quotes doubled, so O'Neil becomes
                // 'O''Neil'. Longs are written bare, DateTime in double quotes as yyyy-MM-dd
                // HH:mm:ss, and null or DBNull as NULL. Anything else uses the invariant culture,
                // so 1.5 stays "1.5" and not "1,5".
                if (o is string)
                {
                    sql.Append("'");
                    sql.Append(((string)o).Replace("'", "''"));
                    sql.Append("'");
                }
                else if (o is long)
                    sql.Append((long)o);
                else if (o is DateTime)
                    sql.Append(string.Format("\"{0:yyyy-MM-dd HH:mm:ss}\"", (DateTime)o));
                else if (o == null || o is DBNull)
                    sql.Append("NULL");
                else
                    sql.Append(Convert.ToString(o, CultureInfo.InvariantCulture));
                // Commas go between entries, with none after the last.
                if (++j < fields.Length) sql.Append(",");
            }

            if (where != null)
            {
                sql.Append(" WHERE ");
                sql.Append(where);
            }

            return sql.ToString();
        }

        /// <summary>
        /// The column list and the value list come from two separate walks over the same unchanged
        /// dictionary, so they come out in the same order and match pair by pair. A record with no
        /// entries yields null instead of SQL.
        /// </summary>
        public string Insert(string table, string where)
        {
            if (_data.Count == 0) return null;

            StringBuilder sql = new StringBuilder();
            sql.Append("INSERT INTO ");
            sql.Append(table);
            sql.Append(" ");
            sql.Append(GenerateFields());
            sql.Append(" VALUES ");
            sql.Append(GenerateValues());
            if (where != null)
            {
                sql.Append(" WHERE ");
                sql.Append(where);
            }

            return sql.ToString();
        }

        private string GenerateValues()
        {
            StringBuilder sql = new StringBuilder();

            sql.Append("(");

            var enumerator = _data.GetEnumerator();
            int i = 0;

            while (enumerator.MoveNext())
            {
                // Uses the same literal rules as Update.
                if (enumerator.Current.Value is string)
                {
                    sql.Append("'");
                    sql.Append(((string)enumerator.Current.Value).Replace("'", "''"));
                    sql.Append("'");
                }
                else if (enumerator.Current.Value is long)
                    sql.Append((long)enumerator.Current.Value);
                else if (enumerator.Current.Value is DateTime)
                    sql.Append(string.Format("\"{0:yyyy-MM-dd HH:mm:ss}\"", (DateTime)enumerator.Current.Value));
                else if (enumerator.Current.Value == null || enumerator.Current.Value is DBNull)
                    sql.Append("NULL");
                else
                    sql.Append(Convert.ToString(enumerator.Current.Value, CultureInfo.InvariantCulture));

                if (++i < _data.Count)
                    sql.Append(",");
            }

            sql.Append(")");
            return sql.ToString();
        }

        private string GenerateFields()
        {
            StringBuilder sql = new StringBuilder();

            sql.Append("(");

            var enumerator = _data.GetEnumerator();
            int i = 0;

            while (enumerator.MoveNext())
            {
                sql.Append(enumerator.Current.Key);

                if (++i < _data.Count)
                    sql.Append(",");
            }

            sql.Append(")");
            return sql.ToString();
        }

        /// <summary>
        /// Each Add replaces any existing value for the key. Setting a property twice keeps the
        /// last value and never raises a duplicate-key error.
        /// </summary>
        public void Add(string key, string value)
        {
            RemoveIfPresent(key);
            _data.Add(key, value);
        }

        /// <summary>
        /// Used for values that are neither string nor long, such as the file's parent entity. At
        /// SQL generation these go through the final Convert.ToString branch.
        /// </summary>
        public void Add(string key, object value)
        {
            RemoveIfPresent(key);
            _data.Add(key, value);
        }

        public void Add(string key, long value)
        {
            RemoveIfPresent(key);
            _data.Add(key, value);
        }

        private void RemoveIfPresent(string key)
        {
            if (_data.ContainsKey(key)) _data.Remove(key);
        }
    }
}
