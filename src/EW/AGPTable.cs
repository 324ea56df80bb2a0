/*
 * One table of a project database: a TABLE or VIEW read from the database, a CUSTOMVIEW built
 * from custom SQL, a LINKTABLE read from a linked database (LinkDBID, LinkTableName) or a REPORT.
 * Its fields live in the public _Fields list, saved as "Field" elements of the "Table" element
 * with the settings as attributes; FldSeq follows the list position from 1, as TblSeq does in
 * AGPDatabase, and lookups by name or position move the current-field cursor. Load_ewDB fills the
 * fields from a table object of the schema component. Setters mark the project dirty
 * (AGPVars.IsDirty), except the sync and generation state kept in memory only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace EW
{
    [Serializable()]
    public class AGPTable
    {

        private string _TblName = string.Empty, _TblVar = string.Empty, _TblCaption = string.Empty, _TblType = string.Empty, _TblSchema = string.Empty;
        private string _TblKey = string.Empty, _TblCustomSQL = string.Empty, _TblSQL = string.Empty, _TblCustomError = string.Empty, _TblReportType = string.Empty;
        private string _TblRptSrc = string.Empty, _TblFilter = string.Empty, _TblGenList = string.Empty, _TblSysGenOption = string.Empty, _TblSysGenUnits = string.Empty;
        private string _TblUserGenOption = string.Empty, _TblUserIDFld = string.Empty, _LinkDBID = string.Empty, _LinkTableName = string.Empty, _LinkTableType = string.Empty;
        private int _TblSeq, m_CurrentFldSeq;
        private bool _TblLoaded, _TblList = true, _TblUpdatable, _IncludeFiles;

        /// <summary>
        /// Setting the name also sets TblVar to its variable form and, while the caption is empty,
        /// TblCaption to its proper-case form ("order_items" gives "order_items" and "Order Items").
        /// </summary>
        [XmlAttribute]
        public string TblName { get { return _TblName; } set { _TblName = AGPVars.Dirty(value ?? string.Empty); _TblVar = AGPVars.strfieldName(_TblName, string.Empty); if (_TblCaption == string.Empty) _TblCaption = common.caption(_TblName); } }
        [XmlAttribute]
        public string TblVar { get { return _TblVar; } set { _TblVar = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string TblCaption { get { return _TblCaption; } set { _TblCaption = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// Position in the database from 1 (see AGPDatabase); renumbered when a project loads.
        /// </summary>
        [XmlIgnore]
        public int TblSeq { get { return _TblSeq; } set { _TblSeq = AGPVars.Dirty(value); } }
        /// <summary>
        /// TABLE, VIEW, CUSTOMVIEW, LINKTABLE or REPORT.
        /// </summary>
        [XmlAttribute]
        public string TblType { get { return _TblType; } set { _TblType = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string TblSchema { get { return _TblSchema; } set { _TblSchema = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// Primary key field names separated by CRLF, e.g. "id\r\ncode".
        /// </summary>
        [XmlAttribute]
        public string TblKey { get { return _TblKey; } set { _TblKey = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public bool TblUpdatable { get { return _TblUpdatable; } set { _TblUpdatable = AGPVars.Dirty(value); } }
        /// <summary>
        /// The fields have been read from the database (dynamic loading registers tables without
        /// them). Worked out again from the fields when a project loads.
        /// </summary>
        [XmlIgnore]
        public bool TblLoaded { get { return _TblLoaded; } set { _TblLoaded = AGPVars.Dirty(value); } }
        /// <summary>
        /// Generate this table; the field behind it is set directly when a load should not count as a change.
        /// </summary>
        [XmlAttribute]
        public bool TblGen { get { return _TblGen; } set { _TblGen = AGPVars.Dirty(value); } }
        [XmlIgnore]
        [JsonIgnore]
        public bool _TblGen = true;
        /// <summary>
        /// The table has a list page (its menu item is generated with it).
        /// </summary>
        [XmlAttribute]
        public bool TblList { get { return _TblList; } set { _TblList = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public string TblFilter { get { return _TblFilter; } set { _TblFilter = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string TblUserIDFld { get { return _TblUserIDFld; } set { _TblUserIDFld = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// The SELECT of a custom view (or, briefly, of a view whose field sources are traced).
        /// </summary>
        [XmlAttribute]
        public string TblCustomSQL { get { return _TblCustomSQL; } set { _TblCustomSQL = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string TblSQL { get { return _TblSQL; } set { _TblSQL = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// Why the last sync of a custom view, link table or report failed; empty when it worked.
        /// </summary>
        [XmlAttribute]
        public string TblCustomError { get { return _TblCustomError; } set { _TblCustomError = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// A report's type ("custom" for one not built from a source table) and source table.
        /// </summary>
        [XmlAttribute]
        public string TblReportType { get { return _TblReportType; } set { _TblReportType = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string TblRptSrc { get { return _TblRptSrc; } set { _TblRptSrc = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public bool IncludeFiles { get { return _IncludeFiles; } set { _IncludeFiles = AGPVars.Dirty(value); } }
        /// <summary>
        /// A link table's database id, its name there and its type there (TABLE or VIEW).
        /// </summary>
        [XmlAttribute]
        public string LinkDBID { get { return _LinkDBID; } set { _LinkDBID = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string LinkTableName { get { return _LinkTableName; } set { _LinkTableName = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string LinkTableType { get { return _LinkTableType; } set { _LinkTableType = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// Saved on/off flags of the table's generation list, e.g. "list=1,edit=0".
        /// </summary>
        [XmlAttribute]
        public string TblGenList { get { return _TblGenList; } set { _TblGenList = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// Comma-separated units generated even when the table itself is not (e.g. "table_ts,info").
        /// </summary>
        [XmlAttribute]
        public string TblSysGenUnits { get { return _TblSysGenUnits; } set { _TblSysGenUnits = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string TblSysGenOption { get { return _TblSysGenOption; } set { _TblSysGenOption = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string TblUserGenOption { get { return _TblUserGenOption; } set { _TblUserGenOption = AGPVars.Dirty(value ?? string.Empty); } }

        // Generation and sync state (memory only)
        [XmlIgnore]
        public AGControlItems ControlList = new AGControlItems();
        [XmlIgnore]
        [JsonIgnore]
        public AGControlItems _ControlList = new AGControlItems();
        [XmlIgnore]
        [JsonIgnore]
        public string _TblGenList2 = string.Empty;
        [XmlIgnore]
        public string TblError { get; set; } = string.Empty;
        [XmlIgnore]
        public bool TblSync { get; set; }
        [XmlIgnore]
        public string TblSyncMessage { get; set; } = string.Empty;

        [JsonProperty("Fields")]
        [XmlElement("Field")]
        public List<AGPField> _Fields = new List<AGPField>();

        [XmlIgnore]
        public int FieldCount
        {
            get { return _Fields.Count; }
        }

        /// <summary>
        /// The field at the cursor; a cursor out of range is first set back to 1.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public AGPField CurrentFieldItem
        {
            get
            {
                if (m_CurrentFldSeq <= 0 || m_CurrentFldSeq > FieldCount) m_CurrentFldSeq = 1;
                return _Fields.Find(f => f.FldSeq == m_CurrentFldSeq);
            }
        }

        public bool FieldExist(string Name)
        {
            return _Fields.Exists(f => f.FldName == Name);
        }

        /// <summary>
        /// Index: a field name (exact) or a list position from 1. Null when not found; otherwise the
        /// field becomes current.
        /// </summary>
        public AGPField FieldItem(object Index)
        {
            AGPField fld = null;
            if (Index is string)
                fld = _Fields.Find(f => f.FldName == (string)Index);
            else if ((Index is short || Index is int) && Convert.ToInt32(Index) >= 1 && Convert.ToInt32(Index) <= FieldCount)
                fld = _Fields[Convert.ToInt32(Index) - 1];
            if (fld != null) m_CurrentFldSeq = fld.FldSeq;
            return fld;
        }

        public void SetFieldItem(object Index)
        {
            FieldItem(Index);
        }

        /// <summary>
        /// The field whose FldSeq is Index, which becomes current; null when there is none.
        /// </summary>
        public AGPField FieldSeq(int Index)
        {
            AGPField fld = _Fields.Find(f => f.FldSeq == Index);
            if (fld != null) m_CurrentFldSeq = Index;
            return fld;
        }

        public void SetFieldSeq(int Index)
        {
            FieldSeq(Index);
        }

        /// <summary>
        /// Appends a field with the next sequence number, or selects the one already there; false
        /// only for an empty name. The field becomes current.
        /// </summary>
        public bool AddField(string Name)
        {
            if (string.IsNullOrEmpty(Name)) return false;
            if (!FieldExist(Name)) _Fields.Add(new AGPField { FldName = Name, FldSeq = FieldCount + 1 });
            SetFieldItem(Name);
            return true;
        }

        /// <summary>
        /// Renames a field in place, and in the extensions too. False when the old name is missing,
        /// the new one is empty or another field has it.
        /// </summary>
        public bool ChangeField(string OldName, string NewName)
        {
            AGPField fld = FieldItem(OldName);
            if (fld == null || string.IsNullOrEmpty(NewName) || (NewName != OldName && FieldExist(NewName))) return false;
            fld.FldName = NewName;
            common.RenameFieldInExtensions(TblName, OldName, NewName);
            return true;
        }

        /// <summary>
        /// Removes a field, and its extension settings, and moves the later fields up one place.
        /// </summary>
        public bool DeleteField(string Name)
        {
            AGPField fld = _Fields.Find(f => f.FldName == Name);
            if (fld == null) return false;
            foreach (AGPField f in _Fields) if (f.FldSeq > fld.FldSeq) f.FldSeq--;
            common.RemoveFieldFromExtensions(TblName, Name);
            return _Fields.Remove(fld);
        }

        /// <summary>
        /// Projects saved before table keys existed: an empty TblKey is made from the fields
        /// marked FldIsPrimaryKey.
        /// </summary>
        public void SetTblKey()
        {
            if (string.IsNullOrEmpty(TblKey))
                TblKey = string.Join("\r\n", _Fields.Where(f => f.FldIsPrimaryKey).Select(f => f.FldName));
        }

        /// <summary>
        /// The user's table defaults: values under the Table settings key named after properties.
        /// </summary>
        public void LoadTableDefault()
        {
            AGPField.LoadRegDefaults(this, common.reg_Section_Settings_Table);
        }

        /// <summary>
        /// Fills the fields from a pridario.ewSQLTable: each column is added (or refreshed) with its
        /// schema attributes, and a new field gets the user's defaults. ENUM and SET columns get
        /// their values as FldTagValues ("a,a|b,b"). TblKey becomes the key columns, the table is
        /// marked loaded, a table that had no fields gets the table defaults, and the field
        /// sources of custom SQL are traced.
        /// </summary>
        public void Load_ewDB(object Table)
        {
            pridario.ewSQLTable table = (pridario.ewSQLTable)Table;
            pridario.ewSQLFields fields = (pridario.ewSQLFields)table.Fields;
            bool init = FieldCount == 0;
            List<string> keys = new List<string>();
            for (int i = 0; i < fields.Count; i++)
            {
                pridario.ewSQLField f = (pridario.ewSQLField)fields.Item(i);
                bool isNew = !FieldExist(f.Name);
                if (!AddField(f.Name)) continue;
                AGPField fld = FieldItem(f.Name);
                int group = AGPVars.GetFieldType(f.Type);
                string native = f.NativeType ?? string.Empty;
                fld.FldType = f.Type;
                fld.FldTypeName = common.GetFldTypeName(f.Type, f.Precision);
                fld.NativeDataType = Regex.IsMatch(native, @"^enum\s*\(", RegexOptions.IgnoreCase) ? 247 : Regex.IsMatch(native, @"^set\s*\(", RegexOptions.IgnoreCase) ? 248 : 0;
                if (fld.NativeDataType != 0)
                    fld.FldTagValues = string.Join("|", Regex.Matches(native, "'((?:[^']|'')*)'").Cast<Match>().Select(m => m.Groups[1].Value.Replace("''", "'")).Select(v => v + "," + v));
                fld.FldSize = f.Size;
                fld.FldTagMaxLength = f.Size;
                fld.FldIsPrimaryKey = f.PrimaryKey;
                fld.FldAutoIncrement = f.AutoIncrement;
                fld.FldReq = !f.Nullable;
                fld.FldDefault = f.DefaultValue;
                fld.FldUniqueIdx = f.Unique;
                fld.FldZeroLen = group == 3;
                fld.FldQuoteS = fld.FldQuoteE = group == 2 || group == 3 ? "'" : string.Empty;
                fld.FldAttribute = (f.AutoIncrement ? 0L : 4L | 8L) | (f.Nullable ? 0x60L : 0L) | (f.PrimaryKey ? 0x8000L : 0L);
                fld.FldSupport = fld.FldGenerate = group != 0;
                if (isNew) fld.LoadFldDefault();
                if (f.PrimaryKey) keys.Add(f.Name);
            }
            TblKey = string.Join("\r\n", keys);
            TblUpdatable = table.TableType == "TABLE";
            TblLoaded = true;
            if (init) LoadTableDefault();
            ParseCustomSql();
        }

        /// <summary>
        /// Traces each field of TblCustomSQL's select list back to its expression, source table and
        /// field and alias flag through the SQL parser; nothing happens when there is no SQL or it
        /// does not parse. A field that is not a plain column gets empty source table and field.
        /// </summary>
        public void ParseCustomSql()
        {
            if (string.IsNullOrEmpty(TblCustomSQL)) return;
            velriRio.ISQLParser2 parser = new velriRio.SQLParser();
            if (!parser.ParseSQL(TblCustomSQL, 0)) return;
            foreach (AGPField fld in _Fields)
            {
                string expr = string.Empty, tbl = string.Empty, field = string.Empty;
                bool alias = false;
                parser.GetScript(fld.FldName, ref expr, ref tbl, ref field, ref alias);
                fld.FldSourceName = expr;
                fld.FldSourceTable = tbl;
                fld.FldSourceField = field;
                fld.FldAlias = alias;
            }
        }
    }

    /// <summary>
    /// Kept on AGPDatabase.Tables for compatibility; the tables are in AGPDatabase._Tables.
    /// </summary>
    public class AGPTables
    {
    }

    /// <summary>
    /// A table to load from a link database: its name there and its name in the project.
    /// </summary>
    public class AGPLinkTable
    {
        public string TableName { get; set; } = string.Empty;
        public string ProjectTableName { get; set; } = string.Empty;
    }
}
