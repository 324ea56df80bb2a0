/*
 * An extension added to the project, with its settings per project, database, table and field.
 * The extension's XML definition declares those settings as "Attribute" elements (name, type,
 * default) under //Project, //Project/Database, //Project/Database/Table and .../Table/Field;
 * AGExtProperties.Load turns them into AGExtProperty entries of the matching Properties list.
 * In the project file each entry is a "Property" element (Id, Type, Value attributes) and the
 * value gets its declared type back on load. Table and field entries exist only for the tables
 * and fields the extension applies to (their condition passed).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace EW
{
    public class AGPExtension
    {
        [XmlAttribute]
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Folder holding XmlFile; worked out again whenever the project is loaded.
        /// </summary>
        [XmlAttribute]
        public string Folder { get; set; } = string.Empty;
        /// <summary>
        /// The "type" attribute of the definition's root, e.g. "API".
        /// </summary>
        [XmlAttribute]
        public string Type { get; set; } = string.Empty;
        [XmlAttribute]
        public string Version { get; set; } = string.Empty;
        [XmlAttribute]
        public bool Enabled { get; set; }
        [XmlAttribute]
        public int Seq { get; set; }
        [XmlAttribute]
        public string Module { get; set; } = string.Empty;
        /// <summary>
        /// Template archive, relative to Folder.
        /// </summary>
        [XmlAttribute]
        public string Template { get; set; } = string.Empty;
        [XmlAttribute]
        public string XmlFile { get; set; } = string.Empty;
        [XmlAttribute]
        public bool IsViewTemplate { get; set; }
        [XmlAttribute]
        public bool IsEditTemplate { get; set; }
        public AGPExtProj PROJ = new AGPExtProj();

        /// <summary>
        /// Reads and writes a Properties list; it keeps no state of its own.
        /// </summary>
        public class AGExtProperties
        {
            /// <summary>
            /// Adds an entry for each attribute declared at XPath that the list lacks, with its
            /// default. For entries already there the declared type is applied to the value, or,
            /// with UseDefault, the default replaces it.
            /// </summary>
            public void Load(XmlNode Root, string XPath, ref List<AGExtProperty> Props, bool UseDefault)
            {
                if (Props == null) Props = new List<AGExtProperty>();
                foreach (XmlNode node in Root.SelectNodes(XPath))
                {
                    string id = common.GetNodeAtt(node, "name");
                    if (string.IsNullOrEmpty(id)) continue;
                    string t = common.GetNodeAtt(node, "type");
                    if (string.IsNullOrEmpty(t)) t = "String";
                    AGExtProperty p = Props.Find(x => x.Id == id);
                    bool def = UseDefault || p == null;
                    if (p == null) Props.Add(p = new AGExtProperty { Id = id });
                    p.Type = t;
                    p.Value = common.cData(def ? common.GetNodeAtt(node, "default") : p.Value, t, false);
                }
            }

            public bool PropertyExists(List<AGExtProperty> Props, string Id)
            {
                return Props != null && Props.Exists(x => x.Id == Id);
            }

            /// <summary>
            /// Null when there is no such entry.
            /// </summary>
            public object GetProperty(List<AGExtProperty> Props, string Id)
            {
                return Props?.Find(x => x.Id == Id)?.Value;
            }

            /// <summary>
            /// An existing entry keeps its type and the value is converted to it; a new entry takes
            /// its type from the value.
            /// </summary>
            public void SetProperty(ref List<AGExtProperty> Props, string Id, object Value)
            {
                if (Props == null) Props = new List<AGExtProperty>();
                AGExtProperty p = Props.Find(x => x.Id == Id);
                if (p == null)
                {
                    Props.Add(p = new AGExtProperty { Id = Id });
                    p.Type = Value is bool ? "Boolean" : Value is int ? "Integer" : Value is long ? "Long" : Value is float ? "Single" : Value is double ? "Double" : "String";
                }
                p.Value = common.cData(Value, p.Type, false);
                AGPVars.IsDirty = true;
            }
        }

        public class AGExtProperty
        {
            [XmlAttribute]
            public string Id { get; set; } = string.Empty;
            /// <summary>
            /// String, Boolean, Integer, Long, Single or Double.
            /// </summary>
            [XmlAttribute]
            public string Type { get; set; } = "String";
            [XmlIgnore]
            public object Value { get; set; }

            /// <summary>
            /// Text form of Value in the project file, converted back to Type when read.
            /// </summary>
            [JsonIgnore]
            [XmlAttribute("Value")]
            public string ValueText
            {
                get { return Convert.ToString(Value, CultureInfo.InvariantCulture); }
                set { Value = common.cData(value, Type ?? "String", false); }
            }
        }
    }

    /// <summary>
    /// The project's extensions seen as a collection; reads and writes AGPProject._Extensions.
    /// </summary>
    public class AGPExtensions
    {
        private readonly AGPProject m_Project;

        public AGPExtensions(AGPProject Project)
        {
            m_Project = Project;
        }

        public bool Add(string Name)
        {
            return m_Project.AddExtension(Name);
        }

        public AGPExtension Item(string Name)
        {
            return m_Project.ExtensionItem(Name);
        }
    }

    public class AGPExtProj
    {
        [XmlElement("Property")]
        public List<AGPExtension.AGExtProperty> Properties = new List<AGPExtension.AGExtProperty>();
        [XmlIgnore]
        [JsonIgnore]
        public AGPExtension.AGExtProperties ExtProperties = new AGPExtension.AGExtProperties();
        public AGPExtDb DB = new AGPExtDb();
    }

    /// <summary>
    /// Table entries are matched by exact name.
    /// </summary>
    public class AGPExtDb
    {
        [XmlElement("Property")]
        public List<AGPExtension.AGExtProperty> Properties = new List<AGPExtension.AGExtProperty>();
        [XmlIgnore]
        [JsonIgnore]
        public AGPExtension.AGExtProperties ExtProperties = new AGPExtension.AGExtProperties();
        [JsonProperty("Tables")]
        [XmlElement("Table")]
        public List<AGPExtTable> _Tables = new List<AGPExtTable>();

        public bool TableExist(string Name)
        {
            return _Tables.Exists(t => t.TblName == Name);
        }

        public AGPExtTable TableItem(string Name)
        {
            return _Tables.Find(t => t.TblName == Name);
        }

        /// <summary>
        /// True when the table is there afterwards, so adding an existing table succeeds.
        /// </summary>
        public bool AddTable(string Name)
        {
            if (string.IsNullOrEmpty(Name)) return false;
            if (!TableExist(Name)) _Tables.Add(new AGPExtTable { TblName = Name });
            return true;
        }

        public bool ChangeTable(string OldName, string NewName)
        {
            AGPExtTable t = TableItem(OldName);
            if (t == null || string.IsNullOrEmpty(NewName) || (NewName != OldName && TableExist(NewName))) return false;
            t.TblName = NewName;
            return true;
        }

        public bool DeleteTable(string Name)
        {
            return _Tables.RemoveAll(t => t.TblName == Name) > 0;
        }
    }

    /// <summary>
    /// Field entries are matched by exact name.
    /// </summary>
    public class AGPExtTable
    {
        [XmlAttribute]
        public string TblName { get; set; } = string.Empty;
        [XmlElement("Property")]
        public List<AGPExtension.AGExtProperty> Properties = new List<AGPExtension.AGExtProperty>();
        [XmlIgnore]
        [JsonIgnore]
        public AGPExtension.AGExtProperties ExtProperties = new AGPExtension.AGExtProperties();
        [JsonProperty("Fields")]
        [XmlElement("Field")]
        public List<AGPExtField> _Fields = new List<AGPExtField>();

        public bool FieldExist(string Name)
        {
            return _Fields.Exists(f => f.FldName == Name);
        }

        public AGPExtField FieldItem(string Name)
        {
            return _Fields.Find(f => f.FldName == Name);
        }

        /// <summary>
        /// True when the field is there afterwards, so adding an existing field succeeds.
        /// </summary>
        public bool AddField(string Name)
        {
            if (string.IsNullOrEmpty(Name)) return false;
            if (!FieldExist(Name)) _Fields.Add(new AGPExtField { FldName = Name });
            return true;
        }

        public bool ChangeField(string OldName, string NewName)
        {
            AGPExtField f = FieldItem(OldName);
            if (f == null || string.IsNullOrEmpty(NewName) || (NewName != OldName && FieldExist(NewName))) return false;
            f.FldName = NewName;
            return true;
        }

        public bool DeleteField(string Name)
        {
            return _Fields.RemoveAll(f => f.FldName == Name) > 0;
        }
    }

    public class AGPExtField
    {
        [XmlAttribute]
        public string FldName { get; set; } = string.Empty;
        [XmlElement("Property")]
        public List<AGPExtension.AGExtProperty> Properties = new List<AGPExtension.AGExtProperty>();
        [XmlIgnore]
        [JsonIgnore]
        public AGPExtension.AGExtProperties ExtProperties = new AGPExtension.AGExtProperties();
    }
}
