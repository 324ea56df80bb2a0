/*
 * Static helpers shared across the program. They read and write registry values, resolve folders
 * for extensions, templates, custom tags and configuration files, convert and format strings and
 * typed values, and encrypt per-project fields. Most folder lookups read a registry value first;
 * when the GitPath value under the general settings section is non-empty, UseGitSource switches
 * them to subfolders of that path. LoadRegDefault tries locations in a fixed order: the git path,
 * a registry value, AGPVars.AppDataFolder, then the install path, with LoadPathName checking that
 * each path exists. EncryptField and DecryptField wrap Encrypt and Decrypt with a key stored in
 * the registry under the project's file name. Registry helpers record failures in
 * AGPVars.PROJ.ProjErr rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Text;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace EW
{
    /// <summary>
    /// Holds only static members. The section paths below are public static fields that callers can
    /// change, and each registry helper here receives one of them as the subkey path under the
    /// chosen hive.
    /// </summary>
    internal static class common
    {
        // Registry section/key
        public static string reg_Section_AdvancedFilters = @"";
        public static string reg_Section_Settings = @"";
        /// <summary>
        /// Section read for GitPath and InstallPath, and for the file and folder values that
        /// LoadRegDefault looks up by name.
        /// </summary>
        public static string reg_Section_Settings_General = @"";
        /// <summary>
        /// Section holding one string value per project, named by the project file name, which
        /// GetTeamEncryptionKey and SetTeamEncryptionKey use as the team key.
        /// </summary>
        public static string reg_Section_Settings_EncryptionKeys = @"";
        public static string reg_Section_Settings_Project = @"";
        public static string reg_Section_Settings_Database = @"";
        public static string reg_Section_Settings_Table = @"";
        public static string reg_Section_Settings_Chart = @"";
        public static string reg_Section_Settings_Field = @"";
        public static string reg_Section_Settings_Trendline = @"";
        /// <summary>
        /// Section read for the extension folder values SourceFolder, ExtensionsFolder and
        /// SourceFolder2, and for CustomViewTagsFolder and CustomEditTagsFolder.
        /// </summary>
        public static string reg_Section_Extensions = @"";
        public static string reg_Section_ODBC = @"";
        public static string reg_Section_ODBCINST = @"";
        public static string reg_ValueKey = @"";
        public static string reg_Value = String.Empty;
        /// <summary>
        /// LoadRegValue and SaveRegValue compare the class name to "hklm" ignoring case; any other
        /// value, this constant included, selects the current-user hive.
        /// </summary>
        public const string reg_HKLM = "HKLM";
        public const string reg_HKCU = "HKCU";

        /// <summary>
        /// Stores the ANSI code page of the current culture in AGPVars and the charset name that
        /// getCharSet maps it to. A code page getCharSet doesn't list leaves CharSet empty.
        /// </summary>
        internal static void GetInfo()
        {
            CultureInfo CI = CultureInfo.CurrentCulture;
            AGPVars.CodePage = CI.TextInfo.ANSICodePage;
            AGPVars.CharSet = getCharSet(AGPVars.CodePage);
        }

        // Get the proper character set according to the code page
        private static string getCharSet(int cp)
        {
            // Several code pages share each charset name; for example 1252 and 28591 both return
            // "iso-8859-1", and 1200 and 1201 both return "utf-16". The last group of cases and
            // any unlisted code page both return an empty string.
            switch (cp)
            {
                case 29001:
                case 20106:
                case 20277:
                case 1142:
                case 20278:
                case 1143:
                case 1147:
                case 20273:
                case 1141:
                case 20871:
                case 1149:
                case 1148:
                case 20280:
                case 1144:
                case 20284:
                case 1145:
                case 20285:
                case 1146:
                case 37:
                case 1140:
                case 861:
                case 10079:
                case 20108:
                case 437:
                case 20107:
                case 20127:
                case 850:
                case 20105:
                case 28591:
                case 10000:
                case 1252:
                    return "iso-8859-1";
                case 852:
                case 28592:
                case 10029:
                case 1250:
                case 870:
                    return "iso-8859-2";
                case 28593:
                    return "iso-8859-3";
                case 775:
                case 28594:
                case 1257:
                    return "iso-8859-4";
                case 866:
                case 28595:
                case 20866:
                case 21866:
                case 10007:
                case 1251:
                case 20880:
                case 21025:
                case 1026:
                    return "iso-8859-5";
                case 708:
                case 720:
                case 28596:
                case 10004:
                case 1256:
                case 20420:
                    return "iso-8859-6";
                case 737:
                case 28597:
                case 10006:
                case 1253:
                case 869:
                case 875:
                case 20423:
                    return "iso-8859-7";
                case 862:
                case 38598:
                case 28598:
                case 10005:
                case 1255:
                case 20424:
                    return "iso-8859-8";
                case 20905:
                case 857:
                case 28599:
                case 10081:
                case 1254:
                    return "iso-8859-9";
                case 28605:
                    return "iso-8859-15";
                case 51936:
                case 936:
                case 52936:
                case 10008:
                case 50935:
                    return "gb2312";
                case 950:
                case 20000:
                case 20002:
                case 10002:
                case 50937:
                    return "big5";
                case 50930:
                case 20290:
                case 50931:
                case 51932:
                case 50220:
                case 50222:
                case 50221:
                case 10001:
                case 932:
                case 50939:
                    return "shift_jis";
                case 50933:
                case 20833:
                case 949:
                case 51949:
                case 50225:
                case 1361:
                case 10003:
                    return "euc-kr";
                case 20838:
                case 874:
                    return "windows-874";
                case 1258:
                    return "windows-1258";
                case 1200:
                case 1201:
                    return "utf-16";
                case 65000:
                    return "utf-7";
                case 65001:
                    return "utf-8";
                case 57006:
                case 57003:
                case 57002:
                case 57010:
                case 57008:
                case 57009:
                case 57007:
                case 57011:
                case 57004:
                case 57005:
                    // This group gives the same empty result as the fallthrough below, so callers
                    // cannot tell it apart from an unknown code page.
                    return string.Empty;
            }
            return string.Empty;
        }

        // Proper case words
        internal static string caption(string str)
        {
            // Trims the text, turns hyphens and underscores into spaces and collapses runs of
            // spaces, then lets GetWords split each word at lowercase-to-uppercase changes.
            // Letters keep their case: "customer_firstName" becomes "customer first Name". A null
            // str throws at Trim.
            string s = str.Trim();
            s = s.Replace("-", " ").Replace("_", " ");
            // The replace is repeated because one pass turns three spaces into two; the loop ends
            // only when no double space is left, so Split yields no empty words.
            while (s.IndexOf("  ") >= 0)
                s = s.Replace("  ", " ");
            var w = s.Split(' ');
            // GetUpperBound(0) is the last index, so every word is visited.
            for (int i = 0; i <= w.GetUpperBound(0); i++)
            {
                w[i] = GetWords(w[i]);
            }
            return string.Join(" ", w);
        }

        // Add space for Upper-Lower-Punctuation like "NameID" to "Name ID", "DBSource(Old)" to "DBSource (Old)"
        private static string GetWords(string str)
        {
            // Uppercase letters, digits and opening brackets count as word starts. A space is
            // inserted before one only when the previous character was outside this set, so
            // capital runs stay together. "NameID" becomes "Name ID", "DBSource(Old)" becomes
            // "DBSource (Old)", and "Field1" becomes "Field 1".
            string UpperChar = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789<([{";
            string ch = "";
            StringBuilder sb = new StringBuilder();
            // Starts empty rather than "l", so the first character never gets a leading space.
            string last = "";
            for (int i = 1; i <= str.Length; i++)
            {
                // Takes one character at a time; because i never passes str.Length, the length
                // argument is always 1.
                ch = str.Substring(i - 1, Math.Min(1, str.Length - (i - 1)));
                if (UpperChar.IndexOf(ch) >= 0)
                {
                    if (last == "l")
                        sb.Append(" ");
                    last = "s";
                }
                else
                {
                    last = "l";
                }
                sb.Append(ch);
            }
            return sb.ToString();
        }

        internal static string ProperPathName(string str)
        {
            // Removes slashes and spaces outright instead of replacing them, so "My Table/Old"
            // becomes "MyTableOld".
            return str.Replace("/", "").Replace(" ", "");
        }

        // Force create/check folder
        internal static void ForceFolder(string sFolderName)
        {
            // Returns at once when the folder exists. Otherwise CreateDirectory also creates any
            // missing parent folders.
            if (Directory.Exists(sFolderName))
                return;
            try
            {
                var di = Directory.CreateDirectory(sFolderName);
            }
            catch (Exception ex)
            {
                // Closes the status form before the exception leaves this method, so a wait form
                // is not left on screen while the error goes up to the caller.
                AGPVars.STATUS.CloseStatus(); // Close wait form
                throw ex;
            }
        }

        // Get percentage as int
        internal static int GetPercent(int cnt, int cnt_all)
        {
            // A zero total is treated as 1, and a count above the total is capped at the total.
            // The result is therefore 0 to 100 for non-negative input; for example, 5 of 0 gives
            // 100.
            int c = cnt;
            int ca = cnt_all;
            if (ca == 0) ca = 1;
            if (c > ca) c = ca;
            // Decimal division keeps the fraction, and Convert.ToInt32 rounds halves to even: 3 of
            // 8 gives 37.5 and becomes 38, while 1 of 40 gives 2.5 and becomes 2.
            return Convert.ToInt32((decimal)c / ca * 100);
        }

        // Format date/time for SQL
        internal static string ConvertDateTime(DateTime dt)
        {
            // Uses the invariant culture so that the separators and digits do not depend on the
            // machine's regional settings.
            return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // Left zero padding for number
        internal static string ZeroPad(int m, int t)
        {
            // Pads with leading zeros to width t. A number already t digits or longer is returned
            // unchanged: ZeroPad(7, 3) gives "007" and ZeroPad(1234, 3) gives "1234".
            return m.ToString().Length >= t ? m.ToString() : new string('0', t - m.ToString().Length) + m.ToString();
        }

        // Return sorted key
        internal static string SortKey(string sKey)
        {
            // Null or empty input is returned as it is.
            if (string.IsNullOrEmpty(sKey))
            {
                return sKey;
            }
            else
            {
                {
                    // Splits only on CRLF, sorts the lines with the default culture-aware string
                    // comparison, and rejoins them with CRLF. Text using bare LF stays one element
                    // and comes back unchanged.
                    var withBlock = sKey.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    Array.Sort(withBlock);
                    return string.Join("\r\n", withBlock);
                }
            }
        }

        // Get root folder of extensions
        internal static string GetExtensionRootFolder(bool alwaysLoadFromRegistry = false, string xmlFile = "")
        {
            // Keys are tried in this order. The loop stops at the first value whose folder holds
            // xmlFile; otherwise extFolder ends as the value of the last key, even if that folder
            // lacks the file. With an empty xmlFile, CombinePath returns the folder itself, and
            // File.Exists is false for a folder, so the loop never stops early.
            string[] regkeyFolders = new string[] { "SourceFolder", "ExtensionsFolder", "SourceFolder2" }; // "SourceFolder" for backward compatibility
            string extFolder = string.Empty;

            // Get extension folder from registry
            foreach (string regkey in regkeyFolders)
            {
                // A missing registry value comes back as an empty string, so an unset key simply
                // moves on to the next one.
                extFolder = common.LoadRegValue(common.reg_HKCU, common.reg_Section_Extensions, regkey);
                string found = CombinePath(extFolder, xmlFile);
                if (!string.IsNullOrEmpty(extFolder) && File.Exists(found))
                {
                    break;
                }
            }

            // The git override runs only when a registry folder was found and
            // alwaysLoadFromRegistry is false. It tries gitRoot\extensions, then gitRoot\template,
            // and ends with an empty string when xmlFile is in neither.
            if (!string.IsNullOrEmpty(extFolder) && UseGitSource() && !alwaysLoadFromRegistry)
            {
                // Force load from git source folder, put in last to overwrite above loading
                string gitRoot = GetGitPath();
                extFolder = CombinePath(gitRoot, "extensions");
                string found = CombinePath(extFolder, xmlFile);
                if (!File.Exists(found))
                    extFolder = CombinePath(gitRoot, "template");
                found = CombinePath(extFolder, xmlFile);
                if (!File.Exists(found))
                    extFolder = "";
            }
            return extFolder;
        }

        // Get extension folder
        internal static string GetExtensionFolder(string xmlFile, bool alwaysLoadFromRegistry = false)
        {
            // Passes the arguments in the opposite order from the root method's parameters.
            return GetExtensionRootFolder(alwaysLoadFromRegistry, xmlFile);
        }

        // Get extension file name by xml file
        internal static string GetExtensionXmlFile(string xmlFile)
        {
            // An empty folder short-circuits to an empty string. Without that, CombinePath would
            // return xmlFile alone, and File.Exists would test it against the working directory.
            string extFolder = GetExtensionFolder(xmlFile);
            xmlFile = string.IsNullOrEmpty(extFolder) ? string.Empty : CombinePath(extFolder, xmlFile); // Combine with folder
            return File.Exists(xmlFile) ? xmlFile : string.Empty;
        }

        // Get root folder of Custom View Tag
        internal static string GetCustomViewTagRootFolder()
        {
            // Follows the same registry-then-git pattern as the extension lookup, but the first
            // non-empty value wins without any file check. The git override does not check that
            // the customviewtags subfolder exists.
            string[] regkeyFolders = new string[] { "CustomViewTagsFolder" };
            string customviewtagFolder = string.Empty;

            // Get customviewtags folder from registry
            foreach (string regkey in regkeyFolders)
            {
                customviewtagFolder = common.LoadRegValue(common.reg_HKCU, common.reg_Section_Extensions, regkey);
                if (!string.IsNullOrEmpty(customviewtagFolder))
                {
                    break;
                }
            }

            if (!string.IsNullOrEmpty(customviewtagFolder) && UseGitSource())
            {
                // Force load from git source folder
                string gitRoot = GetGitPath();
                customviewtagFolder = common.CombinePath(gitRoot, "customviewtags");
            }
            return customviewtagFolder;
        }

        // Get Custom View Tag folder
        internal static string GetCustomViewTagFolder(string xmlFile)
        {
            // xmlFile is not used; the result is always the root folder.
            return GetCustomViewTagRootFolder();
        }

        // Get root folder of Custom Edit Tag
        internal static string GetCustomEditTagRootFolder()
        {
            // Same rule as the custom view tag lookup: the first non-empty registry value,
            // replaced by gitRoot\customedittags whenever GitPath is set.
            string[] regkeyFolders = new string[] { "CustomEditTagsFolder" };
            string customedittagFolder = string.Empty;

            // Get customedittags folder from registry
            foreach (string regkey in regkeyFolders)
            {
                customedittagFolder = common.LoadRegValue(common.reg_HKCU, common.reg_Section_Extensions, regkey);
                if (!string.IsNullOrEmpty(customedittagFolder))
                {
                    break;
                }
            }

            if (!string.IsNullOrEmpty(customedittagFolder) && UseGitSource())
            {
                // Force load from git source folder
                string gitRoot = GetGitPath();
                customedittagFolder = common.CombinePath(gitRoot, "customedittags");
            }
            return customedittagFolder;
        }

        // Get Custom Edit Tag folder
        internal static string GetCustomEditTagFolder(string xmlFile)
        {
            // xmlFile is not used; the result is always the root folder.
            return GetCustomEditTagRootFolder();
        }

        // Get scoped folder
        internal static string GetScopedFolder(string extFolder, string xmlFile)
        {
            // Searches extFolder and all its subfolders for files matching xmlFile, which may hold
            // wildcards as Directory.GetFiles allows. Returns the folder of the first match whose
            // package.json name ends the folder path, ignoring case; if none matches, extFolder is
            // returned.
            string[] xmlFiles = Directory.GetFiles(extFolder, xmlFile, SearchOption.AllDirectories);
            foreach (string f in xmlFiles)
            {
                if (File.Exists(f))
                {
                    // Forward slashes are turned into backslashes so the EndsWith test compares
                    // paths in one form.
                    string dir = Path.GetDirectoryName(f).Replace("/", "\\");
                    string jsonFile = Path.Combine(dir, "package.json");
                    // With no package.json, or no "name" key, pkg is empty and the check below
                    // fails for this file.
                    string pkg = GetJsonFileAttribute(jsonFile, "name");
                    // A scoped name such as "@scope/ext" keeps only the part after the first
                    // slash, "ext". A name without a slash is used whole.
                    string[] arr = pkg.Split('/');
                    if (arr.Length > 1)
                        pkg = arr[1];
                    // This is a plain suffix test, so a folder named "myext" also matches the name
                    // "ext".
                    if (!string.IsNullOrEmpty(pkg) && dir.EndsWith(pkg, StringComparison.InvariantCultureIgnoreCase))
                        return dir;
                }
            }
            return extFolder;
        }

        // Get attribute in JSON file
        internal static string GetJsonFileAttribute(string jsonFile, string att)
        {
            // Returns the value of a top-level property whose key matches exactly, case included.
            // Objects and arrays come back as their JSON text. A missing file, unparsable JSON or
            // a missing key all give an empty string.
            if (File.Exists(jsonFile))
            {
                // Read errors come from outside the try block, so they reach the caller; only
                // parse errors are swallowed.
                string jsonText = common.LoadFile(jsonFile);
                try
                {
                    JObject data = JObject.Parse(jsonText);
                    foreach (KeyValuePair<string, JToken> kv in data)
                    {
                        if (kv.Key == att)
                        {
                            return kv.Value.ToString();
                        }
                    }
                }
                catch
                {
                }
            }
            return string.Empty;
        }

        // Decide if to use git source
        internal static bool UseGitSource()
        {
            // True whenever the GitPath registry value is non-empty; whether the folder exists is
            // not checked.
            string gitPath = GetGitPath();
            return !string.IsNullOrEmpty(gitPath);
        }

        // Get git path
        internal static string GetGitPath()
        {
            // Get git path from registry (HKCU first)
            return common.LoadRegValue(common.reg_HKCU, common.reg_Section_Settings_General, "GitPath");
        }

        // Get install path from registry
        internal static string GetInstallPath()
        {
            return common.LoadRegValue(common.reg_HKCU, common.reg_Section_Settings_General, "InstallPath");
        }

        // Load reg key value from paths
        internal static string LoadRegDefault(string sName)
        {
            // Resolves the configuration file or folder named by sName, using the names
            // LoadPathName knows. A registry value found at priority 2 is returned without an
            // existence check, and priorities 3 and 4 are then skipped.
            string sFile = string.Empty;
            // Priority 1: GitPath from registry
            string gitPath = GetGitPath();
            if (!string.IsNullOrEmpty(gitPath))
            {
                // LoadPathName returns empty for an unknown name or a missing path, so the lookup
                // falls through to the registry.
                sFile = LoadPathName(gitPath, sName);
                if (!string.IsNullOrEmpty(sFile))
                    return sFile;
            }

            // Priority 2: File/folder from registry
            sFile = common.LoadRegValue(common.reg_HKCU, common.reg_Section_Settings_General, sName); // HKCU first
            if (string.IsNullOrEmpty(sFile))
            {
                // Priority 3: AppDataFolder
                string appDataPath = AGPVars.AppDataFolder;
                if (!string.IsNullOrEmpty(appDataPath))
                {
                    sFile = LoadPathName(appDataPath, sName);
                    if (!string.IsNullOrEmpty(sFile))
                        return sFile;
                }

                // Priority 4: InstallPath
                string installPath = GetInstallPath();
                if (!string.IsNullOrEmpty(installPath))
                {
                    sFile = LoadPathName(installPath, sName);
                    if (!string.IsNullOrEmpty(sFile))
                        return sFile;
                }
            }
            // Holds the registry value here, or an empty string when no location produced an
            // existing path.
            return sFile;
        }

        internal static string LoadPathName(string sPath, string sName)
        {
            string path = "";
            // The name is matched ignoring case, and each known name maps to a fixed file or
            // folder under sPath. For example, "ConfigFile" with root R gives R\src\settings.xml
            // only if that file exists. Unknown names and missing paths give an empty string.
            switch (sName.ToLowerInvariant())
            {
                case "platformfile":
                    path = CombinePath(sPath, @"src\platforms.xml"); // Combine with folder
                    if (!File.Exists(path))
                        path = string.Empty;
                    break;
                case "configfile":
                    path = CombinePath(sPath, @"src\settings.xml"); // Combine with folder
                    if (!File.Exists(path))
                        path = string.Empty;
                    break;
                case "codebase":
                    path = CombinePath(sPath, @"src\codebase.xml"); // Combine with folder
                    if (!File.Exists(path))
                        path = string.Empty;
                    break;
                case "keyword":
                    path = CombinePath(sPath, @"src\keyword.xml"); // Combine with folder
                    if (!File.Exists(path))
                        path = string.Empty;
                    break;
                case "convert":
                    path = CombinePath(sPath, @"src\convert.xml"); // Combine with folder
                    if (!File.Exists(path))
                        path = string.Empty;
                    break;
                case "languagefolder":
                    path = CombinePath(sPath, "languages"); // Combine with folder
                    if (!Directory.Exists(path))
                        path = string.Empty;
                    break;
                case "localefolder":
                    path = CombinePath(sPath, "locales"); // Combine with folder
                    if (!Directory.Exists(path))
                        path = string.Empty;
                    break;
                case "themefolder":
                    path = CombinePath(sPath, "themes"); // Combine with folder
                    if (!Directory.Exists(path))
                        path = string.Empty;
                    break;
                case "customviewtagsfolder":
                    path = CombinePath(sPath, "customviewtags"); // Combine with folder
                    if (!Directory.Exists(path))
                        path = string.Empty;
                    break;
                case "customedittagsfolder":
                    path = CombinePath(sPath, "customedittags"); // Combine with folder
                    if (!Directory.Exists(path))
                        path = string.Empty;
                    break;
                case "template":
                    path = CombinePath(sPath, "template"); // Combine with folder
                    if (!Directory.Exists(path))
                        path = string.Empty;
                    break;
                case "syscode":
                    path = CombinePath(sPath, "src"); // Combine with folder
                    if (!Directory.Exists(path))
                        path = string.Empty;
                    break;
                case "usercode":
                    path = CombinePath(sPath, @"src\usercode.js"); // Combine with folder
                    if (!File.Exists(path))
                        path = string.Empty;
                    break;
            }
            return path;
        }

        /// <summary>
        /// Opens the section read-only under the chosen hive and returns the value as text, or
        /// empty when the section or value is missing. Any "%AppFolder%" in the text, in any letter
        /// case, is replaced by AGPVars.AppDataFolder.
        /// </summary>
        internal static string LoadRegValue(string sClass, string sSection, string sKey)
        {
            try
            {
                RegistryKey objRegKey = null;
                if (sClass.ToLowerInvariant() == "hklm")
                    objRegKey = Registry.LocalMachine;
                else
                    objRegKey = Registry.CurrentUser;
                // OpenSubKey returns null for a missing section instead of throwing, hence the
                // check that follows.
                objRegKey = objRegKey.OpenSubKey(sSection);
                if (objRegKey == null)
                    return string.Empty;
                object data;
                // The using block disposes the opened subkey, which has replaced the hive root in
                // this variable; the root itself is never disposed here.
                using (objRegKey)
                    data = objRegKey.GetValue(sKey, string.Empty);
                // GetValue falls back to an empty string for a missing value. Non-string kinds
                // such as DWORD are turned into their ToString text.
                string value = data != null ? data.ToString() : string.Empty;
                // Process meta values
                return System.Text.RegularExpressions.Regex.Replace(value, "%AppFolder%", AGPVars.AppDataFolder, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch (Exception ex)
            {
                // Errors such as denied access are recorded on the current project, when one
                // exists. The caller only sees an empty string, the same result as a missing
                // value.
                if (AGPVars.PROJ != null)
                    AGPVars.PROJ.ProjErr = "Load registry " + sClass + "\\" + sSection + "\\" + sKey + " error: " + ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Opens the section for writing and creates it when missing, then writes the value with
        /// the given kind. Exceptions are caught, recorded in ProjErr when a project exists, and
        /// otherwise dropped.
        /// </summary>
        internal static void SaveRegValue(string sClass, string sSection, string sKey, RegistryValueKind type, object val)
        {
            try
            {
                RegistryKey objRegKey = null;
                RegistryKey objRegKey2 = null;
                if (sClass.ToLowerInvariant() == "hklm")
                    objRegKey = Registry.LocalMachine;
                else
                    objRegKey = Registry.CurrentUser;
                objRegKey2 = objRegKey.OpenSubKey(sSection, true);
                if (objRegKey2 == null)
                {
                    objRegKey2 = objRegKey.CreateSubKey(sSection);
                }
                object value = val;
                // A bool saved as a String kind is written as "True" or "False", the text that
                // ConvertToBoolean later reads as true or false.
                if (type == RegistryValueKind.String && val is bool)
                    value = (bool)val ? "True" : "False";
                objRegKey2.SetValue(sKey, value, type);
            }
            catch (Exception ex)
            {
                if (AGPVars.PROJ != null)
                    AGPVars.PROJ.ProjErr = "Save registry " + sClass + "\\" + sSection + "\\" + sKey + " error: " + ex.Message;
            }
        }

        // from compiled
        internal static string cType(string t)
        {
            // Normalizes a type name, ignoring case, to one of the six names handled by
            // ConvertData and cData. Any unknown name becomes "String".
            switch (t.ToLowerInvariant())
            {
                case "boolean":
                    return "Boolean";
                case "integer":
                    return "Integer";
                case "long":
                    return "Long";
                case "single":
                    return "Single";
                case "double":
                    return "Double";
                case "string":
                    return "String";
                default:
                    return "String";
            }
        }


        /// <summary>
        /// Converts v to the type named by t, with defaults for null. Boolean gives the strings "1"
        /// or "0", numeric types give boxed numbers, and String gives text. An unknown type name or
        /// a failed conversion returns v unchanged, so ("abc", "integer") gives back "abc".
        /// </summary>
        internal static object ConvertData(object v, string t)
        {
            try
            {
                switch (t.ToLowerInvariant())
                {
                    case "boolean":
                        if (v == null)
                            return "0";
                        return Convert.ToBoolean(v) ? "1" : "0";
                    case "integer":
                        // The null default is the int 0 for the integer, long, single and double
                        // cases alike, not a value of the requested type.
                        if (v == null)
                            return 0;
                        return Convert.ToInt32(v);
                    case "long":
                        if (v == null)
                            return 0;
                        return Convert.ToInt64(v);
                    case "single":
                        if (v == null)
                            return 0;
                        return Convert.ToSingle(v);
                    case "double":
                        if (v == null)
                            return 0;
                        return Convert.ToDouble(v);
                    case "string":
                        if (v == null)
                            return string.Empty;
                        return Convert.ToString(v);
                }
                return v;
            }
            catch (Exception)
            {
                return v;
            }
        }

        // to compiled
        internal static string getTypeName(string fullname)
        {
            // Maps a .NET type's full name, ignoring case, to the names cType uses. Int16 and
            // Int32 both become "Integer"; any other type gives an empty string.
            switch (fullname.ToLowerInvariant())
            {
                case "system.boolean":
                    return "Boolean";
                case "system.int16":
                    return "Integer";
                case "system.int32":
                    return "Integer";
                case "system.int64":
                    return "Long";
                case "system.single":
                    return "Single";
                case "system.double":
                    return "Double";
                case "system.string":
                    return "String";
            }
            return string.Empty;
        }

        // to compiled
        internal static object cData(object v, string t, bool cv = true)
        {
            // Differs from ConvertData: there are no null defaults, and Boolean yields a real
            // bool. A string goes through ConvertToBoolean, so "yes" gives false instead of an
            // exception. With cv true, a String result also loses its surrounding quotes through
            // NoQuote. Any failure returns v.
            try
            {
                switch (t.ToLowerInvariant())
                {
                    case "boolean":
                        if (v is string)
                            return ConvertToBoolean((string)v);
                        return Convert.ToBoolean(v);
                    case "integer":
                        return Convert.ToInt32(v);
                    case "long":
                        return Convert.ToInt64(v);
                    case "single":
                        return Convert.ToSingle(v);
                    case "double":
                        return Convert.ToDouble(v);
                    case "string":
                        if (cv)
                            return NoQuote(Convert.ToString(v));
                        else
                            return Convert.ToString(v);
                }
                return v;
            }
            catch (Exception)
            {
                return v;
            }
        }

        // to compiled
        internal static object cData2(object v, string t)
        {
            // Boolean yields the strings "1" or "0", as in ConvertData. There is no String case,
            // so strings and unknown types come back unchanged, and a failed numeric conversion
            // returns v.
            try
            {
                switch (t.ToLowerInvariant())
                {
                    case "boolean":
                        if (v is string)
                            return ConvertToBoolean((string)v) ? "1" : "0";
                        return Convert.ToBoolean(v) ? "1" : "0";
                    case "integer":
                        return Convert.ToInt32(v);
                    case "long":
                        return Convert.ToInt64(v);
                    case "single":
                        return Convert.ToSingle(v);
                    case "double":
                        return Convert.ToDouble(v);
                }
                return v;
            }
            catch (Exception)
            {
                return v;
            }
        }

        internal static string NoQuote(string str)
        {
            // Repeatedly strips one matching pair of double or single quotes from the ends,
            // trimming after each pass: "  '\"a\"'  " becomes "a". Mismatched ends are kept, and a
            // single character is never stripped because the length must exceed 1. A null str
            // throws at Trim.
            string s = string.Empty;
            s = str.Trim();
            bool exitLoop = false;
            while (!exitLoop)
            {
                exitLoop = true;
                if (s.Length > 1)
                {
                    if (s.StartsWith("\"") && s.EndsWith("\"") || s.StartsWith("'") && s.EndsWith("'"))
                    {
                        s = s.Substring(1, s.Length - 2).Trim();
                        exitLoop = false;
                    }
                }
            }
            return s;
        }

        // md5
        internal static string GetMD5Hash(string sValue)
        {
            // Returns 32 lowercase hex characters, two per hash byte. The input is ASCII-encoded,
            // so each non-ASCII character becomes '?' before hashing.
            System.Security.Cryptography.MD5 md5Hasher = System.Security.Cryptography.MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = System.Text.Encoding.ASCII.GetBytes(sValue);
            byte[] hash = md5Hasher.ComputeHash(data);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("x2"));

            return sb.ToString();
        }

        // Get file path
        internal static string GetFilePath(string sPath)
        {
            return Path.GetDirectoryName(sPath);
        }

        // Get file name
        internal static string GetFileName(string sPath)
        {
            return Path.GetFileName(sPath);
        }

        // Get file name without extension
        internal static string GetFileNameWithoutExtension(string sPath)
        {
            return Path.GetFileNameWithoutExtension(sPath);
        }

        // Get file extension
        internal static string GetFileExtension(string sPath)
        {
            // Path.GetExtension includes the dot, or returns empty when there is none. The dot is
            // dropped, so "a.xml" gives "xml".
            string ex = Path.GetExtension(sPath);
            if (ex.StartsWith("."))
                ex = ex.Substring(1);
            return ex;
        }

        // Get current Asp.NET template folder
        internal static string GetCurrentTemplateFolder(string ExtensionName)
        {
            // With no extension name, the project's own template folder is resolved through
            // GetTemplateRoot.
            if (!string.IsNullOrEmpty(ExtensionName))
            {
                AGPExtension e = AGPVars.PROJ.ExtensionItem(ExtensionName);
                string sFolder = string.Empty;
                if (e != null)
                {
                    // Use the latest extension template folder
                    string extRoot = System.IO.Directory.GetParent(AGPVars.ExtensionRootFolder).ToString(); // Extension root folder (if git source extension exists)
                    if (e.IsViewTemplate)
                    {
                        sFolder = CombinePath(extRoot, "customviewtags");
                    }
                    else if (e.IsEditTemplate)
                    {
                        sFolder = CombinePath(extRoot, "customedittags");
                    }
                    else
                    {
                        // Extensions with a Module resolve to a per-module location and return
                        // straight away, skipping the subfolder named after the xml file that is
                        // appended below.
                        if (!string.IsNullOrEmpty(e.Module))
                        {
                            string absolutePath = string.Empty;
                            if (UseGitSource())  // Use git extension folder
                            {
                                // Under git, the path is the folder next to the git path named
                                // module plus version, then template/<xml file name without
                                // extension>.
                                string extPath = System.IO.Path.Combine(System.IO.Directory.GetParent(GetGitPath()).FullName, e.Module + e.Version);
                                absolutePath = System.IO.Path.Combine(extPath, "template/" + GetFileNameWithoutExtension(e.XmlFile));
                            }
                            else // Use AppData extension folder
                            {
                                // Otherwise the path is the module's application-data folder, then
                                // the xml name, then template. ForceFolder creates it so that
                                // GetTemplateRoot starts from an existing folder, which gives
                                // empty if it holds nothing.
                                string appDataPath = GetAppDataFolder(e.Module);
                                absolutePath = System.IO.Path.Combine(appDataPath, GetFileNameWithoutExtension(e.XmlFile), "template");
                                ForceFolder(absolutePath);
                            }
                            return GetTemplateRoot(absolutePath);
                        }
                        else // Extensions folder
                            sFolder = AGPVars.ExtensionRootFolder;
                    }
                    // Custom tag templates and those of extensions without a module sit in a
                    // subfolder named after the extension's xml file without its extension.
                    sFolder = CombinePath(sFolder, GetFileNameWithoutExtension(e.XmlFile));
                    return GetTemplateRoot(sFolder);
                }
                else
                    return string.Empty;
            }
            else
                return GetTemplateRoot(AGPVars.TemplateFolder);
        }

        // Get app data folder
        internal static string GetAppDataFolder(string ProductName)
        {
            // Combines the current user's roaming application-data folder with the product name.
            // Two specific lowercase product names are given different capitalization; any other
            // name is used as given.
            string progPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string prodFolder = ProductName;
            if (prodFolder == "phpmaker")
                prodFolder = "PHPMaker";
            else if (prodFolder == "aspnetmaker")
                prodFolder = "ASPNETMaker";
            progPath = CombinePath(progPath.Trim(), prodFolder);
            return progPath;
        }

        // Get template root folder (auto leave singlefolder)
        internal static string GetTemplateRoot(string TemplateFolder)
        {
            // Leave all folders with single folder
            string absoluteFolder = TemplateFolder;
            // Descends from TemplateFolder through folders that have exactly one subfolder until
            // it reaches one holding control.xml. It returns empty when the start folder doesn't
            // exist, or when a level without control.xml has zero or several subfolders. If T and
            // T\pkg each hold one folder, and T\pkg\v1 has control.xml, then T resolves to
            // T\pkg\v1.
            if (Directory.Exists(absoluteFolder))
            {
                while (!File.Exists(CombinePath(absoluteFolder, "control.xml")))
                {
                    string[] dir = System.IO.Directory.GetDirectories(absoluteFolder);
                    if (dir.Length == 1)
                    {
                        absoluteFolder = dir[0];
                    }
                    else
                    {
                        absoluteFolder = string.Empty;
                        break;
                    }
                }
            }
            else
            {
                absoluteFolder = string.Empty;
            }
            return absoluteFolder;
        }

        // Combine two paths
        internal static string CombinePath(string path1, string path2)
        {
            // Path.Combine returns path2 alone when path2 is rooted, and throws when either
            // argument is null.
            return Path.Combine(path1, path2);
        }

        // Include trailing delimiter
        internal static string IncludeTrailingDelimiter(string sFolder)
        {
            // Trims, turns forward slashes into backslashes, and adds one backslash when none ends
            // the path. Blank input stays empty rather than becoming a lone backslash.
            string s = sFolder.Trim();
            if (!string.IsNullOrEmpty(s))
            {
                s = s.Replace("/", "\\"); // Replace / by \
                if (!s.EndsWith("\\"))
                    s += "\\";
            }
            return s;
        }

        // Get XML node attribute value
        internal static string GetNodeAtt(System.Xml.XmlNode node, string Name)
        {
            // Returns empty for a null node or a missing attribute, so a missing attribute looks
            // the same as an empty one. GetNamedItem matches the name exactly, case included.
            if (node != null)
            {
                System.Xml.XmlNode itemnode = node.Attributes.GetNamedItem(Name);
                if (itemnode != null)
                    return itemnode.Value;
            }
            return string.Empty;
        }

        // Load node condition attribute value
        internal static string LoadNodeCondition(System.Xml.XmlNode node)
        {
            if (node != null)
            {
                // Unlike GetNodeAtt, this matches the name "cond" ignoring case and returns the
                // first such attribute's value.
                foreach (System.Xml.XmlAttribute att in node.Attributes)
                {
                    if (att.Name.ToLowerInvariant() == "cond")
                        return att.Value;
                }
            }
            return string.Empty;
        }

        // Rename table in extension
        internal static void RenameTableInExtensions(string sOldName, string sNewName)
        {
            // Renames the table in each extension's own table list where the old name exists, so
            // extension settings keep following the project's tables.
            foreach (AGPExtension e in AGPVars.PROJ._Extensions)
            {
                if (e.PROJ.DB.TableExist(sOldName))
                    e.PROJ.DB.ChangeTable(sOldName, sNewName); // Rename table in extension too
            }
        }

        // Remove table from extension
        internal static void RemoveTableFromExtensions(string sTableName)
        {
            // Deletes the table's entry from each extension that has one, keeping extension table
            // lists in step with the project.
            foreach (AGPExtension e in AGPVars.PROJ._Extensions)
            {
                if (e.PROJ.DB.TableExist(sTableName))
                    e.PROJ.DB.DeleteTable(sTableName); // Remove table in extension too
            }
        }

        // Rename field in extensions
        internal static void RenameFieldInExtensions(string sTableName, string sOldName, string sNewName)
        {
            // Only extensions that know the table are touched; within each one, the field is
            // renamed only if the old name exists.
            foreach (AGPExtension e in AGPVars.PROJ._Extensions)
            {
                AGPExtTable t = e.PROJ.DB.TableItem(sTableName);
                if (t != null)
                {
                    if (t.FieldExist(sOldName))
                        t.ChangeField(sOldName, sNewName);
                }
            }
        }

        // Remove field from extensions
        internal static void RemoveFieldFromExtensions(string sTableName, string sFieldName)
        {
            // Deletes the field from each extension's copy of the table, skipping extensions
            // without the table or without the field.
            foreach (AGPExtension e in AGPVars.PROJ._Extensions)
            {
                AGPExtTable t = e.PROJ.DB.TableItem(sTableName);
                if (t != null)
                {
                    if (t.FieldExist(sFieldName))
                        t.DeleteField(sFieldName);
                }
            }
        }

        // Remove table from custom scripts
        internal static void RemoveTableFromCustomScripts(string sTableName)
        {
            // Matches only Table-level scripts whose first key equals the table name exactly.
            // FindAll returns a separate list, so DeleteScript can change CustomScripts while this
            // loop walks the copy.
            List<AGPCustomScript> scripts = AGPVars.PROJ.CustomScripts.FindAll(s => s.ScriptCodeType == "Table" && s.ScriptL1Key == sTableName);
            foreach (AGPCustomScript script in scripts)
                AGPVars.PROJ.DeleteScript(script.ScriptType, script.ScriptCodeType, script.ScriptName, script.ScriptCtrlID, script.ScriptL1Key, script.ScriptL2Key);
        }

        // Load file data
        internal static string LoadFile(string FilePath)
        {
            string s;
            // Reads the whole file as UTF-8, though a byte-order mark for another Unicode encoding
            // still takes precedence. A missing or locked file throws to the caller.
            using (StreamReader reader = new StreamReader(FilePath, Encoding.UTF8))
            {
                s = reader.ReadToEnd();
            }
            return s;
        }

        // Get Field type name (From ADOX DataType enum)
        internal static string GetFldTypeName(int iFldType, int iPrecision)
        {
            // Maps a numeric field type code to an SQL-style type name; unknown codes give an
            // empty string. Codes 7 and 133 both give DATE, and 134 and 145 both give TIME.
            switch (iFldType)
            {
                case 20:
                    return "BIGINT"; // ADOX has no BIGINT
                case 11:
                    return "BOOLEAN";
                case 6:
                    return "CURRENCY";
                case 14:
                    return "DECIMAL";
                case 5:
                    return "DOUBLE";
                case 3:
                    return "INTEGER";
                case 131:
                    return "NUMERIC";
                case 4:
                    return "SINGLE";
                case 2:
                    return "SMALLINT";
                case 16:
                    return "TINYINT";
                case 21:
                    return "UNSIGNEDBIGINT"; // ADOX has no UNSIGNEDBIGINT
                case 19:
                    return "UNSIGNEDINT";
                case 18:
                    return "UNSIGNEDSMALLINT";
                case 17:
                    return "UNSIGNEDTINYINT";
                case 139:
                    return "VARNUMERIC"; // ADOX has no VARNUMERIC
                case 8:
                    return "BSTR";
                case 129:
                    return "CHAR";
                case 7:
                    return "DATE";
                case 133:
                    return "DATE"; // DBDATE
                case 134:
                    return "TIME"; // DBTIME
                case 135:
                    // Code 135 is split by precision: 16 gives SMALLDATETIME, 23 gives DATETIME,
                    // 27 gives DATETIME2, and any other precision gives TIMESTAMP.
                    if (iPrecision == 16)
                        return "SMALLDATETIME"; // Access
                    if (iPrecision == 23)
                        return "DATETIME"; // SQL Server
                    if (iPrecision == 27)
                        return "DATETIME2"; // SQL Server
                    return "TIMESTAMP"; // DBTIMESTAMP
                case 201:
                    return "LONGVARCHAR";
                case 203:
                    return "LONGVARWCHAR";
                case 200:
                    return "VARCHAR";
                case 202:
                    return "VARWCHAR";
                case 130:
                    return "WCHAR";
                case 72:
                    return "GUID";
                case 205:
                    return "LONGVARBINARY";
                case 204:
                    return "VARBINARY";
                case 141: // MySQL
                    return "XML";
                case 145:
                    return "TIME";
                case 146:
                    return "DATETIMEOFFSET";
            }
            return string.Empty;
        }

        // Ignore default
        internal static string ReportSecDefault(string s)
        {
            // Input is entries separated by ';', each made of parts separated by ','. In every
            // entry with at least three parts, the third part becomes its integer value ANDed with
            // 8. So "a,b,13,c" becomes "a,b,8,c" and "a,b,5" becomes "a,b,0"; shorter entries are
            // unchanged.
            string[] sections = null;
            string[] arr = (s ?? "").Split(';');
            for (int i = 0; i <= arr.GetUpperBound(0); i++)
            {
                sections = (arr[i] ?? "").Split(',');
                // GetUpperBound(0) of 2 or more means the entry has at least three parts.
                if (sections.GetUpperBound(0) >= (3 - 1))
                {
                    // double.Parse follows the current culture and throws on a non-numeric third
                    // part, and the exception is not caught here.
                    sections[2] = (Convert.ToInt32(double.Parse(sections[2])) & 8).ToString(); // Ignore default
                }
                arr[i] = string.Join(",", sections);
            }
            return string.Join(";", arr);
        }

        // Convert string value to boolean
        internal static bool ConvertToBoolean(string s)
        {
            // Only "true" or "1", ignoring case, count as true. There is no trimming, so " true"
            // is false, and null or empty is false.
            return !string.IsNullOrEmpty(s) && (s.ToLowerInvariant() == "true" || s.ToLowerInvariant() == "1");
        }

        // Remove Non Alpha Numeric
        internal static string RemoveNonAlphaNumeric(string original)
        {
            // The lookbehind matches the empty spot after each whitespace character, so an
            // underscore is inserted there. Then everything except letters, digits and underscores
            // is removed, including the whitespace itself: "Order Date!" becomes "Order_Date".
            var wordSeparator = new System.Text.RegularExpressions.Regex(@"(?<=\s)");
            var notAllowed = new System.Text.RegularExpressions.Regex(@"[^_a-zA-Z0-9]");
            return notAllowed.Replace(wordSeparator.Replace(original, "_"), string.Empty);
        }

        // Camelcase
        internal static string ToCamelCase(string original)
        {
            // Lowercases only the first character of the Pascal-case result, so "Order Date"
            // becomes "orderDate". Empty results pass through unchanged.
            var pascalCase = ToPascalCase(original);
            return string.IsNullOrEmpty(pascalCase) ? pascalCase : pascalCase.Substring(0, 1).ToLowerInvariant() + pascalCase.Substring(1);
        }

        // Pascalcase
        internal static string ToPascalCase(string original)
        {
            // Words are split at whitespace and underscores after all other characters are
            // removed, then each word is reshaped by the patterns below and the words are
            // concatenated without separators.
            var notAllowed = new System.Text.RegularExpressions.Regex(@"[^_a-zA-Z0-9]");
            var wordSeparator = new System.Text.RegularExpressions.Regex("(?<=\\s)");
            // Capitalizes a leading lowercase letter: "customer" becomes "Customer".
            var startsWithLowerCaseChar = new System.Text.RegularExpressions.Regex("^[a-z]");
            // Lowercases everything after the first letter when the rest of the word is capitals
            // and digits only: "ID" becomes "Id" and "ID2" becomes "Id2".
            var firstCharFollowedByUpperCasesOnly = new System.Text.RegularExpressions.Regex("(?<=[A-Z])[A-Z0-9]+$");
            // Capitalizes a letter right after a digit: "item2name" becomes "Item2Name".
            var lowerCaseNextToNumber = new System.Text.RegularExpressions.Regex("(?<=[0-9])[a-z]");
            // Lowercases the inner capitals of an acronym followed by a capitalized word or a
            // digit: "XMLHttp" becomes "XmlHttp".
            var upperCaseInside = new System.Text.RegularExpressions.Regex("(?<=[A-Z])[A-Z]+?((?=[A-Z][a-z])|(?=[0-9]))");

            var pascalCase =
                from w in notAllowed.Replace(wordSeparator.Replace(original, "_"), string.Empty).Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries)
                let w1 = startsWithLowerCaseChar.Replace(w, m => m.Value.ToUpper())
                let w2 = firstCharFollowedByUpperCasesOnly.Replace(w1, m => m.Value.ToLower())
                let w3 = lowerCaseNextToNumber.Replace(w2, m => m.Value.ToUpper())
                select upperCaseInside.Replace(w3, m => m.Value.ToLower());

            return string.Concat(pascalCase);
        }

        // Encrypt data
        internal static string EncryptField(string input)
        {
            // Encrypts only when the project has a git remote URL, the input is non-empty and a
            // team key is stored. In every other case the text is returned as it is.
            if (string.IsNullOrEmpty(AGPVars.PROJ.GitRemoteUrl) || string.IsNullOrEmpty(input))
                return input;
            else
            {
                string key = GetTeamEncryptionKey();
                if (string.IsNullOrEmpty(key))
                    return input;
                else
                    return Encrypt(input, key);
            }
        }

        // Decrypt data
        internal static string DecryptField(string input)
        {
            // Decrypts whether or not a git remote is set. If Decrypt fails, it returns the input;
            // an empty result also falls back to the input, so text stored unencrypted passes
            // through unchanged.
            if (string.IsNullOrEmpty(input))
                return input;
            else
            {
                string key = GetTeamEncryptionKey();
                if (string.IsNullOrEmpty(key))
                    return input;
                else
                {
                    string decryptedText = Decrypt(input, key);
                    if (string.IsNullOrEmpty(decryptedText))
                        decryptedText = input;
                    return decryptedText;
                }
            }
        }

        // Get team encryption key
        internal static string GetTeamEncryptionKey()
        {
            // The key is looked up by the project's file name alone, without its folder, so
            // projects with the same file name share one key.
            string sProjectName = GetFileName(AGPVars.ProjectFileName);
            return LoadRegValue(common.reg_HKCU, common.reg_Section_Settings_EncryptionKeys, sProjectName);
        }

        // Put team encryption key
        internal static bool SetTeamEncryptionKey(string key)
        {
            string sProjectName = GetFileName(AGPVars.ProjectFileName);
            // SaveRegValue swallows errors, so this returns true even when the write failed; any
            // failure shows only in ProjErr.
            SaveRegValue(common.reg_HKCU, common.reg_Section_Settings_EncryptionKeys, sProjectName, RegistryValueKind.String, key);
            return true;
        }

        // Get dictionary
        static Dictionary<string, string> GetKeyDict(string values)
        {
            // Parses a JSON object with string values. Empty input or JSON that fails to parse
            // gives an empty dictionary.
            Dictionary<string, string> s = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(values))
            {
                try
                {
                    s = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(values);
                }
                catch (Exception)
                {
                    s = new Dictionary<string, string>();
                }
            }
            return s;
        }

        /// <summary>
        /// Get Team Key
        /// </summary>
        /// <returns></returns>
        internal static string GetRandomKey()
        {
            // Character code bounds: 48 to 57 are '0' to '9', 65 to 90 are 'A' to 'Z', and 97 to
            // 122 are 'a' to 'z'. The key is 16 characters long.
            int numberChars = 48;
            int number = 57;
            int upCaseChars = 65;
            int upCaseChar = 90;
            int lowCaseChar = 97;
            int lowCaseChars = 122;
            int teamKeyLength = 16;

            string teamKey = "";
            int keyLength = 0;
            int assignChars = 0;
            using (var rnd = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                // Each pass appends exactly one character, so the loop ends at 16.
                while (keyLength != teamKeyLength)
                {
                    // floor(9*r + 2) lies in 2..10. Values 2 and 3 (2 of 9) pick a digit, 4 to 6
                    // (3 of 9) an uppercase letter, and 7 to 10 (4 of 9) a lowercase letter.
                    int rndNumber = Convert.ToInt32(Math.Floor((9) * SecureNextDouble(rnd) + 2));
                    if (rndNumber <= 3)
                    {
                        // floor((max - min + 1) * r + min) is an integer from min to max
                        // inclusive. For digits, floor(10r + 48) lies in 48..57.
                        assignChars = Convert.ToInt32(Math.Floor((System.Convert.ToDouble(number - numberChars) + 1) * SecureNextDouble(rnd) + numberChars));
                    }
                    else if (rndNumber <= 6)
                    {
                        assignChars = Convert.ToInt32(Math.Floor((System.Convert.ToDouble(upCaseChar - upCaseChars) + 1) * SecureNextDouble(rnd) + upCaseChars));
                    }
                    else
                    {
                        assignChars = Convert.ToInt32(Math.Floor((System.Convert.ToDouble(lowCaseChars - lowCaseChar) + 1) * SecureNextDouble(rnd) + lowCaseChar));
                    }
                    teamKey = teamKey + Convert.ToChar(assignChars).ToString();
                    keyLength += 1;
                }
            }
            return teamKey;
        }

        // Random double in [0, 1) from a cryptographic generator
        private static double SecureNextDouble(System.Security.Cryptography.RandomNumberGenerator rng)
        {
            // Keeps the top 53 of 64 random bits and divides by 2^53. The result is a multiple of
            // 2^-53 in [0, 1), which a double represents exactly, so it never reaches 1.
            byte[] bytes = new byte[8];
            rng.GetBytes(bytes);
            return (BitConverter.ToUInt64(bytes, 0) >> 11) / (double)(1UL << 53);
        }

        // String Encryption
        internal static string Encrypt(string input, string password)
        {
            // Convert the text to a byte array
            byte[] baPwd = System.Text.Encoding.UTF8.GetBytes(input);

            // Hash the password with SHA256
            byte[] baPassword = System.Text.Encoding.UTF8.GetBytes(password);
            // Hashes the password to 32 bytes with SHA-256; that hash, not the text, is what
            // AesEncrypt derives its key from.
            baPassword = System.Security.Cryptography.SHA256.Create().ComputeHash(baPassword);

            // Encrypt
            byte[] baEncrypted = AesEncrypt(baPwd, baPassword);

            // AES output is a whole number of 16-byte blocks; for example, 5 bytes of text become
            // 16 bytes, which is 24 Base64 characters including two '='.
            string bytesAsString = Convert.ToBase64String(baEncrypted);
            // Makes the Base64 URL-safe: '+' becomes '-', '/' becomes '_', and the '=' padding is
            // dropped, leaving 22 characters for 16 bytes. Decrypt reverses these steps.
            bytesAsString = bytesAsString.Replace("+", "-").Replace("/", "_").Replace("=", "");
            return bytesAsString;
        }

        // AES Encryption
        internal static byte[] AesEncrypt(byte[] bytesToBeEncrypted, byte[] passwordBytes)
        {
            byte[] encryptedBytes = null;

            // Set your salt here, change it to meet your flavour:
            // The salt bytes must be at least 8 bytes.
            byte[] saltBytes = passwordBytes;
            // Because the salt is the password hash itself, the key and IV depend only on the
            // password. AesDecrypt derives them the same way, which is what lets Decrypt reverse
            // this.
            using (var ms = new MemoryStream())
            {
                using (var AES = new System.Security.Cryptography.RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;

                    // PBKDF2 with 1000 iterations. The first 32 bytes become the key and the next
                    // 16 the IV, so the order of these GetBytes calls must match AesDecrypt.
                    var rgb = new System.Security.Cryptography.Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);
                    AES.Key = rgb.GetBytes(AES.KeySize / 8);
                    AES.IV = rgb.GetBytes(AES.BlockSize / 8);

                    AES.Mode = System.Security.Cryptography.CipherMode.CBC;

                    // Disposing the CryptoStream writes the final padded block into ms, so ToArray
                    // must come after this using block ends.
                    using (var cs = new System.Security.Cryptography.CryptoStream(ms, AES.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                    }
                    encryptedBytes = ms.ToArray();
                }
            }
            return encryptedBytes;
        }

        // String Decryption
        internal static string Decrypt(string input, string password)
        {
            // Undoes the URL-safe substitutions and pads with '=' to a multiple of 4; a
            // 22-character input gets two '=' to make 24.
            string inputPadded = Convert.ToString(input).Replace("-", "+").Replace("_", "/");
            int mod4 = inputPadded.Length % 4;
            if (mod4 != 0)
                inputPadded = inputPadded.PadRight(inputPadded.Length + 4 - mod4, '=');

            // Any exception, whether bad Base64 or a decryption error, returns the original input,
            // which DecryptField then treats as plain text.
            try
            {
                // Convert from a base 64 string to bytes
                byte[] baPwd = Convert.FromBase64String(inputPadded);

                // Hash the password with SHA256
                byte[] baPassword = System.Text.Encoding.UTF8.GetBytes(password);
                // Derives the same SHA-256 hash as Encrypt, so both sides start from identical key
                // material.
                baPassword = System.Security.Cryptography.SHA256.Create().ComputeHash(baPassword);

                // Decrypt
                byte[] baPlain = AesDecrypt(baPwd, baPassword);

                // Convert to original string
                string PlainText = System.Text.Encoding.UTF8.GetString(baPlain);
                return PlainText;
            }
            catch (Exception)
            {
                return input;
            }
        }

        // AES Decryption
        internal static byte[] AesDecrypt(byte[] bytesToBeDecrypted, byte[] passwordBytes)
        {
            byte[] decryptedBytes = null;

            // Set your salt here, change it to meet your flavour:
            // The salt bytes must be at least 8 bytes.
            byte[] saltBytes = passwordBytes;
            // Mirrors AesEncrypt: the same salt, iteration count, key and IV order, and CBC mode
            // are required for the bytes to decrypt.
            using (MemoryStream ms = new MemoryStream())
            {
                using (var AES = new System.Security.Cryptography.RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;

                    var rgb = new System.Security.Cryptography.Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);
                    AES.Key = rgb.GetBytes(AES.KeySize / 8);
                    AES.IV = rgb.GetBytes(AES.BlockSize / 8);

                    AES.Mode = System.Security.Cryptography.CipherMode.CBC;

                    // Decryption also writes through the stream. Disposal handles the last block
                    // and removes the padding before ms is read.
                    using (var cs = new System.Security.Cryptography.CryptoStream(ms, AES.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                    }
                    decryptedBytes = ms.ToArray();
                }
            }
            return decryptedBytes;
        }

    }
}
