/*
 * Wraps the one global project held in AGPVars.PROJ, so every ProjectGenerator instance reads and
 * writes the same object. Named values go through GetV and SetV, which try a real AGPProject
 * property by reflection first, then the project's Properties list, then the stored settings.
 * Extensions read their XML definition file to fill project, database, table and field attributes,
 * and each level is gated by a condition checked against the table or field currently selected on
 * the project database. Master/detail links and custom scripts are passed on to the project, while
 * LoadDB and LoadLinkDB fill the main database or add a linked one and report problems through
 * ProjErr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace EW
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public partial class ProjectGenerator
    {
        /// <summary>
        /// Reads and replaces the shared AGPVars.PROJ rather than a per-instance field, so setting
        /// it here changes the project seen by every other caller of AGPVars.PROJ as well.
        /// </summary>
        public AGPProject Project {
            get {
                return AGPVars.PROJ;
            }
            set {
                AGPVars.PROJ = value;
            }
        }
        /// <summary>
        /// Returns 1 only when a project exists and its main database has both a name and a type,
        /// otherwise 0. LoadDB uses a nonzero count to refuse a second load, and AddExtension uses
        /// it to decide whether database, table and field attributes are read at all.
        /// </summary>
        public int DBCnt {
            get {
                int inc = 0;
                if (this.Project != null && !string.IsNullOrEmpty(this.Project.DB.DBName) && !string.IsNullOrEmpty(this.Project.DB.DBType)) inc = 1;
                return inc;
            }
        }
        /// <summary>
        /// True once a project exists and its main database reports at least one table.
        /// </summary>
        public bool ProjInit {
            get {
                return this.Project != null && this.Project.DB.TableCount > 0;
            }
        }
        /// <summary>
        /// Null-conditional access, so with no project loaded this returns null instead of
        /// throwing.
        /// </summary>
        public AGPMenus MenuList {
            get {
                return this.Project?.Menus;
            }
        }
        public AGPExtensions Extensions {
            get {
                return this.Project?.Extensions;
            }
        }
        /// <summary>
        /// Only forwards to WindowHandle2 and adds no logic of its own.
        /// </summary>
        public int WindowHandle {
            get {
                return this.WindowHandle2;
            }
            set {
                this.WindowHandle2 = value;
            }
        }
        /// <summary>
        /// ProjErr, Cancelled and ProjErrDb forward straight to the project with no null check, so
        /// a project must be set before they are read or written.
        /// </summary>
        public string ProjErr {
            get {
                return this.Project.ProjErr;
            }
            set {
                this.Project.ProjErr = value;
            }
        }
        public bool Cancelled {
            get {
                return this.Project.Cancelled;
            }
            set {
                this.Project.Cancelled = value;
            }
        }
        public string ProjErrDb {
            get {
                return this.Project.ProjErrDb;
            }
            set {
                this.Project.ProjErrDb = value;
            }
        }
        /// <summary>
        /// Turns whatever GetV finds into a bool. A stored bool is returned as is. A string counts
        /// as true only when it is exactly "1", so "1" gives true and any other string, including
        /// the empty string GetV returns for a missing name, gives false. Any other type is turned
        /// to text and passed to bool.TryParse, which leaves false when parsing fails.
        /// </summary>
        internal bool GetVBoolean(string Name) {
            object rtn = GetV(Name);
            bool bl;
            if (rtn is bool)
                bl = (bool)rtn;
            else if (rtn is string)
                bl = Convert.ToString(rtn) == "1";
            else
                bool.TryParse(Convert.ToString(rtn), out bl);
            return bl;
        }
        /// <summary>
        /// Gets the ids of the project properties whose id starts with the specified name.
        /// </summary>
        /// <param name="Name">Start of the property ids to get</param>
        /// <returns>Comma separated property ids. If none, Returns String.Empty</returns>
        public string StartV(string Name) {
            // StartsWith here is case-sensitive, so with ids "ThemeColor" and "ThemeFont" and Name
            // "Theme" the result is "ThemeColor,ThemeFont", while Name "theme" gives the empty
            // string.
            List<AGPProject.AGProperty> pp = this.Project.Properties.FindAll(p => p.Id.StartsWith(Name));
            // Aggregate throws on an empty sequence, which is why the count is checked before the
            // ids are joined.
            if (pp.Count > 0)
                return pp.Select(p => p.Id).Aggregate((i, j) => i + "," + j);
            else
                return string.Empty;
        }
        /// <summary>
        /// Finds the Property of the Project object, in the Project's property collection or in the settings by its Property Name. Project object must be loaded before this is called.
        /// </summary>
        /// <param name="Name">Property to get</param>
        /// <returns>Returns the Property Value. If not found, Returns String.Empty</returns>
        public object GetV(string Name) {
            // A public property of AGPProject with this exact name always wins over an entry of
            // the same name in the Properties list.
            PropertyInfo pf = this.Project.GetType().GetProperty(Name);
            if (pf != null) {
                return pf.GetValue(this.Project, null);
            }
            else {
                // Entries already in the Properties list are returned as stored, with no type
                // conversion.
                AGPProject.AGProperty _Prj = this.Project.Properties.Find(p => p.Id == Name);
                if (_Prj != null) {
                    return _Prj.Value;
                }
                else {
                    // Names beginning with "theme" in any letter case look up their type in the
                    // "Theme" settings group, and all other names use "Project".
                    string sGroup = !string.IsNullOrEmpty(Name) && Name.ToLowerInvariant().StartsWith("theme") ? "Theme" : "Project";

                    // The settings type only labels the cached entry; the value returned below is
                    // the raw string from the settings.
                    string sType = this.Project.Settings.LoadSettingType(sGroup, Name);

                    if (string.IsNullOrEmpty(sType))
                        sType = "String";
                    // A value found in the settings is added to Properties, so the next GetV for
                    // the same name is answered from the list and SetV updates that entry instead
                    // of creating a new one.
                    string sVal = this.Project.Settings.LoadSettingValue(@"Project", Name);
                    if (!string.IsNullOrEmpty(sVal)) {
                        _Prj = new AGPProject.AGProperty();
                        _Prj.Id = Name;
                        _Prj.Type = sType;
                        _Prj.Value = sVal;
                        this.Project.Properties.Add(_Prj);
                        return sVal;
                    }
                    else {
                        // A name found nowhere gives an empty string, never null, and nothing is
                        // added to the list.
                        return string.Empty;
                    }
                }
            }
        }
        /// <summary>
        /// Sets the Property of the Project object, or sets (or adds if not exists) the requested Property in the Project's property collection.
        /// </summary>
        /// <param name="Name">Property to set</param>
        /// <param name="Value">The value to set</param>
        /// <returns>True for success. False if failed.</returns>
        public bool SetV(string Name, object Value) {
            // SetV mirrors GetV: a real project property is written by reflection and anything
            // else goes to the Properties list through SetProperty.
            PropertyInfo pf = this.Project.GetType().GetProperty(Name);
            if (pf != null) {
                try {
                    // Convert.ChangeType brings the value to the property's declared type, so the
                    // string "5" can be stored in an int property. A value that cannot convert, or
                    // a property with no setter, throws and is reported as false.
                    pf.SetValue(this.Project, Convert.ChangeType(Value, pf.PropertyType), null);
                }
                catch (Exception) {
                    return false;
                }
            }
            else {
                // The list path does not report failure, so reaching here always returns true.
                this.SetProperty(Name, Value);
            }
            return true;
        }
        /// <summary>
        /// Checks the same two places GetV does, in the same order, but never consults the
        /// settings.
        /// </summary>
        private bool PropertyExists(string Name) {
            PropertyInfo pf = this.Project.GetType().GetProperty(Name);
            if (pf != null) return true;
            else {
                AGPProject.AGProperty _Prj = this.Project.Properties.Find(p => p.Id == Name);
                return _Prj != null;
            }
        }
        /// <summary>
        /// Infers a type label from the runtime type of a value. Only bool, int, long, float and
        /// double get their own label; everything else, null included, is "String".
        /// </summary>
        private string GetValueType(object Value) {
            if (Value is bool)
                return "Boolean";
            else if (Value is int)
                return "Integer";
            else if (Value is long)
                return "Long";
            else if (Value is float)
                return "Single";
            else if (Value is double)
                return "Double";
            else
                return "String";
        }
        /// <summary>
        /// The type stored in the settings takes priority, and the runtime type of Value is used
        /// only when the settings have none. A new entry is created with that type. An existing
        /// entry keeps its stored Type, and only its Value is rewritten after common.cData2
        /// converts it with the type found now. The project is marked dirty.
        /// </summary>
        private void SetProperty(string Name, object Value) {
            AGPProject.AGProperty _Prj = this.Project.Properties.Find(p => p.Id == Name);
            string sGroup = !string.IsNullOrEmpty(Name) && Name.ToLowerInvariant().StartsWith("theme") ? "Theme" : "Project";
            string sType = this.Project.Settings.LoadSettingType(sGroup, Name);
            if (string.IsNullOrEmpty(sType))
                sType = this.GetValueType(Value);
            if (_Prj == null) {
                _Prj = new AGPProject.AGProperty();
                _Prj.Id = Name;
                _Prj.Type = sType;
                this.Project.Properties.Add(_Prj);
            }
            _Prj.Value = common.cData2(Value, sType);
            AGPVars.IsDirty = true;
        }
        /// <summary>
        /// Same steps as SetProperty but against AGPVars.Properties_Loaded, a shared list kept
        /// apart from the project's own Properties.
        /// </summary>
        private void SetProperty_Loaded(string Name, object Value) {
            AGPProject.AGProperty _Prj = AGPVars.Properties_Loaded.Find(p => p.Id == Name);
            string sGroup = !string.IsNullOrEmpty(Name) && Name.ToLowerInvariant().StartsWith("theme") ? "Theme" : "Project";
            string sType = this.Project.Settings.LoadSettingType(sGroup, Name);
            if (string.IsNullOrEmpty(sType))
                sType = this.GetValueType(Value);
            if (_Prj == null) {
                _Prj = new AGPProject.AGProperty();
                _Prj.Id = Name;
                _Prj.Type = sType;
                AGPVars.Properties_Loaded.Add(_Prj);
            }
            _Prj.Value = common.cData2(Value, sType);
        }
        /// <summary>
        /// Passes straight through to common.LoadRegValue with the same three arguments.
        /// </summary>
        public string ReadRegValue(string sClass, string sSection, string sKey) {
            return common.LoadRegValue(sClass, sSection, sKey);
        }
        /// <summary>
        /// Builds a newline-separated log in the shared AGPVars.p_projtrace. The separator is added
        /// only when text is already present, so the first entry has no leading newline.
        /// </summary>
        public void AddTrace(string str) {
            if (AGPVars.p_projtrace != "") {
                AGPVars.p_projtrace += Environment.NewLine;
            }
            AGPVars.p_projtrace += str;
        }
        /// <summary>
        /// Replaces the global project with a new one and then applies LoadDefault. The name is set
        /// before the defaults load, and an empty or null name leaves the new project's own
        /// ProjName as it was.
        /// </summary>
        public void AddProj(string strProjName) {
            AGPVars.PROJ = new AGPProject();
            if (!string.IsNullOrEmpty(strProjName)) AGPVars.PROJ.ProjName = strProjName;
            this.LoadDefault();
        }
        /// <summary>
        /// Resets to a new empty project; unlike AddProj it does not call LoadDefault.
        /// </summary>
        public void DeleteProj() {
            AGPVars.PROJ = null;
            AGPVars.PROJ = new AGPProject();
        }
        /// <summary>
        /// Maps the wildcard "*" to sDefaultExt and returns any other extension unchanged.
        /// </summary>
        private string LoadExt(string Ext) {
            string sExt = "";
            if (Ext == "*")
                sExt = sDefaultExt;
            else
                sExt = Ext;
            return sExt;
        }
        /// <summary>
        /// Registers a view-template extension whose folder is found by
        /// common.GetCustomViewTagFolder from the XML file name. It returns false when no folder is
        /// found or when Extensions.Add does not accept the name, and in that case nothing already
        /// present under that name is changed.
        /// </summary>
        public bool AddViewTemplateExtension(string sName, string sXmlFile) {
            string sExtDir = common.GetCustomViewTagFolder(sXmlFile);
            if (string.IsNullOrEmpty(sExtDir))
                return false;
            else if (this.Extensions.Add(sName)) {
                AGPExtension _Ext = this.Extensions.Item(sName);
                _Ext.XmlFile = sXmlFile;
                _Ext.Template = this.ExtensionTemplateFile(sExtDir, sXmlFile);
                _Ext.Enabled = true;
                _Ext.IsViewTemplate = true;
                _Ext.Folder = sExtDir;
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Returns the text of the first "file" element anywhere in the extension's XML definition.
        /// A missing folder or file name, a missing file, an unreadable document or an empty
        /// element all give an empty string, because load errors are caught here.
        /// </summary>
        private string ExtensionTemplateFile(string ExtFolder, string XmlFile) {
            if (!string.IsNullOrEmpty(ExtFolder) && !string.IsNullOrEmpty(XmlFile)) {
                string fname = common.CombinePath(ExtFolder, XmlFile);
                if (File.Exists(fname)) {
                    try {
                        XmlDocument xd = new XmlDocument();
                        xd.Load(fname);
                        XmlElement root = xd.DocumentElement;
                        XmlNode node;

                        node = root.SelectSingleNode("//file");
                        if (node != null && !string.IsNullOrEmpty(node.InnerText)) return node.InnerText;
                    }
                    catch { }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Same steps as AddViewTemplateExtension, but the folder comes from
        /// common.GetCustomEditTagFolder and the extension is flagged as an edit template.
        /// </summary>
        public bool AddEditTemplateExtension(string sName, string sXmlFile) {
            string sExtDir = common.GetCustomEditTagFolder(sXmlFile);
            if (string.IsNullOrEmpty(sExtDir))
                return false;
            else if (this.Extensions.Add(sName)) {
                AGPExtension _Ext = this.Extensions.Item(sName);
                _Ext.XmlFile = sXmlFile;
                _Ext.Template = this.ExtensionTemplateFile(sExtDir, sXmlFile);
                _Ext.Enabled = true;
                _Ext.IsEditTemplate = true;
                _Ext.Folder = sExtDir;
                return true;
            }
            else
                return false;
        }
        public bool AddExtension(string sName, string sTemplate, string sXmlFile) {
            string sExtDir = common.GetExtensionFolder(sXmlFile, false);
            // With no extension folder the extension is still added, using only the given template
            // and XML name, and no definition file is read.
            if (string.IsNullOrEmpty(sExtDir)) {
                if (this.Project.AddExtension(sName)) {
                    AGPExtension ext = this.Project.ExtensionItem(sName);
                    ext.Template = sTemplate;
                    ext.XmlFile = sXmlFile;
                    ext.Enabled = true;
                }
                return false;
            }
            else if (this.Project.AddExtension(sName)) {
                AGPExtension ext = this.Project.ExtensionItem(sName);
                ext.Template = sTemplate;
                ext.Folder = sExtDir;
                ext.XmlFile = sXmlFile;
                ext.Enabled = true;
                // Values from the definition file override the arguments: a non-empty "file"
                // element replaces sTemplate, and the root's "type" attribute, "module" and
                // "version" fill the matching fields. Any failure while reading is caught, and the
                // extension stays registered with whatever was filled in before the error.
                if (!string.IsNullOrEmpty(sXmlFile)) {
                    string fname = common.CombinePath(ext.Folder, sXmlFile);
                    try {
                        XmlDocument m_oXml = new XmlDocument();
                        m_oXml.Load(fname);
                        XmlElement root = m_oXml.DocumentElement;
                        XmlNode node;
                        XmlAttribute att;

                        node = root.SelectSingleNode("//file");
                        if (node != null) if (!string.IsNullOrEmpty(node.InnerText)) ext.Template = node.InnerText;

                        att = root.Attributes["type"];
                        if (att != null) ext.Type = att.Value;

                        node = root.SelectSingleNode("//module");
                        if (node != null) if (!string.IsNullOrEmpty(node.InnerText)) ext.Module = node.InnerText;

                        node = root.SelectSingleNode("//version");
                        if (node != null) if (!string.IsNullOrEmpty(node.InnerText)) ext.Version = node.InnerText;

                        //Attributes
                        AGPExtProj extproj = ext.PROJ;
                        node = root.SelectSingleNode("//Project");
                        // Project-level attributes are loaded only when the Project node exists
                        // and its condition, as read by common.LoadNodeCondition, passes
                        // CheckCond.
                        string sCond = common.LoadNodeCondition(node);
                        if (node != null && this.CheckCond(sCond)) {
                            extproj.ExtProperties.Load(root, "//Project/Attribute", ref extproj.Properties, true);
                        }

                        //Database
                        if (this.DBCnt != 0) {
                            AGPExtDb extdb = extproj.DB;
                            node = root.SelectSingleNode("//Project/Database");
                            sCond = common.LoadNodeCondition(node);
                            if (node != null) if (this.CheckCond(sCond)) {
                                    extdb.ExtProperties.Load(root, "//Project/Database/Attribute", ref extdb.Properties, true);
                                }

                            //tables
                            node = root.SelectSingleNode("//Project/Database/Table");
                            // node now holds the Table element, and this check runs once before
                            // the loop; node is reassigned to the Field element inside the loop,
                            // so the order of these steps matters.
                            if (node != null) {
                                foreach (AGPTable tbl in this.Project.DB._Tables) {
                                    // Only tables marked as loaded get extension data; the others
                                    // are skipped.
                                    if (tbl.TblLoaded) {
                                        XmlNodeList nl = root.SelectNodes("//Project/Database/Table/Attribute");
                                        // When the definition has table attributes, a table that
                                        // AddExtendedTable rejects (failed condition or refused
                                        // add) also skips its fields through continue. When there
                                        // are no table attributes, fields are still processed.
                                        if (nl.Count > 0) {
                                            if (!this.AddExtendedTable(sName, tbl.TblName, root))
                                                continue;
                                            AGPExtTable exttbl = extdb.TableItem(tbl.TblName);
                                        }

                                        //fields
                                        node = root.SelectSingleNode("//Project/Database/Table/Field");
                                        if (node != null) {
                                            foreach (AGPField fld in tbl._Fields) {
                                                // Each field is tried one by one; AddExtendedField
                                                // checks the field condition itself, and its result
                                                // is not used here.
                                                this.AddExtendedField(sName, tbl.TblName, fld.FldName, root);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
                return true;
            }
            else {
                return false;
            }
        }
        /// <summary>
        /// Looks up the default of one attribute in the extension's XML file. The node type is
        /// matched case-insensitively to an XPath, and unknown types fall back to project
        /// attributes, so "Field" and "field" both search
        /// "//Project/Database/Table/Field/Attribute".
        /// </summary>
        public object GetExtDefault(string sExtName, string sNodeType, string sAttName) {
            string xpath = string.Empty;
            switch (sNodeType.ToLowerInvariant()) {
                case "project":
                    xpath = "//Project/Attribute";
                    break;
                case "database":
                    xpath = "//Project/Database/Attribute";
                    break;
                case "table":
                    xpath = "//Project/Database/Table/Attribute";
                    break;
                case "chart":
                    xpath = "//Project/Database/Table/Chart/Attribute";
                    break;
                case "field":
                    xpath = "//Project/Database/Table/Field/Attribute";
                    break;
                default:
                    xpath = "//Project/Attribute";
                    break;
            }
            string t = string.Empty;
            string d = string.Empty;
            AGPExtension ext = this.Project.ExtensionItem(sExtName);
            if (ext != null) {
                string fname = common.CombinePath(ext.Folder, ext.XmlFile);
                try {
                    XmlDocument m_oXml = new XmlDocument();
                    m_oXml.Load(fname);
                    XmlNodeList nodelist = m_oXml.DocumentElement.SelectNodes(xpath);
                    // Only the first Attribute whose name attribute equals sAttName exactly is
                    // used. A declared type that is missing or empty becomes "String".
                    foreach (XmlNode node in nodelist) {
                        string att = common.GetNodeAtt(node, "name");
                        if (att == sAttName) {
                            t = common.GetNodeAtt(node, "type");
                            if (string.IsNullOrEmpty(t)) t = "String";
                            d = common.GetNodeAtt(node, "default");
                            break;
                        }
                    }
                    // When no attribute matches, both the default and the type stay empty and are
                    // still passed to common.cData. A missing extension gives null, and so does an
                    // XML file that fails to load.
                    return common.cData(d, t, false);
                }
                catch {
                    return null;
                }
            }
            return null;
        }
        /// <summary>
        /// Creates the extension's project object and its property store on demand, so project
        /// attributes can be set before any definition file has been read. Only a missing extension
        /// gives false.
        /// </summary>
        public bool SetExtProjAtt(string sExtName, string sAttName, object val) {
            AGPExtension ext = this.Project.ExtensionItem(sExtName);
            if (ext != null) {
                if (ext.PROJ == null) ext.PROJ = new AGPExtProj();
                if (ext.PROJ.ExtProperties == null) ext.PROJ.ExtProperties = new AGPExtension.AGExtProperties();
                ext.PROJ.ExtProperties.SetProperty(ref ext.PROJ.Properties, sAttName, val);
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Reads ext.PROJ and its ExtProperties directly, so it relies on them having been created
        /// by AddExtension or SetExtProjAtt. An unknown extension or attribute gives null.
        /// </summary>
        public object GetExtProjAtt(string sExtName, string sAttName) {
            AGPExtension ext = this.Project.ExtensionItem(sExtName);
            if (ext != null)
                if (ext.PROJ.ExtProperties.PropertyExists(ext.PROJ.Properties, sAttName))
                    return ext.PROJ.ExtProperties.GetProperty(ext.PROJ.Properties, sAttName);
            return null;
        }
        /// <summary>
        /// Builds any missing project, database and property-store objects before writing, and
        /// takes the value as a string.
        /// </summary>
        public bool SetExtDbAtt(string sExtName, string sAttName, string val) {
            AGPExtension ext = this.Project.ExtensionItem(sExtName);
            if (ext != null) {
                if (ext.PROJ == null) ext.PROJ = new AGPExtProj();
                if (ext.PROJ.DB == null) ext.PROJ.DB = new AGPExtDb();
                if (ext.PROJ.DB.ExtProperties == null) ext.PROJ.DB.ExtProperties = new AGPExtension.AGExtProperties();
                ext.PROJ.DB.ExtProperties.SetProperty(ref ext.PROJ.DB.Properties, sAttName, val);
                return true;
            }
            else
                return false;
        }
        public object GetExtDbAtt(string sExtName, string sAttName) {
            AGPExtension ext = this.Project.ExtensionItem(sExtName);
            if (ext != null)
                if (ext.PROJ.DB.ExtProperties.PropertyExists(ext.PROJ.DB.Properties, sAttName))
                    return ext.PROJ.DB.ExtProperties.GetProperty(ext.PROJ.DB.Properties, sAttName);
            return null;
        }
        /// <summary>
        /// The table must exist in the project database. If the extension has no entry for it yet,
        /// the definition file is read and AddExtendedTable tries to create one, which also checks
        /// the table condition. The value is written only when the extension table exists
        /// afterwards, so a table that fails its condition returns false.
        /// </summary>
        public bool SetExtTblAtt(string sExtName, string sTblName, string sAttName, object val) {
            AGPTable tbl = this.Project.DB.TableItem(sTblName);
            if (tbl == null)
                return false;
            else {
                AGPExtension ext = this.Project.ExtensionItem(sExtName);
                if (ext != null) {
                    if (ext.PROJ == null) ext.PROJ = new AGPExtProj();
                    if (ext.PROJ.DB == null) ext.PROJ.DB = new AGPExtDb();
                    AGPExtDb extdb = ext.PROJ.DB;
                    if (!extdb.TableExist(sTblName)) {
                        //load xml definitions
                        string fname = common.CombinePath(ext.Folder, ext.XmlFile);
                        // Errors reading the definition file are caught here; the lookup below
                        // then decides the result.
                        try {
                            XmlDocument m_oXml = new XmlDocument();
                            m_oXml.Load(fname);
                            XmlNode root = m_oXml.DocumentElement;
                            this.AddExtendedTable(sExtName, sTblName, root);
                        }
                        catch { }
                    }
                    AGPExtTable exttbl = extdb.TableItem(sTblName);
                    if (exttbl != null) {
                        exttbl.ExtProperties.SetProperty(ref exttbl.Properties, sAttName, val);
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Returns null for an unknown table, an unknown extension, or a table the extension has no
        /// entry for. Unlike the setter it never reads the definition file.
        /// </summary>
        public object GetExtTblAtt(string sExtName, string sTblName, string sAttName) {
            AGPTable tbl = this.Project.DB.TableItem(sTblName);
            if (tbl == null)
                return null;
            else {
                AGPExtension ext = this.Project.ExtensionItem(sExtName);
                if (ext != null)
                    if (ext.PROJ.DB.TableExist(sTblName))
                        return ext.PROJ.DB.TableItem(sTblName).ExtProperties.GetProperty(ext.PROJ.DB.TableItem(sTblName).Properties, sAttName);
                return null;
            }
        }
        /// <summary>
        /// Works like SetExtTblAtt one level deeper. The project table and field must both exist,
        /// and the extension table and then the extension field are created from the definition
        /// file on demand, each under its own condition. The value is written only when the
        /// extension field exists at the end.
        /// </summary>
        public bool SetExtFldAtt(string sExtName, string sTblName, string sFldName, string sAttName, object val) {
            AGPTable tbl = this.Project.DB.TableItem(sTblName);
            if (tbl == null)
                return false;
            else {
                AGPField fld = tbl.FieldItem(sFldName);
                if (fld == null)
                    return false;
                else {
                    AGPExtension ext = this.Project.ExtensionItem(sExtName);
                    if (ext != null) {
                        if (ext.PROJ == null) ext.PROJ = new AGPExtProj();
                        if (ext.PROJ.DB == null) ext.PROJ.DB = new AGPExtDb();
                        AGPExtDb extdb = ext.PROJ.DB;
                        if (!extdb.TableExist(sTblName)) {
                            //load xml definitions
                            string fname = common.CombinePath(ext.Folder, ext.XmlFile);
                            try {
                                XmlDocument m_oXml = new XmlDocument();
                                m_oXml.Load(fname);
                                XmlNode root = m_oXml.DocumentElement;
                                this.AddExtendedTable(sExtName, sTblName, root);
                            }
                            catch { }
                        }
                        AGPExtTable exttbl = extdb.TableItem(sTblName);
                        if (exttbl != null) {
                            // The extension field entry is created only after the extension table
                            // exists, since AddExtendedField needs its table entry.
                            if (!exttbl.FieldExist(sFldName)) {
                                //load xml definitions
                                string fname = common.CombinePath(ext.Folder, ext.XmlFile);
                                try {
                                    XmlDocument m_oXml = new XmlDocument();
                                    m_oXml.Load(fname);
                                    XmlNode root = m_oXml.DocumentElement;
                                    this.AddExtendedField(sExtName, sTblName, sFldName, root);
                                }
                                catch { }
                            }
                            AGPExtField extfld = exttbl.FieldItem(sFldName);
                            if (extfld != null) {
                                extfld.ExtProperties.SetProperty(ref extfld.Properties, sAttName, val);
                                return true;
                            }
                        }
                    }
                    return false;
                }
            }
        }
        /// <summary>
        /// Walks project table, project field, extension, extension table and extension field in
        /// turn, and gives null when any link is missing; it never creates entries.
        /// </summary>
        public object GetExtFldAtt(string sExtName, string sTblName, string sFldName, string sAttName) {
            AGPTable tbl = this.Project.DB.TableItem(sTblName);
            if (tbl == null)
                return null;
            else {
                AGPField fld = tbl.FieldItem(sFldName);
                if (fld == null)
                    return null;
                else {
                    AGPExtension ext = this.Project.ExtensionItem(sExtName);
                    if (ext != null)
                        if (ext.PROJ.DB.TableExist(sTblName))
                            if (ext.PROJ.DB.TableItem(sTblName).FieldExist(sFldName))
                                return ext.PROJ.DB.TableItem(sTblName).FieldItem(sFldName).ExtProperties.GetProperty(ext.PROJ.DB.TableItem(sTblName).FieldItem(sFldName).Properties, sAttName);
                    return null;
                }
            }
        }
        /// <summary>
        /// Creates one extension table entry and fills its attributes from the definition file.
        /// Null is returned at no point; instead false comes back for an unknown extension or
        /// table, for a failed table condition, or when ext.PROJ.DB.AddTable refuses the name.
        /// </summary>
        private bool AddExtendedTable(string sExtName, string sTblName, XmlNode root) {
            AGPExtension ext = this.Project.ExtensionItem(sExtName);
            if (ext == null) return false;

            AGPTable tbl = this.Project.DB.TableItem(sTblName);
            if (tbl == null) return false;

            //Check Conditions
            XmlNode node = root.SelectSingleNode("//Project/Database/Table");
            string sCond = common.LoadNodeCondition(node);
            // The table is made the current item before CheckCond runs, so the condition is
            // checked against this table. Without this step it would see whichever table was
            // selected last.
            this.Project.DB.SetTableItem(tbl.TblName);
            if (!this.CheckCond(sCond)) {
                return false;
            }

            if (!ext.PROJ.DB.AddTable(sTblName)) return false;

            {
                AGPExtTable exttbl = ext.PROJ.DB.TableItem(tbl.TblName);
                exttbl.ExtProperties.Load(root, "//Project/Database/Table/Attribute", ref exttbl.Properties, true);
                return true;
            }
        }
        /// <summary>
        /// Creates one extension field entry, under the extension table, and fills its attributes.
        /// It returns false for an unknown extension, table or field, for a failed field condition,
        /// or when adding the table or the field is refused.
        /// </summary>
        private bool AddExtendedField(string sExtName, string sTblName, string sFldName, XmlNode root) {
            AGPExtension ext = this.Project.ExtensionItem(sExtName);
            if (ext == null) return false;

            AGPTable tbl = this.Project.DB.TableItem(sTblName);
            if (tbl == null) return false;

            AGPField fld = tbl.FieldItem(sFldName);
            if (fld == null) return false;

            //Check Conditions
            XmlNode node = root.SelectSingleNode("//Project/Database/Table/Field");
            string sCond = common.LoadNodeCondition(node);
            // Both the current table and its current field are selected before CheckCond, so a
            // field condition sees this field of this table.
            this.Project.DB.SetTableItem(tbl.TblName);
            tbl.SetFieldItem(fld.FldName);
            if (!this.CheckCond(sCond)) {
                return false;
            }


            if (!ext.PROJ.DB.AddTable(sTblName)) return false;

            {
                AGPExtTable exttbl = ext.PROJ.DB.TableItem(sTblName);
                if (!exttbl.AddField(sFldName)) return false;

                AGPExtField extfld = exttbl.FieldItem(sFldName);
                extfld.ExtProperties.Load(root, "//Project/Database/Table/Field/Attribute", ref extfld.Properties, true);
                return true;
            }
        }
        /// <summary>
        /// Passes straight through to the project and returns its result.
        /// </summary>
        public bool DeleteExtension(string sName) {
            return this.Project.DeleteExtension(sName);
        }
        /// <summary>
        /// The pair is added only when both names are non-empty, yet the method always returns
        /// true, so callers can't tell a skipped call from an added link.
        /// </summary>
        public bool AddMasterDetail(string sMasterTable, string sDetailTable) {
            if (!string.IsNullOrEmpty(sMasterTable) && !string.IsNullOrEmpty(sDetailTable)) {
                this.Project.AddMasterDetail(sMasterTable, sDetailTable);
            }
            return true;
        }
        /// <summary>
        /// A relation is added only when all four names are non-empty and the master/detail pair
        /// already exists; otherwise the call does nothing and still returns true.
        /// </summary>
        public bool AddMasterDetailRelation(string sMasterTable, string sDetailTable, string sMasterField, string sDetailField) {
            if (!string.IsNullOrEmpty(sMasterTable) && !string.IsNullOrEmpty(sDetailTable) && !string.IsNullOrEmpty(sMasterField) && !string.IsNullOrEmpty(sDetailField)) {
                if (this.Project.MasterDetailExist(sMasterTable, sDetailTable)) {
                    this.Project.MasterDetailItem(sMasterTable, sDetailTable).AddRelation(sMasterField, sDetailField);
                }
            }
            return true;
        }
        /// <summary>
        /// Skips empty names and always returns true, as AddMasterDetail does.
        /// </summary>
        public bool DeleteMasterDetail(string sMasterTable, string sDetailTable) {
            if (!string.IsNullOrEmpty(sMasterTable) && !string.IsNullOrEmpty(sDetailTable)) {
                this.Project.DeleteMasterDetail(sMasterTable, sDetailTable);
            }
            return true;
        }
        /// <summary>
        /// Removes a relation only from an existing pair with all four names given, and always
        /// returns true.
        /// </summary>
        public bool DeleteMasterDetailRelation(string sMasterTable, string sDetailTable, string sMasterField, string sDetailField) {
            if (!string.IsNullOrEmpty(sMasterTable) && !string.IsNullOrEmpty(sDetailTable) && !string.IsNullOrEmpty(sMasterField) && !string.IsNullOrEmpty(sDetailField)) {
                if (this.Project.MasterDetailExist(sMasterTable, sDetailTable)) {
                    this.Project.MasterDetailItem(sMasterTable, sDetailTable).DeleteRelation(sMasterField, sDetailField);
                }
            }
            return true;
        }
        /// <summary>
        /// A script is identified by the six key values together. The code is stored only when
        /// AddScript accepts the key, so an existing script is not overwritten here;
        /// UpdateCustomScript does that.
        /// </summary>
        public bool AddCustomScript(string sScriptType, string sCodeType, string sName, string sCtrlID, string sL1Key, string sL2Key, string sCode) {
            if (this.Project.AddScript(sScriptType, sCodeType, sName, sCtrlID, sL1Key, sL2Key)) {
                this.Project.ScriptItem(sScriptType, sCodeType, sName, sCtrlID, sL1Key, sL2Key).ScriptCode = sCode;
                return true;
            }
            else {
                return false;
            }
        }
        /// <summary>
        /// An unknown key gives an empty string, not null.
        /// </summary>
        public string GetCustomScript(string sScriptType, string sCodeType, string sName, string sCtrlID, string sL1Key, string sL2Key) {
            if (this.Project.ScriptExist(sScriptType, sCodeType, sName, sCtrlID, sL1Key, sL2Key)) {
                return this.Project.ScriptItem(sScriptType, sCodeType, sName, sCtrlID, sL1Key, sL2Key).ScriptCode;
            }
            else {
                return string.Empty;
            }
        }
        /// <summary>
        /// Changes only an existing script and returns false instead of creating a new one.
        /// </summary>
        public bool UpdateCustomScript(string sScriptType, string sCodeType, string sName, string sCtrlID, string sL1Key, string sL2Key, string sCode) {
            if (this.Project.ScriptExist(sScriptType, sCodeType, sName, sCtrlID, sL1Key, sL2Key)) {
                this.Project.ScriptItem(sScriptType, sCodeType, sName, sCtrlID, sL1Key, sL2Key).ScriptCode = sCode;
                return true;
            }
            else {
                return false;
            }
        }
        /// <summary>
        /// Passes straight through to the project and returns its result.
        /// </summary>
        public bool DeleteCustomScript(string sScriptType, string sCodeType, string sName, string sCtrlID, string sL1Key, string sL2Key) {
            return this.Project.DeleteScript(sScriptType, sCodeType, sName, sCtrlID, sL1Key, sL2Key);
        }
        /// <summary>
        /// Reads from the project's CodeBase, which is looked up by type, code type and name only,
        /// separate from the per-control custom scripts.
        /// </summary>
        public string LoadCodeBase(string sScriptType, string sCodeType, string sName) {
            return this.Project.CodeBase.CodeSource(sScriptType, sCodeType, sName);
        }
        public bool CodeBaseExist(string sScriptType, string sCodeType, string sName) {
            return this.Project.CodeBase.CodeExist(sScriptType, sCodeType, sName);
        }
        /// <summary>
        /// Gives the same result as GetCustomScript, but finds the script by a null check on
        /// ScriptItem instead of calling ScriptExist first.
        /// </summary>
        public string LoadCustomScriptCode(string sScriptType, string sCodeType, string sName, string sCtrlID, string sL1Key, string sL2Key) {
            AGPCustomScript script = this.Project.ScriptItem(sScriptType, sCodeType, sName, sCtrlID, sL1Key, sL2Key);
            if (script != null)
                return script.ScriptCode;
            else
                return string.Empty;
        }
        /// <summary>
        /// Loads the single main database. A second call while DBCnt is nonzero only sets ProjErr.
        /// Results are reported through ProjErr, which is empty on success.
        /// </summary>
        public void LoadDB(string sDbName, string sDbType, string sPath, string sPhyPath, bool bUseServerMapPath, string sConnStr, string sSchema, string sHost, string sPort, string sUID, string sPwd, string sSID, string sMethod, string sUrl, string sEncoding, string sSslCaCert, string sSslCert, string sSslCipherList, string sSslKey, string sSslMode) {
            if (this.DBCnt != 0) {
                this.Project.ProjErr = "Database already loaded.";
                return;
            }
            string sLocalDB = string.Empty;
            // Server types need a database name, and Access and SQLite need a physical path. For
            // file databases the local name is what common.GetFileNameWithoutExtension returns for
            // that path.
            switch (sDbType.ToUpperInvariant()) {
                case "MYSQL":
                case "POSTGRESQL":
                case "ORACLE":
                    if (string.IsNullOrEmpty(sDbName)) {
                        this.Project.ProjErr = "Invalid DBName specified.";
                        return;
                    }
                    break;
                case "ACCESS":
                    if (string.IsNullOrEmpty(sPhyPath)) {
                        this.Project.ProjErr = "Invalid database path.";
                        return;
                    }
                    sLocalDB = common.GetFileNameWithoutExtension(sPhyPath);
                    break;
                case "SQLITE":
                    if (string.IsNullOrEmpty(sPhyPath)) {
                        this.Project.ProjErr = "Invalid database path.";
                        return;
                    }
                    sLocalDB = common.GetFileNameWithoutExtension(sPhyPath);
                    break;
                case "ODBC":
                    sLocalDB = string.IsNullOrEmpty(sDbName) ? "ODBC" : sDbName;
                    // A connection string is built only when none was given; with name "Sales",
                    // user "u" and password "p" it becomes "dsn=Sales;uid=u;pwd=p".
                    if (string.IsNullOrEmpty(sConnStr)) sConnStr = "dsn=" + sDbName + ";uid=" + sUID + ";pwd=" + sPwd;
                    break;
                default:
                    // Any other type uses the given name, or "DB" when the name is empty.
                    sLocalDB = string.IsNullOrEmpty(sDbName) ? "DB" : sDbName;
                    break;
            }
            // The main database always has the id "DB". Name and type are set before LoadDb, so
            // they are in place while it runs.
            string sDB = "DB";
            this.Project.DB.DBID = sDB;
            this.Project.DB.DBName = sLocalDB;
            this.Project.DB.DBType = sDbType;
            this.Project.XMLEncoding = sEncoding;
            int i = this.Project.DB.LoadDb(sDbName, sDbType, sPath, sPhyPath, bUseServerMapPath, sConnStr, sSchema, sHost, sPort, sUID, sPwd, sSID, sMethod, sUrl, sEncoding, "", "", sSslCaCert, sSslCert, sSslCipherList, sSslKey, sSslMode);
            // A nonzero result clears the id and name, which brings DBCnt back to 0 so another
            // load can be tried. An error already set during loading is kept, and the general
            // message is used only when none was set.
            if (i != 0) {
                this.Project.DB.DBID = "";
                this.Project.DB.DBName = "";
                if (string.IsNullOrEmpty(this.Project.ProjErr)) this.Project.ProjErr = "Load Database failed.";
            }
            else {
                // Menus are synced only after a successful load, and then any error from earlier
                // attempts is cleared.
                this.SyncMenu();
                this.Project.ProjErr = string.Empty;
            }
        }
        /// <summary>
        /// Adds a linked database and returns its local id, or an empty string on failure. ProjErr
        /// is cleared first because success of AddLinkDb is judged only by whether it leaves an
        /// error text behind.
        /// </summary>
        public string LoadLinkDB(string sDbName, string sDbType, string sPath, string sPhyPath, bool bDBUseServerMapPath, string sConnStr, string sSchema, string sHost, string sPort, string sUID, string sPwd, string sSID, string sMethod, string sUrl, string sEncoding, string sSslCaCert = "", string sSslCert = "", string sSslCipherList = "", string sSslKey = "", string sSslMode = "") {
            this.Project.ProjErr = string.Empty;
            string sLocalDB = sDbName;
            // The local id is the name up to its first dot, so "sales.db" becomes "sales". It is
            // then passed through AGPVars.strfieldName and GetDBID before it is used as the key of
            // the link entry.
            if (sLocalDB.IndexOf(".") >= 0) sLocalDB = sLocalDB.Substring(0, sLocalDB.IndexOf("."));
            sLocalDB = AGPVars.strfieldName(sLocalDB, string.Empty);
            sLocalDB = this.GetDBID(sLocalDB);
            this.Project.AddLinkDb(sLocalDB);
            if (!string.IsNullOrEmpty(this.Project.ProjErr)) {
                this.Project.ProjErr = "Add link database " + sLocalDB + " failed";
                return string.Empty;
            }
            AGPLinkDatabase linkdb = this.Project.LinkDBItem(sLocalDB);
            linkdb.DBName = sDbName;
            linkdb.DBVar = sLocalDB;
            // For an ODBC link the connection string is always rebuilt from the DSN and
            // credentials, and "ODBC" is used as the DSN when no name is given.
            if (sDbType == "ODBC") {
                if (string.IsNullOrEmpty(sDbName)) sDbName = "ODBC";
                sConnStr = "dsn=" + sDbName + ";uid=" + sUID + ";pwd=" + sPwd;
            }
            // The schema is loaded into a temporary AGPDatabase, and only its properties are kept,
            // copied onto the link entry.
            AGPDatabase db = new AGPDatabase();
            int i = db.LoadDb(sDbName, sDbType, sPath, sPhyPath, bDBUseServerMapPath, sConnStr, sSchema, sHost, sPort, sUID, sPwd, sSID, sMethod, sUrl, sEncoding, "@", "@", sSslCaCert, sSslCert, sSslCipherList, sSslKey, sSslMode);
            if (i == 0) {
                this.CopyLinkDBPrps(db, ref linkdb);
            }
            else {
                // On failure the link entry added above is removed again, so a failed load leaves
                // no link behind, and any error text already set is kept.
                if (string.IsNullOrEmpty(this.Project.ProjErr)) this.Project.ProjErr = "Load link database " + sLocalDB + " failed";
                this.Project.DeleteLinkDb(sLocalDB);
            }
            db = null;
            return i == 0 ? sLocalDB : string.Empty;
        }
        /// <summary>
        /// Copies by reflection each public property of the loaded database onto the link entry
        /// when a property of the same name exists there and can be written. Names in
        /// AGPVars.LinkDbCopyExceptionList and names ending in "_Serialized" are skipped, and a
        /// null value is not copied, so the link entry keeps what it had.
        /// </summary>
        private void CopyLinkDBPrps(AGPDatabase db, ref AGPLinkDatabase linkdb) {
            PropertyInfo[] props = db.GetType().GetProperties();
            foreach (PropertyInfo pf in props) {
                if (new List<string>(AGPVars.LinkDbCopyExceptionList).Contains(pf.Name) || pf.Name.EndsWith("_Serialized")) continue;
                PropertyInfo o = linkdb.GetType().GetProperty(pf.Name);
                if (o != null)
                    if (o.CanWrite) {
                        var sVal = pf.GetValue(db, null);
                        if (sVal != null) o.SetValue(linkdb, sVal, null);
                    }
            }
        }
    }
}
