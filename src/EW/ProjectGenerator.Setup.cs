/*
 * Sets up a project generator: the constructor reads the executing assembly's file version into
 * the shared AGPVars, fixes product names and every registry key path in common, and picks the
 * application data folder from the registry or the roaming AppData path. It then builds the
 * Documents-based root, Backup and Report folders. Last, it creates the project, the ewSQL schema
 * object and the progress object, with LoadDefault called between the first and the other two.
 * Almost all state lives in static AGPVars and common fields, so each new generator overwrites
 * what an earlier one set, and the finalizer clears AGPVars.PROJ.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Xml;
using Newtonsoft.Json;
using Esprima;
using velriRio;
using pridario;

namespace EW
{
    public partial class ProjectGenerator
    {
        private List<string> objNodeJsScript = new List<string>();
        private List<string> ExceptionFileList = new List<string>();
        private List<string> objNodeJsBatchScript = new List<string>();
        private List<AGSyncItem> SyncList = new List<AGSyncItem>();
        private string sDBConnStr = "";
        /// <summary>
        /// Connection parts are typed object and start null, so any reader has to cast them and
        /// handle null.
        /// </summary>
        private object Db = null;
        private object sHost = null;
        private object sPass = null;
        private object sUser = null;
        private string sPort = "";
        private string sDefaultUrl = "";
        private string sDefaultPage = "";
        private string sDefaultExt = "";
        private string sUserfile = "";
        private string sArName = "";
        private int iArIdx = 0;
        private List<string> objContent = new List<string>();
        private List<string> objScript = new List<string>();
        private List<string> objScriptOut = new List<string>();
        private int script_cnt = 0;
        private int script_cnt_all = 0;
        private int gen_file_count = 0;
        private XmlDocument m_extXml = new XmlDocument();
        public int WindowHandle2 = 0;
        private velriRio.Unzipper Unzipper = null;
        private string sKeywordFile = "";
        private int m_JSCount = 0;
        /// <summary>
        /// Stays null, with m_JSCount at zero, until an array is assigned.
        /// </summary>
        private JsControl[] JsControls = null;
        private List<string> FileCacheList = new List<string>();
        private List<AGPExtension> exts = new List<AGPExtension>();
        private string template = string.Empty, destination = string.Empty;
        private static int nGenerators = 0;

        public ProjectGenerator()
        {
            // These names go into the shared static AGPVars, so each new generator resets them for
            // all other users of AGPVars.
            AGPVars.SystemObjectName = "dbam";
            AGPVars.StringBuilderName = "stringBuilder";
            // The parts come from the file version resource of the executing assembly's file on
            // disk, not from its assembly version attribute.
            var oWinVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            int iMajorVersion = oWinVersion.FileMajorPart;
            int iMinorVersion = oWinVersion.FileMinorPart;
            int iBuildVersion = oWinVersion.FileBuildPart;
            // ProductMetaVersion is assigned only for major versions below 13; otherwise AGPVars
            // keeps whatever it already held. For file version 12.3.4 it becomes "12"; for 13.0.1
            // it is left unchanged.
            if (iMajorVersion < 13)
                AGPVars.ProductMetaVersion = iMajorVersion.ToString();
            AGPVars.ProductMajorVersion = iMajorVersion.ToString();
            AGPVars.ProductMinorVersion = iMinorVersion.ToString();
            AGPVars.ProductRevisionVersion = iBuildVersion.ToString();
            // ProductVersion is read only after the three parts above are assigned, and the same
            // value is embedded in every product registry path below.
            AGPVars.ProjectFileVersion = AGPVars.ProductVersion;
            AGPVars.TemplateVersion = AGPVars.ProductVersion;
            Unzipper = new velriRio.Unzipper();
            AGPVars.ProjectType = "DBAPP";
            AGPVars.ProjectExt = "amp";
            AGPVars.ProductCode = "DBAPP";
            AGPVars.ProductName = "DBAppMaker";
            AGPVars.ProductDispName = "DB AppMaker";
            sDefaultExt = "html";
            sDefaultPage = "index." + sDefaultExt;
            // Relies on ProductName set above, giving paths of the form
            // Software\<ProductName>\<ProductVersion>\Settings\General for the general settings
            // key.
            common.reg_Section_Settings = "Software\\" + AGPVars.ProductName + "\\" + AGPVars.ProductVersion + "\\Settings";
            common.reg_Section_Settings_General = common.reg_Section_Settings + "\\General";
            common.reg_Section_Settings_EncryptionKeys = common.reg_Section_Settings + "\\EncryptionKeys";
            common.reg_Section_Settings_Project = common.reg_Section_Settings + "\\Project";
            common.reg_Section_Settings_Database = common.reg_Section_Settings + "\\Database";
            common.reg_Section_Settings_Table = common.reg_Section_Settings + "\\Table";
            common.reg_Section_Settings_Chart = common.reg_Section_Settings + "\\Chart";
            common.reg_Section_Settings_Trendline = common.reg_Section_Settings + "\\Trendline";
            common.reg_Section_Settings_Field = common.reg_Section_Settings + "\\Field";
            common.reg_Section_AdvancedFilters = "Software\\" + AGPVars.ProductName + "\\" + AGPVars.ProductVersion + "\\AdvancedFilters";
            common.reg_Section_Extensions = "Software\\" + AGPVars.ProductName + "\\" + AGPVars.ProductVersion + "\\Extensions";
            // The ODBC keys are fixed and carry no product or version segment.
            common.reg_Section_ODBC = "Software\\ODBC\\ODBC.INI";
            common.reg_Section_ODBCINST = "Software\\ODBC\\ODBCINST.INI";

            // The app_Data_Folder is application-level shared folder
            var svalue = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "AppDataPath");
            // A missing or empty AppDataPath falls back to the roaming application data folder
            // plus ProductName; a stored value is used as is, with no trimming and no name
            // appended.
            if (string.IsNullOrEmpty(svalue))
            {
                AGPVars.AppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                AGPVars.AppDataFolder = common.CombinePath(AGPVars.AppDataFolder.Trim(), AGPVars.ProductName);
            }
            else
            {
                AGPVars.AppDataFolder = svalue;
            }

            // ForceFolder runs on the chosen folder before the InstallPath check, so
            // CopyFromLocalMachine is reached with AppDataFolder already set.
            common.ForceFolder(AGPVars.AppDataFolder);
            svalue = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "InstallPath");
            // Only an empty or absent InstallPath under HKCU leads to CopyFromLocalMachine; any
            // stored value skips it.
            if (string.IsNullOrEmpty(svalue))
            {
                CopyFromLocalMachine();
            }

            // common.reg_ValueKey is shared and still holds "Template" after the constructor
            // returns.
            common.reg_ValueKey = "Template";
            var qTemplate = common.LoadRegValue("HKCU", common.reg_Section_Settings_Project, common.reg_ValueKey);

            // Unlike AppDataFolder, the root takes no registry override. It is always the user's
            // Documents folder plus ProductName, with Backup and Report beneath it, each passed to
            // ForceFolder parent first.
            AGPVars.PersonalFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            AGPVars.RootFolder = AGPVars.PersonalFolder;
            AGPVars.RootFolder = common.CombinePath(AGPVars.RootFolder.Trim(), AGPVars.ProductName);
            common.ForceFolder(AGPVars.RootFolder);
            AGPVars.BackupFolder = common.CombinePath(AGPVars.RootFolder, "Backup");
            common.ForceFolder(AGPVars.BackupFolder);
            AGPVars.ReportFolder = common.CombinePath(AGPVars.RootFolder, "Report");
            common.ForceFolder(AGPVars.ReportFolder);

            // PROJ is assigned before LoadDefault runs, while EWSQL and EWPROG are created only
            // after it returns.
            AGPVars.PROJ = new AGPProject();
            System.Threading.Interlocked.Increment(ref nGenerators);
            LoadDefault();
            AGPVars.EWSQL = new ewSQL();
            AGPVars.EWPROG = new Progress();
        }
        /// <summary>
        /// Runs only when the garbage collector finalizes this instance, at a time the code does
        /// not control. It clears the shared AGPVars.PROJ once no other generator is left.
        /// </summary>
        ~ProjectGenerator()
        {
            if (System.Threading.Interlocked.Decrement(ref nGenerators) == 0)
                AGPVars.PROJ = null;
        }

        /// <summary>
        /// One entry of SyncList; every field starts as an empty string rather than null.
        /// </summary>
        private class AGSyncItem
        {
            public string ItemAction = string.Empty;
            public string ItemType = string.Empty;
            public string ItemTableName = string.Empty;
            public string ItemFieldName = string.Empty;
            public string ItemMessage = string.Empty;
            public string ItemNewTableName = string.Empty;
            public string ItemNewFieldName = string.Empty;
        }
        /// <summary>
        /// A struct made with new or default has null strings; CreateInstance returns one with all
        /// three strings set to empty.
        /// </summary>
        public struct AGJSScript
        {
            public string JSID;
            public string JSDefaultMsg;
            public string JSScript;
            public static AGJSScript CreateInstance()
            {
                var result = new AGJSScript();
                result.JSID = string.Empty;
                result.JSDefaultMsg = string.Empty;
                result.JSScript = string.Empty;
                return result;
            }
        }
        /// <summary>
        /// CreateInstance empties the five string fields but leaves JSCtrlJSCnt at zero and
        /// JSCtrlScript null, so the script array must be allocated before any entries are stored.
        /// </summary>
        public struct JsControl
        {
            public string JSCtrlID;
            public string JSCtrlType;
            public string JSCtrlIFile;
            public string JSCtrlFormScript;
            public string JSCtrlParm;
            public short JSCtrlJSCnt;
            public AGJSScript[] JSCtrlScript;
            public static JsControl CreateInstance()
            {
                var result = new JsControl();
                result.JSCtrlID = string.Empty;
                result.JSCtrlType = string.Empty;
                result.JSCtrlIFile = string.Empty;
                result.JSCtrlFormScript = string.Empty;
                result.JSCtrlParm = string.Empty;
                return result;
            }
        }
    }
}
