/*
 * Validates and repairs the loaded project before generation. It makes the project variable
 * unique, normalises property types, fills in the app name and id, and drops master-detail pairs,
 * menus, field links and parent selects that point at missing tables or fields. It also queues
 * hidden tables that generated pages still depend on. The cache helpers compare the dates and
 * sizes of template, extension and include files against Project.GenCache, using FileCacheList as
 * a visited set. Their status codes are 0 for up to date, 1 for regenerate and 2 for abort, and
 * they decide whether each control is regenerated. MergeExtension folds an extension's control
 * list into Project.Controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EW
{
    public partial class ProjectGenerator
    {
        #region Initilization

        /// <summary>
        /// Turns a template fragment into script text that appends to the variable named by ewOut.
        /// Parsing comes first; if the parse leaves Project.ProjErr set, the source is returned
        /// unchanged. bIndent is not read here.
        /// </summary>
        private string CreateSyscodeScript(string sSrc, bool bMultiLine, bool bIndent, string sFunc)
        {
            string ewOut = "ewOut";
            AGPParser parser = new AGPParser();
            string sTextLine = string.Empty;
            string sOut = string.Empty;
            parser.Parse(sSrc);
            if (!string.IsNullOrEmpty(Project.ProjErr))
                return(sSrc);

            // Parser blocks are numbered from 1, so the loop runs 1..Count inclusive and selects
            // each block by setting BlockID before reading its type and value.
            for (int i = 1; i <= parser.Count; i++)
            {
                // Yields to the Windows Forms message loop so the UI stays responsive while a long
                // template is processed.
                Application.DoEvents();
                parser.BlockID = i;
                switch (parser.BlockType)
                {
                    case AGPParser.AGBlockType.Content:
                        sTextLine = parser.BlockValue;
                        // In single-line mode, CRLF pairs are removed, so "a\r\nb" becomes "ab"
                        // before it is split into content strings.
                        if (!bMultiLine)
                            sTextLine = sTextLine.Replace("\r\n", string.Empty);
                        string sAppendMode = string.Empty;
                        if (!string.IsNullOrEmpty(sTextLine))
                        {
                            // With a function name, each string from ContentString becomes its own
                            // statement, e.g. two pieces give two "ewOut += ...;" lines. Without
                            // one, the text itself is appended to sOut.
                            if (!string.IsNullOrEmpty(sFunc))
                            {
                                List<string> l = AGPVars.ContentString(sTextLine, sAppendMode);
                                foreach (string c in l)
                                    sOut += ewOut + " += " + c + ";\r\n";
                            }
                            else
                                sOut += sTextLine;
                        }
                        break;
                    // Script blocks are copied through verbatim, each followed by CRLF.
                    case AGPParser.AGBlockType.Script:
                        sTextLine = parser.BlockValue;
                        sOut += sTextLine + "\r\n";
                        break;
                    case AGPParser.AGBlockType.Function:
                    case AGPParser.AGBlockType.FunctionIndent:
                        // For function blocks, the block name itself is emitted as the expression
                        // appended to the output variable.
                        string s = parser.BlockName;
                        sOut += ewOut + " += " + s + ";\r\n";
                        break;
                }                
            }
            return (sOut);
        }

        /// <summary>
        /// Runs before generation. It mutates Project in place and reports the first fatal problem
        /// through Project.ProjErr. The duplicate-variable checks return early, so the audit-trail
        /// step is skipped when they fail.
        /// </summary>
        private void ValidateProject()
        {
            string sTmp;
            string sValue;
            List<Tuple<string, string>> deleted;
            List<int> noid;
            List<string> unique;
            string sUniqueVar = Project.ProjVar;
            // Keeps ProjVar from colliding with any control's CtrlID+CtrlTagExt. If "demo"
            // collides, the loop tries "demo2", then "demo3", and so on, because iCnt starts at 1
            // and is incremented before use.
            int iCnt = 1;
            while (Project.Controls.Find(x => x.CtrlID + x.CtrlTagExt == sUniqueVar) != null) // if CtrlID and CtrlTagExt exists, create another unique CtrlID
            { 
                iCnt += 1;
                sUniqueVar = Project.ProjVar + iCnt.ToString();
            }
            if (Project.ProjVar != sUniqueVar)
            {
                Project.ProjVar = sUniqueVar;
            }                
                        
            foreach (AGPProject.AGProperty p in Project.Properties)
            {
                string sId = p.Id;
                string sType = p.Type;
                // Ids starting with "theme" in any case, e.g. "ThemeColor", are looked up in the
                // Theme settings group; all others use the Project group.
                string sTheme = (!string.IsNullOrEmpty(sId) && sId.ToLowerInvariant().StartsWith("theme")) ? "Theme" : "Project";
                string sPropertyType = Project.Settings.LoadSettingType(sTheme, sId);
                // Unknown types and Color are both stored as String, so a property whose stored
                // type differs is rewritten to match the settings definition.
                if (string.IsNullOrEmpty(sPropertyType) || (sPropertyType == "Color")) sPropertyType = "String";
                if (sPropertyType != sType)
                    p.Type = sPropertyType;
            }
            
            sValue = GetV("AppName").ToString();
            sTmp = sValue;
            // An empty AppName defaults to the project variable.
            if (string.IsNullOrEmpty(sTmp))
                sTmp = Project.ProjVar;
            if (sTmp != sValue)
                SetV("AppName", sTmp);

            sValue = GetV("AppId").ToString();
            sTmp = sValue;
            // An empty AppId defaults to a fixed prefix plus the lowercased project variable.
            // Spaces are then replaced, so "my app" becomes "my_app". SetV is only called when the
            // value actually changed.
            if (string.IsNullOrEmpty(sTmp))
                sTmp = ("com.ralmezo." + Project.ProjVar.ToLowerInvariant());
            if (sTmp.Contains(" "))
                sTmp = sTmp.Replace(" ", "_");
            if (sTmp != sValue)
                SetV("AppId", sTmp);
                
            // Table variables are loaded, and the per-run generation options are reset. This lets
            // the link and audit-trail checks below start each run from empty TblSysGenUnits.
            foreach (AGPTable oTbl in Project.DB._Tables)
            {
                LoadTableVariables(oTbl);
                oTbl.TblSysGenUnits = string.Empty;
                oTbl.TblSysGenOption = string.Empty;
                oTbl.TblUserGenOption = string.Empty;
            }
            
            // remove non-existant master-detail
            deleted = new List<Tuple<string, string>>();
            // A pair survives only if both tables exist and every relation's master and detail
            // fields exist in them. Pairs are collected first and deleted after the loop, so the
            // collection is not modified while it is enumerated.
            foreach (AGPMasterDetail m in Project.MasterDetails)
            {
                AGPTable oMstTbl = Project.DB.TableItem(m.MasterTable);
                AGPTable oDtlTbl = Project.DB.TableItem(m.DetailTable);
                bool mstExist = oMstTbl != null; 
                bool dtlExist = oDtlTbl != null;
                if (mstExist && dtlExist)
                {
                    foreach (AGPRelation r in m.Relations)
                    {
                        if (!oMstTbl.FieldExist(r.MasterField))
                            mstExist = false;
                        if (!oDtlTbl.FieldExist(r.DetailField))
                            dtlExist = false;
                    }
                }
                if (mstExist && dtlExist)
                    continue;
                deleted.Add(Tuple.Create<string, string>(m.MasterTable, m.DetailTable));
            }
            foreach (Tuple<string, string> t in deleted)
                Project.DeleteMasterDetail(t.Item1, t.Item2);
                
            // remove non-existant menu items
            noid = new List<int>();
            // A menu is removed when it has no custom URL and no source, and its URL does not name
            // a table. Ids are gathered first for the same enumeration reason as above.
            foreach (AGPMenu menu in Project._Menus)
            {
                if (!menu.MenuCustomUrl && string.IsNullOrEmpty(menu.MenuSource) && !Project.DB.TableExist(menu.MenuUrl))
                    noid.Add(menu.MenuId);
            }
            foreach (int menuid in noid ) 
                Project.DeleteMenu(menuid);

            unique = new List<string>();
            foreach (AGPTable itbl in Project.DB._Tables)
            {
                // Only tables that will be generated are checked. Custom reports are skipped
                // unless they include files.
                if (itbl.TblGen && (itbl.TblType != "REPORT" || itbl.TblReportType != "custom" || itbl.IncludeFiles))
                {
                    // Table variables must be unique ignoring case. "Orders" and "orders" collide
                    // and abort generation with ProjErr set.
                    if (unique.Contains(itbl.TblVar.ToLowerInvariant()))
                    {
                        Project.ProjErr = $"Table variable '{itbl.TblVar}' for table '{itbl.TblName}' already exists. Generation aborted. Table name is case-insensitive, please rename the table name.";
                        return;
                    }
                    unique.Add(itbl.TblVar.ToLowerInvariant());

                    List<string> ufields = new List<string>();
                    // Field variables must likewise be unique within their table, ignoring case.
                    foreach (AGPField f in itbl._Fields)
                    {
                        if (ufields.Contains(f.FldVar.ToLowerInvariant()))
                        {
                            Project.ProjErr = $"Field variable '{f.FldVar}' for table '{itbl.TblName}' / field '{f.FldName}' already exists. Generated aborted. Field name is case-insensitive, please rename the field name.";
                            return;
                        }
                        ufields.Add(f.FldVar.ToLowerInvariant());
 
                        // invalid FldTypeName
                        if (string.IsNullOrEmpty(f.FldTypeName))
                            f.FldTypeName = common.GetFldTypeName(f.FldType, 0);

                        // remove non-existance table link
                        if (!string.IsNullOrEmpty(f.FldTagLnkTbl))
                        {
                            AGPTable oLnkTbl = Project.DB.TableItem(f.FldTagLnkTbl);
                            // The lookup link is kept only if the link table exists and holds the
                            // link field, the display field and every non-empty extra display
                            // field. Otherwise the field falls back to a plain TEXT input and all
                            // link settings are cleared.
                            if (oLnkTbl == null || !oLnkTbl.FieldExist(f.FldTagLnkFld) || !oLnkTbl.FieldExist(f.FldTagLnkDisplay) 
                                || (!string.IsNullOrEmpty(f.FldTagLnkDisp2) && !oLnkTbl.FieldExist(f.FldTagLnkDisp2)) 
                                || (!string.IsNullOrEmpty(f.FldTagLnkDisp3) && !oLnkTbl.FieldExist(f.FldTagLnkDisp3))
                                || (!string.IsNullOrEmpty(f.FldTagLnkDisp4) && !oLnkTbl.FieldExist(f.FldTagLnkDisp4)))
                            {
                                // Setting oLnkTbl to null here makes the order-by and
                                // parent-select checks below clear their settings too.
                                oLnkTbl = null;
                                f.FldHtmlTag = "TEXT";
                                f.FldTagLnkTbl = string.Empty;
                                f.FldTagLnkFld = string.Empty;
                                f.FldTagLnkDisplay = string.Empty;
                                f.FldTagLnkDisp2 = string.Empty;
                                f.FldTagLnkDisp3 = string.Empty;
                                f.FldTagLnkDisp4 = string.Empty;
                            }

                            if (!string.IsNullOrEmpty(f.FldTagLnkOrderBy))
                            {
                                if (oLnkTbl == null || !oLnkTbl.FieldExist(f.FldTagLnkOrderBy))
                                    f.FldTagLnkOrderBy = string.Empty;
                            }

                            // Checks the four parent-select slots, named FldParentSelect,
                            // FldParentSelect1, FldParentSelect2 and FldParentSelect3, along with
                            // their matching filter and table properties.
                            for (int i = 0; i <= 3; i++)
                            {
                                // Parent Select
                                string sParentSelect = "FldParentSelect";
                                string sSelectFilterFld = "FldSelectFilterFld";
                                string sParentSelectTbl = "FldParentSelectTbl";
                                if (i > 0)
                                {
                                    sParentSelect += Convert.ToString(i);
                                    sSelectFilterFld += Convert.ToString(i);
                                    sParentSelectTbl += Convert.ToString(i);
                                }

                                string sPFld = Convert.ToString(f.GetV(sParentSelect));
                                string sDFld = Convert.ToString(f.GetV(sSelectFilterFld));
                                string sPTble = Convert.ToString(f.GetV(sParentSelectTbl));
                                // An empty parent-select table means the parent field is looked up
                                // in the current table.
                                AGPTable oPTbl = string.IsNullOrEmpty(sPTble) ? itbl : Project.DB.TableItem(sPTble);

                                // The parent field and the filter field are cleared together, so a
                                // slot is never left half set. Its table property is left as is.
                                if (oPTbl == null || !oPTbl.FieldExist(sPFld) || oLnkTbl == null || !oLnkTbl.FieldExist(sDFld))
                                {
                                    f.SetV(sParentSelect, string.Empty);
                                    f.SetV(sSelectFilterFld, string.Empty);
                                }
                            }
                            
                            // A link table that is not generated itself still needs units emitted
                            // for lookups: "table_ts" always, and "jsdata" only when data is not
                            // remote.
                            if (oLnkTbl != null && !oLnkTbl.TblGen)
                            {
                                oLnkTbl.TblSysGenUnits = AddSysGenUnits(oLnkTbl.TblSysGenUnits, "table_ts");

                                // RemoteData mode should use API to query lovs / filters
                                if (!Project.RemoteData)
                                    oLnkTbl.TblSysGenUnits = AddSysGenUnits(oLnkTbl.TblSysGenUnits, "jsdata");
                            }
                        }

                        // Report FILE fields of the listed field types need the report's source
                        // table to get the "info" unit when that table is not generated.
                        if (itbl.TblType == "REPORT" && f.FldHtmlTag == "FILE" && (f.FldType == 128 || f.FldType == 204 || f.FldType == 205))
                        {
                            AGPTable oSrcTbl = Project.DB.TableItem(itbl.TblRptSrc);
                            if (oSrcTbl != null && !oSrcTbl.TblGen)
                            {
                                oSrcTbl.TblSysGenUnits = AddSysGenUnits(oSrcTbl.TblSysGenUnits, "info");
                            }
                        }

                        // BETWEEN is only kept in the first operator. With FldSrchOpr "=" and
                        // FldSrchOpr2 "BETWEEN", the result is "BETWEEN" and "".
                        if (f.FldSrchOpr == "BETWEEN" || f.FldSrchOpr2 == "BETWEEN")
                        {
                            if (f.FldSrchOpr != "BETWEEN") 
                                f.FldSrchOpr = "BETWEEN";
                            if (!string.IsNullOrEmpty(f.FldSrchOpr2)) 
                                f.FldSrchOpr2 = string.Empty;
                        }
                    } // foreach fields
                } // if Table.TblGen
            } // foreach table

            bool bAuditTrailToDB = false;
            // TryParse leaves the flag false when the setting is missing or not a boolean, so no
            // audit-trail unit is added then.
            bool.TryParse(Convert.ToString(GetV("AuditTrailToDB")), out bAuditTrailToDB);
            if (bAuditTrailToDB)
            {
                string sTableName = Convert.ToString(GetV("AuditTrailTable"));
                AGPTable oAuditTrailTable = Project.DB.TableItem(sTableName);
                if (oAuditTrailTable != null && !oAuditTrailTable.TblGen)
                {
                    oAuditTrailTable.TblSysGenUnits = AddSysGenUnits(oAuditTrailTable.TblSysGenUnits, "info");
                }
            }
        }
        #endregion

        #region Template

        /// <summary>
        /// Returns -1 when the file does not exist; otherwise it returns GenCache's comparison of
        /// the file's last write time and size. Callers treat any non-zero value as out of date.
        /// </summary>
        private int CheckCache(string sGroup, string sKey, string sFile)
        {
            if (File.Exists(sFile))
            {
                FileInfo fi = new FileInfo(sFile);
                DateTime dt = fi.LastWriteTime;
                long iSize = fi.Length;
                return Project.GenCache.CheckCache(sGroup, sKey, dt, iSize);
            }
            return -1;
        }

        /// <summary>
        /// Records a file's timestamp and size. A directory is recorded with its timestamp and a
        /// size of 0, and a missing path records nothing.
        /// </summary>
        private void WriteCache(string sGroup, string sKey, string sFile)
        {
            if (File.Exists(sFile))
            {
                FileInfo fi = new FileInfo(sFile);
                Project.GenCache.AddCache(sGroup, sKey, fi.LastWriteTime, fi.Length);
            }
            else if (Directory.Exists(sFile))
            {
                DirectoryInfo di = new DirectoryInfo(sFile);
                Project.GenCache.AddCache(sGroup, sKey, di.LastWriteTime, 0);
            }
        }

        /// <summary>
        /// Builds the per-control cache path. Dots in CtrlID become underscores, so CtrlID "a.b"
        /// with tag extension "x" gives CacheFolder\a_bx.&lt;GenCacheExt&gt;.
        /// </summary>
        private string GetTmpFileName(AGPControl Ctrl)
        {
            string s;
            string a = Ctrl.CtrlID;
            a = a.Replace(".", "_");
            s = Project.GenCache.CacheFolder + "\\" + a + Ctrl.CtrlTagExt + "." + Project.GenCacheExt;
            return(s);
        }
        
        /// <summary>
        /// Loads the extension's control file into the shared Project.ExtControls and applies it to
        /// Project.Controls. p_projerrcode is 1 for a missing extension or file and 3 for a version
        /// mismatch. A failed load returns false without setting a code.
        /// </summary>
        private bool MergeExtension(string sFn, string sExtensionName)
        {
            int i;
            if (!Project.ExtensionExist(sExtensionName))
            {
                AGPVars.p_projerrcode = 1;
                return (false);
            }
            if (!File.Exists(sFn))
            {
                AGPVars.p_projerrcode = 1;
                return (false);
            }
            if (!Project.LoadControls(sFn, ref Project.ExtControls, ref Project.ExtControlFileMetaData, false))
                return (false);

            // Any comparison result from -1 to 1 is accepted; anything outside that range rejects
            // the extension and records its version for the error.
            i = CheckVersion(AGPVars.ProductVersion, Project.ExtControlFileMetaData["version"]);
            if (i < -1 || i > 1)
            {
                AGPVars.p_projerrcode = 3;
                AGPVars.p_projver_ext = Project.ExtControlFileMetaData["version"];
                return (false);
            }

            // Each extension control is tagged with the extension name before it is used. "add"
            // appends it, "delete" removes it, and "change" merges its sessions into the first
            // existing control with the same id and type.
            for (int ix2 = 0; ix2 < Project.ExtControls.Count; ix2++)
            {
                AGPControl x2 = Project.ExtControls.ElementAt(ix2);
                x2.CtrlExt = sExtensionName;
                string sID = x2.CtrlID;
                if (x2.CtrlAction == "add")
                {
                    Project.AddControl(x2);
                }
                else if (x2.CtrlAction == "change")
                {
                    for (int ix3 = 0; ix3 < Project.Controls.Count; ix3++)
                    {
                        AGPControl x3 = Project.Controls.ElementAt(ix3);
                        if (x3.CtrlID == x2.CtrlID && x3.CtrlType == x2.CtrlType)
                        {
                            MergeSessions(ref x3, ref x2);
                            break;
                        }
                    }
                }
                else if (x2.CtrlAction == "delete")
                {
                    Project.DeleteControl(x2);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false as soon as the extension's control.xml or any file it references fails its
        /// cache check. It returns true when the extension is absent, or when control.xml is
        /// missing or fails to load.
        /// </summary>
        private bool CheckExtensionCache(string sExtensionName)
        {
            int iStatus = 0;
            string sTemplate;
            string sControl;
            string sFn;
            string sFile;
            AGPControl oCtrl;

            if (!Project.ExtensionExist(sExtensionName))
                return true;

            var oExtension = Project.ExtensionItem(sExtensionName);
            iStatus = 0;
            sTemplate = common.GetCurrentTemplateFolder(sExtensionName);
            sControl = common.CombinePath(sTemplate, "control.xml");
            sFn = string.Empty;
            sFile = string.Empty;
            if (File.Exists(sControl))
            {
                // The control file is loaded into Project.ExtControls before its own cache entry
                // is checked, so the shared list is replaced even when this returns false.
                if (Project.LoadControls(sControl, ref Project.ExtControls, ref Project.ExtControlFileMetaData, false))
                {
                    iStatus = CheckCache("extensionfiles", sExtensionName + @"\" + "control.xml", sControl);
                    if (iStatus != 0)
                        return false;

                    for (int i22 = 0; i22 < Project.ExtControls.Count; i22++)
                    {
                        oCtrl = Project.ExtControls.ElementAt(i22);
                        // Copy controls are skipped, so their files never affect the extension
                        // cache.
                        if (oCtrl.CtrlType.ToLowerInvariant() != "copy")
                        {
                            sFn = oCtrl.CtrlIFiles;
                            if (!string.IsNullOrEmpty(sFn))
                            {
                                // Control input files live under the optional input folder.
                                // Session files are resolved directly under the extension's
                                // template folder.
                                sFile = sTemplate;
                                if (!string.IsNullOrEmpty(oCtrl.CtrlIFolder))
                                    sFile = common.CombinePath(sFile, oCtrl.CtrlIFolder);
                                sFile = common.CombinePath(sFile, sFn);

                                if (File.Exists(sFile))
                                {
                                    iStatus = CheckCache("extensionfiles", sExtensionName + @"\" + sFn, sFile);
                                    if (iStatus != 0)
                                        return false;
                                }
                            }

                            for (int i = 0; i < oCtrl.SessionList.Count; i++)
                            {
                                AGPSession sx = oCtrl.SessionList.ElementAt(i);
                                sFn = sx.SessIFile;
                                if (!string.IsNullOrEmpty(sFn))
                                {
                                    sFile = common.CombinePath(sTemplate, sFn);
                                    if (File.Exists(sFile))
                                    {
                                        iStatus = CheckCache("extensionfiles", sExtensionName + @"\" + sFn, sFile);
                                        if (iStatus != 0)
                                            return false;
                                    }
                                }
                            } // for i                        
                        } // Ctrl.CtrlType != copy
                    } // for ic
                } // LoadControls
            } // if File.Exists
            return true;
        }

        /// <summary>
        /// Mirrors CheckExtensionCache path for path, so every entry it checks is recorded here
        /// after a generation run. Only files that exist get an entry.
        /// </summary>
        private void WriteExtensionCache(string sExtensionName)
        {
            string sTemplate;
            string sControl;
            string sFn;
            string sFile;
            AGPControl oCtrl;

            if (!Project.ExtensionExist(sExtensionName))
                return;

            sTemplate = common.GetCurrentTemplateFolder(sExtensionName);
            sControl = common.CombinePath(sTemplate, "control.xml");
            if (File.Exists(sControl))
            {
                sFn = string.Empty;
                sFile = string.Empty;
                if (Project.LoadControls(sControl, ref Project.ExtControls, ref Project.ExtControlFileMetaData, false))
                {
                    WriteCache("extensionfiles", sExtensionName + @"\" + "control.xml", sControl);
                    for (int i22 = 0; i22 < Project.ExtControls.Count; i22++)
                    {
                        oCtrl = Project.ExtControls.ElementAt(i22);
                        if (oCtrl.CtrlType.ToLowerInvariant() != "copy")
                        {
                            sFn = oCtrl.CtrlIFiles;
                            if (!string.IsNullOrEmpty(sFn))
                            {
                                sFile = sTemplate;
                                if (!string.IsNullOrEmpty(oCtrl.CtrlIFolder))
                                    sFile = common.CombinePath(sFile, oCtrl.CtrlIFolder);
                                sFile = common.CombinePath(sFile, sFn);

                                if (File.Exists(sFile))
                                    WriteCache("extensionfiles", sExtensionName + @"\" + sFn, sFile);
                            }

                            for (int i = 0; i < oCtrl.SessionList.Count; i++)
                            {
                                AGPSession sx = oCtrl.SessionList.ElementAt(i);
                                sFn = sx.SessIFile;
                                if (!string.IsNullOrEmpty(sFn))
                                {
                                    sFile = common.CombinePath(sTemplate, sFn);
                                    if (File.Exists(sFile))
                                        WriteCache("extensionfiles", sExtensionName + @"\" + sFn, sFile);
                                }
                            } // for i
                        } // CtrlType != copy
                    } // for i22
                } // LoadControls
            } // File.Exists
        }

        /// <summary>
        /// Applies an extension control's sessions to an existing control. Each session is tagged
        /// with the extension, then added at its given location, replaced or deleted, with entries
        /// matched by SessValue.
        /// </summary>
        private void MergeSessions(ref AGPControl oCtrl, ref AGPControl nCtrl)
        {
            for (int i = 0; i < nCtrl.SessionCount; i++)
            {
                AGPSession sx = nCtrl.SessionList.ElementAt(i);
                sx.SessExt = nCtrl.CtrlExt;
                if (sx.SessAction == "add")
                {
                    oCtrl.AddSession(sx, sx.SessLocation, sx.SessLocType);
                }
                else if (sx.SessAction == "change")
                {
                    // A "change" only takes effect if a session with the same value already
                    // exists; otherwise it is ignored.
                    for (int x = 0; x < oCtrl.SessionCount; x++)
                    {
                        AGPSession x2 = oCtrl.SessionList.ElementAt(x);
                        if (x2.SessValue == sx.SessValue)
                        {
                            oCtrl.ChangeSession(sx.SessValue, sx);
                            break;
                        }
                    }
                }
                else if (sx.SessAction == "delete")
                {
                    oCtrl.DeleteSession(sx.SessValue);
                }
            } // for i
        }
        #endregion

        #region File Cache

        /// <summary>
        /// Decides whether a control must be regenerated and sets CtrlGen to match. It returns 0
        /// when up to date, 1 when regeneration is needed, and 2 when a folder or template file is
        /// missing. It also sets AGPVars.CurrentFolder, which the template paths rely on.
        /// </summary>
        private int CtrlCreateScript(ref AGPControl Ctrl)
        {
            string sTmp;
            DateTime Dt;
            Ctrl.CtrlGen = false;

            AGPVars.CurrentFolder = common.GetCurrentTemplateFolder(Ctrl.CtrlExt);
            sTmp = Ctrl.CtrlIFolder;
            if (!string.IsNullOrEmpty(sTmp))
            {
                string sInputFolder = common.CombinePath(AGPVars.CurrentFolder, sTmp.Trim());
                // A missing input folder aborts the control with 2 without setting ProjErr.
                if (!Directory.Exists(sInputFolder))
                    return(2);
            }
            string cacheName = common.GetFileName(GetTmpFileName(Ctrl));
            // DateTime.MinValue means there is no cache entry, so the control is always
            // regenerated. The same applies when the cache file itself is gone.
            Dt = Project.GenCache.GetCacheDate(Project.GenCacheExt, cacheName);
            if (Dt == DateTime.MinValue)
            {
                Ctrl.CtrlGen = true;
                return(1);
            }
            string cacheFile = GetTmpFileName(Ctrl);
            if (!File.Exists(cacheFile))
            {
                Ctrl.CtrlGen = true;
                return(1);
            }
            // template files
            sTmp = Ctrl.CtrlIFiles;
            if (!string.IsNullOrEmpty(sTmp))
            {
                // CtrlIFiles is a comma-separated list. Each name is trimmed and checked against
                // the cache date, including its includes, through CheckFileCache.
                string[] files = Ctrl.CtrlIFiles.Split(',');
                foreach (string template in files)
                {

                    string templateFile = common.CombinePath(AGPVars.CurrentFolder, template.Trim());
                    if (File.Exists(templateFile))
                    {
                        int iStatus = CheckFileCache(Ctrl.CtrlID + Ctrl.CtrlTagExt, template.Trim(), AGPVars.CurrentFolder, Dt);
                        if (iStatus != 0)
                        {
                            Ctrl.CtrlGen = true;
                            return iStatus;
                        }
                    }
                    else
                    {
                        Project.ProjErr = "Missing \"" + template + "\" in template folder \"" + AGPVars.CurrentFolder + "\". Generation aborted.";
                        return(2);
                    }
                } // foreach files                            
                // Key session files are only checked when the control lists its own input files.
                // Each one is looked for in its extension's folder first, then in the default
                // template folder.
                for (int i = 0; i < Ctrl.SessionList.Count; i++)
                {
                    AGPSession sx = Ctrl.SessionList.ElementAt(i);
                    if (sx.SessType == "key" && !string.IsNullOrEmpty(sx.SessIFile))
                    {
                        string sIFileFolder = common.GetCurrentTemplateFolder(sx.SessExt);
                        sTmp = sx.SessIFile.Trim();
                        string templateFile = common.CombinePath(sIFileFolder, sTmp);
                        if (!File.Exists(templateFile))
                        {
                            if (sIFileFolder != AGPVars.TemplateFolder)
                                sIFileFolder = AGPVars.TemplateFolder;
                            templateFile = common.CombinePath(sIFileFolder, sTmp.Trim());
                        }
                        if (File.Exists(templateFile))
                        {
                            int iStatus = CheckFileCache(Ctrl.CtrlID + Ctrl.CtrlTagExt, sTmp, sIFileFolder, Dt);
                            if (iStatus != 0)
                            {
                                Ctrl.CtrlGen = true;
                                return iStatus;
                            }
                        }
                        else
                        {
                            Project.ProjErr = "Missing \"" + sTmp + "\" in template folder \"" + sIFileFolder + "\". Generation aborted.";
                            return(2);
                        }
                    }
                } // for i                
            } // !string.IsNullOrEmpty(sTmp)
            // Batch controls always regenerate once their files are verified.
            if (Ctrl.CtrlType == "batch")
            {
                Ctrl.CtrlGen = true;
                return(1);
            }
            else return(0);
        }

        /// <summary>
        /// Registers the control's input files and key session files in Project.FileCache through
        /// AddFileCache.
        /// </summary>
        private void CtrlCreateCache(AGPControl Ctrl)
        {
            string sTmp;
            string sFn;
            sTmp = Ctrl.CtrlIFiles;
            if (!string.IsNullOrEmpty(sTmp))
            {
                string[] files = Ctrl.CtrlIFiles.Split(',');
                foreach (string template in files)
                {
                    sFn = template.Trim();
                    AddFileCache(sFn);
                }
            }
            for (int i = 0; i < Ctrl.SessionCount; i++)
            {
                AGPSession sx = Ctrl.SessionList.ElementAt(i);
                if (sx.SessType == "key")
                {
                    if (!string.IsNullOrEmpty(sx.SessIFile))
                    {
                        sFn = sx.SessIFile.Trim();
                        AddFileCache(sFn);
                    }
                }
            } // for i
        }

        /// <summary>
        /// Adds every copy of a template file, from the base template and from enabled extensions,
        /// then recurses into the files they include. Marking the name in FileCacheList before
        /// recursing stops circular includes from looping.
        /// </summary>
        private void AddFileCache(string sFileName)
        {
            string sId = sFileName;
            if (FileCacheList.Contains(sId)) return;
            FileCacheList.Add(sId);
            List<string> lst = GetFileList(sId);
            foreach (string sFile in lst)
            {
                if (File.Exists(sFile))
                {
                    Project.FileCache.AddFileCache(sFile, sId);
                    // cache included files
                    string str = common.LoadFile(sFile);
                    List<string> included = IncludeFiles(str);
                    foreach (string s in included)
                    {
                        AddFileCache(s);
                    }
                }
            } // foreach lst (extensions)
        }

        /// <summary>
        /// Returns the existing copies of a file in order: the base template folder first, then
        /// each enabled extension in sequence order 1..ExtensionCount.
        /// </summary>
        private List<string> GetFileList(string sFile)
        {
            List<string> lstFile = new List<string>();
            int ii;
            AGPExtension dx;
            string ext;
            string sTmp;

            // template extension
            sTmp = common.CombinePath(AGPVars.TemplateFolder, sFile);
            if (File.Exists(sTmp))
                lstFile.Add(sTmp);

            // extensions
            for (ii = 1; ii <= Project.ExtensionCount; ii++)
            {
                dx = Project.ExtensionSeq(ii);
                ext = dx.Name;
                if (dx.Enabled)
                {
                    sTmp = common.CombinePath(common.GetCurrentTemplateFolder(ext), sFile);
                    if (File.Exists(sTmp))
                        lstFile.Add(sTmp);
                }
            } // for ii
            return (lstFile);
        }

        // system code
        private bool CheckSyscodeFileCache(string sFile, string sFolder, string sModule)
        {
            // True only when the file exists and its timestamp and size match the cache entry for
            // this module.
            string sFullPath = common.CombinePath(sFolder, sFile);
            if (File.Exists(sFullPath))
            {
                FileInfo fi = new FileInfo(sFullPath);
                return (Project.GenCache.CheckCache(sModule, sFile, fi.LastWriteTime, fi.Length) == 0);
            }
            return false;
        }

        private void SaveSyscodeFileCache(string sFile, string sFolder, string sModule)
        {
            string sFullPath = common.CombinePath(sFolder, sFile);
            if (File.Exists(sFullPath))
            {
                FileInfo fi = new FileInfo(sFullPath);
                Project.GenCache.AddCache(sModule, sFile, fi.LastWriteTime, fi.Length);
            }
            return;
        }

        /// <summary>
        /// Returns 1 if the file or anything it includes was written after Dt, 2 if it is missing
        /// from both folders (with ProjErr set), and 0 otherwise. FileCacheList entries of the form
        /// "id|file" mark include files already checked for this control, and they are skipped.
        /// </summary>
        private int CheckFileCache(string sID, string sFile, string sFolder, DateTime Dt)
        {
            string sFullPath;
            int iStatus;
            if (FileCacheList.Find(s => s == (sID + "|" + sFile)) != null)            
                return 0;            

            sFullPath = common.CombinePath(sFolder, sFile);

            // A file missing from the given folder is looked for in the default template folder,
            // but the error message still names the original folder.
            if (!File.Exists(sFullPath))
            {
                if (sFolder != AGPVars.TemplateFolder) // check from default template folder
                    sFullPath = common.CombinePath(AGPVars.TemplateFolder, sFile);
            }
            if (File.Exists(sFullPath))
            {
                FileInfo fi = new FileInfo(sFullPath);
                // Any write after the cache date means regeneration; includes are not examined
                // then.
                if (DateTime.Compare(fi.LastWriteTime, Dt) > 0)                
                    return 1;

                string str = common.LoadFile(sFullPath);

                List<string> included = IncludeFiles(str);
                foreach (string sIncludeFile in included)
                {
                    // A file that includes itself is skipped. Includes are resolved against the
                    // same sFolder and are marked before being checked, so files that include
                    // each other and a later control with the same id will not recheck them.
                    if (sIncludeFile != sFile && FileCacheList.Find(s => s == (sID + "|" + sIncludeFile)) == null)
                    {
                        FileCacheList.Add(sID + "|" + sIncludeFile);
                        iStatus = CheckFileCache(sID, sIncludeFile, sFolder, Dt);
                        if (iStatus != 0)
                        {
                            return iStatus;
                        }
                    }
                }
                return 0;
            }
            else
            {
                Project.ProjErr = "Missing \"" + sFile + "\" in template folder \"" + sFolder + "\". Generation aborted.";
                return 2;
            }
        }

        /// <summary>
        /// Collects the distinct include targets in order of appearance. Group 1 is the text before
        /// the first slash, so "&lt;!--##include a.php/block##--&gt;" yields "a.php". The match
        /// ignores case.
        /// </summary>
        private List<string> IncludeFiles(string str)
        {
            List<string> result = new List<string>();
            string pattern = @"<!--##include ([\S]*?)/([\S]*?)##-->";
            foreach (Match m in Regex.Matches(str, pattern, RegexOptions.IgnoreCase))
            {
                string sIncludeFile = m.Groups[1].Value;
                if (!result.Contains(sIncludeFile)) result.Add(sIncludeFile);
            }
            return result;
        }
        #endregion
    } // ProjectGenerator
}
