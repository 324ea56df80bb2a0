/*
 * Prepares a project for code generation and manages earlier versions of its project file.
 * GenCheck runs the preparation in order: it checks the destination and resolves the template
 * folder, either from the git working copy or from an extracted cache. It then loads control.xml,
 * prepares and merges the enabled extensions, and validates the project and its language files.
 * Last, it builds the language JSON and the generation list. Each failure is reported by setting
 * Project.ProjErr and returning 0. The git helpers record the last commit and copy changed files.
 * GetProjectCommits and ResetProjectToCommit use LibGit2Sharp to list the commits that touched the
 * project file and to restore one of them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using LibGit2Sharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace EW
{
    public partial class ProjectGenerator
    {
        /********************************************************************************************/
        //Check validity of input before generation
        public int GenCheck()
        {
            // ProjErr is cleared first because several later steps report failure only by setting
            // it, and this method tests it after them; a message left from an earlier run would
            // abort generation at once.
            Project.ProjErr = string.Empty;
            if (String.IsNullOrEmpty(Project.Destination))
            {
                Project.ProjErr = "Destination folder is empty. Please check.";
                // Every failure path returns 0 and leaves the reason in ProjErr; on success the
                // number of files from GenerateScript is returned instead.
                return 0;
            }
            
            // When no app root is set, the destination is used as the app root.
            if (string.IsNullOrEmpty(Project.AppRootFolder))
                Project.AppRootFolder = Project.Destination;

            AGPVars.GenAllFiles = GetVBoolean("GenAll");

            string sMsg = "Preparing for generation";
            // The status window opens here, so each later early return calls CloseStatus before
            // returning 0.
            AGPVars.STATUS.ShowStatus2(WindowHandle2, sMsg);
            AGPVars.STATUS.DispStatus("Please wait...");

            SetDefaultLogo();
            bool bGitSource = common.UseGitSource();

            string templateFile = string.Empty;
            string template = Project.Template;

            string templateName = common.GetFileNameWithoutExtension(template);
            // A fresh cache object is made on every run, named after the template file without its
            // extension; at the end it is written (outside git mode) and set back to null.
            if (Project.GenCache != null)
                Project.GenCache = null;

            Project.GenCache = new AGPCache(templateName);

            // ProjErr is tested right after the cache is built, so an error recorded while it was
            // being built stops generation before any folder work.
            if (!string.IsNullOrEmpty(Project.ProjErr))
            {
                AGPVars.STATUS.CloseStatus ();
                return 0;
            }

            string sGitCache = "";

            // In git mode the template root and the extension root both point at the "template"
            // folder under the git path. The template folder is that root plus the template name,
            // and no cache check or extraction takes place.
            if (bGitSource)
            {
                AGPVars.TemplateRootFolder = common.CombinePath(common.GetGitPath(), "template");

                AGPVars.ExtensionRootFolder = common.CombinePath(common.GetGitPath(), "template");

                AGPVars.TemplateFolder = common.CombinePath(AGPVars.TemplateRootFolder, templateName);

                // The last commit is recorded in the template's cache folder.
                sGitCache = common.CombinePath(Project.GenCache.CacheFolder, "gitlog.txt");
            }
            else
            {

            // p_UserKeep becomes true only when the user picks Keep in the prompt below; it
            // decides whether the template cache entry is rewritten after the folder is prepared.
            AGPVars.p_UserKeep = false;
            // A negative CheckCache result means the template file is missing, and 0 means
            // unchanged, so the extracted files are kept. A result of 1 asks the user. Any other
            // positive value overwrites without asking: for example, 2 gives p_bKeep false and
            // shows no prompt.
            int nUpdated = CheckCache("template", "template", template);
            if (nUpdated < 0)
            {
                    Project.ProjErr = "Template file " + common.GetFileName(template) + " not found! Generation aborted!";
                    AGPVars.STATUS.CloseStatus();
                    return 0;
            }

            if (nUpdated == 0)
                AGPVars.p_bKeep = true;
            else
                AGPVars.p_bKeep = false;

            if (nUpdated == 1)
            {
                // The answer is compared with 0, the first button in "Keep,Overwrite", so choosing
                // Keep sets both p_bKeep and p_UserKeep.
                int nResult = AGPVars.STATUS.ShowStatus3("Template changed",
                    "Do you want to keep the existing files in the template folder or overwrite from the zip file?", "Keep,Overwrite");

                AGPVars.p_bKeep = (nResult == 0);
                AGPVars.p_UserKeep = AGPVars.p_bKeep;
                }

            AGPVars.STATUS.DispStatus("Preparing template cache folder '" + common.GetFileNameWithoutExtension(template) + "'...");
            // Passing !p_bKeep ties the refresh of the cache folder to the keep decision above. An
            // empty result means the folder could not be prepared.
            AGPVars.TemplateFolder = GetTemplateFolder(template, "template", false, true, !AGPVars.p_bKeep, false);
            if (string.IsNullOrEmpty(AGPVars.TemplateFolder))
            {
                Project.ProjErr = "Create script folder for " + template + " failed. Delete template cache and try again.";
                AGPVars.STATUS.CloseStatus();
                return 0;
            }
            // since no error, update cache
            if (!AGPVars.p_UserKeep)
                WriteCache("template", "template", template);

           }//bGitSource

            string sControlFile;

            AGPVars.STATUS.DispStatus("Loading control.xml...");

            // control.xml is looked up in TemplateFolder whichever branch set it, git working copy
            // or extracted cache.
            sControlFile = common.CombinePath(AGPVars.TemplateFolder, "control.xml");

            if (!File.Exists(sControlFile))
            {
                Project.ProjErr = "Template control file '" + sControlFile + "' not exists. Delete template cache and try again.";
                AGPVars.STATUS.CloseStatus();
                return 0;
            }

            // LoadControls fills Project.Controls and ControlFileMetaData. The "version" entry in
            // that metadata is shown later when an extension reports a version mismatch.
            if (!Project.LoadControls(sControlFile, ref Project.Controls, ref Project.ControlFileMetaData, true))
            {
                AGPVars.STATUS.CloseStatus();
                return 0;
            }

            // Maps each extension's "type" attribute to the name of the first enabled extension
            // that claims it; a later extension with the same type is disabled.
            Dictionary<string, string> AddedMenu = new Dictionary<string, string>();

            // Runs before the merge loop, so that custom view and edit template extensions are
            // already added, enabled and flagged when the loop decides to skip the type check for
            // them.
            SetupViewEditTemplates();

            // Extensions rejected for a version mismatch are collected here and deleted only after
            // the loop has visited every extension.
            List<string> removeExtension = new List<string>();

            AGPVars.STATUS.DispStatus("Merging extensions...");

            // Extensions are visited by 1-based sequence number, up to and including
            // ExtensionCount.
            for (int jj = 1; jj <= Project.ExtensionCount; jj++)
            {
                AGPExtension extension = Project.ExtensionSeq(jj);

                if (extension.Enabled)
                {

                    // An extension with a Module is not merged. Outside git mode only its template
                    // folder is prepared, in that module's app data folder. In git mode nothing is
                    // done for it.
                    if (!string.IsNullOrEmpty(extension.Module))
                    {
                        string templatex = extension.Template;
                        if (!string.IsNullOrEmpty(templatex) && !bGitSource)
                        {
                            string extFolder = common.GetExtensionFolder(extension.XmlFile, true);
                            templatex = common.CombinePath(extFolder, templatex);

                            AGPVars.STATUS.DispStatus("Preparing template cache folder '" + common.GetFileNameWithoutExtension(templatex) + "'...");

                            //use the app data folder of the extension module
                            string defpath = common.GetAppDataFolder(extension.Module);
                            // AppDataFolder is swapped so the folder is prepared under the
                            // module's app data folder, then restored so that later steps use the
                            // original one.
                            string orgdata = AGPVars.AppDataFolder;
                            AGPVars.AppDataFolder = defpath;

                            string extTemplateFolder = GetTemplateFolder(templatex, "template", false, true, !AGPVars.p_bKeep, bGitSource);
                            //restore path
                            AGPVars.AppDataFolder = orgdata;

                        // Folder now points at the module extension's prepared template folder.
                        extension.Folder = extTemplateFolder;
                        }
                    }
                    else
                    {
                        //check for duplicate type in extensions
                        bool pass = true;
                    //calc only for non-custom view
                    if (!extension.IsViewTemplate && !extension.IsEditTemplate)
                    {
                        // The type check reads the "type" attribute of the extension's XML root
                        // element. For example, when two enabled extensions both declare the same
                        // type, the first is recorded and the second is disabled.
                        string path = common.CombinePath(extension.Folder, extension.XmlFile);
                        try
                        {
                            XmlDocument oDocExt = new XmlDocument();
                            oDocExt.Load(path);
                            //read extension type
                            string et = common.GetNodeAtt(oDocExt.DocumentElement, "type");
                            if (AddedMenu.ContainsKey(et))
                            {
                                extension.Enabled = false;
                                pass = false;
                            }
                            else
                            {
                                AddedMenu.Add(et, extension.Name);
                            }

                        }
                        catch (Exception)
                        {
                            // Any failure to load or read the extension XML disables that
                            // extension quietly instead of stopping generation.
                            extension.Enabled = false;
                            pass = false;
                        }
                    }//skip custom

                    if (pass)
                    {
                            string extTemplate = extension.Template;
                            string extTemplateFolder = "";

                        //template should also have a control.xml that overwrites extension's control.xml
                        if (!string.IsNullOrEmpty(extTemplate))
                        {
                            // The extension's template file path is resolved relative to the
                            // extension's own folder.
                            extTemplate = common.CombinePath(extension.Folder, extTemplate);
                                string extName = extension.Name;
                                string extensionFile = string.Empty;

                                // In git mode the extension folder in the working copy is used
                                // directly, with no cache check.
                                if (bGitSource)
                                {
                                    extTemplateFolder = extension.Folder;
                                    extensionFile = common.CombinePath(extTemplateFolder, extension.XmlFile);
                                }
                                else
                            {
                                // Extension cache entries are keyed by extension name. The folder
                                // is refreshed only when CheckCache reports a change (nUpdated >
                                // 0).
                                int nUpdated = CheckCache("extension", extName, extTemplate);

                            AGPVars.STATUS.DispStatus("Preparing extension cache folder '" + common.GetFileNameWithoutExtension(extension.XmlFile) + "'...");

                                    extTemplateFolder = GetTemplateFolder(extTemplate, extName, true, true, (nUpdated > 0), bGitSource);
                                    extensionFile = common.CombinePath(extension.Folder, extension.XmlFile);
                            }

                                if (string.IsNullOrEmpty(extTemplateFolder))
                                {
                                    // The extension name is put in front of whatever ProjErr
                                    // already holds, so the underlying reason is kept.
                                    Project.ProjErr = "Get extension (" + extName + ") folder failed. " + Project.ProjErr;
                                    AGPVars.STATUS.CloseStatus();
                                    return 0;
                                }

                                if (!File.Exists(extensionFile))
                                {
                                    Project.ProjErr = "Get file '" + extensionFile + "' for extension '" + extName + "' failed. " + Project.ProjErr;
                                    AGPVars.STATUS.CloseStatus();
                                    return 0;
                                }

                                // A failed merge always disables the extension. For error code 3
                                // the user chooses whether to remove it. For any other code
                                // oDlgResult stays Yes, so the extension is removed from the cache
                                // and queued for deletion without a prompt.
                                if (!MergeExtension(extensionFile, extName))
                            {
                                extension.Enabled = false;

                                DialogResult oDlgResult = DialogResult.Yes;
                                //Error 3 is version mismatch.
                                if (AGPVars.p_projerrcode == 3)
                                {
                                    // The cached extension folder is deleted only outside git
                                    // mode, because in git mode that folder is the working copy
                                    // itself.
                                    oDlgResult = MessageBox.Show("Incompatible version of extension. The version of template is " + Project.ControlFileMetaData["version"] + " but the version of the extension \"" + extName + "\" is " + Project.ExtControlFileMetaData["version"] + ". Do you want to remove the extension from your project?", AGPVars.ProductDispName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                                        if (oDlgResult == DialogResult.Yes && !bGitSource)
                                            DeleteFolder(extTemplateFolder);
                                }

                                if (oDlgResult == DialogResult.Yes)
                                {
                                    //extension with wrong version
                                    //remove from cache
                                    Project.GenCache.DeleteCache("extension", extName);
                                    removeExtension.Add(extName);
                                }
                                // pass is cleared so that the cache is not updated for an
                                // extension that failed to merge; it is checked again on the next
                                // run.
                                pass = false;

                            }

                                // Only extensions that merged cleanly get their cache entry
                                // written.
                                if (pass)
                                    WriteCache("extension", extName, extTemplate);

                            }

                        }
                    }
                }
            }

            // Deleting only after the loop keeps the sequence walk above intact while extensions
            // are still being visited.
            foreach (string extname in removeExtension)
                Project.DeleteExtension(extname);

            //need to recheck sequence of Master/Detail views
            //if add/remove extensions change the sequence of executing extension templates
            Project.CheckMasterDetailSequence();

            // The list is emptied here; GenerateScript(true) and BuildGenerateList below fill it
            // again for this run.
            ClearGenerateList();

            AGPVars.STATUS.DispStatus("Validating project...");

            ValidateProject();
            if (!string.IsNullOrEmpty(Project.ProjErr))
            {
                AGPVars.STATUS.CloseStatus();
                return 0;
            }

            AGPVars.STATUS.DispStatus("Loading codebase file...");

            // The codebase file path comes from a registry default, and a missing file is skipped
            // without an error.
            string sCodeBaseFile = common.LoadRegDefault("CodeBase");

            if (File.Exists(sCodeBaseFile))
                Project.CodeBase.Load(sCodeBaseFile);

            //load language file
            AGPVars.STATUS.DispStatus("Validating language file...");

            // Language files from an earlier run are dropped before this run's files are loaded.
            Project.Language.ResetFiles();
            // With multi-language on, LanguageFiles is a comma-separated list; otherwise only the
            // default language file is used.
            string sLanguageFile = Project.MultiLanguage ? Project.LanguageFiles : Project.DefaultLanguageFile;

            if (!String.IsNullOrEmpty(sLanguageFile))
            {
                string[] sLanguageFiles = sLanguageFile.Split(',');

                AGPVars.LanguageFolder = common.LoadRegDefault("LanguageFolder");

                foreach (string file in sLanguageFiles)
                {
                    string sFile = AGPVars.doublequote(file, 0);
                    // Each entry passes through AGPVars.doublequote and is then joined to
                    // LanguageFolder with a backslash before loading.
                    if (!Project.Language.Load(AGPVars.LanguageFolder + "\\" + sFile))
                    {
                        //file failed to load
                        //primary or additional file

                        DialogResult oDlgResult = DialogResult.No;

                        // The fallback is the default language file from the registry. The prompt
                        // appears only if that file loads. If it does not, oDlgResult stays No and
                        // generation aborts.
                        string sDefaultLanguageFile = common.LoadRegValue("HKCU", common.reg_Section_Settings_Project, "DefaultLanguageFile");

                        if (Project.Language.Load(AGPVars.LanguageFolder + "\\" + sDefaultLanguageFile))
                        {
                            if (Project.MultiLanguage)
                                oDlgResult = MessageBox.Show("Load language file '" + sFile + "' failed. Do you want to use the default language file to continue generation? The multi-language setting will be reset.", AGPVars.ProductDispName, MessageBoxButtons.YesNo);
                            else
                                oDlgResult = MessageBox.Show("Load language file '" + sFile + "' failed. Do you want to use the default language file to continue generation?", AGPVars.ProductDispName, MessageBoxButtons.YesNo);
                        }

                        if (oDlgResult != DialogResult.Yes)
                        {
                            Project.ProjErr = AGPVars.ProductDispName + ": Error in loading the language file '" + sFile + "'. Generation aborted.";
                            AGPVars.STATUS.CloseStatus();
                            return 0;
                        }

                        // Once the fallback is accepted, multi-language is turned off and
                        // sLanguageFile is replaced, so the ID list and the JSON below use only
                        // the default file.
                        Project.MultiLanguage = false;
                        Project.ProjErr = string.Empty;
                        Project.DefaultLanguageFile = sDefaultLanguageFile;
                        sLanguageFile = sDefaultLanguageFile;
                    }
                }

            }

            if (string.IsNullOrEmpty(sLanguageFile))
            {
                Project.ProjErr = "No language file specified in project. Generation aborted.";
                AGPVars.STATUS.CloseStatus();
                return 0;
            }
            else
            {
                string sLanguageIds = string.Empty;
                // The IDs are joined with commas in file order; for example, two files give
                // "id1,id2".
                string[] sLanguageFiles = sLanguageFile.Split(',');
                foreach (string file in sLanguageFiles)
                {
                    //generate language id from language file
                    if (!string.IsNullOrEmpty(sLanguageIds))
                        sLanguageIds += ",";

                    sLanguageIds += Project.Language.GetFileId(file);
                }
                Project.LanguageIds = sLanguageIds;

                //sort menu
                AGPVars.STATUS.DispStatus("Sorting menu...");
                Project.SortMenu();

                //generate javascript object

                string sDefaultLanguage = Project.Language.GetFileId(Project.DefaultLanguageFile);
                // The JSON is built by hand, with every value passed through JsEncode2. For
                // example, one file "en.xml" with id "en" and description "English" gives { "en":
                // { "file": "en.json", "description": "English" } }. Replace changes every ".xml"
                // in the name, not only the extension.
                string sLanguageFiles2 = Project.MultiLanguage ? Project.LanguageFiles : Project.DefaultLanguageFile;
                string sLanguageJson = "{ ";

                if (!string.IsNullOrEmpty(sLanguageFiles2))
                {
                    string[] sLanguageFiles3 = sLanguageFiles2.Split(',');

                    for (int ll = 0; ll < sLanguageFiles3.Length; ll++)
                    {
                        if (ll > 0)
                            sLanguageJson += ", ";

                        string file = sLanguageFiles3[ll];
                        file = AGPVars.doublequote(file, 0);

                        string id = Project.Language.GetFileId(file);
                        // escape from static text
                        sLanguageJson += "\"" + AGPVars.JsEncode2(id) + "\": { \"file\": \"" + AGPVars.JsEncode2(file.Replace(".xml", ".json")) + "\", \"description\": \"" + AGPVars.JsEncode2(Project.Language.GetFileDesc(file)) + "\" }";
                    }
                }

                sLanguageJson += " }";

                Project.DefaultLanguage = sDefaultLanguage;
                Project.LanguageJson = sLanguageJson;


                // DBType is compared without regard to case, and a null DBType matches neither
                // type. For Access and SQLite, DBPath is taken from the ServerDatabaseFolder
                // setting, or set to empty when that setting has no value.
                if (Project.DB.DBType?.ToUpperInvariant() == "ACCESS" || Project.DB.DBType?.ToUpperInvariant() == "SQLITE")
                {
                    Project.DB.DBPath = string.IsNullOrEmpty(GetV("ServerDatabaseFolder")?.ToString()) ? string.Empty : GetV("ServerDatabaseFolder")?.ToString();
                }
                
                //sort member tables and views
                //so visit order is topdown
                SortSeq();

                AGPVars.STATUS.DispStatus("Preparing generation list...");

                // GenerateScript(true) gives the file count that becomes the return value, unless
                // it leaves an error in ProjErr.
                int numFiles = GenerateScript(true);

                if (!string.IsNullOrEmpty(Project.ProjErr))
                {
                    AGPVars.STATUS.CloseStatus();
                    return 0;
                }

                AGPVars.STATUS.DispStatus("Building generation list...");

                BuildGenerateList();

                //clear jsdata remarks from any HasRecordRecordPage detail views
                foreach (AGPTable oTable in Project.DB._Tables)
                {
                    // TblError is copied into the jsdata control's remark even when it is empty,
                    // which also clears an older remark. The table error is then reset.
                    if (((oTable.TblType == "TABLE") || (oTable.TblType == "VIEW") || (oTable.TblType == "CUSTOMVIEW")) && (oTable.TblGen))
                    {
                        string sControl = "jsdata";
                        if (oTable.ControlList.ItemExist(sControl))
                            oTable.ControlList.Item(sControl).ItemRemark = oTable.TblError;
                        if (!string.IsNullOrEmpty(oTable.TblError))
                            oTable.TblError = string.Empty;
                    }
                }

                // In git mode the last commit is recorded through SaveGitCache.
                if (bGitSource)
                {
                    SaveGitCache(sGitCache);
                }

                AGPVars.STATUS.CloseStatus();

                // The cache file is written only outside git mode, where the cache was used.
                if (!bGitSource)
                    Project.GenCache.WriteCacheFile();

                Project.GenCache = null;

                return numFiles;
            }

        }

        /// <summary>
        /// Runs "cordova --version" through cmd in the system directory and trims trailing CR/LF
        /// from its output; it returns an empty string when the command prints nothing.
        /// </summary>
        private string GetCordovaVersion()
        {
            string sWorkingFolder = Environment.SystemDirectory;

            string sCommand = "cmd /c cordova --version";

            string sResult = AGPVars.STATUS.ExecuteCommand(sCommand, sWorkingFolder);

            if (!string.IsNullOrEmpty(sResult))
                return sResult.TrimEnd('\r', '\n');

            return string.Empty;
        }

        private string LoadTemplateDefault(string sTemplate)
        {
            // If GitPath is set in the registry, the result is the folder that common.LoadPathName
            // derives from GitPath and "Template", plus the template name without its extension.
            // For example, "basic.zip" maps to its "basic" folder there, if that folder exists.
            // Otherwise the template path is returned unchanged.
            string sTemplateFolder = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "GitPath");
            if (!string.IsNullOrEmpty(sTemplateFolder))
            {
                sTemplateFolder = common.LoadPathName(sTemplateFolder, "Template");
                string sName = common.GetFileNameWithoutExtension(sTemplate);
                sTemplateFolder = common.CombinePath(sTemplateFolder, sName);
                if (Directory.Exists(sTemplateFolder))
                    return sTemplateFolder;
            }

            return sTemplate;
        }


        /// <summary>
        /// Reads the file written by SaveGitCache, whose "git log -1" output starts with "commit
        /// &lt;id&gt;". It returns the "git diff --stat" output against that commit plus the
        /// untracked files from "git ls-files -o", and logs both commands to gitcache.txt in the
        /// cache folder.
        /// </summary>
        private string LoadGitCache(string sGitCacheFile)
        {
            string sGitEntry = string.Empty;

            if (File.Exists(sGitCacheFile))
            {
                string sText = File.ReadAllText(sGitCacheFile);
                // The case-insensitive pattern captures the first word after "commit". With no
                // match the text becomes empty, and the method returns an empty string.
                Match hexMatch = Regex.Match(sText, @"\s*commit\s+(\w+)\s*", RegexOptions.IgnoreCase);
                if (hexMatch.Success)
                    sText = hexMatch.Groups[1].Value;
                else
                    sText = string.Empty;

                if (!string.IsNullOrEmpty(sText))
                {
                    string sWorkingFolder = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "GitPath");

                    string sCommand = "git diff --stat " + sText;

                    sGitEntry = AGPVars.STATUS.ExecuteCommand(sCommand, sWorkingFolder);

                    // An empty diff becomes "\r\n", so a recorded commit with no changes still
                    // yields a non-empty result. CopyGitSource treats only an empty value as a
                    // reason to copy everything.
                    if (string.IsNullOrEmpty(sGitEntry))
                        sGitEntry = "\r\n";

                    string sGitCommit = sCommand + "\r\n" + sGitEntry + "\r\n";

                    sCommand = "git ls-files -o";
                    string sGitUntrackEntry = AGPVars.STATUS.ExecuteCommand(sCommand, sWorkingFolder);

                    sGitCommit += sCommand + "\r\n" + sGitUntrackEntry + "\r\n";

                    if (!string.IsNullOrEmpty(sGitUntrackEntry))
                        sGitEntry += "\r\n" + sGitUntrackEntry + "\r\n";

                    // Project.GenCache must be set when this runs, because the log is written in
                    // its CacheFolder.
                    SaveDataToFile(common.CombinePath(Project.GenCache.CacheFolder, "gitcache.txt"), sGitCommit, false);
                }
            }

            return sGitEntry;
        }
        private void SaveGitCache(string sGitCacheFile)
        {
            // The old record is removed first. The file is then refilled with the "git log -1"
            // output run in GitPath, which LoadGitCache parses for the commit id.
            if (File.Exists(sGitCacheFile))
                File.Delete(sGitCacheFile);

            string sWorkingFolder = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "GitPath");

            string sCommand = "git log -1";

            string sResult = AGPVars.STATUS.ExecuteCommand(sCommand, sWorkingFolder);
            SaveDataToFile(sGitCacheFile, sResult, false);
        }
        
        /// <summary>
        /// Copy the files listed in the git cache from the sources folder to the destination folder.
        /// Copy everything if there is no cache or the destination has no control.xml.
        /// </summary>
        /// <param name="sGitCache"> path/file loaded from gitcachefile</param>
        /// <param name="sSourceFolder">sources folder</param>
        /// <param name="sDestFolder">folder includes project file</param>
        private void CopyGitSource(string sGitCache, string sSourceFolder, string sDestFolder)
        {
            if (string.IsNullOrEmpty(sGitCache) || !Directory.Exists(sDestFolder) || !File.Exists(common.CombinePath(sDestFolder, "control.xml")))
            {
                CopyAllFilesAndFolders(sSourceFolder, sDestFolder, true);
                return;
            }

            // sOfs is the source folder relative to the git root, with forward slashes to match
            // git's output. For example, GitPath C:\src and source C:\src\template\basic give
            // "template/basic".
            string sBase = common.GetGitPath();
            sBase = common.IncludeTrailingDelimiter(sBase);
            // The source folder must exist and be longer than the git root with its trailing
            // delimiter, so that the relative part is not empty.
            if (!Directory.Exists(sSourceFolder) || !(sSourceFolder.Length > sBase.Length))
            {
                Project.ProjErr = "Incorrect source folder: " + sSourceFolder +". Copy failed.";
                return;
            }

            string sOfs = sSourceFolder.Substring(sBase.Length);
            sOfs = sOfs.Replace("\\", "/");

            // Each match takes the text after the relative prefix up to the next '|' or CR. For
            // example, " template/basic/js/app.js | 4 ++--" captures "/js/app.js", which becomes
            // "\js\app.js". That value starts with a separator, so it is appended straight to both
            // folder paths.
            foreach (Match m in Regex.Matches(sGitCache, EscapeRegEx(sOfs) +@"([\s\S]*?)[\||\r]", RegexOptions.IgnoreCase))
            {
                string sPath2File = m.Groups[1].Value.Trim();
                sPath2File = sPath2File.Replace("/", "\\");

                string sSource = sSourceFolder + sPath2File;
                string sDest = sDestFolder + sPath2File;

                //file is deleted from source
                if (File.Exists(sDest))
                {
                    try
                    {
                        File.Delete(sDest);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        Project.ProjErr = "Delete file " + sPath2File + " from GitPath failed. UnauthorizedAccessException: " + e.Message;
                        // A failure sets ProjErr and ends the loop; files already handled stay as
                        // they are.
                        break;
                    }
                    catch (IOException e)
                    {
                        Project.ProjErr = "Delete file " + sPath2File + " from GitPath failed. IOException: " + e.Message;
                        break;
                    }
                    catch (Exception e)
                    {
                        Project.ProjErr = "Delete file " + sPath2File + " from GitPath failed. Exception: " + e.Message;
                        break;
                    }
                }

                if (File.Exists(sSource))
                {
                    //add or update
                    try
                    {
                        // Missing destination subfolders are created before the copy, which
                        // overwrites any existing file.
                        string sPath = common.GetFilePath(sDest);
                        if (!Directory.Exists(sPath))
                            common.ForceFolder(sPath);

                        File.Copy(sSource, sDest, true);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        Project.ProjErr = "Copy file " + sPath2File + " to GitPath failed. UnauthorizedAccessException: " + e.Message;
                        break;
                    }
                    catch (IOException e)
                    {
                        Project.ProjErr = "Copy file " + sPath2File + " to GitPath failed. IOException: " + e.Message;
                        break;
                    }
                    catch (Exception e)
                    {
                        Project.ProjErr = "Copy file " + sPath2File + " to GitPath failed. Exception: " + e.Message;
                        break;
                    }
                }
            }


        }
        private string EscapeRegEx(string sPattern)
        {
            // Only backslashes are doubled; every other character reaches the pattern as written.
            return sPattern.Replace("\\", @"\\");
        }


        //Handle custom view template
        //** Write custom javascript code and html template in view label and edit label in the field dialog.
        private void SetupViewEditTemplates()
        {
            //disable all custom view templates
            foreach (AGPExtension oExtension in Project._Extensions)
            {
                // Every custom view and edit template extension is disabled first, so only those
                // still referenced by a field of a generated table are enabled again below.
                if (oExtension.IsViewTemplate)
                    oExtension.Enabled = false;
                if (oExtension.IsEditTemplate)
                    oExtension.Enabled = false;
            }

            //add custom view templates

            foreach (AGPTable oTable in Project.DB._Tables)
            {
                if (oTable.TblGen)
                {
                    foreach (AGPField oField in oTable._Fields)
                    {
                        // A field can carry both a view template and an edit template, and each is
                        // set up separately.
                        if (!string.IsNullOrEmpty(oField.FldViewTemplate))
                            SetupViewEditTemplate(oField.FldViewTemplate, true);
                        if (!string.IsNullOrEmpty(oField.FldEditTemplate))
                            SetupViewEditTemplate(oField.FldEditTemplate, false);
                    }
                }
            }
        }
        /// <summary>
        /// Parses the field's template JSON and reads its "id". An existing extension with that id
        /// is enabled and flagged as a view or edit template. Otherwise a new one is added with a
        /// file named after the lower-cased id, for example "MyTag" gives "mytag.xml". Invalid JSON
        /// or a missing id throws, and the catch leaves the project unchanged.
        /// </summary>
        private void SetupViewEditTemplate(string Template, bool IsView)
        {
            try
            {
                JObject m = JObject.Parse(Template);
                //detect id
                string cid = m["id"].ToString();
                //reference existing extension
                if (!string.IsNullOrEmpty(cid))
                {
                    if (Project.ExtensionExist(cid))
                    {
                        Extensions.Item(cid).Enabled = true;
                        if (IsView)
                            Extensions.Item(cid).IsViewTemplate = true;
                        if (!IsView)
                            Extensions.Item(cid).IsEditTemplate = true;
                    }
                    else
                    {
                        string xfile = cid.ToLowerInvariant() + ".xml";
                        if (IsView)
                            AddViewTemplateExtension(cid, xfile);
                        if (!IsView)
                            AddEditTemplateExtension(cid, xfile);
                    }
                }
            }
            catch (Exception)
            {
                //do nothing
            }
        }
        private void RemoveViewEditTemplates()
        {
            var removeList = new List<string>();

            // Names are collected first and deleted afterwards, so the extension collection does
            // not change while it is being enumerated.
            foreach (AGPExtension oExtension in Project._Extensions)
            {
                if (oExtension.IsViewTemplate)
                    removeList.Add(oExtension.Name);
                if (oExtension.IsEditTemplate)
                    removeList.Add(oExtension.Name);
            }

            foreach (string name in removeList)
                Project.DeleteExtension(name);
        }

        //return new folder
        private string AddFolder(string TemplateName, string ItemName, bool IsExtension)
        {
            // For an extension, the folder is made under customviewtags, customedittags or the
            // extension root and named after its XmlFile without the extension; an unknown name
            // gives an empty string. For a template, TemplateRootFolder and ExtensionRootFolder
            // are reset as a side effect. For example, AppDataFolder X, TemplateName "basic" and
            // ItemName "template" give X\basic\template.
            if (string.IsNullOrEmpty(TemplateName))
                return string.Empty;

            if (IsExtension)
            {
                string temp = string.Empty;
                AGPExtension ext = Project.ExtensionItem(ItemName);
                if (ext != null)
                {
                    if (ext.IsViewTemplate)
                        temp = common.CombinePath(AGPVars.TemplateRootFolder, "customviewtags");
                    else
                    if (ext.IsEditTemplate)
                        temp = common.CombinePath(AGPVars.TemplateRootFolder, "customedittags");
                    else
                        temp = AGPVars.ExtensionRootFolder;

                    temp = common.CombinePath(temp, common.GetFileNameWithoutExtension(ext.XmlFile));
                    common.ForceFolder(temp);
                    return temp;
                }

                return string.Empty;
            }

            //regenerate TemplateRootFolder
            AGPVars.TemplateRootFolder = common.CombinePath(AGPVars.AppDataFolder, TemplateName);
            common.ForceFolder(AGPVars.TemplateRootFolder);
            AGPVars.ExtensionRootFolder = common.CombinePath(AGPVars.TemplateRootFolder, "extensions");
            common.ForceFolder(AGPVars.ExtensionRootFolder);

            string temp2 = common.CombinePath(AGPVars.TemplateRootFolder, ItemName);
            common.ForceFolder(temp2);
            return temp2;
        }

        /// <summary>
        /// Fills Project._ProjectCommits with up to cnt commits that touched the project file, 20
        /// when cnt is not positive, and returns Project.CommitCount. It returns 0 when versioning
        /// is off, the file or the .git folder is missing, or anything throws.
        /// </summary>
        public int GetProjectCommits(string projFile, int cnt)
        {
            if (!UseProjectVersioning())
                return 0;

            if (!File.Exists(projFile))
                return 0;

            try
            {
                // A project that was not already loaded is loaded so that settings such as
                // GitRemoteUrl can be read; its database is unloaded again once the paths are
                // built.
                bool notLoaded = !ProjInit;
                if (notLoaded)
                {
                    bool bSuccess = LoadProject(projFile);
                    if (!bSuccess)
                        return 0;
                }

                if (!(cnt > 0))
                    cnt = 20;

                string sMsg = "Getting project versions";

                AGPVars.STATUS.ShowStatus2(WindowHandle2, sMsg);
                AGPVars.STATUS.DispStatus("Please wait...");


                //path to folder
                string path2proj = common.GetFilePath(projFile);

                string path2repo = GetRepoFolder(projFile, true);

                string stem1 = common.GetFileNameWithoutExtension(projFile);
                string stem2 = common.GetFileExtension(projFile);
                string pre = GetGitRelPath(projFile);
                string stem = stem1 + "." + stem2;
                // relPath is the project file path relative to the repository, with forward slashes,
                // as QueryBy expects. With a remote URL the file is taken to sit at the repository
                // root.
                string relPath = pre + "/" + stem;

                if (!string.IsNullOrEmpty(Project.GitRemoteUrl))
                {
                    relPath = stem;
                }

                //relative git path commits to folder level app project resides
                //commit will contain all apps under the selected folder
                if (notLoaded)
                {
                    //save memory.
                    UnLoadDB();
                }

                // When the project folder is a direct child of the repository folder, the relative
                // path is recomputed from path2proj. This replaces the value from the remote-URL
                // case as well.
                if (IsSubDir(path2repo, path2proj))
                {
                    pre = path2proj.Substring(common.IncludeTrailingDelimiter(path2repo).Length);
                    relPath = pre + "/" + stem;
                }


                string sDotGit = common.CombinePath(path2repo, ".git");
                // The .git folder is checked before LibGit2Sharp opens the repository; a folder
                // with no repository simply yields 0 commits.
                if (!Directory.Exists(sDotGit))
                {
                    //no repo exist for this project file
                    AGPVars.STATUS.CloseStatus();
                    return 0;
                }
                using (var repo = new Repository(path2repo))
                {
                    Project._ProjectCommits.Clear();
                    // QueryBy(relPath) follows the history of that one file, and Take(cnt) limits the
                    // number of commits read. The topological order keeps each commit before its
                    // parents when they share the same second.
                    foreach (var x in repo.Commits.QueryBy(relPath, new CommitFilter { SortBy = CommitSortStrategies.Topological | CommitSortStrategies.Time }).Select(x => x.Commit).Take(cnt))
                    {
                        AGProjectCommit commit2 = new AGProjectCommit();

                        commit2.CommitId = x.Id.ToString();
                        commit2.Author = x.Author.Name;
                        commit2._CommitDate = x.Author.When;

                        // The short message is split on '|': for example, "Saved|1.2" gives
                        // Message "Saved" and Version "1.2", and any further parts are ignored.
                        var mess = x.MessageShort?.Split('|') ?? new string[0];
                        if (mess.Length > 0)
                            commit2.Message = mess[0];
                        if (mess.Length > 1)
                            commit2.Version = mess[1];
                        Project._ProjectCommits.Add(commit2);
                    }

                    AGPVars.STATUS.CloseStatus();
                    return Project.CommitCount;
                }

            }
            catch (Exception e)
            {
                // Any exception leaves its message in ProjErr and closes the status window.
                Project.ProjErr = e.Message;
                AGPVars.STATUS.CloseStatus();
                return 0;
            }
        }


        private bool IsSubDir(string dir1, string dir2)
        {
            // Returns true only when dir2's parent full path equals dir1's full path by ordinal
            // string comparison. For example, C:\repo and C:\repo\app give true, while C:\repo and
            // C:\repo\a\app give false.
            DirectoryInfo parent1 = new DirectoryInfo(dir1);
            DirectoryInfo parent2 = new DirectoryInfo(dir2);
            var p1 = parent2.Parent?.FullName;
            if (p1 != parent1.FullName)
            {
                //app project must be a direct child of the repository folder
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Overwrites the project file with its version from the given commit, or with the branch
        /// head's version when commitId is "head". The path inside the repository is built as in
        /// GetProjectCommits. It returns false with ProjErr set on failure, and false with no
        /// message when the commit is not in the file's history.
        /// </summary>
        public bool ResetProjectToCommit(string projFile, string commitId)
        {
            if (!UseProjectVersioning())
            {
                Project.ProjErr = "Project versioning is not enabled";
                return false;
            }

            if (!File.Exists(projFile))
            {
                Project.ProjErr = "Project file '"+projFile+"' does not exist";
                return false;
            }

            try
            {
                string stem1 = common.GetFileNameWithoutExtension(projFile);
                string stem2 = common.GetFileExtension(projFile);
                //path to folder
                string path2proj = common.GetFilePath(projFile);
                string path2rep = GetRepoFolder(projFile, true);
                string stem = stem1 + "." + stem2;
                string pre = GetGitRelPath(projFile);
                string relPath = pre + "/" + stem;

                if (!string.IsNullOrEmpty(Project.GitRemoteUrl))
                {
                    relPath = stem;
                }

                // tempfile is the project file inside the working copy; after the checkout it
                // holds the requested version, which is copied over projFile.
                string tempfile = common.CombinePath(path2rep, relPath);

                bool bHasCommitId = false;
                //is a checkout command
                if (commitId?.ToLower() == "head")
                {
                    bHasCommitId = true;
                }

                string sMsg = "Restoring project";

                if (!bHasCommitId)
                {
                    AGPVars.STATUS.ShowStatus2(WindowHandle2, sMsg);
                    AGPVars.STATUS.DispStatus("Please wait...");
                }

                using (var repo = new Repository(path2rep))
                {
                    // The first branch in the repository's branch list is the one checked out for
                    // "head" and the one returned to after restoring an older commit.
                    Branch branch = repo.Branches.ElementAt(0);
                    CheckoutOptions options = new CheckoutOptions() {CheckoutModifiers = CheckoutModifiers.Force};

                    // Switch HEAD to branch and update index and working copy
                    if (commitId?.ToLower() == "head")
                    {
                        //checkout index head to working directory
                        Commands.Checkout(repo, branch, options);
                    }
                    else
                    {
                        Commit commitold = null;
                        //find appropriate commit id
                        foreach (var x in repo.Commits.QueryBy(relPath, new CommitFilter { SortBy = CommitSortStrategies.Topological | CommitSortStrategies.Time }).Select(x => x.Commit))
                        {
                            if (x.Id.ToString() == commitId)
                            {
                                //found our commit file
                                commitold = x;
                                break;
                            }
                        }

                        if (commitold == null)
                        {
                            AGPVars.STATUS.CloseStatus();
                            return false;
                        }

                        // Checking out the commit updates the working copy, so tempfile now has
                        // that commit's content.
                        Commands.Checkout(repo, commitold, options);
                    }

                    //copy file to project proj folder
                    File.Copy(tempfile, projFile, true);

                    // After an older commit is restored, the branch is checked out again so the
                    // working copy goes back to the branch.
                    if (commitId?.ToLower() != "head")
                        Commands.Checkout(repo, branch, options);

                    AGPVars.STATUS.CloseStatus();
                    return true;
                }

            }
            catch (Exception e)
            {
                // Any exception, including a failed checkout or copy, is reported as a failed
                // restore, with its message when it has one.
                if (string.IsNullOrEmpty(e.Message))
                    Project.ProjErr = "Restore failed";
                else
                    Project.ProjErr = "Restore failed. Error: " + e.Message;
                AGPVars.STATUS.CloseStatus();
                return false;
            }
        }
        
        private bool CheckGitSettings(string projFile, bool remote=false)
        {
            if (!UseProjectVersioning())
            {
                Project.ProjErr = "Please enable Use project versioning";
                return false;
            }

            if (!File.Exists(projFile))
            {
                Project.ProjErr = "Project file is not found";
                return false;
            }

            if (remote)
            {
                if (string.IsNullOrEmpty(Project.GitRemoteUrl))
                {
                    Project.ProjErr = "Remote Git URL is empty";
                    return false;

                }

                Uri validatedUri;

                    bool result = Uri.TryCreate(Project.GitRemoteUrl, UriKind.Absolute, out validatedUri)
                                   &&
                                  (validatedUri.Scheme == Uri.UriSchemeHttp || validatedUri.Scheme == Uri.UriSchemeHttps);

                if (!result)
                {
                    Project.ProjErr = "Remote Git URL is invalid";
                    return false;
                }
            }
            return true;
        }
    }


}
