/*
 * Evaluates template conditions written as JavaScript expressions: Esprima parses each condition,
 * and GetCondExpr walks the syntax tree, reading names such as proj.X, db.X, table.X, field.X and
 * ctrl.X from the live project objects by reflection. GenTableUnit uses these conditions to decide
 * whether a table or report unit is built, and it sets the database's current table first so that
 * table references resolve. GenDB and GenMisc each run twice: a test run registers items in
 * Project.ControlList, and a real run acts only on items whose ItemGen flag is set. Errors are
 * reported through Project.ProjErr. Folder lookups map control ids to output folders, optionally
 * through an extension's own control list. LoadLocale and SaveLocale layer the project's locale
 * overrides over base locale files.
 */
using Esprima;
using Esprima.Ast;
using LibGit2Sharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using File = System.IO.File;
using Path = System.IO.Path;

namespace EW
{
    public partial class ProjectGenerator
    {
        /// <summary>
        /// Adds id to a comma-separated list and returns it normalized. For example, units "a,,b"
        /// with id "c" gives "a,b,c", and units "a,b" with id "a" gives "a,b" unchanged.
        /// </summary>
        string AddSysGenUnits(string units, string id)
        {
            List<string> list = Convert.ToString(units).Split(',').ToList();
            if (!list.Contains(id))
                list.Add(id);

            // Dropping empty entries removes the blank that Split produces for an empty units
            // string, so "" plus "x" gives "x" rather than ",x"; Distinct also collapses
            // duplicates that were already in units.
            list = list.Where(s => !String.IsNullOrEmpty(s)).Distinct().ToList();
            return String.Join(",", list);
        }

        /// <summary>
        /// Decision runs in three stages: TblGen, or membership of sId in TblSysGenUnits; then the
        /// unit kind must suit the table type; then sCond must hold. Example: TblGen false,
        /// TblSysGenUnits "list,jsdata", sId "jsdata", a non-"table" sType and TblType "TABLE" give
        /// !Project.RemoteData.
        /// </summary>
        bool GenTableUnit(AGPTable Tbl, string sId, string sType, string sCond)
        {
            bool ret = Tbl.TblGen;
            if (!string.IsNullOrEmpty(Tbl.TblSysGenUnits))
            {
                string[] arr = Tbl.TblSysGenUnits.Split(',');
                foreach (string s in arr)
                {
                    // Exact, case-sensitive match with no trimming, so an entry " jsdata" with a
                    // leading space does not force generation.
                    if (s == sId)
                    {
                        ret = true;
                        break;
                    }
                }
            }

            if (ret)
            {
                // Branches are tested in order, so a "table" unit on a TABLE, VIEW, CUSTOMVIEW or
                // LINKTABLE succeeds before the jsdata rule applies. The jsdata rule only governs
                // units of another sType, and it excludes LINKTABLE, which then falls through to
                // false.
                if (sType == "table" && (Tbl.TblType == "TABLE" || Tbl.TblType == "VIEW" || Tbl.TblType == "CUSTOMVIEW" || Tbl.TblType == "LINKTABLE")
                    )
                {
                    ret = true;
                }
                else if (sId == "jsdata" && (Tbl.TblType == "TABLE" || Tbl.TblType == "VIEW" || Tbl.TblType == "CUSTOMVIEW"))
                {
                    ret = (!Project.RemoteData);
                }
                else if (sType == "report" && Tbl.TblType == "REPORT")
                {
                    ret = true;
                }
                else
                    ret = false;
            }
            if (ret)
            {
                // Must run before CheckCond, because a condition naming "table." with no explicit
                // table reads Project.DB.CurrentTableItem.
                Project.DB.SetTableItem(Tbl.TblName);
                ret = CheckCond(sCond);
            }
            return ret;
        }

