/*
 * Shared state of the generator: product names and versions, folders, flags, the shared project,
 * schema, progress and status objects, and small text helpers for SQL quoting and JavaScript
 * encoding. ProjectGenerator's constructor fills most of it; strings start empty because callers
 * test them (common.LoadRegValue reads AppDataFolder before the constructor sets it).
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace EW
{
    public static class AGPVars
    {
        // Product
        public static string ProductName = string.Empty;
        public static string ProductDispName = string.Empty;
        public static string ProductCode = string.Empty;
        public static string ProductMajorVersion = string.Empty;
        public static string ProductMinorVersion = string.Empty;
        public static string ProductRevisionVersion = string.Empty;
        /// <summary>Marketing version; empty means the major version stands for it.</summary>
        public static string ProductMetaVersion = string.Empty;
        /// <summary>
        /// Major.Minor, e.g. "2024.1": the version in the registry paths, and the one project,
        /// template and extension versions are compared with (CheckVersion reads two parts).
        /// </summary>
        public static string ProductVersion => ProductMajorVersion + "." + ProductMinorVersion;
        /// <summary>Major.Minor.Revision, e.g. "2024.1.0": stored in Project.Version.</summary>
        public static string ProductFullVersion => ProductVersion + "." + ProductRevisionVersion;
        /// <summary>The full version with the meta version in front, e.g. "2024.1.0".</summary>
        public static string ProductFullMetaVersion => (string.IsNullOrEmpty(ProductMetaVersion) ? ProductMajorVersion : ProductMetaVersion) + "." + ProductMinorVersion + "." + ProductRevisionVersion;
        public static string ProjectFileVersion = string.Empty;
        public static string TemplateVersion = string.Empty;
        public static string ProjectType = string.Empty;
        public static string ProjectExt = string.Empty;
        public static string ProjectFileName = string.Empty;
        public static string SystemObjectName = string.Empty;
        public static string StringBuilderName = string.Empty;
        public static int CodePage = 0;
        public static string CharSet = string.Empty;

        // Folders
        public static string AppDataFolder = string.Empty;
        public static string PersonalFolder = string.Empty;
        public static string RootFolder = string.Empty;
        public static string BackupFolder = string.Empty;
        public static string ReportFolder = string.Empty;
        public static string TemplateRootFolder = string.Empty;
        public static string TemplateFolder = string.Empty;
        public static string ExtensionRootFolder = string.Empty;
        public static string LanguageFolder = string.Empty;
        public static string CurrentFolder = string.Empty;
        /// <summary>Node module file of the product, relative to the install path.</summary>
        public static string SyscodeFile => "\\node\\node_modules\\" + ProductName.ToLowerInvariant() + "\\" + ProductName.ToLowerInvariant() + ".js";
        /// <summary>Syscode copy in the cache folder; empty means SyscodeFile under the install path.</summary>
        public static string SyscodeFileName = string.Empty;

        // Flags and run state
        public static bool IsDirty = false;
        /// <summary>Marks the project changed and passes the value on; the model's setters use it.</summary>
        internal static T Dirty<T>(T Value)
        {
            IsDirty = true;
            return Value;
        }
        public static bool p_bKeep = false;
        public static bool p_UserKeep = false;
        public static bool GenAllFiles = false;
        public static bool LoadExtensionException = false;
        /// <summary>1 extension or file missing, 3 extension version mismatch.</summary>
        public static int p_projerrcode = 0;
        public static string p_projtrace = string.Empty;
        public static string p_projver_ext = string.Empty;
        public static string p_sOverwriteAll = string.Empty;
        public static string SyncType = string.Empty;
        public static string ExtensionName = string.Empty;
        public static int CurrentDBMSType = 0;
        public static int gen_count = 0;
        public static int gen_count_all = 0;
        public static AGPAppSetting AppSetting = null;

        // Shared objects
        public static AGPProject PROJ = null;
        public static pridario.ewSQL EWSQL = null;
        public static velriRio.Progress EWPROG = null;
        private static AGPStatus m_Status = null;
        /// <summary>The status window, created on first use (and again if it was disposed).</summary>
        public static AGPStatus STATUS
        {
            get
            {
                if (m_Status == null || m_Status.IsDisposed)
                    m_Status = new AGPStatus();
                return m_Status;
            }
        }

        // Lists
        public static List<AGPProject.AGProperty> Properties_Loaded = new List<AGPProject.AGProperty>();
        /// <summary>Identity properties not copied from a loaded database onto a link entry.</summary>
        public static string[] LinkDbCopyExceptionList = { "DBID", "Key", "DBVar", "DBSeq" };
        /// <summary>Identity, schema and collection properties not copied between tables.</summary>
        public static List<string> TableSyncExceptionList = new List<string> { "TblName", "TblVar", "TblCaption", "TblSeq", "TblType", "TblSchema",
            "TblKey", "TblUpdatable", "TblLoaded", "TblGen", "TblCustomSQL", "TblSQL", "TblCustomError", "TblReportType", "TblRptSrc", "LinkDBID",
            "LinkTableName", "LinkTableType", "TblError", "TblSync", "TblSyncMessage", "FieldCount", "CurrentFieldItem" };
        public static AGCustomScripts m_CustomScripts = new AGCustomScripts();

        /// <summary>The custom scripts of the shared project, seen as one collection.</summary>
        public class AGCustomScripts
        {
            /// <summary>Points the table scripts of table OldName at NewName.</summary>
            public void Change(string OldName, string NewName)
            {
                if (PROJ?.CustomScripts == null) return;
                foreach (AGPCustomScript s in PROJ.CustomScripts.FindAll(x => x.ScriptCodeType == "Table" && x.ScriptL1Key == OldName))
                {
                    s.ScriptL1Key = NewName;
                    IsDirty = true;
                }
            }
        }

        // Database helpers

        /// <summary>
        /// Opening identifier quote for a database type or ODBC driver name: "[" for Access and
        /// SQL Server, "`" for MySQL/MariaDB, a double quote for PostgreSQL, Oracle, SQLite, DB2
        /// and Firebird, and "NA" when the type has none. The connection method does not change it.
        /// </summary>
        public static string QuoteChr(string dbms, string method)
        {
            switch (DBMSType(dbms))
            {
                case 1: case 2: return "[";
                case 3: return "`";
                case 4: case 5: case 6: case 7: return "\"";
            }
            return "NA";
        }

        /// <summary>
        /// DBMS code of a database type or driver name: 1 Access, 2 SQL Server, 3 MySQL/MariaDB,
        /// 4 PostgreSQL, 5 Oracle, 6 SQLite, 7 DB2/Firebird, 0 other.
        /// </summary>
        public static int DBMSType(string dbms)
        {
            string s = (dbms ?? string.Empty).ToLowerInvariant();
            if (s.Contains("access")) return 1;
            if (s.Contains("sql server") || s.Contains("mssql")) return 2;
            if (s.Contains("mysql") || s.Contains("mariadb")) return 3;
            if (s.Contains("postgre")) return 4;
            if (s.Contains("oracle")) return 5;
            if (s.Contains("sqlite")) return 6;
            if (s.Contains("db2") || s.Contains("firebird")) return 7;
            return 0;
        }

        /// <summary>Quotes a name, doubling any closing quote inside it; no quotes leave it as is.</summary>
        public static string QuotedName(string name, string quoteS, string quoteE)
        {
            if (string.IsNullOrEmpty(quoteS)) return name;
            return quoteS + name.Replace(quoteE, quoteE + quoteE) + quoteE;
        }

        /// <summary>
        /// Search group of an ADO type: 1 numeric, 2 date/time, 3 string (LIKE applies),
        /// 4 boolean (only = and &lt;&gt;), 5 binary, 0 other.
        /// </summary>
        public static int GetFieldType(int adoType)
        {
            switch (adoType)
            {
                case 2: case 3: case 4: case 5: case 6: case 14: case 16: case 17: case 18: case 19: case 20: case 21: case 131: case 139:
                    return 1;
                case 7: case 133: case 134: case 135: case 145: case 146:
                    return 2;
                case 8: case 72: case 129: case 130: case 141: case 200: case 201: case 202: case 203:
                    return 3;
                case 11:
                    return 4;
                case 128: case 204: case 205:
                    return 5;
            }
            return 0;
        }

        /// <summary>
        /// Server of a connection string split at its comma: { host } or { host, port }, and an
        /// empty array when no Server/Data Source/Address is given. "tcp:" is dropped.
        /// </summary>
        public static string[] GetHostPortFromConnstr(string connstr)
        {
            foreach (string part in (connstr ?? string.Empty).Split(';'))
            {
                int i = part.IndexOf('=');
                if (i < 0) continue;
                string key = part.Substring(0, i).Trim().ToLowerInvariant();
                if (key == "server" || key == "data source" || key == "address" || key == "addr" || key == "network address")
                {
                    string val = part.Substring(i + 1).Trim();
                    if (val.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) val = val.Substring(4);
                    string[] arr = val.Split(',');
                    for (int j = 0; j < arr.Length; j++) arr[j] = arr[j].Trim();
                    return arr;
                }
            }
            return new string[0];
        }

        /// <summary>
        /// A variable name made from a name: characters other than letters, digits and "_" become
        /// "_", and a leading digit gets the prefix in front ("_" when the prefix is empty).
        /// </summary>
        public static string strfieldName(string name, string prefix)
        {
            string s = Regex.Replace(name ?? string.Empty, "[^A-Za-z0-9_]", "_");
            if (s.Length > 0 && char.IsDigit(s[0]))
                s = (string.IsNullOrEmpty(prefix) ? "_" : prefix) + s;
            return s;
        }

        // Text helpers

        /// <summary>Encodes text for a single-quoted JavaScript string.</summary>
        public static string JsEncode(string str)
        {
            return Encode(str, '\'');
        }

        /// <summary>Encodes text for a double-quoted JavaScript/JSON string.</summary>
        public static string JsEncode2(string str)
        {
            return Encode(str, '"');
        }

        private static string Encode(string str, char quote)
        {
            if (string.IsNullOrEmpty(str)) return string.Empty;
            var sb = new StringBuilder(str.Length + 8);
            foreach (char c in str)
            {
                if (c == quote || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\t') sb.Append("\\t");
                else if (c < ' ' || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Escapes double quotes: n = 0 for a double-quoted JSON/JavaScript string (backslash
        /// escapes), any other n doubles them.
        /// </summary>
        public static string doublequote(string str, int n)
        {
            if (string.IsNullOrEmpty(str)) return string.Empty;
            if (n == 0) return str.Replace("\\", "\\\\").Replace("\"", "\\\"");
            return str.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Turns template content into JavaScript string literals, one per line (line break
        /// included), e.g. "a\r\nb" gives "\"a\\r\\n\"" and "\"b\"". The append mode is not used.
        /// </summary>
        public static List<string> ContentString(string sText, string sAppendMode)
        {
            var list = new List<string>();
            foreach (Match m in Regex.Matches(sText ?? string.Empty, @"[^\n]*\n|[^\n]+"))
                list.Add("\"" + JsEncode2(m.Value) + "\"");
            return list;
        }
    }
}
