/*
 * One field of a project table. Its schema attributes (type as an ADO DataTypeEnum code, size,
 * key, nullability, default) are filled by AGPTable.Load_ewDB from the schema component and
 * refreshed by the sync passes; everything else is the user's generation settings. Saved as a
 * "Field" element of its "Table" with the settings as attributes. Setters mark the project dirty
 * (AGPVars.IsDirty), except the FldSync/FldSyncMessage flags kept for one sync pass. Members are
 * properties because templates, phrases and GetV/SetV read them by name.
 */
using System;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace EW
{
    [Serializable()]
    public class AGPField
    {

        private string _FldName = string.Empty, _FldVar = string.Empty, _FldCaption = string.Empty, _FldTypeName = string.Empty, _FldDefault = string.Empty;
        private string _FldQuoteS = string.Empty, _FldQuoteE = string.Empty, _FldHtmlTag = "TEXT", _FldTagValues = string.Empty, _FldSQL = string.Empty;
        private string _FldSourceName = string.Empty, _FldSourceTable = string.Empty, _FldSourceField = string.Empty, _FldSrchOpr = string.Empty, _FldSrchOpr2 = string.Empty;
        private string _FldTagLnkTbl = string.Empty, _FldTagLnkFld = string.Empty, _FldTagLnkDisplay = string.Empty, _FldTagLnkDisp2 = string.Empty, _FldTagLnkDisp3 = string.Empty;
        private string _FldTagLnkDisp4 = string.Empty, _FldTagLnkOrderBy = string.Empty, _FldEditTemplate = string.Empty, _FldViewTemplate = string.Empty;
        private string _FldParentSelect = string.Empty, _FldParentSelect1 = string.Empty, _FldParentSelect2 = string.Empty, _FldParentSelect3 = string.Empty;
        private string _FldSelectFilterFld = string.Empty, _FldSelectFilterFld1 = string.Empty, _FldSelectFilterFld2 = string.Empty, _FldSelectFilterFld3 = string.Empty;
        private string _FldParentSelectTbl = string.Empty, _FldParentSelectTbl1 = string.Empty, _FldParentSelectTbl2 = string.Empty, _FldParentSelectTbl3 = string.Empty;
        private int _FldSeq, _FldType, _NativeDataType, _FldSize, _FldTagMaxLength;
        private long _FldAttribute;
        private bool _FldIsPrimaryKey, _FldAutoIncrement, _FldReq, _FldUniqueIdx, _FldZeroLen, _FldSupport, _FldGenerate = true;
        private bool _FldAdd = true, _FldAddOpt = true, _FldMultiUpdate = true, _FldIsCustom, _FldAlias;

        /// <summary>
        /// Setting the name also sets FldVar to its variable form and, while the caption is empty,
        /// FldCaption to its proper-case form ("order_id" gives "order_id" and "Order Id").
        /// </summary>
        [XmlAttribute]
        public string FldName { get { return _FldName; } set { _FldName = AGPVars.Dirty(value ?? string.Empty); _FldVar = AGPVars.strfieldName(_FldName, string.Empty); if (_FldCaption == string.Empty) _FldCaption = common.caption(_FldName); } }
        [XmlAttribute]
        public string FldVar { get { return _FldVar; } set { _FldVar = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// The field's parameter name in generated code, which is its variable name.
        /// </summary>
        [XmlIgnore]
        public string FldParm { get { return _FldVar; } }
        [XmlAttribute]
        public string FldCaption { get { return _FldCaption; } set { _FldCaption = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// Position in the table from 1; renumbered from the list order when a project loads.
        /// </summary>
        [XmlIgnore]
        public int FldSeq { get { return _FldSeq; } set { _FldSeq = AGPVars.Dirty(value); } }

        // Schema attributes
        /// <summary>
        /// ADO DataTypeEnum code (3 int, 202 varchar, 135 datetime, ...; see common.GetFldTypeName).
        /// </summary>
        [XmlAttribute]
        public int FldType { get { return _FldType; } set { _FldType = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public string FldTypeName { get { return _FldTypeName; } set { _FldTypeName = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// The database's own type code where it matters: 247 for a MySQL ENUM, 248 for a SET, else 0.
        /// </summary>
        [XmlAttribute]
        public int NativeDataType { get { return _NativeDataType; } set { _NativeDataType = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public int FldSize { get { return _FldSize; } set { _FldSize = AGPVars.Dirty(value); } }
        /// <summary>
        /// ADO field attribute flags (4 updatable, 8 unknown updatable, 0x20/0x40 nullable, 0x8000 key).
        /// </summary>
        [XmlAttribute]
        public long FldAttribute { get { return _FldAttribute; } set { _FldAttribute = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public bool FldIsPrimaryKey { get { return _FldIsPrimaryKey; } set { _FldIsPrimaryKey = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public bool FldAutoIncrement { get { return _FldAutoIncrement; } set { _FldAutoIncrement = AGPVars.Dirty(value); } }
        /// <summary>
        /// Required: the column is not nullable.
        /// </summary>
        [XmlAttribute]
        public bool FldReq { get { return _FldReq; } set { _FldReq = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public string FldDefault { get { return _FldDefault; } set { _FldDefault = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public bool FldUniqueIdx { get { return _FldUniqueIdx; } set { _FldUniqueIdx = AGPVars.Dirty(value); } }
        /// <summary>
        /// A zero-length string is allowed (string types).
        /// </summary>
        [XmlAttribute]
        public bool FldZeroLen { get { return _FldZeroLen; } set { _FldZeroLen = AGPVars.Dirty(value); } }
        /// <summary>
        /// Quote characters around the field's values in SQL: "'" for strings and dates, none otherwise.
        /// </summary>
        [XmlAttribute]
        public string FldQuoteS { get { return _FldQuoteS; } set { _FldQuoteS = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldQuoteE { get { return _FldQuoteE; } set { _FldQuoteE = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// The data type can be generated (AGPVars.GetFieldType knows it).
        /// </summary>
        [XmlAttribute]
        public bool FldSupport { get { return _FldSupport; } set { _FldSupport = AGPVars.Dirty(value); } }

        // Custom fields and view sources
        /// <summary>
        /// A calculated field whose value is the SQL expression FldSQL (LoadCustomField).
        /// </summary>
        [XmlAttribute]
        public bool FldIsCustom { get { return _FldIsCustom; } set { _FldIsCustom = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public string FldSQL { get { return _FldSQL; } set { _FldSQL = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// For a custom view field (AGPTable.ParseCustomSql): the select-list expression, the
        /// source table and field it reads, and whether it was aliased.
        /// </summary>
        [XmlAttribute]
        public string FldSourceName { get { return _FldSourceName; } set { _FldSourceName = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldSourceTable { get { return _FldSourceTable; } set { _FldSourceTable = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldSourceField { get { return _FldSourceField; } set { _FldSourceField = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public bool FldAlias { get { return _FldAlias; } set { _FldAlias = AGPVars.Dirty(value); } }

        // Generation settings
        [XmlAttribute]
        public bool FldGenerate { get { return _FldGenerate; } set { _FldGenerate = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public bool FldAdd { get { return _FldAdd; } set { _FldAdd = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public bool FldAddOpt { get { return _FldAddOpt; } set { _FldAddOpt = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public bool FldMultiUpdate { get { return _FldMultiUpdate; } set { _FldMultiUpdate = AGPVars.Dirty(value); } }
        /// <summary>
        /// Edit control: TEXT, TEXTAREA, CHECKBOX, FILE, NO (not entered), ...
        /// </summary>
        [XmlAttribute]
        public string FldHtmlTag { get { return _FldHtmlTag; } set { _FldHtmlTag = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// Option values as value,caption pairs separated by "|", e.g. "Y,Yes|N,No".
        /// </summary>
        [XmlAttribute]
        public string FldTagValues { get { return _FldTagValues; } set { _FldTagValues = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public int FldTagMaxLength { get { return _FldTagMaxLength; } set { _FldTagMaxLength = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public string FldSrchOpr { get { return _FldSrchOpr; } set { _FldSrchOpr = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldSrchOpr2 { get { return _FldSrchOpr2; } set { _FldSrchOpr2 = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// Lookup: the table, its link field, display fields and order-by field.
        /// </summary>
        [XmlAttribute]
        public string FldTagLnkTbl { get { return _FldTagLnkTbl; } set { _FldTagLnkTbl = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldTagLnkFld { get { return _FldTagLnkFld; } set { _FldTagLnkFld = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldTagLnkDisplay { get { return _FldTagLnkDisplay; } set { _FldTagLnkDisplay = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldTagLnkDisp2 { get { return _FldTagLnkDisp2; } set { _FldTagLnkDisp2 = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldTagLnkDisp3 { get { return _FldTagLnkDisp3; } set { _FldTagLnkDisp3 = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldTagLnkDisp4 { get { return _FldTagLnkDisp4; } set { _FldTagLnkDisp4 = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldTagLnkOrderBy { get { return _FldTagLnkOrderBy; } set { _FldTagLnkOrderBy = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// Lookup filtered by a parent field, in four slots ("", 1, 2, 3): the parent field, the
        /// lookup table's filter field and the parent's table (empty for this table).
        /// </summary>
        [XmlAttribute]
        public string FldParentSelect { get { return _FldParentSelect; } set { _FldParentSelect = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldParentSelect1 { get { return _FldParentSelect1; } set { _FldParentSelect1 = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldParentSelect2 { get { return _FldParentSelect2; } set { _FldParentSelect2 = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldParentSelect3 { get { return _FldParentSelect3; } set { _FldParentSelect3 = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldSelectFilterFld { get { return _FldSelectFilterFld; } set { _FldSelectFilterFld = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldSelectFilterFld1 { get { return _FldSelectFilterFld1; } set { _FldSelectFilterFld1 = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldSelectFilterFld2 { get { return _FldSelectFilterFld2; } set { _FldSelectFilterFld2 = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldSelectFilterFld3 { get { return _FldSelectFilterFld3; } set { _FldSelectFilterFld3 = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldParentSelectTbl { get { return _FldParentSelectTbl; } set { _FldParentSelectTbl = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldParentSelectTbl1 { get { return _FldParentSelectTbl1; } set { _FldParentSelectTbl1 = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldParentSelectTbl2 { get { return _FldParentSelectTbl2; } set { _FldParentSelectTbl2 = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldParentSelectTbl3 { get { return _FldParentSelectTbl3; } set { _FldParentSelectTbl3 = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// Custom view and edit template extensions (their XML file names).
        /// </summary>
        [XmlAttribute]
        public string FldViewTemplate { get { return _FldViewTemplate; } set { _FldViewTemplate = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string FldEditTemplate { get { return _FldEditTemplate; } set { _FldEditTemplate = AGPVars.Dirty(value ?? string.Empty); } }

        // Sync state (one pass, not saved)
        [XmlIgnore]
        public bool FldSync { get; set; }
        [XmlIgnore]
        public string FldSyncMessage { get; set; } = string.Empty;

        /// <summary>
        /// Value of the property named Name, or an empty string when there is none.
        /// </summary>
        public object GetV(string Name)
        {
            return GetType().GetProperty(Name)?.GetValue(this, null) ?? string.Empty;
        }

        /// <summary>
        /// Sets the property named Name, converting Value to its type; false when there is no such
        /// writable property or the value does not convert.
        /// </summary>
        public bool SetV(string Name, object Value)
        {
            return SetValue(this, Name, Value);
        }

        /// <summary>
        /// The user's field defaults: values under the Field settings key named after properties,
        /// then the data type defaults.
        /// </summary>
        public void LoadFldDefault()
        {
            LoadRegDefaults(this, common.reg_Section_Settings_Field);
            LoadFldDataTypeDefault();
        }

        /// <summary>
        /// Settings that follow the type group (AGPVars.GetFieldType): the edit control (NO for an
        /// auto-increment field, which is then not entered on add or multi-update), then the values
        /// under the Field settings subkey of the group: Numeric, DateTime, String, Boolean, Binary
        /// or Other.
        /// </summary>
        public void LoadFldDataTypeDefault()
        {
            int group = AGPVars.GetFieldType(FldType);
            FldHtmlTag = FldAutoIncrement ? "NO" : group == 4 ? "CHECKBOX" : group == 5 ? "FILE" : FldType == 201 || FldType == 203 ? "TEXTAREA" : "TEXT";
            if (FldAutoIncrement)
                FldAdd = FldAddOpt = FldMultiUpdate = false;
            LoadRegDefaults(this, common.reg_Section_Settings_Field + "\\" + new[] { "Other", "Numeric", "DateTime", "String", "Boolean", "Binary" }[group]);
        }

        /// <summary>
        /// Sets each property of Obj named by a value under the HKCU key Section to that value.
        /// </summary>
        internal static void LoadRegDefaults(object Obj, string Section)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Section))
                foreach (string name in key?.GetValueNames() ?? new string[0])
                    SetValue(Obj, name, common.LoadRegValue("HKCU", Section, name));
        }

        /// <summary>
        /// Sets the writable property Name of Obj; a string goes to a bool as common.ConvertToBoolean reads it.
        /// </summary>
        internal static bool SetValue(object Obj, string Name, object Value)
        {
            PropertyInfo p = Obj.GetType().GetProperty(Name);
            if (p == null || !p.CanWrite)
                return false;
            try
            {
                p.SetValue(Obj, p.PropertyType == typeof(bool) && Value is string ? common.ConvertToBoolean((string)Value) : Convert.ChangeType(Value, p.PropertyType), null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