        /// <summary>
        /// Returns 0 when it succeeds or there is nothing to copy, and 1 after setting
        /// Project.ProjErr.
        /// </summary>
        int GenDB(AGPDatabase_base DBObj, bool testrun)
        {
            //copy database
            string srcfile = string.Empty;
            // Access and SQLite use the physical path directly. Other types only yield a source
            // file when the connection string contains both AttachDbFilename and \SQLExpress. A
            // null DBType makes both comparisons false.
            if (DBObj.DBType?.ToUpperInvariant() == "ACCESS" || DBObj.DBType?.ToUpperInvariant() == "SQLITE")
            {
                srcfile = DBObj.DBPhyPath;
            }
            else if (!string.IsNullOrEmpty(DBObj.DBConnstr))
            {
                int i = DBObj.DBConnstr.IndexOf("AttachDbFilename", StringComparison.InvariantCultureIgnoreCase);
                int j = DBObj.DBConnstr.IndexOf("\\SQLExpress", StringComparison.InvariantCultureIgnoreCase);

                if (i >= 0 && j >= 0)
                {
                    // Example: "Data Source=.\SQLExpress;AttachDbFilename=C:\db\app.mdf;Integrated
                    // Security=True" finds the '=' and ';' after AttachDbFilename, and the text
                    // between them is "C:\db\app.mdf". If no ';' follows, the rest of the string
                    // is taken.
                    j = DBObj.DBConnstr.IndexOf("=", i);
                    int k = DBObj.DBConnstr.IndexOf(";", i);
                    if (j >= 0)
                    {
                        if (k >= 0)
                            srcfile = DBObj.DBConnstr.Substring(j + 1, (k - j) - 1);
                        else
                            srcfile = DBObj.DBConnstr.Substring(j + 1);
                    }
                }
            }

            string dbFilename = common.GetFileName(srcfile);
            AGPExtension apiExt = Project._Extensions.Find(x => x.Type == "API");

            // The API extension is required for every database type, even when srcfile is empty
            // and nothing would be copied.
            if (apiExt == null)
            {
                Project.ProjErr = "Please enable API extension (Tools -> Extensions).";
                return 1;
            }
            string dbFolder = GetServerPath(Project.Destination, apiExt);
            bool dbGen = false;

            // An empty source path is not an error; the method returns 0 without copying anything.
            if (!string.IsNullOrEmpty(srcfile))
            {
                if (File.Exists(srcfile))
                {
                    if (!string.IsNullOrEmpty(DBObj.DBPath))
                        dbFolder = common.CombinePath(dbFolder, DBObj.DBPath);
                    common.ForceFolder(dbFolder);

                    string itemid = DBObj.DBID;
                    if (string.IsNullOrEmpty(itemid))
                        itemid = "db";
                    // DBID "Main" gives "@main", and an empty DBID gives "@db". The test run and
                    // the real run must build the same key for the ItemGen lookup to find the
                    // registered item.
                    itemid = "@" + itemid.ToLowerInvariant();

                    if (testrun)
                    {
                        // The test run only registers the item, with generation on; dbGen stays
                        // false, so the copy below is skipped.
                        Project.ControlList.Add(itemid, dbFilename, true, "Copy database");
                    }
                    else
                    {
                        // In a real run, an item that was never registered keeps dbGen false, so
                        // the database is copied only when a test run registered it and it is
                        // still flagged.
                        if (Project.ControlList.ItemExist(itemid))
                            dbGen = Project.ControlList.Item(itemid).ItemGen;
                        if (dbGen)
                            UpdateProgress();
                    }

                    try
                    {
                        if (dbGen && !testrun)
                        {
                            string dstfile = common.CombinePath(dbFolder, dbFilename);

                            // copy & overwrite
                            AGPVars.STATUS.SendMessage("Copying database " + dbFilename + "...\r\n", false);

                            File.Copy(srcfile, dstfile, true);
                            // A SQL Server data file carries its log alongside: "C:\db\app.mdf"
                            // maps to "C:\db\app_log.ldf", which is copied only if it exists. The
                            // check is case-sensitive, so ".MDF" skips this step.
                            if (srcfile.EndsWith(".mdf"))
                            {
                                // copy _log.ldf
                                srcfile = srcfile.Substring(0, (srcfile.Length - 4)) + "_log.ldf";
                                dstfile = dstfile.Substring(0, (dstfile.Length - 4)) + "_log.ldf";

                                if (File.Exists(srcfile))
                                    File.Copy(srcfile, dstfile, true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any copy failure, such as a locked file or a missing destination right,
                        // stops generation with code 1.
                        Project.ProjErr = "Failed to copy file '" + dbFilename + "'. Error: " + ex.Message + ".";
                        return 1;
                    }
                }
                else
                {
                    Project.ProjErr = "Source database file '" + srcfile + "' not found. Please check.";
                    return 1;
                }
            }

            return 0;
        }

        void LoadProjectVariables()
        {
            AGPVars.p_sOverwriteAll = string.Empty;
        }

        /// <summary>
        /// Public entry point so that callers can test a condition against a given table and field
        /// instead of the current ones.
        /// </summary>
        public bool EvaluateCondition(string str, AGPTable currentTable = null, AGPField currentField = null)
        {
            return CheckCond(str, currentTable, currentField);
        }

        /// <summary>
        /// Null or empty conditions pass. Every top-level statement must evaluate to true. Because
        /// result is still true whenever an exception occurs, a syntax error or an invalid cast
        /// makes the whole condition pass.
        /// </summary>
        bool CheckCond(string str, AGPTable currentTable = null, AGPField currentField = null)
        {
            if (string.IsNullOrEmpty(str))
                return true;

            bool result = true;
            try
            {
                JavaScriptParser jsParser = new JavaScriptParser();
                // Get an abstract syntax tree.
                Program program = jsParser.ParseScript(str);
                if (program.Type == Nodes.Program)
                {
                    foreach (Esprima.Ast.Statement item in program.Body)
                    {                        
                        // ExpressionStatement nodes return a bool. Other statement kinds, such as
                        // declarations, fall to the default branch in GetCondExpr and count as
                        // true.
                        result = (bool)GetCondExpr(item, currentTable, currentField);
                        if (!result)
                            return false;
                    }
                }
            }
            catch (Exception)
            {
                return result;
            }

            return result;
        }

        /// <summary>
        /// Returns a bool for statements and for logical, comparison and unary nodes. Member,
        /// identifier and literal nodes return raw values, and an unresolved member returns null.
        /// </summary>
        object GetCondExpr(Node item, AGPTable currentTable = null, AGPField currentField = null)
        {
            object result;
            if (item.Type == Nodes.ExpressionStatement)
            {
                bool res = true;
                foreach (Node subitem in item.ChildNodes)
                {
                    object r = GetCondExpr(subitem, currentTable, currentField);
                    // A null value counts as false, so a bare "proj.Missing" fails. A string or
                    // number value makes the bool cast throw, and CheckCond then passes the
                    // condition.
                    res = (r != null && (bool)r);
                    if (!res)
                        return false;
                }
                result = res;
            }
            else if (item.Type == Nodes.LogicalExpression)
            {
                BinaryExpression le = (BinaryExpression)item;
                if (le.Operator == BinaryOperator.LogicalAnd)
                {
                    // Both operands are always evaluated, with no short-circuit, and each must
                    // yield a bool or the cast throws. For example, "proj.A || 1" throws, because
                    // the literal 1 is a double.
                    bool l = (bool)GetCondExpr(le.Left, currentTable, currentField);
                    bool r = (bool)GetCondExpr(le.Right, currentTable, currentField);
                    result = (l && r);
                }
                else if (le.Operator == BinaryOperator.LogicalOr)
                {
                    bool l = (bool)GetCondExpr(le.Left, currentTable, currentField);
                    bool r = (bool)GetCondExpr(le.Right, currentTable, currentField);
                    result = (l || r);
                }
                else
                    result = true;
            }
            else if (item.Type == Nodes.BinaryExpression)
            {
                BinaryExpression be = (BinaryExpression)item;
                object l = GetCondExpr(be.Left, currentTable, currentField);
                object r = GetCondExpr(be.Right, currentTable, currentField);

                // Esprima gives numeric literals as doubles, while reflected properties are often
                // ints, so the right side is converted to the left side's numeric type. Example:
                // an int property 3 compared with the literal 3 (3.0) becomes int 3 versus int 3;
                // Convert.ToInt32 rounds non-integral values.
                if (l is int && r is Double)
                    r = Convert.ToInt32(r);
                else if (l is Double && r is int)
                    r = Convert.ToDouble(r);

                // Two nulls satisfy any operator, including !=, and a single null fails any
                // operator. So "proj.Missing != 'x'" is false.
                if (l == null && r == null)
                    return true;
                else if ((l != null && r == null) || (l == null && r != null))
                    return false;

                // Types must match exactly after numeric alignment. A bool property compared with
                // the string 'true' is false, but compared with the literal true it matches.
                if (l.GetType() == r.GetType())
                {
                    try
                    {
                        switch (be.Operator)
                        {
                            case BinaryOperator.Equal:
                                // Equality compares string forms, case-sensitively, so bools
                                // compare as "True", and doubles 2.0 and 2 both become "2".
                                result = (Convert.ToString(l) == Convert.ToString(r));
                                break;
                            case BinaryOperator.NotEqual:
                                result = (Convert.ToString(l) != Convert.ToString(r));
                                break;
                            case BinaryOperator.Less:
                                // Ordering operators convert both sides to Int32. Non-numeric
                                // strings throw FormatException, which is caught below, and the
                                // comparison then passes.
                                result = (Convert.ToInt32(l) < Convert.ToInt32(r));
                                break;
                            case BinaryOperator.LessOrEqual:
                                result = (Convert.ToInt32(l) <= Convert.ToInt32(r));
                                break;
                            case BinaryOperator.Greater:
                                result = (Convert.ToInt32(l) > Convert.ToInt32(r));
                                break;
                            case BinaryOperator.GreaterOrEqual:
                                result = (Convert.ToInt32(l) >= Convert.ToInt32(r));
                                break;
                            default:
                                result = true;
                                break;
                        }
                    }
                    catch
                    {
                        result = true;
                    }
                }
                else
                    result = false;
            }
            else if (item.Type == Nodes.MemberExpression)
            {
                // Resolves two-level names such as proj.ProjID. The object and property nodes are
                // identifiers that evaluate to their own names, and those names drive the
                // reflection lookups below.
                MemberExpression sme = (MemberExpression)item;
                string expr = (string)GetCondExpr(sme.Object, currentTable, currentField);
                string prp = (string)GetCondExpr(sme.Property, currentTable, currentField);

                PropertyInfo pi = null;
                object r = null;

                // The prefix is matched case-insensitively, while GetProperty matches the property
                // name case-sensitively.
                switch(expr.ToLowerInvariant())
                {
                    case "ctrl":
                        pi = Project.CurrentControl().GetType().GetProperty(prp);
                        if (pi != null)
                            r = pi.GetValue(Project.CurrentControl(), null);
                        break;
                    case "proj":
                        // A real public property wins. Only if none exists is Project.Properties
                        // searched by Id, and that value is converted by common.cData according to
                        // its declared type.
                        pi = Project.GetType().GetProperty(prp);
                        if (pi != null)
                        { 
                            r = pi.GetValue(Project, null); 
                        }
                        else
                        {
                            AGPProject.AGProperty prop = Project.Properties.Find(p => p.Id == prp);
                            if (prop != null)
                            {
                                r = prop.Value;
                                string type = prop.Type;
                                r = common.cData(r, type, true); 
                            }
                        }
                        break;
                    case "db":
                        pi = Project.DB.GetType().GetProperty(prp);
                        if (pi != null)
                            r = pi.GetValue(Project.DB, null);
                        break;
                    case "table":
                        // An explicit table argument takes precedence; otherwise the current table
                        // set by GenTableUnit is used.
                        AGPTable tbl = currentTable == null ? Project.DB.CurrentTableItem : currentTable;
                        pi = tbl.GetType().GetProperty(prp);
                        if (pi != null)
                            r = pi.GetValue(tbl, null);
                        break;
                    case "field":
                        AGPTable tbl2 = currentTable == null ? Project.DB.CurrentTableItem : currentTable;
                        // The field comes from the argument, or else from the chosen table's
                        // current field item.
                        AGPField fld = currentField == null ? tbl2.CurrentFieldItem : currentField;
                        pi = fld.GetType().GetProperty(prp);
                        if (pi != null)
                            r = pi.GetValue(fld, null);
                        break;
                    // An unknown prefix leaves r null, which in a comparison only matches another
                    // null.
                    default:
                        //do nothing
                        break;
                }
                result = r;
            }
            else if (item.Type == Nodes.UnaryExpression)
            {
                UnaryExpression ue = (UnaryExpression)item;
                object r = GetCondExpr(ue.Argument, currentTable, currentField);
                // Null counts as false. Numbers and bools convert by value, but strings other than
                // "True" or "False" make Convert.ToBoolean throw. Operators other than ! return
                // the operand's truth value, so "-1" is true.
                bool b = (r != null && Convert.ToBoolean(r));
                
                if (ue.Operator == UnaryOperator.LogicalNot)
                    result = !b;
                else
                    result = b;
            }
            else if (item.Type == Nodes.Identifier)
            {
                Identifier id = (Identifier)item;
                // Returning the name is what lets member lookups read their prefix and property
                // names. A bare identifier in a comparison acts as a string, so "proj.X == abc"
                // compares proj.X with "abc".
                result = id.Name;
            }
            else if (item.Type == Nodes.Literal)
            {
                Literal literal = (Literal)item;
                // The value is a string, double, bool, or null for the JavaScript null literal.
                result = literal.Value;
            }
            else
                result = true;

            return result;
        }
        
        void CreateOutputFolders()
        {
            string folder = string.Empty;
            
            // ControlItem is indexed from 1 to ControlCount. Folder controls named "_security",
            // and folders whose JSON contains "{", are passed over.
            for (int i = 1; i <= Project.ControlCount; i++)
            {
                AGPControl c = Project.ControlItem(i);
                if (c.CtrlType.ToLowerInvariant() == "folder" && !string.IsNullOrEmpty(c.CtrlOFolder) && c.CtrlOFolder != "_security" && !c.CtrlOFolderJson.Contains("{"))
                    folder = OutDSN(c.CtrlOFolder, string.Empty, false);
            }
        }

        /// <summary>
        /// With an Id, the mapped folder and Folder are joined with '/' unless a separator already
        /// ends the mapped folder. Example: if "_api" maps to "api", GetFolder("_api", "models")
        /// gives "api/models". Without an Id, Folder is returned as given.
        /// </summary>
        string GetFolder(string Id, string Folder)
        {
            string f = string.Empty;

            if (!string.IsNullOrEmpty(Id))
            {
                f = GetFolderByID(Id);
                if (Folder != string.Empty)
                {
                    if (!f.EndsWith("\\") && !f.EndsWith("/"))
                        f += "/";
                    f += Folder;
                }
            }
            else
            {
                f = Folder;
            }

            return f;
        }
        
        /// <summary>
        /// The folder is resolved in order: the extension's OutputFolder project property, then the
        /// default of the OutputFolder attribute in the extension's XML file, then the extension's
        /// "_root" folder control. A relative result is joined to dest, so "C:\out" with "api"
        /// gives "C:\out\api", while a rooted "D:\srv" is used as is.
        /// </summary>
        string GetServerPath(string dest, AGPExtension Ext)
        {
            string folder = string.Empty;
            AGPExtension.AGExtProperty optionFolder = Ext?.PROJ?.Properties?.Find(p => p.Id == "OutputFolder");
            if (optionFolder != null)
            {
                folder = Convert.ToString(optionFolder.Value);
            }

            if (string.IsNullOrEmpty(folder))
            {
                string extRootFolder = AGPVars.ExtensionRootFolder;
                string xmlFile = common.CombinePath(extRootFolder, Ext.XmlFile);
                if (File.Exists(xmlFile))
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(xmlFile);
                        XmlElement rootNode = doc.DocumentElement;
                        // The XPath searches the whole document, and if several OutputFolder
                        // attributes have defaults, the last one wins. Load or parse errors are
                        // swallowed, leaving folder empty for the next fallback.
                        XmlNodeList Nodes = rootNode.SelectNodes("//Project/Attribute");
                        foreach (XmlNode xmlsubnode in Nodes)
                        {
                            string name = common.GetNodeAtt(xmlsubnode, "name");
                            string def = common.GetNodeAtt(xmlsubnode, "default");
                            if (name =="OutputFolder" && !string.IsNullOrEmpty(def))
                                folder = def;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (string.IsNullOrEmpty(folder))
                folder = GetFolderByID("_root", Ext);

            string destfile;
            if (Path.IsPathRooted(folder))
                destfile = folder;
            else
                destfile = Path.Combine(dest, folder);

            return destfile;
        }

        /// <summary>
        /// Returns the output folder of the first folder-type control whose id matches, ignoring
        /// case, or an empty string if none matches. With an extension, its control.xml is loaded
        /// and searched instead; if loading fails, the project controls or the supplied list are
        /// searched.
        /// </summary>
        string GetFolderByID(string Id, AGPExtension Ext = null, List<AGPControl> Controls = null)
        {
            List<AGPControl> lstControl = Controls == null ? Project.Controls : Controls;

            if (Ext != null)
            {
                string extName = Ext.Name;
                string appFolder = common.GetCurrentTemplateFolder(extName);
                string xmlFile = common.CombinePath(appFolder, "control.xml");

                // Loads into the shared Project.ExtControls by ref, so each extension lookup
                // replaces whatever a previous lookup loaded. The recursive call passes a null Ext
                // to search that list without reloading.
                if (Project.LoadControls(xmlFile, ref Project.ExtControls, ref Project.ExtControlFileMetaData, false))
                {
                    lstControl = Project.ExtControls;
                    return GetFolderByID(Id, null, lstControl);
                }
            }

            for (int i = 1; i <= lstControl.Count; i++)
            {
                AGPControl c = lstControl[i - 1];
                if (c.CtrlType.ToLowerInvariant() == "folder" && c.CtrlID.ToLowerInvariant() == Id.ToLowerInvariant())
                {
                    return c.CtrlOFolder;
                }
            }

            return string.Empty;
        }
        
        /// <summary>
        /// Returns only the number of language and locale files created. The project file, settings and
        /// user-file sections do not add to the count.
        /// </summary>
        int GenMisc(bool testrun)
        {
            int created = 0;
            string doubleFileName = string.Empty;
            string file = "";
            
            // Set before the loop because every language source path below is built from
            // AGPVars.LanguageFolder.
            AGPVars.LanguageFolder = common.LoadRegDefault("LanguageFolder");

            string lang = string.Empty;
            // Multi-language projects use the comma-separated file list; otherwise only the
            // default file is used.
            if (Project.MultiLanguage)
                lang = Project.LanguageFiles;
            else
                lang = Project.DefaultLanguageFile;


            #region language generator
            #region using App.LanguageFile
            if (!string.IsNullOrEmpty(lang))
            {
                var langfiles = lang.Split(',');

                //server version
                string serverLocalization = GetFolderByID("_language");
                var langIds = lang.Split(',');

                for(int x=0; x < langIds.Length; x++)
                {
                    langIds[x] = Project.Language.GetFileId(langIds[x]);
                }

                for(int y=0; y < langfiles.Length; y++)
                {
                    string lngFile = langfiles[y];
                    doubleFileName = AGPVars.doublequote(lngFile, 0);
                    string lngLower = doubleFileName;
                    string fileId = Project.Language.GetFileId(lngLower);
                    string id = fileId;

                    // Without an API extension, no language files are written at all.
                    AGPExtension apiExt = Project._Extensions.Find(x => x.Type == "API");
                    if (apiExt != null)
                    {
                        // Each language file is produced twice: once under its own name in the API
                        // server's language folder, and once, renamed to its id plus ".json", in
                        // the project's "_language" folder. Example: if GetFileId returns "en",
                        // the second copy is "en.json", registered as "@lang_en.json".
                        string serverPath = Path.Combine(GetServerPath(Project.Destination, apiExt), GetFolderByID("_language", apiExt));
                        if (CreateLangFile("@lang_" + lngLower, "Creating language file " + lngLower + "...", "Create language file", AGPVars.LanguageFolder + "\\" + doubleFileName, serverPath, lngLower, testrun, Project.MultiLanguage, false))
                            created++;

                        lngLower = fileId + ".json";
                        if (CreateLangFile("@lang_" + lngLower, "Creating language file " + lngLower + "...", "Create language file", AGPVars.LanguageFolder + "\\" + doubleFileName, serverLocalization, lngLower, testrun, Project.MultiLanguage, true))
                            created++;
                    }
                }

                foreach (string localeId in langIds)
                {
                    if (CreateLocaleFile(localeId, testrun))
                        created++;
                }
            }
            #endregion
            #endregion
            
            #region Visual Studio project file
            // Only the first "@jsproj" control is handled; the break ends the search.
            foreach (AGPControl c in Project.Controls)
            {
                if (c.CtrlID.ToLowerInvariant() == "@jsproj")
                {
                    if (testrun)
                    {
                        string fn = c.CtrlOFile + "." + c.CtrlOExt;
                        Project.ControlList.Add("@jsproj", fn, true, "VS project file");
                    }
                    else
                    {
                        bool genItem = true;
                        if (Project.ControlList.ItemExist("@jsproj"))
                            genItem = Project.ControlList.Item("@jsproj").ItemGen;

                        if (genItem)
                        {
                            doubleFileName = common.CombinePath(AGPVars.TemplateFolder, c.CtrlIFiles);
                            string projFile = common.CombinePath(Project.Destination, c.CtrlOFile + "." + c.CtrlOExt);

                            // The project file is written only when the template exists and the
                            // target does not, so an existing project file is never overwritten.
                            if (File.Exists(doubleFileName) && !File.Exists(projFile))
                            {
                                AGPVars.STATUS.SendMessage("Creating VS project file...\r\n", false);

                                string data = common.LoadFile(doubleFileName);
                                // Only the {PROJ.ProjID} placeholder is replaced, with the
                                // lowercased project id; any other text in the template is written
                                // unchanged.
                                data = data.Replace("{PROJ.ProjID}", Project.ProjID.ToLowerInvariant());
                                SaveDataToFile(projFile, data, false);
                            }
                        }
                    }
                    break;
                }
            }
            #endregion Visual Studio project file

            #region app settings
            // Every setting control is paired with every app setting, and each pair gets its own
            // id and file name. Example: control "cfg" with OFile "appsettings.{AppSettingId}",
            // OExt "json" and setting "Development" gives id "cfg_Development" and file
            // "appsettings.Development.json".
            foreach (AGPControl c in Project.Controls)
            {
                if (c.CtrlType.ToLowerInvariant() == "setting")
                {
                    string tmpFile = GetTmpFileName(c);
                    tmpFile = common.GetFileName(tmpFile);
                    string tmpName = common.GetFileNameWithoutExtension(tmpFile);
                    foreach (AGPAppSetting p in Project.AppSettings)
                    {
                        // The shared current setting is assigned before the condition is checked
                        // and the script line is built. After the loop it holds the last setting
                        // iterated.
                        AGPVars.AppSetting = p;
                        bool isValid = CheckCond(c.CtrlCond);
                        if (isValid)
                        {
                            string ctrlId = c.CtrlID + "_" + p.AppSettingID;
                            string ctrlFile = (c.CtrlOFile + "." + c.CtrlOExt).Replace("{AppSettingId}", p.AppSettingID);
                            if (testrun)
                            {
                                Project.ControlList.Add(ctrlId, ctrlFile, true, string.Empty);
                            }
                            else
                            {
                                bool genItem = true;
                                if (Project.ControlList.ItemExist(ctrlId))
                                    genItem = Project.ControlList.Item(ctrlId).ItemGen;

                                if (genItem)
                                {
                                    string outFile = OutDSN(GetFolder(c.CtrlOFolderID, c.CtrlOFolder), ctrlFile, testrun);
                                    string outName = common.GetFileName(outFile);

                                    // Queues a generateFile call for the Node.js script. String
                                    // arguments are JsEncoded because they sit inside single
                                    // quotes, but tmpName is emitted bare, so the template file's
                                    // base name must be usable as a script identifier.
                                    objNodeJsScript.Add("generateFile('" + AGPVars.JsEncode(outFile) + "', '" + AGPVars.JsEncode(outName) + "', " + tmpName + ", '" + AGPVars.JsEncode(c.CtrlID) + "', null, null, '" + AGPVars.JsEncode(p.AppSettingID) + "');\r\n");
                                }
                            }
                        }
                    }
                }
            }
            #endregion

            #region user files
            // User files are copied only when the folder is set and exists. When no "_userfiles"
            // folder control exists, the destination defaults to "www/userfiles".
            if (!string.IsNullOrEmpty(Project.UserFileFolder) && Directory.Exists(Project.UserFileFolder))
            {
                string destPath = GetFolderByID("_userfiles");
                if (string.IsNullOrEmpty(destPath))
                    destPath = "www/userfiles";

                if (testrun)
                {
                    Project.ControlList.Add("@userfiles", destPath, true, "User files");
                }
                else
                {
                    bool genItem = true;
                    if (Project.ControlList.ItemExist("@userfiles"))
                        genItem = Project.ControlList.Item("@userfiles").ItemGen;

                    if (genItem)
                    {
                        string src = Project.UserFileFolder;
                        string dest = common.CombinePath(Project.Destination, destPath);
                        CopyAllFilesAndFolders(src, dest, true);
                    }
                }
            }            
            #endregion
           
            return created;
        }

        /// <summary>
        /// Returns the base locale JSON with the project's overrides applied key by key at the top
        /// level. Example: file {"a":1,"b":2} with overrides {"b":3,"c":4} gives
        /// {"a":1,"b":3,"c":4}. An empty id or a missing file returns an empty string; with no
        /// matching override, the file text is returned unchanged.
        /// </summary>
        public string LoadLocale(string localeId)
        {
            string serverLocaleFolder = common.LoadRegDefault("LocaleFolder");
            string locale_filename = localeId + ".json";
            string locale_file = common.CombinePath(serverLocaleFolder, locale_filename);

            if (string.IsNullOrEmpty(localeId))
                return string.Empty;

            if (!File.Exists(locale_file))
                return string.Empty;

            string locale_json_string = File.ReadAllText(locale_file);

            // Locale ids are compared case-insensitively here.
            AGPLocale locale = Project.Locales.Find(p=> p.Id.ToLowerInvariant() == localeId.ToLowerInvariant());
            if (locale != null)
            {
                try
                {
                    JObject source_locale_json = JObject.Parse(locale_json_string);
                    JObject overlay_locale = locale.ToJson();

                    foreach (KeyValuePair<string, JToken> pair in overlay_locale)
                    {
                        if (source_locale_json.ContainsKey(pair.Key))
                            source_locale_json[pair.Key] = pair.Value;
                        else
                            source_locale_json.Add(pair.Key, pair.Value);
                    }
                    // The JSON is re-serialized without indentation. Nested objects are replaced
                    // whole, not merged.
                    locale_json_string = JsonConvert.SerializeObject(source_locale_json);
                }
                catch(Exception e)
                {
                    // A parse failure records the message and returns the unmodified file text.
                    Project.ProjErr = e.Message;
                    return locale_json_string;
                }
            }
            
            return locale_json_string;
        }

        /// <summary>
        /// Stores overrides in the project's locale list only; the locale file itself is not
        /// written, but it must exist for the call to succeed. Returns false for an empty id or
        /// JSON, a missing file, or any failure.
        /// </summary>
        public bool SaveLocale(string localeId, string json)
        {
            string serverLocaleFolder = common.LoadRegDefault("LocaleFolder");
            string locale_filename = localeId + ".json";
            string locale_file = common.CombinePath(serverLocaleFolder, locale_filename);

            if (string.IsNullOrEmpty(localeId) || string.IsNullOrEmpty(json))
                return false;

            if (!File.Exists(locale_file))
                return false;

            try
            {
                JObject locale_json = JObject.Parse(json);

                // Here the id is matched exactly, case included. When none matches, a new locale
                // is appended to Project.Locales.
                AGPLocale locale = Project.Locales.Find(p => p.Id == localeId);
                if (locale == null)
                {
                    locale = new AGPLocale();
                    locale.Id = localeId;
                    Project.Locales.Add(locale);
                }

                foreach (KeyValuePair<string, JToken> pair in locale_json)
                {
                    // Each value must be a JValue. A nested object or array throws
                    // InvalidCastException, so the method returns false, but keys set before that
                    // one remain on the locale.
                    locale.SetProperty(pair.Key, (JValue)pair.Value);
                }
            }
            catch (Exception e)
            {
                Project.ProjErr = e.Message;
                return false;
            }

            return true;
        }
    }
}
