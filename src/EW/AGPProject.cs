/*
 * The project: its settings, the main database, linked databases, menus, master/detail links,
 * custom scripts, language phrases, locale overrides and app settings. Save writes it with
 * XmlSerializer as one "Project" element: the settings are its attributes, the lists are child
 * elements (Database, LinkDatabase, Menu, MasterDetail, CustomScript, ...), and the named
 * settings that have no property of their own (Properties) are one JSON array in a CDATA
 * "Properties" element. The Git remote and its credentials are encrypted in the file through
 * common.EncryptField/DecryptField. Settings setters mark the project dirty (AGPVars.IsDirty).
 * Schemas read for a sync, caches, errors, commits and the language files loaded for a run are
 * kept in memory only. The control and extension members are in AGPProject.Controls.cs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace EW
{
    [Serializable()]
    [XmlRoot("Project")]
    public partial class AGPProject
    {
        public AGPProject()
        {
            Language = new AGPLanguage(this);
        }


        /// <summary>
        /// A named setting with no property of its own, e.g. AppName. Type is String, Boolean
        /// (Value "1"/"0"), Integer, Long, Single or Double.
        /// </summary>
        public class AGProperty
        {
            public string Id { get; set; } = string.Empty;
            public string Type { get; set; } = "String";
            public object Value { get; set; }
        }

        //------------ Settings ------------------------------------

        private string _ProjID = string.Empty, _ProjName = string.Empty, _ProjVar = string.Empty, _Version = AGPVars.ProductFullVersion;
        private string _Template = string.Empty, _Destination = string.Empty, _AppRootFolder = string.Empty, _UserFileFolder = string.Empty, _XMLEncoding = string.Empty;
        private string _OutputNameType = string.Empty, _OutputNameExt = string.Empty;
        private string _LanguageFiles = string.Empty, _DefaultLanguageFile = string.Empty, _DefaultLanguage = string.Empty;
        private string _SecTbl = string.Empty, _SecLoginIDFld = string.Empty, _SecPasswdFld = string.Empty, _SecEmailFld = string.Empty;
        private string _GitRemoteUrl = string.Empty, _GitUserName = string.Empty, _GitPassword = string.Empty;
        private bool _MultiLanguage, _OutputNameLCase, _AutoSync = true, _AutoBrowse, _DynamicLoadDB, _RemoteData;
        private int _PagerStyle = 2;

        [XmlAttribute]
        public string ProjID { get { return _ProjID; } set { _ProjID = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// Setting the name also sets ProjVar to its variable form ("My App" gives "My_App").
        /// </summary>
        [XmlAttribute]
        public string ProjName { get { return _ProjName; } set { _ProjName = AGPVars.Dirty(value ?? string.Empty); _ProjVar = AGPVars.strfieldName(_ProjName, string.Empty); } }
        [XmlAttribute]
        public string ProjVar { get { return _ProjVar; } set { _ProjVar = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// Product version the project was saved with; a new project has the current one. Setting
        /// it does not mark the project dirty, as Load raises it in memory only.
        /// </summary>
        [XmlAttribute]
        public string Version { get { return _Version; } set { _Version = value ?? string.Empty; } }
        [XmlAttribute]
        public string Template { get { return _Template; } set { _Template = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string Destination { get { return _Destination; } set { _Destination = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string AppRootFolder { get { return _AppRootFolder; } set { _AppRootFolder = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string UserFileFolder { get { return _UserFileFolder; } set { _UserFileFolder = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string XMLEncoding { get { return _XMLEncoding; } set { _XMLEncoding = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// Output file naming: "prefix", "infix" or other, with OutputNameExt as the added text.
        /// </summary>
        [XmlAttribute]
        public string OutputNameType { get { return _OutputNameType; } set { _OutputNameType = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string OutputNameExt { get { return _OutputNameExt; } set { _OutputNameExt = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public bool OutputNameLCase { get { return _OutputNameLCase; } set { _OutputNameLCase = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public bool MultiLanguage { get { return _MultiLanguage; } set { _MultiLanguage = AGPVars.Dirty(value); } }
        /// <summary>
        /// Comma-separated language file names used when MultiLanguage is on.
        /// </summary>
        [XmlAttribute]
        public string LanguageFiles { get { return _LanguageFiles; } set { _LanguageFiles = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string DefaultLanguageFile { get { return _DefaultLanguageFile; } set { _DefaultLanguageFile = AGPVars.Dirty(value ?? string.Empty); } }
        /// <summary>
        /// Id of the default language file, set by GenCheck.
        /// </summary>
        [XmlAttribute]
        public string DefaultLanguage { get { return _DefaultLanguage; } set { _DefaultLanguage = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public bool AutoSync { get { return _AutoSync; } set { _AutoSync = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public bool AutoBrowse { get { return _AutoBrowse; } set { _AutoBrowse = AGPVars.Dirty(value); } }
        /// <summary>
        /// Tables are read without fields at first and loaded one by one (LoadTable).
        /// </summary>
        [XmlAttribute]
        public bool DynamicLoadDB { get { return _DynamicLoadDB; } set { _DynamicLoadDB = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public bool RemoteData { get { return _RemoteData; } set { _RemoteData = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public int PagerStyle { get { return _PagerStyle; } set { _PagerStyle = AGPVars.Dirty(value); } }
        [XmlAttribute]
        public string SecTbl { get { return _SecTbl; } set { _SecTbl = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string SecLoginIDFld { get { return _SecLoginIDFld; } set { _SecLoginIDFld = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string SecPasswdFld { get { return _SecPasswdFld; } set { _SecPasswdFld = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlAttribute]
        public string SecEmailFld { get { return _SecEmailFld; } set { _SecEmailFld = AGPVars.Dirty(value ?? string.Empty); } }

        /// <summary>
        /// Team remote (http or https) and its credentials, in plain text in memory. The file holds
        /// them encrypted with the team key when one is set (the *_Serialized forms).
        /// </summary>
        [XmlIgnore]
        public string GitRemoteUrl { get { return _GitRemoteUrl; } set { _GitRemoteUrl = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlIgnore]
        [JsonIgnore]
        public string GitUserName { get { return _GitUserName; } set { _GitUserName = AGPVars.Dirty(value ?? string.Empty); } }
        [XmlIgnore]
        [JsonIgnore]
        public string GitPassword { get { return _GitPassword; } set { _GitPassword = AGPVars.Dirty(value ?? string.Empty); } }
        [JsonIgnore]
        [XmlAttribute("GitRemoteUrl")]
        public string GitRemoteUrl_Serialized { get { return common.EncryptField(GitRemoteUrl); } set { GitRemoteUrl = common.DecryptField(value); } }
        [JsonIgnore]
        [XmlAttribute("GitUserName")]
        public string GitUserName_Serialized { get { return common.EncryptField(GitUserName); } set { GitUserName = common.DecryptField(value); } }
        [JsonIgnore]
        [XmlAttribute("GitPassword")]
        public string GitPassword_Serialized { get { return common.EncryptField(GitPassword); } set { GitPassword = common.DecryptField(value); } }

        /// <summary>
        /// Named settings without a property (GetV/SetV). A field, as callers pass it by ref.
        /// </summary>
        [XmlIgnore]
        public List<AGProperty> Properties = new List<AGProperty>();

        /// <summary>
        /// Properties as a JSON array in a CDATA section. Values get their Type back on load.
        /// </summary>
        [JsonIgnore]
        [XmlElement("Properties")]
        public XmlCDataSection Properties_Serialized
        {
            get { return new XmlDocument().CreateCDataSection(JsonConvert.SerializeObject(Properties)); }
            set
            {
                Properties = JsonConvert.DeserializeObject<List<AGProperty>>(string.IsNullOrEmpty(value?.Value) ? "[]" : value.Value) ?? new List<AGProperty>();
                foreach (AGProperty p in Properties)
                    p.Value = common.cData2(p.Value, p.Type ?? "String");
            }
        }

        /// <summary>
        /// Types and default values of the known settings.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public AGSettings Settings { get; } = new AGSettings();

        //------------ Run-time state (not saved) -----------------

        [XmlIgnore]
        [JsonIgnore]
        public string ProjErr { get; set; } = string.Empty;
        /// <summary>
        /// Id of the database the last load error belongs to.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public string ProjErrDb { get; set; } = string.Empty;
        [XmlIgnore]
        [JsonIgnore]
        public bool Cancelled { get; set; }
        /// <summary>
        /// Path of the last schema sync log, empty when none was written.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public string SyncLog { get; set; } = string.Empty;
        /// <summary>
        /// Ids of the languages generated and their files as a JSON object, set by GenCheck.
        /// </summary>
        [XmlIgnore]
        public string LanguageIds { get; set; } = string.Empty;
        [XmlIgnore]
        public string LanguageJson { get; set; } = string.Empty;
        [XmlIgnore]
        [JsonIgnore]
        public AGPLanguage Language { get; private set; }
        [XmlIgnore]
        [JsonIgnore]
        public AGCodeBase CodeBase { get; } = new AGCodeBase();
        /// <summary>
        /// Generation cache of the current template, created for each run.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public AGPCache GenCache { get; set; }
        /// <summary>
        /// File extension of the per-control cache files in GenCache.CacheFolder.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public string GenCacheExt { get; set; } = "js";
        [XmlIgnore]
        [JsonIgnore]
        public AGPCache FileCache { get; set; }
        /// <summary>
        /// Schemas read from a database for one sync or load; null outside it.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public AGPDatabase DBSchema { get; set; }
        [XmlIgnore]
        [JsonIgnore]
        public AGPDatabase CustomViewSchema { get; set; }
        [XmlIgnore]
        [JsonIgnore]
        public AGPDatabase LinkDBSchema { get; set; }
        /// <summary>
        /// Commits of the project file, filled by GetProjectCommits.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public List<AGProjectCommit> _ProjectCommits = new List<AGProjectCommit>();
        [XmlIgnore]
        [JsonIgnore]
        public int CommitCount { get { return _ProjectCommits.Count; } }

        //------------ Databases ---------------------------------

        [XmlElement("Database")]
        public AGPDatabase DB { get; set; } = new AGPDatabase();

        [XmlElement("LinkDatabase")]
        public List<AGPLinkDatabase> LinkDBs = new List<AGPLinkDatabase>();

        [XmlIgnore]
        [JsonIgnore]
        public AGPLinkDatabases LINKDBS { get { return new AGPLinkDatabases(this); } }

        /// <summary>
        /// Adds an empty link database with the id. An empty or used id sets ProjErr instead.
        /// </summary>
        public bool AddLinkDb(string DBID)
        {
            if (string.IsNullOrEmpty(DBID) || LinkDBExist(DBID))
            {
                ProjErr = "Link database '" + DBID + "' already exists.";
                return false;
            }
            LinkDBs.Add(new AGPLinkDatabase { DBID = DBID, DBSeq = LinkDBs.Count + 1 });
            return true;
        }

        public bool LinkDBExist(string DBID)
        {
            return LinkDBs.Exists(d => d.DBID == DBID);
        }

        public AGPLinkDatabase LinkDBItem(string DBID)
        {
            return LinkDBs.Find(d => d.DBID == DBID);
        }

        /// <summary>
        /// Removes the link database (not its tables) and numbers the rest from 1.
        /// </summary>
        public bool DeleteLinkDb(string DBID)
        {
            if (LinkDBs.RemoveAll(d => d.DBID == DBID) == 0) return false;
            for (int i = 0; i < LinkDBs.Count; i++)
                LinkDBs[i].DBSeq = i + 1;
            AGPVars.IsDirty = true;
            return true;
        }

        //------------ Master/detail -------------------------------

        [XmlElement("MasterDetail")]
        public List<AGPMasterDetail> MasterDetails = new List<AGPMasterDetail>();

        /// <summary>
        /// False for an empty name or a pair already there; a new pair gets the next Seq.
        /// </summary>
        public bool AddMasterDetail(string MasterTable, string DetailTable)
        {
            if (string.IsNullOrEmpty(MasterTable) || string.IsNullOrEmpty(DetailTable) || MasterDetailExist(MasterTable, DetailTable)) return false;
            MasterDetails.Add(new AGPMasterDetail { MasterTable = MasterTable, DetailTable = DetailTable, Seq = MasterDetails.Count + 1 });
            AGPVars.IsDirty = true;
            return true;
        }

        public bool MasterDetailExist(string MasterTable, string DetailTable)
        {
            return MasterDetailItem(MasterTable, DetailTable) != null;
        }

        public AGPMasterDetail MasterDetailItem(string MasterTable, string DetailTable)
        {
            return MasterDetails.Find(m => m.MasterTable == MasterTable && m.DetailTable == DetailTable);
        }

        public bool DeleteMasterDetail(string MasterTable, string DetailTable)
        {
            if (MasterDetails.RemoveAll(m => m.MasterTable == MasterTable && m.DetailTable == DetailTable) == 0) return false;
            CheckMasterDetailSequence();
            AGPVars.IsDirty = true;
            return true;
        }

        /// <summary>
        /// Orders the master/details by Seq and numbers them again from 1, closing gaps and
        /// repeats left by added or removed entries.
        /// </summary>
        public void CheckMasterDetailSequence()
        {
            MasterDetails = MasterDetails.OrderBy(m => m.Seq).ToList();
            for (int i = 0; i < MasterDetails.Count; i++)
                MasterDetails[i].Seq = i + 1;
        }

        //------------ Custom scripts ------------------------------

        [XmlElement("CustomScript")]
        public List<AGPCustomScript> CustomScripts = new List<AGPCustomScript>();

        /// <summary>
        /// False when a script with the same six keys exists; a new script gets the next Seq.
        /// </summary>
        public bool AddScript(string ScriptType, string CodeType, string Name, string CtrlID, string L1Key, string L2Key)
        {
            if (ScriptExist(ScriptType, CodeType, Name, CtrlID, L1Key, L2Key)) return false;
            CustomScripts.Add(new AGPCustomScript { ScriptType = ScriptType, ScriptCodeType = CodeType, ScriptName = Name, ScriptCtrlID = CtrlID, ScriptL1Key = L1Key, ScriptL2Key = L2Key, Seq = CustomScripts.Count + 1 });
            AGPVars.IsDirty = true;
            return true;
        }

        public bool ScriptExist(string ScriptType, string CodeType, string Name, string CtrlID, string L1Key, string L2Key)
        {
            return ScriptItem(ScriptType, CodeType, Name, CtrlID, L1Key, L2Key) != null;
        }

        /// <summary>
        /// Null keys count as empty.
        /// </summary>
        public AGPCustomScript ScriptItem(string ScriptType, string CodeType, string Name, string CtrlID, string L1Key, string L2Key)
        {
            return CustomScripts.Find(s => s.ScriptType == (ScriptType ?? string.Empty) && s.ScriptCodeType == (CodeType ?? string.Empty) && s.ScriptName == (Name ?? string.Empty)
                && s.ScriptCtrlID == (CtrlID ?? string.Empty) && s.ScriptL1Key == (L1Key ?? string.Empty) && s.ScriptL2Key == (L2Key ?? string.Empty));
        }

        /// <summary>
        /// Removes the script and numbers the rest from 1.
        /// </summary>
        public bool DeleteScript(string ScriptType, string CodeType, string Name, string CtrlID, string L1Key, string L2Key)
        {
            AGPCustomScript s = ScriptItem(ScriptType, CodeType, Name, CtrlID, L1Key, L2Key);
            if (s == null) return false;
            CustomScripts.Remove(s);
            for (int i = 0; i < CustomScripts.Count; i++)
                CustomScripts[i].Seq = i + 1;
            AGPVars.IsDirty = true;
            return true;
        }

        //------------ Languages, locales, app settings ---------------

        [XmlElement("ProjectPhrase")]
        public List<AGPLanguage.AGProjectPhrase> ProjectPhrases = new List<AGPLanguage.AGProjectPhrase>();
        [XmlElement("MenuPhrase")]
        public List<AGPLanguage.AGMenuPhrase> MenuPhrases = new List<AGPLanguage.AGMenuPhrase>();
        [XmlElement("TablePhrase")]
        public List<AGPLanguage.AGTablePhrase> TablePhrases = new List<AGPLanguage.AGTablePhrase>();
        [XmlElement("FieldPhrase")]
        public List<AGPLanguage.AGFieldPhrase> FieldPhrases = new List<AGPLanguage.AGFieldPhrase>();
        /// <summary>
        /// Overrides of the locale files (LoadLocale/SaveLocale).
        /// </summary>
        [XmlElement("Locale")]
        public List<AGPLocale> Locales = new List<AGPLocale>();
        /// <summary>
        /// One generated settings file per entry for each "setting" control.
        /// </summary>
        [XmlElement("AppSetting")]
        public List<AGPAppSetting> AppSettings = new List<AGPAppSetting>();

        //------------ Nested helpers -------------------------------

        /// <summary>
        /// Types and defaults of the known settings, from the settings file (registry default
        /// "ConfigFile", install's src\settings.xml), read on first use:
        /// &lt;ew-setting&gt;&lt;section id="Project"&gt;&lt;setting id="AppName" type="String" value=""/&gt;...
        /// The groups are the section ids ("Project", "Theme"). Without the file every lookup
        /// gives an empty string.
        /// </summary>
        public class AGSettings
        {
            private Dictionary<string, string[]> m_Items;

            private Dictionary<string, string[]> Items
            {
                get
                {
                    if (m_Items == null)
                    {
                        m_Items = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                        try
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.Load(common.LoadRegDefault("ConfigFile"));
                            foreach (XmlNode sect in doc.SelectNodes("ew-setting/section"))
                                foreach (XmlNode set in sect.SelectNodes("setting"))
                                    m_Items[common.GetNodeAtt(sect, "id") + "|" + common.GetNodeAtt(set, "id")] = new string[] { common.GetNodeAtt(set, "type"), common.GetNodeAtt(set, "value") };
                        }
                        catch { }
                    }
                    return m_Items;
                }
            }

            /// <summary>
            /// Reads the settings file again and takes the current values from Props, so the
            /// settings hold the project's values ("theme..." ids in Theme, others in Project).
            /// </summary>
            public void Load(ref List<AGProperty> Props)
            {
                m_Items = null;
                foreach (AGProperty p in Props)
                {
                    string[] s;
                    if (!string.IsNullOrEmpty(p.Id) && Items.TryGetValue((p.Id.ToLowerInvariant().StartsWith("theme") ? "Theme|" : "Project|") + p.Id, out s))
                        s[1] = Convert.ToString(p.Value);
                }
            }

            public string LoadSettingType(string Group, string Id)
            {
                string[] s;
                return Items.TryGetValue(Group + "|" + Id, out s) ? s[0] : string.Empty;
            }

            public string LoadSettingValue(string Group, string Id)
            {
                string[] s;
                return Items.TryGetValue(Group + "|" + Id, out s) ? s[1] : string.Empty;
            }
        }

        /// <summary>
        /// Code snippets of the install's code base file (registry default "CodeBase"), looked up
        /// by script type, code type and name (any letter case):
        /// &lt;codebase&gt;&lt;code type="server" codetype="table" name="Row_Inserting"&gt;code&lt;/code&gt;...
        /// A lookup before any Load reads that file.
        /// </summary>
        public class AGCodeBase
        {
            private Dictionary<string, string> m_Code;

            private Dictionary<string, string> Code
            {
                get
                {
                    if (m_Code == null) Load(common.LoadRegDefault("CodeBase"));
                    return m_Code;
                }
            }

            /// <summary>
            /// Replaces the snippets with those of the file; false when it can't be read.
            /// </summary>
            public bool Load(string FileName)
            {
                m_Code = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(FileName);
                    foreach (XmlNode n in doc.SelectNodes("//code"))
                        m_Code[Key(common.GetNodeAtt(n, "type"), common.GetNodeAtt(n, "codetype"), common.GetNodeAtt(n, "name"))] = n.InnerText;
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            private static string Key(string ScriptType, string CodeType, string Name)
            {
                return ScriptType + "|" + CodeType + "|" + Name;
            }

            public bool CodeExist(string ScriptType, string CodeType, string Name)
            {
                return Code.ContainsKey(Key(ScriptType, CodeType, Name));
            }

            /// <summary>
            /// Empty string when there is no such snippet.
            /// </summary>
            public string CodeSource(string ScriptType, string CodeType, string Name)
            {
                string s;
                return Code.TryGetValue(Key(ScriptType, CodeType, Name), out s) ? s : string.Empty;
            }
        }
    }

    /// <summary>
    /// The project's link databases seen as a collection, looked up by id.
    /// </summary>
    public class AGPLinkDatabases
    {
        private readonly AGPProject m_Project;

        public AGPLinkDatabases(AGPProject Project)
        {
            m_Project = Project;
        }

        public bool DBExist(string DBID)
        {
            return m_Project.LinkDBExist(DBID);
        }

        public AGPLinkDatabase Item(string DBID)
        {
            return m_Project.LinkDBItem(DBID);
        }
    }

    /// <summary>
    /// A custom script, keyed by its six key values; the code is the element's text.
    /// </summary>
    public class AGPCustomScript
    {
        [XmlAttribute]
        public string ScriptType { get; set; } = string.Empty;
        [XmlAttribute]
        public string ScriptCodeType { get; set; } = string.Empty;
        [XmlAttribute]
        public string ScriptName { get; set; } = string.Empty;
        [XmlAttribute]
        public string ScriptCtrlID { get; set; } = string.Empty;
        /// <summary>
        /// For code type "Table", the table name.
        /// </summary>
        [XmlAttribute]
        public string ScriptL1Key { get; set; } = string.Empty;
        [XmlAttribute]
        public string ScriptL2Key { get; set; } = string.Empty;
        [XmlAttribute]
        public int Seq { get; set; }
        private string _ScriptCode = string.Empty;
        [XmlText]
        public string ScriptCode { get { return _ScriptCode; } set { AGPVars.IsDirty = true; _ScriptCode = value ?? string.Empty; } }
    }

    /// <summary>
    /// One settings file of the app, e.g. "Development" for appsettings.Development.json.
    /// </summary>
    public class AGPAppSetting
    {
        [XmlAttribute]
        public string AppSettingID { get; set; } = string.Empty;
    }

    /// <summary>
    /// The project's overrides of one locale file, kept as a JSON object text.
    /// </summary>
    public class AGPLocale
    {
        [XmlAttribute]
        public string Id { get; set; } = string.Empty;
        [XmlText]
        public string Values { get; set; } = "{}";

        public void SetProperty(string Name, Newtonsoft.Json.Linq.JValue Value)
        {
            Newtonsoft.Json.Linq.JObject o = ToJson();
            o[Name] = Value;
            Values = o.ToString(Newtonsoft.Json.Formatting.None);
            AGPVars.IsDirty = true;
        }

        public Newtonsoft.Json.Linq.JObject ToJson()
        {
            return string.IsNullOrEmpty(Values) ? new Newtonsoft.Json.Linq.JObject() : Newtonsoft.Json.Linq.JObject.Parse(Values);
        }
    }

    /// <summary>
    /// A commit of the project file; Message and Version come from its "message|version" text.
    /// </summary>
    public class AGProjectCommit
    {
        public string CommitId { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public DateTimeOffset _CommitDate { get; set; }
    }
}
