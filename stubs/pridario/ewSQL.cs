// Stand-in for the product maker's ewSQL COM schema component (pridario.ewSQL), which is not available:
// a small working replacement that reads real schemas, SQLITE files through Mono.Data.Sqlite and MYSQL
// (MariaDB) servers through MySqlConnector, and describes them with the objects in ewSQLObjects.cs.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using MySqlConnector;

namespace pridario
{
    /// <summary>
    /// Schema component. LoadDb opens a connection by ServerType (SQLITE: Host is the database file;
    /// MYSQL: Host, Port, User, Password and DatabaseName); the connection stays open until the next
    /// LoadDb or UnLoadDb. Errors are put in Error (empty on success) and never thrown.
    /// </summary>
    public class ewSQL : IewSQL
    {
        private DbConnection Conn;
        private string Quote = string.Empty;
        private List<string[]> TableList;

        public string License { get; set; } // Stored only
        public string Error { get; private set; } = string.Empty;
        public string ServerType { get; set; } = string.Empty;
        public string RegPath { get; set; } = string.Empty;
        public string Schema { get; set; } = string.Empty;
        public string SsLCaCert { get; set; } = string.Empty;
        public string SslCert { get; set; } = string.Empty;
        public string SslCipherList { get; set; } = string.Empty;
        public string SslKey { get; set; } = string.Empty;
        public string SslMode { get; set; } = string.Empty;

        private bool IsSqlite => (ServerType ?? "").ToUpperInvariant() == "SQLITE";

        public void LoadDb(string Host, string DatabaseName, string User, string Password, int Port, string ConnectionMethod, string URL, string Encoding, string QuoteChr)
        {
            UnLoadDb();
            Error = string.Empty;
            try
            {
                switch ((ServerType ?? "").ToUpperInvariant())
                {
                    case "SQLITE":
                        Conn = new SqliteConnection("Data Source=" + Host + ";FailIfMissing=True");
                        Quote = string.IsNullOrEmpty(QuoteChr) ? "\"" : QuoteChr;
                        break;
                    case "MYSQL":
                        var csb = new MySqlConnectionStringBuilder { Server = Host, Port = (uint)(Port > 0 ? Port : 3306), UserID = User, Password = Password, Database = DatabaseName ?? "" };
                        if (!string.IsNullOrEmpty(SsLCaCert)) csb.SslCa = SsLCaCert;
                        if (!string.IsNullOrEmpty(SslCert)) csb.SslCert = SslCert;
                        if (!string.IsNullOrEmpty(SslKey)) csb.SslKey = SslKey;
                        if (Enum.TryParse(SslMode, true, out MySqlSslMode mode)) csb.SslMode = mode;
                        else if ((SslMode ?? "").ToUpperInvariant() == "DISABLED") csb.SslMode = MySqlSslMode.None;
                        Conn = new MySqlConnection(csb.ConnectionString);
                        Quote = string.IsNullOrEmpty(QuoteChr) ? "`" : QuoteChr;
                        break;
                    default:
                        Error = "Server type '" + ServerType + "' is not supported.";
                        return;
                }
                Conn.Open();
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                UnLoadDb();
            }
        }

        public void UnLoadDb()
        {
            Conn?.Dispose();
            Conn = null;
            TableList = null;
        }

        public string DbQuote => Quote;

        public string ServerVersion => Conn?.ServerVersion ?? string.Empty;

        /// <summary>Database names on the server (SQLite: the attached databases), one per line.</summary>
        public string DatabaseNames
        {
            get
            {
                var names = new List<string>();
                Query(IsSqlite ? "SELECT name FROM pragma_database_list" : "SHOW DATABASES", r => names.Add(r.GetString(0)));
                return string.Join("\r\n", names);
            }
        }

        public int TableCount => Tables().Count;

        public string TableName(int Index) => Tables()[Index][0];

        public string TableType(int Index) => Tables()[Index][1];

        /// <summary>Tables and views of the database, or only the one named (exact name), each with its fields.</summary>
        public object GetTable(string ATableName)
        {
            Error = string.Empty;
            var result = new ewSQLTables();
            var byName = new Dictionary<string, ewSQLTable>();
            foreach (string[] t in Tables(ATableName))
            {
                var tbl = new ewSQLTable { Name = t[0], TableType = t[1] };
                result.List.Add(tbl);
                byName[t[0]] = tbl;
            }
            if (result.Count == 0) return result;
            if (IsSqlite)
            {
                foreach (ewSQLTable tbl in result.List)
                    LoadSqliteFields(tbl);
            }
            else
            {
                Query(MyCols + "TABLE_SCHEMA = DATABASE()" + (string.IsNullOrEmpty(ATableName) ? "" : " AND TABLE_NAME = @p0") + " ORDER BY TABLE_NAME, ORDINAL_POSITION",
                    r => { if (byName.TryGetValue(r.GetString(0), out ewSQLTable tbl)) tbl.FieldList.List.Add(MyField(r)); }, ATableName);
            }
            return result;
        }

