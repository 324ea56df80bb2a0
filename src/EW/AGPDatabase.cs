/*
 * Keeps the project's ordered list of database tables together with the connection and security
 * settings, and fills that list from a live database through the shared AGPVars.EWSQL object.
 * Tables live in the public _Tables list, which is the serialized form. A table's position is tied
 * to its TblSeq number: AddTable appends with Count + 1, and DeleteTable renumbers the rest.
 * Lookups by name, list position or sequence also move the current-table cursor as a side effect.
 * LoadDb and LoadCustomView turn the database type into host, path or connection-string arguments
 * and hand off to LoadewDB or LoadewCustomView. Those two set AGPVars.PROJ.ProjErr and return a
 * numeric status code.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Serialization;
using Newtonsoft.Json;
using EW;

namespace EW
{
    /// <summary>
    /// Every property setter declared here sets AGPVars.IsDirty, so any assignment, including the
    /// registry defaults applied by the constructor, marks the project as changed.
    /// </summary>
    [Serializable()]
    public class AGPDatabase : AGPDatabase_base
    {
        /// <summary>
        /// Upload size limit kept as an int. It reaches XML only through the string form
        /// MaxUploadSize_Serialized.
        /// </summary>
        private int _MaxUploadSize;
        [XmlIgnore]
        public int MaxUploadSize
        {
            get
            {
                return _MaxUploadSize;
            }

            set
            {
                AGPVars.IsDirty = true;
                _MaxUploadSize = value;
            }
        }

        /// <summary>
        /// XML-only string form of MaxUploadSize; JSON ignores it and serializes the int property
        /// directly.
        /// </summary>
        [JsonIgnore]
        [XmlAttribute("MaxUploadSize")]
        public string MaxUploadSize_Serialized
        {
            get
            {
                return MaxUploadSize.ToString();
            }

            set
            {
                // An empty attribute becomes 0, so "" gives 0 and "2048" gives 2048. Non-numeric
                // text makes Convert.ToInt32 throw during deserialization.
                MaxUploadSize = Convert.ToInt32((value != string.Empty) ? value : "0");
            }
        }

        /// <summary>
        /// The security field and table names below all follow one pattern: assigning null or an
        /// empty string stores string.Empty, so the getters never return null.
        /// </summary>
        private string _SecUserLevelFld = string.Empty;
        [XmlAttribute("SecUserLevelFld")]
        public string SecUserLevelFld
        {
            get
            {
                return _SecUserLevelFld;
            }

            set
            {
                AGPVars.IsDirty = true;
                _SecUserLevelFld = string.IsNullOrEmpty(value) ? string.Empty : value;
            }
        }

        private string _SecDefault = string.Empty;
        [XmlAttribute("SecDefault")]
        public string SecDefault
        {
            get
            {
                return _SecDefault;
            }
            set
            {
                AGPVars.IsDirty = true;
                _SecDefault = string.IsNullOrEmpty(value) ? string.Empty : value;
            }
        }

        private string _SecuUserIDFld = string.Empty;
        [XmlAttribute("SecuUserIDFld")]
        public string SecuUserIDFld
        {
            get
            {
                return _SecuUserIDFld;
            }

            set
            {
                AGPVars.IsDirty = true;
                _SecuUserIDFld = string.IsNullOrEmpty(value) ? string.Empty : value;
            }
        }

        /// <summary>
        /// Boolean kept in memory only; XML stores it as "1" or "0" through
        /// UseDynamicUserLevel_Serialized.
        /// </summary>
        private bool _UseDynamicUserLevel = false;
        [XmlIgnore]
        public bool UseDynamicUserLevel
        {
            get
            {
                return _UseDynamicUserLevel;
            }

            set
            {
                AGPVars.IsDirty = true;
                _UseDynamicUserLevel = value;
            }
        }

        [JsonIgnore]
        [XmlAttribute("UseDynamicUserLevel")]
        public string UseDynamicUserLevel_Serialized
        {
            get
            {
                return UseDynamicUserLevel ? "1" : "0";
            }

            set
            {
                // Only the exact text "1" gives true; "true", "yes" or a missing attribute all
                // give false.
                UseDynamicUserLevel = value == "1";
            }
        }

        private string _UserLevelTbl = string.Empty;
        [XmlAttribute("UserLevelTbl")]
        public string UserLevelTbl
        {
            get
            {
                return _UserLevelTbl;
            }
            set
            {
                AGPVars.IsDirty = true;
                _UserLevelTbl = string.IsNullOrEmpty(value) ? string.Empty : value;
            }
        }

        private string _UserLevelIdFld = string.Empty;
        [XmlAttribute("UserLevelIdFld")]
        public string UserLevelIdFld
        {
            get
            {
                return _UserLevelIdFld;
            }
            set
            {
                AGPVars.IsDirty = true;
                _UserLevelIdFld = string.IsNullOrEmpty(value) ? string.Empty : value;
            }
        }

        private string _UserLevelNameFld = string.Empty;
        [XmlAttribute("UserLevelNameFld")]
        public string UserLevelNameFld
        {
            get
            {
                return _UserLevelNameFld;
            }
            set
            {
                AGPVars.IsDirty = true;
                _UserLevelNameFld = string.IsNullOrEmpty(value) ? string.Empty : value;
            }
        }

        private string _UserLevelPrivTbl = string.Empty;
        [XmlAttribute("UserLevelPrivTbl")]
        public string UserLevelPrivTbl
        {
            get
            {
                return _UserLevelPrivTbl;
            }
            set
            {
                AGPVars.IsDirty = true;
                _UserLevelPrivTbl = string.IsNullOrEmpty(value) ? string.Empty : value;
            }
        }

        private string _UserLevelPrivTblNameFld = string.Empty;
        [XmlAttribute("UserLevelPrivTblNameFld")]
        public string UserLevelPrivTblNameFld
        {
            get
            {
                return _UserLevelPrivTblNameFld;
            }
            set
            {
                AGPVars.IsDirty = true;
                _UserLevelPrivTblNameFld = string.IsNullOrEmpty(value) ? string.Empty : value;
            }
        }

        private string _UserLevelPrivUserLevelFld = string.Empty;
        [XmlAttribute("UserLevelPrivUserLevelFld")]
        public string UserLevelPrivUserLevelFld
        {
            get
            {
                return _UserLevelPrivUserLevelFld;
            }
            set
            {
                AGPVars.IsDirty = true;
                _UserLevelPrivUserLevelFld = string.IsNullOrEmpty(value) ? string.Empty : value;
            }
        }

        private string _UserLevelPrivPrivFld = string.Empty;
        [XmlAttribute("UserLevelPrivPrivFld")]
        public string UserLevelPrivPrivFld
        {
            get
            {
                return _UserLevelPrivPrivFld;
            }
            set
            {
                AGPVars.IsDirty = true;
                _UserLevelPrivPrivFld = string.IsNullOrEmpty(value) ? string.Empty : value;
            }
        }

        private string _SecuParentUserIDFld = string.Empty;
        [XmlAttribute("SecuParentUserIDFld")]
        public string SecuParentUserIDFld
        {
            get
            {
                return _SecuParentUserIDFld;
            }

            set
            {
                AGPVars.IsDirty = true;
                _SecuParentUserIDFld = string.IsNullOrEmpty(value) ? string.Empty : value;
            }
        }

        /// <summary>
        /// The list of tables that is actually serialized: one XML "Table" element per entry and a
        /// JSON "Tables" array. Every lookup in this class searches this list, and TblSeq values
        /// are expected to equal list position + 1.
        /// </summary>
        [JsonProperty("Tables")]
        [XmlElement("Table")]
        [ComVisible(false)]
        public List<AGPTable> _Tables = new List<AGPTable>();

        /// <summary>
        /// A separate collection that is skipped by both serializers; nothing in this class reads
        /// or fills it.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public AGPTables Tables = new AGPTables();

        /// <summary>
        /// The current-table cursor. It is updated by every successful TableItem, TableSeq,
        /// AddTable and ChangeTable call, and it is only readable from outside.
        /// </summary>
        private string m_CurrentTblName = string.Empty;
        [XmlIgnore]
        public string CurrentTableName
        {
            get
            {
                return m_CurrentTblName;
            }
        }

        /// <summary>
        /// Sequence number of the current table. CurrentTableItem resets it to 1 when it is out of
        /// range.
        /// </summary>
        private int m_CurrentTblSeq = 0;
        [XmlIgnore]
        public int CurrentTableSequence
        {
            get
            {
                return m_CurrentTblSeq;
            }
        }

        /// <summary>
        /// Counts the serialized list, so it is also the upper bound for index-based lookups.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public int TableCount
        {
            get
            {
                return _Tables.Count;
            }
        }

        object sSQLDB = null;
        string sSQLServer = string.Empty;
        bool bTrustedConnection = false;
        string sOracleSchema = String.Empty;
        string[] arrOracleSchemaList = null;
        string sOraServer = String.Empty;

        /// <summary>
        /// Applies the per-user registry defaults first. As a result, the settings properties start
        /// from the user's saved preferences rather than from their field initializers.
        /// </summary>
        internal AGPDatabase()
        {
            LoadDefault();
            sOracleSchema = "";
        }

        /// <summary>
        /// Matches names exactly and case-sensitively. A short or int is treated as a 1-based list
        /// position, checked only against the range 1..TableCount. Any other type, such as long,
        /// returns false.
        /// </summary>
        public bool TableExist(object Index) // Index: Table Name (String) or Sequence (Short/Integer)
        {
            if (Index is string)
                return _Tables.Exists(Tbl => Tbl.TblName == (string)Index);
            else if (Index is short | Index is int)
            {
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > TableCount) return false;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Reports the table's TblLoaded flag. It returns false when the name is unknown, the
        /// position is out of range, or the index type is neither string, short nor int.
        /// </summary>
        public bool TableLoaded(object Index)
        {
            if (Index is string)
            {
                AGPTable Item = _Tables.Find(Tbl => Tbl.TblName == (string)Index);
                if (Item != null) return Item.TblLoaded;
            }
            else if (Index is short | Index is int)
            {
                int i = Convert.ToInt32(Index);
                if (i >= 1 && i <= TableCount)
                {
                    AGPTable Item = _Tables.ElementAt(i - 1);
                    if (Item != null) return Item.TblLoaded;
                }
            }
            return false;
        }

        /// <summary>
        /// Yields the table whose TblSeq equals the cursor. If the cursor is 0, negative or past
        /// TableCount, it is first forced to 1, so an empty list returns null.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public AGPTable CurrentTableItem
        {
            get
            {
                if (m_CurrentTblSeq <= 0 | m_CurrentTblSeq > TableCount) m_CurrentTblSeq = 1;
                return _Tables.Find(Tbl => Tbl.TblSeq == m_CurrentTblSeq);
            }
        }

        /// <summary>
        /// Dispatches on the runtime type of Index. Unlike TableExist, a successful lookup also
        /// moves the current-table cursor.
        /// </summary>
        public AGPTable TableItem(object Index) // Index: Table Name (String) or Sequence (Short/Integer)
        {
            if (Index is string) return TableItem((string)Index);
            else if (Index is short | Index is int) return TableItem(Convert.ToInt32(Index));
            else return null;
        }

        /// <summary>
        /// Exact, case-sensitive name match. The cursor changes only when a table is found.
        /// </summary>
        private AGPTable TableItem(string Index)
        {
            AGPTable Result = _Tables.Find(Tbl => Tbl.TblName == Index);
            if (Result != null)
            {
                m_CurrentTblName = Result.TblName;
                m_CurrentTblSeq = Result.TblSeq;
                return Result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up by list position, not by TblSeq, so Index 2 is always the second list entry.
        /// For example, _Tables.ElementAt(1) is read for Index 2.
        /// </summary>
        private AGPTable TableItem(int Index)
        {
            if (Index >= 1 && Index <= _Tables.Count)
            {
                AGPTable Result = _Tables.ElementAt(Index - 1);
                m_CurrentTblName = Result.TblName;
                m_CurrentTblSeq = Result.TblSeq;
                return Result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Used purely for the cursor side effect of TableItem. The looked-up table is discarded,
        /// and an unknown name or position leaves the cursor unchanged.
        /// </summary>
        public void SetTableItem(object Index)
        {
            if (Index is string) SetTableItem((string)Index);
            else if (Index is short | Index is int) SetTableItem(Convert.ToInt32(Index));
        }

        private void SetTableItem(string Index)
        {
            TableItem(Index);
        }

        private void SetTableItem(int Index)
        {
            TableItem(Index);
        }

        /// <summary>
        /// Unlike TableItem(int), this searches by the stored TblSeq value rather than list
        /// position. The two agree only while sequences stay contiguous from 1.
        /// </summary>
        public AGPTable TableSeq(int Index)
        {
            AGPTable Result = _Tables.Find(Tbl => Tbl.TblSeq == Index);
            if (Result != null)
            {
                m_CurrentTblName = Result.TblName;
                m_CurrentTblSeq = Result.TblSeq;
                return Result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Moves the cursor to the table with the given sequence number and discards the result.
        /// </summary>
        public void SetTableSeq(int Index)
        {
            TableSeq(Index);
        }

        /// <summary>
        /// Returns true when the table already exists, was renamed to match, or was appended. It
        /// returns false only for a null or empty name or a refused case rename. In every true case
        /// the new or existing table becomes current.
        /// </summary>
        public bool AddTable(string Name)
        {
            if (string.IsNullOrEmpty(Name)) return false;
            else if (TableExist(Name))
            {
                SetTableItem(Name);
                return true;
            }
            else
            {
                // For example, with "Orders" stored, AddTable("orders") renames the stored entry
                // through ChangeTable instead of adding a second table that differs only by case.
                string OldName = TableExistWithDifferentCase(Name); // check for differnt case
                if (!string.IsNullOrEmpty(OldName))
                {
                    if (ChangeTable(OldName, Name))
                    {
                        SetTableItem(Name);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // The new table gets the next sequence number. With three tables stored, it
                    // gets TblSeq 4 and sits at list position 4.
                    AGPTable NewTable = new AGPTable
                    {
                        TblName = Name,
                        TblSeq = _Tables.Count + 1
                    };
                    _Tables.Add(NewTable);
                    m_CurrentTblName = NewTable.TblName;
                    m_CurrentTblSeq = NewTable.TblSeq;
                    return true;
                }
            }
        }

        /// <summary>
        /// Case-insensitive lookup that returns the stored spelling, or string.Empty when no table
        /// matches. Index must not be null, because ToLowerInvariant is called on it.
        /// </summary>
        private string TableExistWithDifferentCase(string Index) // Returns name in DB with different case
        {
            AGPTable Item = _Tables.Find(Tbl => Tbl.TblName.ToLowerInvariant() == Index.ToLowerInvariant());
            if (Item != null) return Item.TblName;
            else return string.Empty;
        }

        /// <summary>
        /// Renames a table in place and keeps its sequence number. The old name must exist exactly.
        /// The new name must either differ only by case or not exist yet. On success the renamed
        /// table becomes current, and the menu entry and custom scripts follow the new name.
        /// </summary>
        public bool ChangeTable(string OldName, string NewName)
        {
            // Identical names count as success without touching the menu or scripts.
            if (string.IsNullOrEmpty(OldName) || string.IsNullOrEmpty(NewName)) return false;
            else if (OldName == NewName) return true;
            else if (TableExist(OldName) && (
                    (OldName.ToLowerInvariant() == NewName.ToLowerInvariant()) ||   // handles case change
                    (OldName.ToLowerInvariant() != NewName.ToLowerInvariant() && !TableExist(NewName))))
            {
                // This lookup also moves the cursor to the old entry before it is renamed, which
                // is why the cursor name is reassigned just below.
                AGPTable Item = TableItem(OldName);
                Item.TblName = NewName;
                m_CurrentTblName = NewName;
                m_CurrentTblSeq = Item.TblSeq;
                // The matching menu item's URL is overwritten with the bare new table name.
                if (AGPVars.PROJ.MenuHasTable("", OldName))
                {
                    AGPVars.PROJ.GetMenuItemByTableName("", OldName).MenuUrl = NewName;
                }
                // Keeps custom scripts keyed to the old name pointing at the renamed table.
                AGPVars.m_CustomScripts.Change(OldName, NewName);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Removes a table by exact name. It first closes the sequence gap and clears the table's
        /// custom scripts and menu entries. It returns false for a null, empty or unknown name.
        /// </summary>
        public bool DeleteTable(string Index)
        {
            if (string.IsNullOrEmpty(Index)) return false;
            else if (!TableExist(Index)) return false;
            else
            {
                AGPTable Item = TableItem(Index);
                int Seq = Item.TblSeq;
                // Every table at or after the deleted one moves down by one, including the one
                // being removed. For example, deleting sequence 2 of 4 turns 3 and 4 into 2 and 3,
                // so sequence still matches list position after removal.
                foreach (AGPTable Tbl in _Tables) if (Tbl.TblSeq >= Seq) Tbl.TblSeq--; // re-assign sequence numbers
                common.RemoveTableFromCustomScripts(Index);
                AGPVars.PROJ.DeleteMenuByTableName(Index); // We need to delete any menu entry related to the table.
                // Removal happens last, because the cleanup steps above use the table's name and
                // sequence while it is still in the list.
                return _Tables.Remove(Item);
            }
        }

        /// <summary>
        /// Turns the project's database description into LoadewDB arguments: a host, a physical
        /// path or a connection string, depending on the type. The sTableName and sProjTableName
        /// pair selects the load mode, as interpreted by LoadewDB. It returns LoadewDB's status: 0
        /// on success, 3 on error.
        /// </summary>
        public int LoadDb(
            string sDbName,
            string sDbType,
            string sPath,
            string sPhyPath,
            bool bUseServerMapPath,
            string sConnStr, // Used only for Connection String type database
            string sSchema,
            string sHost,
            string sPort,
            string sUID,
            string sPwd,
            string sSID,
            string sMethod,
            string sUrl,
            string sEncoding,
            string sTableName, // Original table name
            string sProjTableName,
            string sSslCaCert,
            string sSslCert,
            string sSslCipherList,
            string sSslKey,
            string sSslMode)
        {
            switch (sDbType.ToUpperInvariant())
            {
                case "MYSQL":
                case "ORACLE":
                case "POSTGRESQL":
                    // For these server types the schema text doubles as the SID when no SID was
                    // given, for example sSchema "sales" with an empty sSID passes "sales".
                    if (string.IsNullOrEmpty(sSID) && !string.IsNullOrEmpty(sSchema)) sSID = sSchema;
                    return LoadewDB(sHost, sDbName, sDbType, sUID, sPwd, sPort, sSID, sMethod, sUrl, sEncoding, sTableName, sProjTableName,
                        sSslCaCert, sSslCert, sSslCipherList, sSslKey, sSslMode);
                case "ACCESS":
                    // The virtual path is recorded only for a whole-database load or the "@"
                    // settings-only load, not when one table or linked tables are fetched.
                    if (string.IsNullOrEmpty(sTableName) ||
                        (sTableName == "@" && sProjTableName == "@"))
                    {
                        DBPath = sPath;
                    }
                    // File-based databases connect through the physical path in the host slot, and
                    // no SSL settings are passed.
                    return LoadewDB(sPhyPath, sDbName, sDbType, sUID, sPwd, sPort, sSID, sMethod, sUrl, sEncoding, sTableName, sProjTableName, "", "", "", "", "");
                case "SQLITE":
                    return LoadewDB(sPhyPath, sDbName, sDbType, sUID, sPwd, sPort, sSID, sMethod, sUrl, sEncoding, sTableName, sProjTableName, "", "", "", "", "");
                case "ODBC":
                    if (string.IsNullOrEmpty(sTableName) ||
                        (sTableName == "@" && sProjTableName == "@"))
                    {
                        // In whole-database or settings-only mode the connection string is stored
                        // and also used as the host, so the empty-host fallback below does not
                        // fire in those modes.
                        DBConnstr = sConnStr;
                        sHost = sConnStr;
                    }
                    // Reset db type and server to the connection string for register new menu for the DBs which is not only for mssql
                    if (string.IsNullOrEmpty(sHost))
                    {
                        // When one table is loaded with no host, the connection string stands in
                        // as the host and the type is forced to ODBC.
                        sDbType = "ODBC";
                        sHost = sConnStr;
                    }
                    return LoadewDB(sHost, sDbName, sDbType, sUID, sPwd, sPort, sSID, sMethod, sUrl, sEncoding, sTableName, sProjTableName, "", "", "", "", "");
                default:
                    if (string.IsNullOrEmpty(sTableName) ||
                        (sTableName == "@" && sProjTableName == "@"))
                    {
                        // Same rule as above: only a whole-database or "@" load records the
                        // connection string.
                        DBConnstr = sConnStr;
                    }
                    if (sDbType.ToUpperInvariant().Contains("MICROSOFT SQL SERVER"))
                    {
                        // For SQL Server types, host and port are taken from the connection string
                        // when it yields at least two parts and a non-empty host. In that case
                        // they override whatever was passed in.
                        string[] arr = AGPVars.GetHostPortFromConnstr(sConnStr);
                        if (arr.Length >= 2 && !string.IsNullOrEmpty(arr[0]))
                        {
                            if (arr[0] != sHost) sHost = arr[0];
                            if (arr[1] != sPort) sPort = arr[1];
                        }
                    }
                    // Any other type still without a host is treated as ODBC, using the connection
                    // string as the host.
                    if (string.IsNullOrEmpty(sHost))
                    {
                        sDbType = "ODBC";
                        sHost = sConnStr;
                    }
                    if (string.IsNullOrEmpty(sSID) && !string.IsNullOrEmpty(sSchema)) sSID = sSchema;
                    return LoadewDB(sHost, sDbName, sDbType, sUID, sPwd, sPort, sSID, sMethod, sUrl, sEncoding, sTableName, sProjTableName, "", "", "", "", "");
            }
        }

        /// <summary>
        /// Dispatches a custom SQL view load the same way LoadDb does, but it never stores
        /// connection settings. It returns LoadewCustomView's code: 0 success, 1 load or view
        /// error, 2 duplicate column names, 3 exception.
        /// </summary>
        public int LoadCustomView(
            string sDbName,
            string sDbType,
            string sPath,
            string sPhyPath,
            bool bDBUseServerMapPath,
            string sConnStr, // Used only for Connection String type database
            string sSchema,
            string sHost,
            string sPort,
            string sUID,
            string sPwd,
            string sSID,
            string sMethod,
            string sUrl,
            string sEncoding,
            string sSslCaCert,
            string sSslCert,
            string sSslCipherList,
            string sSslKey,
            string sSslMode,
            string sTableName,
            string sCustomSQL)
        {
            switch (sDbType.ToUpperInvariant())
            {
                case "MYSQL":
                case "ORACLE":
                case "POSTGRESQL":
                    return LoadewCustomView(sHost, sDbName, sDbType, sUID, sPwd, sPort, sSID, sMethod, sUrl, sEncoding, sTableName, sCustomSQL,
                        sSslCaCert, sSslCert, sSslCipherList, sSslKey, sSslMode);
                case "ACCESS":
                    return LoadewCustomView(sPhyPath, sDbName, sDbType, sUID, sPwd, sPort, sSID, sMethod, sUrl, sEncoding, sTableName, sCustomSQL, "", "", "", "", "");
                case "SQLITE":
                    return LoadewCustomView(sPhyPath, sDbName, sDbType, sUID, sPwd, sPort, sSID, sMethod, sUrl, sEncoding, sTableName, sCustomSQL, "", "", "", "", "");
                case "ODBC":
                    // ODBC views always connect through the connection string, whatever host was
                    // passed.
                    return LoadewCustomView(sConnStr, sDbName, sDbType, sUID, sPwd, sPort, sSID, sMethod, sUrl, sEncoding, sTableName, sCustomSQL, "", "", "", "", "");
                default:
                    // Reset db type and server to the connection string for register new menu for the DBs which is not only for mssql
                    if (string.IsNullOrEmpty(sHost))
                    {
                        // Host and port are read from the connection string only when no host was
                        // given. Each part is taken only if the returned array is long enough.
                        if (sDbType.ToUpperInvariant().Contains("MICROSOFT SQL SERVER"))
                        {
                            string[] arr = AGPVars.GetHostPortFromConnstr(sConnStr);
                            if (!(arr.Length < 1)) sHost = arr[0];
                            if (!(arr.Length < 2)) sPort = arr[1];
                        }
                        if (string.IsNullOrEmpty(sHost)) 
                        {
                            // With still no host, the view is loaded as ODBC over the connection
                            // string.
                            sDbType = "ODBC";
                            sHost = sConnStr;
                        }
                    }
                    if (string.IsNullOrEmpty(sSID) && !string.IsNullOrEmpty(sSchema)) sSID = sSchema;
                    return LoadewCustomView(sHost, sDbName, sDbType, sUID, sPwd, sPort, sSID, sMethod, sUrl, sEncoding, sTableName, sCustomSQL, "", "", "", "", "");
            }
        }

        public int LoadewDB(string sHost, string sDbName, string sDbType, string sUID, string sPwd, string sPort, string sSID,
                            string sMethod, string sUrl, string sEncoding, string sTableName, string sProjTableName, // To load only one table or get field related info.
                            string sSslCaCert = "", string sSslCert = "", string sSslCipherList = "", string sSslKey = "", string sSslMode = "")
        {
            // Handle table loading
            bool isTableNameEmpty = string.IsNullOrEmpty(sTableName);
            // "@" in both names means connect and record the settings only, with no table
            // enumeration. "#" in both means load every entry already in DBLinkTableList. Two
            // other non-empty names replace that list with a single link from sTableName to
            // sProjTableName.
            bool isSingleTableLoading = sTableName == "@" && sProjTableName == "@";
            bool isLinkTableLoading = false;

            if (!isSingleTableLoading)
            {
                if (sTableName == "#" && sProjTableName == "#")
                {
                    isLinkTableLoading = true;
                }
                else if (!string.IsNullOrEmpty(sTableName) && !string.IsNullOrEmpty(sProjTableName))
                {
                    isLinkTableLoading = true;
                    DBLinkTableList.Clear();
                    DBLinkTableList.Add(new AGPLinkTable() { TableName = sTableName, ProjectTableName = sProjTableName });
                }
            }

            // Dynamic loading applies only to a whole-database load, when the project enables it,
            // and never to link loading. For example, sTableName "" with DynamicLoadDB true gives
            // a dynamic load, while "@" does not.
            bool isDynamicLoad = AGPVars.PROJ.DynamicLoadDB & isTableNameEmpty && !isLinkTableLoading; // If it is single table only then just load the complete single table
            int iStep = 0;
            string status_msg;

            // The status window is shown only for dynamic loads, and both exit paths close it
            // under the same condition.
            if (isDynamicLoad)
            {
                status_msg = "Loading database schema";
                AGPVars.STATUS.ShowStatus2(iStep, status_msg);
                AGPVars.STATUS.DispStatus("Please wait...");
            }

            try
            {
                // The shared EWSQL object is reconfigured on each call. SSL settings are applied
                // only when non-empty, so values from an earlier call are kept otherwise.
                var db = AGPVars.EWSQL;
                db.License = "YOUR_DB_COMPONENT_LICENSE";
                if (!string.IsNullOrEmpty(sSslCaCert)) db.SsLCaCert = sSslCaCert;
                if (!string.IsNullOrEmpty(sSslCert)) db.SslCert = sSslCert;
                if (!string.IsNullOrEmpty(sSslCipherList)) db.SslCipherList = sSslCipherList;
                if (!string.IsNullOrEmpty(sSslKey)) db.SslKey = sSslKey;
                if (!string.IsNullOrEmpty(sSslMode)) db.SslMode = sSslMode;
                // "CONNECTIONSTRING" is sent to the component as "ODBC"; every other type passes
                // through unchanged.
                string wrkDbType = sDbType.ToUpperInvariant() == "CONNECTIONSTRING" ? "ODBC" : sDbType;
                db.ServerType = wrkDbType;
                // The registry path is built from the product name and version plus "Settings".
                db.RegPath = "Software\\" + common.ProperPathName(AGPVars.ProductName) + "\\" + AGPVars.ProductVersion + "\\Settings";

                string sDBSchema = string.Empty;
                // Oracle takes its schema from the database name; every other type, PostgreSQL
                // included, uses the SID.
                if (sDbType.ToLowerInvariant() == "oracle") sDBSchema = sDbName; else if (sDbType.ToLowerInvariant() == "postgresql") sDBSchema = sSID; else sDBSchema = sSID;
                if (!string.IsNullOrEmpty(sDBSchema)) db.Schema = sDBSchema;

                // For ODBC the quote lookup uses the driver registered for the DSN named by
                // sDbName, an empty string if none is found. Other types use the type name itself.
                string wrkDbName = (sDbType.ToLowerInvariant() == "odbc") ? GetODBCDriver(sDbName) : sDbType;
                string quoteStart = AGPVars.QuoteChr(wrkDbName, sMethod);
                string wrkQuote = quoteStart == "NA" ? string.Empty : quoteStart;
                // An empty port is sent as 0. A non-numeric port throws and ends in the catch with
                // status 3.
                int port = string.IsNullOrEmpty(sPort) ? 0 : Convert.ToInt32(sPort);
                // Connection failures surface through db.Error rather than exceptions; it is
                // copied to ProjErr and checked right after.
                db.LoadDb(sHost, sDbName, sUID, sPwd, port, sMethod, sUrl, sEncoding, wrkQuote);
                AGPVars.PROJ.ProjErr = db.Error;
                if (string.IsNullOrEmpty(AGPVars.PROJ.ProjErr)) // No error
                {
                    // Settings are recorded for whole-database and "@" loads. They are also
                    // recorded on the first load of any kind, when DBType is still empty, so a
                    // project always ends up with its connection details.
                    AGPVars.CurrentDBMSType = AGPVars.DBMSType(sDbType);
                    // If single table loading, Load DB only for the load of the first table
                    if ((isTableNameEmpty || isSingleTableLoading) || string.IsNullOrEmpty(DBType))
                    {
                        DBName = sDbName;
                        DBType = sDbType;
                        // File databases keep their path in DBPhyPath with no host; server
                        // databases do the reverse.
                        if (sDbType?.ToLowerInvariant() == "access" || sDbType?.ToLowerInvariant() == "sqlite")
                        {
                            DBHost = string.Empty;
                            DBPhyPath = sHost;
                        }
                        else
                        {
                            DBHost = sHost;
                            DBPhyPath = string.Empty;
                        }
                        DBPort = sPort;
                        DBUID = sUID;
                        DBPwd = sPwd;
                        DBSID = sSID;
                        DBConnectionMethod = sMethod;
                        DBURL = sUrl;
                        DBEncoding = sEncoding;
                        DBDBMSName = wrkDbName;
                        DBDBMSVer = db.ServerVersion;
                        DBProviderName = "Example Software Ltd.";
                        DBProviderVer = AGPVars.ProductVersion;
                        DBSchema = sDBSchema;
                        DBSslCaCert = sSslCaCert;
                        DBSslCert = sSslCert;
                        DBSslCipherList = sSslCipherList;
                        DBSslKey = sSslKey;
                        DBSslMode = sSslMode;
                        // The closing quote mirrors the opening one, except that "[" pairs with
                        // "]". For example, "`" gives "`" and "`" while "[" gives "[" and "]".
                        // When the lookup returns "NA" or nothing, the component's own DbQuote is
                        // used instead.
                        if (quoteStart != "NA" && quoteStart != String.Empty)
                        {
                            DBQuoteS = quoteStart;
                            DBQuoteE = (quoteStart == "[") ? "]" : quoteStart;
                        }
                        else
                        {
                            quoteStart = db.DbQuote;
                            DBQuoteS = quoteStart;
                            DBQuoteE = (quoteStart == "[") ? "]" : quoteStart;
                        }
                    }
                    // The "@" mode stops here, after connecting and recording settings.
                    if (!isSingleTableLoading)
                    {
                        int iCnt = 0;
                        int j = 0;
                        object pTables = null;
                        pridario.ewSQLTables pTablesSchema = null;
                        // A single link entry without a dot is fetched by its own name. A
                        // schema-qualified entry, or several entries, fetch every table and are
                        // filtered in the loop.
                        if (isLinkTableLoading)
                        {
                            if (DBLinkTableList.Count == 1 && !(DBLinkTableList.ElementAt(0).TableName.Contains(".")))
                                pTables = db.GetTable(DBLinkTableList.ElementAt(0).TableName);
                            else pTables = db.GetTable("");
                            pTablesSchema = (pridario.ewSQLTables)pTables;
                            iCnt = pTablesSchema.Count;
                        }
                        else if (!string.IsNullOrEmpty(sTableName))
                        {
                            // A stored schema for an existing table is used to narrow the
                            // component's lookup.
                            if (TableExist(sTableName))
                            {
                                if (!string.IsNullOrEmpty(TableItem(sTableName).TblSchema)) db.Schema = TableItem(sTableName).TblSchema;
                            }
                            pTables = db.GetTable(sTableName);
                            // For example, a request for "Orders" that finds nothing but finds
                            // "orders" renames the project table to "orders" and continues under
                            // the lowercase name.
                            if (((pridario.ewSQLTables)pTables).Count == 0)
                            {
                                // If it is requested for table name as all smal case,  the below call try to get any table with different name or same name but case issue
                                pTables = db.GetTable(sTableName.ToLowerInvariant());
                                if (((pridario.ewSQLTables)pTables).Count > 0)
                                {
                                    ChangeTable(sTableName, sTableName.ToLowerInvariant());
                                    sTableName = sTableName.ToLowerInvariant();
                                }
                            }
                            pTablesSchema = (pridario.ewSQLTables)pTables;
                            iCnt = pTablesSchema.Count;
                        }
                        else
                        {
                            // A dynamic load uses only the component's table list by index. No
                            // per-table schema collection is fetched here, so pTablesSchema stays
                            // null and the loop reads names through TableName(j) and TableType(j).
                            if (isDynamicLoad) iCnt = db.TableCount;
                            else 
                            {
                                pTables = db.GetTable(sTableName);
                                pTablesSchema = (pridario.ewSQLTables)pTables;
                                iCnt = pTablesSchema.Count;
                            }
                        }

                        pridario.ewSQLTable Table = null;

                        // iStep counts every enumerated object, but after the initial status call
                        // it is not passed to the status window again.
                        for (j = 0; j < iCnt; j++)
                        {
                            string wrkTableName = String.Empty;
                            string wrkTableType = String.Empty;
                            if (pTablesSchema == null)
                            {
                                wrkTableName = db.TableName(j);
                                wrkTableType = db.TableType(j);
                            }
                            else
                            {
                                object pTable = pTablesSchema.Item(j);
                                Table = (pridario.ewSQLTable)pTable;
                                wrkTableName = Table.Name;
                                wrkTableType = Table.TableType;
                            }
                            // Columns should only be loaded for TABLE and VIEW
                            if (isTableNameEmpty || isLinkTableLoading || sTableName == wrkTableName)
                            {
                                // Only objects typed exactly "TABLE" or "VIEW" are added; any
                                // other type is skipped.
                                if (wrkTableType == "TABLE" || wrkTableType == "VIEW")
                                {
                                    if (isLinkTableLoading) // Load link type tables from a Table Search dialog
                                    {
                                        // A link entry matches the bare table name, or any quoting
                                        // of schema.table built with the configured schema and
                                        // quote characters. Several entries may map one database
                                        // table to several project tables.
                                        List<AGPLinkTable> listLinkTables = DBLinkTableList.FindAll(l => l.TableName == wrkTableName ||
                                            (!string.IsNullOrEmpty(sDBSchema) && MatchSchemaTable(l.TableName, sDBSchema, wrkTableName, DBQuoteS, DBQuoteE)));
                                        if (listLinkTables != null && listLinkTables.Count > 0)
                                        {
                                            foreach (AGPLinkTable LinkTable in listLinkTables)
                                            {
                                                // The project name replaces the database name, so
                                                // the table is added and looked up under the name
                                                // chosen in the link entry.
                                                wrkTableName = LinkTable.ProjectTableName;
                                                if (AddTable(wrkTableName))
                                                {
                                                    AGPTable curTable = TableItem(wrkTableName);
                                                    // Link tables are tagged "LINKTABLE", keeping the
                                                    // database object's TABLE or VIEW type separately,
                                                    // and their columns are loaded from the enumerated
                                                    // table object.
                                                    curTable.TblType = "LINKTABLE";
                                                    curTable.LinkTableType = wrkTableType;
                                                    curTable.TblSchema = Table.Schema;
                                                    curTable.TblLoaded = false;
                                                    curTable.Load_ewDB(Table);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // For an existing table AddTable just selects it, so a
                                        // reload refreshes its type and columns in place.
                                        if (AddTable(wrkTableName))
                                        {
                                            AGPTable curTable = TableItem(wrkTableName);
                                            curTable.TblType = wrkTableType;
                                            // Dynamic loading registers names only and marks them
                                            // unloaded and not generated. Columns are fetched now
                                            // only when schema loading is enabled and the
                                            // project's table is new or already marked loaded.
                                            if (isDynamicLoad) 
                                            {
                                                curTable._TblGen = false;
                                                curTable.TblLoaded = false;
                                                if (DBLoadSchema)
                                                {
                                                    bool loadSchema = !AGPVars.PROJ.DB.TableExist(wrkTableName) ||
                                                        AGPVars.PROJ.DB.TableItem(wrkTableName).TblLoaded;
                                                    if (loadSchema)
                                                    {
                                                        // Issues one extra component query per table and
                                                        // uses only the first result's schema and columns.
                                                        object pTableSchema = db.GetTable(wrkTableName); // Do this only for dynamic loading (table fetch from left menu)
                                                        pridario.ewSQLTables TableSchema = (pridario.ewSQLTables)pTableSchema;
                                                        if (TableSchema.Count >= 1)
                                                        {
                                                            object pFirstTable = TableSchema.Item(0);
                                                            pridario.ewSQLTable FirstTable = (pridario.ewSQLTable)pFirstTable;
                                                            curTable.TblSchema = FirstTable.Schema;
                                                            curTable.Load_ewDB(FirstTable);
                                                        }
                                                    }
                                                }
                                            } 
                                            else
                                            {
                                                // Non-dynamic loads take schema and columns straight
                                                // from the already enumerated table object.
                                                curTable.TblSchema = Table.Schema;
                                                curTable.Load_ewDB(Table);
                                            }
                                            
                                        }
                                    }
                                    if (TableExist(wrkTableName) && TableItem(wrkTableName).TblLoaded)
                                    {
                                        AGPTable tbl = TableItem(wrkTableName);
                                        if (sDbType.ToLowerInvariant() == "postgresql")
                                        {
                                            // For PostgreSQL, the first three characters of the
                                            // server version are parsed as an integer. When that
                                            // integer is below 703, a "public" schema is cleared.
                                            // A version whose first three characters do not parse,
                                            // such as one containing a dot, leaves the schema
                                            // unchanged.
                                            int result = 0;
                                            string wrkVersion = db.ServerVersion;
                                            if (wrkVersion.Length > 3) wrkVersion = wrkVersion.Substring(0, 3);
                                            if (int.TryParse(wrkVersion, out result))
                                            {
                                                if (result < 703)
                                                {
                                                    if (tbl.TblSchema == "public") tbl.TblSchema = string.Empty;
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                            iStep++;
                        }
                    }
                }
                if (isDynamicLoad) AGPVars.STATUS.CloseStatus();
                // 0 means no error was reported by the component; 3 means ProjErr holds the
                // message.
                return string.IsNullOrEmpty(AGPVars.PROJ.ProjErr) ? 0 : 3;
            }
            catch (Exception ex)
            {
                if (isDynamicLoad) AGPVars.STATUS.CloseStatus();
                // Any exception, including a bad port or a failed cast of a component result, is
                // reported through ProjErr with status 3.
                AGPVars.PROJ.ProjErr = ex.Message;
                return 3;
            }
        }

        /// <summary>
        /// Compares a link entry against the schema.table forms built from the configured schema.
        /// Without both quote characters only the unquoted form is tried; otherwise all four
        /// quoting combinations are tried. For example, schema "dbo", table "T" and quotes "[" and
        /// "]" match "dbo.T", "[dbo].T", "dbo.[T]" and "[dbo].[T]".
        /// </summary>
        private bool MatchSchemaTable(string name, string schema, string table, string quoteS, string quoteE)
        {
            if (string.IsNullOrEmpty(quoteS) || string.IsNullOrEmpty(quoteE)) return name == schema + "." + table;
            else return name == schema + "." + table || name == quoteS + schema + quoteE + "." + table ||
                name == schema + "." + quoteS + table + quoteE || name == quoteS + schema + quoteE + "." + quoteS + table + quoteE;
        }

        /// <summary>
        /// Finds the driver for an ODBC data source name by a case-insensitive search of the
        /// machine-wide data source values. It searches the native key first and then the
        /// WOW6432Node key. The outer loop always runs both passes, so a match in the second key
        /// overwrites one from the first.
        /// </summary>
        private string GetODBCDriver(string sDbName)
        {
            string Base = @"Software\ODBC\ODBC.INI\ODBC Data Sources";
            string result = string.Empty;
            try
            {
                RegistryKey lmKey = Registry.LocalMachine;
                string LMBase = Base;
                for (int i = 0; i <= 1; i++)
                {
                    if (i > 0)
                    {
                        LMBase = Base.Replace(@"Software\", @"Software\WOW6432Node\");
                    }
                    using (RegistryKey sKey = lmKey.OpenSubKey(LMBase))
                    {
                        if (sKey == null)
                        {
                            // A missing key just moves on to the next pass, so an empty string
                            // comes back when neither key exists.
                            continue; // No ODBC DSN is defined
                        }
                        else
                        {
                            foreach (var kn in sKey.GetValueNames())
                            {
                                if (sDbName.ToLowerInvariant() == kn.ToLowerInvariant())
                                {
                                    // The stored value string is the driver name for that data
                                    // source; break only leaves the inner value loop.
                                    result = Convert.ToString(sKey.GetValue(kn));
                                    break;
                                }
                            }
                        }
                    }
                }
                // Registry errors also fall through to the result found so far, so callers never
                // see an exception from this lookup.
                return result;
            }
            catch (Exception)
            {
                return result;
            }
        }

        /// <summary>
        /// Connects with the given settings, then registers sTableName as a custom view built from
        /// sSQL. On a view error or duplicate column names, the just-added table is deleted again.
        /// Unlike LoadewDB it never records connection settings.
        /// </summary>
        public int LoadewCustomView(string sHost, string sDbName, string sDbType, string sUID, string sPwd, string sPort, string sSID, string sMethod,
                                    string sUrl, string sEncoding, string sTableName, string sSQL,
                                    string sSslCaCert = "", string sSslCert = "", string sSslCipherList = "", string sSslKey = "", string sSslMode = "")
        {
            try
            {
                var db = AGPVars.EWSQL;
                db.License = "YOUR_DB_COMPONENT_LICENSE";
                // Quote characters here come from the raw type name, with no ODBC driver lookup,
                // and are passed to the connection only as wrkQuote.
                string wrkDbType = sDbType.ToUpperInvariant() == "CONNECTIONSTRING" ? "ODBC" : sDbType;
                db.ServerType = wrkDbType;
                db.RegPath = "Software\\" + common.ProperPathName(AGPVars.ProductName) + "\\" + AGPVars.ProductVersion + "\\Settings";

                string sDBSchema = string.Empty;
                if (sDbType.ToLowerInvariant() == "oracle") sDBSchema = sDbName; else if (sDbType.ToLowerInvariant() == "postgresql") sDBSchema = sSID; else sDBSchema = sSID;
                if (!string.IsNullOrEmpty(sDBSchema)) db.Schema = sDBSchema;
                if (!string.IsNullOrEmpty(sSslCaCert)) db.SsLCaCert = sSslCaCert;
                if (!string.IsNullOrEmpty(sSslCert)) db.SslCert = sSslCert;
                if (!string.IsNullOrEmpty(sSslCipherList)) db.SslCipherList = sSslCipherList;
                if (!string.IsNullOrEmpty(sSslKey)) db.SslKey = sSslKey;
                if (!string.IsNullOrEmpty(sSslMode)) db.SslMode = sSslMode;

                string quoteStart = AGPVars.QuoteChr(sDbType, sMethod);
                string wrkQuote = quoteStart == "NA" ? string.Empty : quoteStart;
                int port = string.IsNullOrEmpty(sPort) ? 0 : Convert.ToInt32(sPort);
                db.LoadDb(sHost, sDbName, sUID, sPwd, port, sMethod, sUrl, sEncoding, wrkQuote);
                AGPVars.PROJ.ProjErr = db.Error;
                if (string.IsNullOrEmpty(AGPVars.PROJ.ProjErr)) // No error
                {
                    // AddTable selects an existing table of that name, so a new view can overwrite
                    // an existing table's columns and type. A null or empty name returns 1.
                    bool bNewTable = string.IsNullOrEmpty(TableExistWithDifferentCase(sTableName));
                    if (AddTable(sTableName)) 
                    { 
                        AGPTable curTable = TableItem(sTableName);
                        // Marked loaded before the view query; on failure a table added here is
                        // removed again, while a table that existed before is kept.
                        curTable.TblLoaded = true;
                        object pTable = db.GetView(sTableName, sSQL);
                        AGPVars.PROJ.ProjErr = db.Error;
                        if (!string.IsNullOrEmpty(AGPVars.PROJ.ProjErr))
                        {
                            if (bNewTable) DeleteTable(sTableName);
                            return 1;
                        }
                        // Status 2 means the SQL produced two columns with the same name. ProjErr
                        // then carries the message set by ewCheckDuplicate.
                        if (ewCheckDuplicate(pTable) > 0)
                        {
                            if (bNewTable) DeleteTable(sTableName);
                            return 2;
                        }
                        // The SQL is stored only after both checks pass, and the type is set after
                        // the columns are loaded.
                        curTable.TblCustomSQL = sSQL;
                        curTable.Load_ewDB(pTable);
                        curTable.TblType = "CUSTOMVIEW";
                        return 0;
                    }
                    else
                    {
                        return 1;
                    }
                }
                else
                {
                    return 1;
                }
            }
            catch (Exception ex)
            {
                AGPVars.PROJ.ProjErr = ex.Message;
                return 3;
            }
        }

        /// <summary>
        /// Compares every pair of column names in the view result, case-sensitively, and stops at
        /// the first pair. For example, columns id, name and id match at positions 0 and 2. It
        /// returns 1 with ProjErr set, or 0 when all names differ.
        /// </summary>
        private int ewCheckDuplicate(object Tbl)
        {
            pridario.ewSQLTable Table = (pridario.ewSQLTable)Tbl;
            object pFields = Table.Fields;
            pridario.ewSQLFields Fields = (pridario.ewSQLFields)pFields;
            for (int i = 0; i < Fields.Count; i++)
            {
                object pField = Fields.Item(i);
                pridario.ewSQLField Field = (pridario.ewSQLField)pField;
                string fldName = Field.Name;
                for (int j = (i + 1); j < Fields.Count; j++)
                {
                    object pField2 = Fields.Item(j);
                    pridario.ewSQLField Field2 = (pridario.ewSQLField)pField2;
                    var fldName2 = Field2.Name;
                    if (fldName == fldName2)
                    {
                        AGPVars.PROJ.ProjErr = "Columns with same field name: " + fldName + ". Please create Alias for the fields.";
                        return 1;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Applies saved per-user defaults from the current-user Database settings key. Each value
        /// name is matched case-sensitively to a public property of this object's type, then
        /// converted for bool, int or long properties and assigned as-is otherwise. Unknown names
        /// are ignored, and values that fail conversion or assignment are silently skipped.
        /// </summary>
        private void LoadDefault()
        {
            RegistryKey rootKey = Registry.CurrentUser;
            string KeyPath = common.reg_Section_Settings + @"\Database";
            using (RegistryKey sKey = rootKey.OpenSubKey(KeyPath))
            {
                if (sKey != null)
                {
                    foreach (var kn in sKey.GetValueNames())
                    {
                        object objValue = sKey.GetValue(kn);
                        RegistryValueKind regKind = sKey.GetValueKind(kn);
                        // The lookup uses the runtime type, so properties declared on
                        // AGPDatabase_base can be set from the registry too.
                        System.Reflection.PropertyInfo Pr = GetType().GetProperty(kn);
                        if (Pr != null)
                        {
                            try
                            {
                                if (Pr.PropertyType == typeof(bool)) Pr.SetValue(this, Convert.ToBoolean(objValue), null);
                                else if (Pr.PropertyType == typeof(int)) Pr.SetValue(this, Convert.ToInt32(objValue), null);
                                else if (Pr.PropertyType == typeof(long)) Pr.SetValue(this, Convert.ToInt64(objValue), null);
                                else Pr.SetValue(this, objValue, null);
                            }
                            catch (Exception) {; }
                        }
                    }
                }
            }
        }

        ~AGPDatabase()
        {
        }
    }
}