        /// <summary>
        /// Runs the SQL without reading rows and describes its result columns as the fields of a table
        /// named AName. On MySQL a column taken from a table gets that column's type details.
        /// </summary>
        public object GetView(string AName, string ASQL)
        {
            Error = string.Empty;
            var tbl = new ewSQLTable { Name = AName, TableType = "VIEW" };
            try
            {
                DataTable st;
                var natives = new List<string>();
                using (DbCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandText = ASQL;
                    using (DbDataReader r = cmd.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
                    {
                        st = r.GetSchemaTable();
                        for (int i = 0; i < r.FieldCount; i++) natives.Add(r.GetDataTypeName(i) ?? string.Empty);
                    }
                }
                for (int i = 0; i < st.Rows.Count; i++)
                {
                    DataRow row = st.Rows[i];
                    if (Bool(row, "IsHidden")) continue; // key columns added by KeyInfo
                    ewSQLField f = null;
                    if (!IsSqlite && Str(row, "BaseSchemaName") != "" && Str(row, "BaseTableName") != "" && Str(row, "BaseColumnName") != "")
                        Query(MyCols + "TABLE_SCHEMA = @p0 AND TABLE_NAME = @p1 AND COLUMN_NAME = @p2", r => f = MyField(r),
                            Str(row, "BaseSchemaName"), Str(row, "BaseTableName"), Str(row, "BaseColumnName"));
                    if (f == null)
                    {
                        int type = AdoType(natives[i]);
                        f = new ewSQLField { NativeType = natives[i], Type = type, Size = Int(row, "ColumnSize"),
                            Precision = type == 131 ? Int(row, "NumericPrecision") : 0 };
                    }
                    f.Name = Str(row, "ColumnName");
                    f.PrimaryKey = Bool(row, "IsKey");
                    f.Unique = Bool(row, "IsUnique");
                    f.AutoIncrement = Bool(row, "IsAutoIncrement");
                    f.Nullable = !st.Columns.Contains("AllowDBNull") || row["AllowDBNull"] == DBNull.Value || (bool)row["AllowDBNull"];
                    f.DefaultValue = string.Empty;
                    tbl.FieldList.List.Add(f);
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }
            return tbl;
        }

        /// <summary>Name and type ("TABLE" or "VIEW") of the tables and views, or of the one named; cached for the index calls.</summary>
        private List<string[]> Tables(string name = "")
        {
            if (string.IsNullOrEmpty(name) && TableList != null) return TableList;
            var list = new List<string[]>();
            string filter = string.IsNullOrEmpty(name) ? "" : " AND " + (IsSqlite ? "name" : "TABLE_NAME") + " = @p0";
            string sql = IsSqlite ?
                "SELECT name, upper(type) FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\'" + filter + " ORDER BY name" :
                "SELECT TABLE_NAME, CASE TABLE_TYPE WHEN 'VIEW' THEN 'VIEW' WHEN 'BASE TABLE' THEN 'TABLE' WHEN 'SYSTEM VERSIONED' THEN 'TABLE' ELSE TABLE_TYPE END " +
                "FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE()" + filter + " ORDER BY TABLE_NAME";
            if (Query(sql, r => list.Add(new[] { r.GetString(0), r.GetString(1) }), name) && string.IsNullOrEmpty(name)) TableList = list;
            return list;
        }

        /// <summary>Fields of an SQLite table or view from its table_info; unique when a one-column unique index covers it.</summary>
        private void LoadSqliteFields(ewSQLTable tbl)
        {
            var unique = new HashSet<string>();
            Query("SELECT ii.name FROM pragma_index_list(@p0) il JOIN pragma_index_info(il.name) ii " +
                "WHERE il.\"unique\" = 1 AND il.origin <> 'pk' AND (SELECT count(*) FROM pragma_index_info(il.name)) = 1", r => unique.Add(r.GetString(0)), tbl.Name);
            List<ewSQLField> list = tbl.FieldList.List;
            Query("SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(@p0) ORDER BY cid", r =>
            {
                string native = r.IsDBNull(1) ? string.Empty : r.GetString(1);
                int type = AdoType(native);
                Match m = Regex.Match(native, @"\(\s*(\d+)\s*(?:,\s*\d+\s*)?\)");
                int n1 = m.Success ? int.Parse(m.Groups[1].Value) : 0;
                string def = r.IsDBNull(3) ? string.Empty : Convert.ToString(r.GetValue(3));
                if (def.Length > 1 && def.StartsWith("'") && def.EndsWith("'")) def = def.Substring(1, def.Length - 2).Replace("''", "'");
                list.Add(new ewSQLField
                {
                    Name = r.GetString(0),
                    NativeType = native,
                    Type = type,
                    Size = type == 131 ? 0 : n1,
                    Precision = type == 131 ? n1 : 0,
                    PrimaryKey = Convert.ToInt32(r.GetValue(4)) > 0,
                    Unique = unique.Contains(r.GetString(0)),
                    Nullable = Convert.ToInt32(r.GetValue(2)) == 0 && Convert.ToInt32(r.GetValue(4)) == 0,
                    DefaultValue = def
                });
            }, tbl.Name);
            // An INTEGER PRIMARY KEY alone is the rowid alias, numbered automatically
            List<ewSQLField> pk = list.FindAll(f => f.PrimaryKey);
            if (pk.Count == 1 && pk[0].NativeType.ToUpperInvariant() == "INTEGER") pk[0].AutoIncrement = true;
        }

        /// <summary>Runs a query with the values as parameters @p0, @p1, ... (empty ones unused) and calls read for each row; errors go to Error.</summary>
        private bool Query(string sql, Action<DbDataReader> read, params string[] values)
        {
            if (Conn == null) return false;
            try
            {
                using (DbCommand cmd = Conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (string.IsNullOrEmpty(values[i])) continue;
                        DbParameter p = cmd.CreateParameter();
                        p.ParameterName = "@p" + i;
                        p.Value = values[i];
                        cmd.Parameters.Add(p);
                    }
                    using (DbDataReader r = cmd.ExecuteReader())
                        while (r.Read()) read(r);
                }
                return true;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return false;
            }
        }

        private const string MyCols = "SELECT TABLE_NAME, COLUMN_NAME, COLUMN_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, " +
            "COLUMN_KEY, EXTRA, IS_NULLABLE, COLUMN_DEFAULT FROM information_schema.COLUMNS WHERE ";

        /// <summary>A field from a row of MyCols.</summary>
        private static ewSQLField MyField(DbDataReader r)
        {
            string def = r.IsDBNull(8) ? null : r.GetString(8);
            if (def == "NULL") def = null; // MariaDB writes literals as SQL: NULL, 'text'
            else if (def != null && def.Length > 1 && def.StartsWith("'") && def.EndsWith("'")) def = def.Substring(1, def.Length - 2).Replace("''", "'");
            return new ewSQLField
            {
                Name = r.GetString(1),
                NativeType = r.GetString(2),
                Type = AdoType(r.GetString(2)),
                Size = r.IsDBNull(3) ? 0 : (int)Math.Min(Convert.ToInt64(r.GetValue(3)), int.MaxValue),
                Precision = r.IsDBNull(4) ? 0 : Convert.ToInt32(r.GetValue(4)),
                PrimaryKey = r.GetString(5) == "PRI",
                Unique = r.GetString(5) == "UNI",
                AutoIncrement = r.GetString(6).ToLowerInvariant().Contains("auto_increment"),
                Nullable = r.GetString(7) == "YES",
                DefaultValue = def ?? string.Empty
            };
        }

        private static string Str(DataRow row, string col) => row.Table.Columns.Contains(col) ? Convert.ToString(row[col]) : string.Empty;

        private static int Int(DataRow row, string col) =>
            row.Table.Columns.Contains(col) && row[col] != DBNull.Value ? (int)Math.Min(Convert.ToInt64(row[col]), int.MaxValue) : 0;

        private static bool Bool(DataRow row, string col) =>
            row.Table.Columns.Contains(col) && row[col] != DBNull.Value && Convert.ToBoolean(row[col]);

        /// <summary>
        /// ADO DataTypeEnum code for a native type name (as common.GetFldTypeName decodes), e.g.
        /// "int(11)" 3, "bigint unsigned" 21, "varchar(50)" 202, "text" 203, "decimal(10,2)" 131,
        /// "datetime" 135. A type-less SQLite column counts as varchar.
        /// </summary>
        internal static int AdoType(string native)
        {
            string t = (native ?? string.Empty).ToLowerInvariant();
            bool u = t.Contains("unsigned");
            if (Regex.IsMatch(t, @"^(bit|bool)")) return 11;
            if (t.Contains("varbinary")) return 204;
            if (t.Contains("binary")) return 128;
            if (Regex.IsMatch(t, @"blob|geom|point|polygon|linestring")) return 205;
            if (Regex.IsMatch(t, @"datetime|timestamp")) return 135;
            if (t.Contains("date")) return 133;
            if (t.Contains("time")) return 134;
            if (t.Contains("bigint")) return u ? 21 : 20;
            if (Regex.IsMatch(t, @"smallint|^year")) return u ? 18 : 2;
            if (t.Contains("tinyint")) return u ? 17 : 16;
            if (t.Contains("int")) return u ? 19 : 3;
            if (Regex.IsMatch(t, @"text|clob|json")) return 203;
            if (Regex.IsMatch(t, @"^(enum|set)\b")) return 202;
            if (t.Contains("char")) return t.Contains("var") ? 202 : 130;
            if (t.Contains("float")) return 4;
            if (Regex.IsMatch(t, @"doub|real")) return 5;
            if (Regex.IsMatch(t, @"dec|num|money")) return 131;
            return 202;
        }
    }
}
