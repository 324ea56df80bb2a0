/*
 * Keeps a project's tables, reports, master/detail links and menus in step with schemas read from
 * linked databases and from report source tables, and loads, converts, saves and exports the
 * project. The sync methods share one pattern. Every field gets its FldSync flag set, with custom
 * fields marked as kept and schema fields unmarked. Fields that match the schema are then marked,
 * and whatever is still unmarked is deleted. Errors are reported through Project.ProjErr or a
 * table's TblCustomError rather than thrown. Load reads conversion options, loads the file,
 * converts it when the extension or version differs, checks git, and syncs the database and menu.
 * Save validates, sorts, backs up, writes XML, commits, and clears the dirty flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Text;
using System.Linq;
using System.Security.Cryptography;
using System.Reflection;
using Newtonsoft.Json;
using LibGit2Sharp;

namespace EW
{
    public partial class ProjectGenerator
    {
        //------------ Synchronizing Objects ---------------------------
        private void SyncLinkTable(ref AGPTable Tbl, AGPTable TblSchema)
        {
            // sync user defined fields and dialogue setup
            Tbl.TblCustomError = string.Empty;
            // Clearing TblCustomError first lets a table that failed on an earlier sync count as
            // healthy once its schema is matched again; SyncReport checks this error on a report's
            // source table.
            SyncLinkDialogue(ref Tbl, TblSchema);
            // Custom fields start as kept because no schema field will ever match them and they
            // must survive the delete pass; every other field must be matched below to stay.
            foreach (AGPField Fld in Tbl._Fields)
            {
                if (Fld.FldIsCustom)
                    Fld.FldSync = true;
                else
                    Fld.FldSync = false;
            }

            // Table-level properties are copied before the field loop; existing fields are copied
            // with the last argument false, newly added ones with true.
            CopyTableSchema(ref Tbl, TblSchema, false);

            // Each schema field is matched in three tiers: same name and type, then same name with
            // a different type, and otherwise it is added as a new field.
            foreach (AGPField FldSchema in TblSchema._Fields)
            {
                // A project field "Price" of one type matches a schema field "Price" only if
                // FldType is also equal; a type change falls through to the name-only lookup.
                AGPField Fld = Tbl._Fields.Find(f => f.FldName == FldSchema.FldName && f.FldType == FldSchema.FldType);

                if (Fld != null)
                {
                    Fld.FldSync = true;
                    // An exact match only refreshes the schema properties and records no sync
                    // item, because nothing visible to the user changed.
                    CopyFieldSchema(FldSchema, ref Fld, false);
                }
                else
                {
                    // Since the exact match failed, a field found here by name alone has a type
                    // that differs from the schema.
                    Fld = Tbl.FieldItem(FldSchema.FldName);

                    if (Fld != null)
                    {
                        if (FldSchema.FldType != Fld.FldType)
                        {
                            // The message is built before CopyFieldSchema runs, so it still shows
                            // the field's old type next to the new one.
                            Fld.FldSyncMessage = "Change type from " + Fld.FldType.ToString() + " to " + FldSchema.FldType.ToString();
                            // The first argument to AddSyncItem follows the messages used in this
                            // file: "C" for change, "A" for add, "D" for delete.
                            AddSyncItem("C", "Field", Tbl.TblName, Fld.FldName, Fld.FldSyncMessage, "", "");
                            Fld.FldSync = true;
                            int saveFieldType = Fld.FldType;
                            CopyFieldSchema(FldSchema, ref Fld, false);
                            // Type defaults are reloaded only when AGPVars.GetFieldType gives
                            // different results for the schema type and the field's old type;
                            // otherwise the field's current settings are kept.
                            if (AGPVars.GetFieldType(FldSchema.FldType) != AGPVars.GetFieldType(saveFieldType))
                                Fld.LoadFldDataTypeDefault();
                        }
                    }

                    else
                    {
                        // When AddField returns false, the schema field is skipped without a sync
                        // item and the table simply lacks that field.
                        if (Tbl.AddField(FldSchema.FldName))
                        {
                            Fld = Tbl.FieldItem(FldSchema.FldName);
                            Fld.FldSyncMessage = "Add field";
                            AddSyncItem("A", "Field", Tbl.TblName, Fld.FldName, Fld.FldSyncMessage, "", "");
                            Fld.FldSync = true;
                            // Newly created fields are copied with true as the last argument,
                            // unlike existing fields.
                            CopyFieldSchema(FldSchema, ref Fld, true);
                        }
                    }
                }
            }

            //delete field
            List<string> DeleteFields = new List<string>();
            // Names are collected first and deleted in a second loop, because removing items from
            // the _Fields List while enumerating it with foreach throws InvalidOperationException.
            foreach (AGPField Fld in Tbl._Fields)
            {
                if (!Fld.FldSync)
                {
                    AddSyncItem("D", "Field", Tbl.TblName, Fld.FldName, "Delete field", "", "");
                    DeleteFields.Add(Fld.FldName);
                }
            }

            foreach (string sFld in DeleteFields)
                Tbl.DeleteField(sFld);

            // This runs after fields are added and deleted, so the key is applied to the final
            // field set; tables without a key skip it.
            if (!string.IsNullOrEmpty(Tbl.TblKey))
                SetFldFromTblKey(Tbl.TblName);

            // Renumbering from 1 closes the gaps left by deleted fields and places added fields in
            // sequence.
            Tbl.SetFieldSeq(1);
        }

        /// <summary>
        /// Reloads the schema of one linked table from its link database and merges it into the
        /// project table. It returns without any message when there are no databases, the table is
        /// unknown, or its link database entry is missing.
        /// </summary>
        public void SyncLinkTable(string sTable)
        {
            if (DBCnt == 0)
                return;

            var Table = Project.DB.TableItem(sTable);
            if (Table == null)
                return;

            if (!Project.LinkDBExist(Table.LinkDBID))
                return;

            var LinkDb = Project.LinkDBItem(Table.LinkDBID);
            // A fresh schema object is built on every call and held on Project while the merge
            // runs.
            Project.LinkDBSchema = new AGPDatabase();
            Project.LinkDBSchema.DBLoadSchema = true;
            // LoadDb is given both the remote table name and the local table name, so it loads
            // only that table; a non-zero result means failure, with the reason left in ProjErr.
            var res = Project.LinkDBSchema.LoadDb(LinkDb.DBName, LinkDb.DBType, LinkDb.DBPath, LinkDb.DBPhyPath, LinkDb.DBUseServerMapPath, LinkDb.DBConnstr, LinkDb.DBSchema, LinkDb.DBHost, LinkDb.DBPort, LinkDb.DBUID, LinkDb.DBPwd, LinkDb.DBSID, LinkDb.DBConnectionMethod, LinkDb.DBURL, LinkDb.DBEncoding, Table.LinkTableName, sTable, LinkDb.DBSslCaCert, LinkDb.DBSslCert, LinkDb.DBSslCipherList, LinkDb.DBSslKey, LinkDb.DBSslMode);
            if (res != 0)
            {
                // The error is moved from ProjErr into the table's own error and ProjErr is then
                // cleared. This marks only this table as broken and keeps the shared error channel
                // empty for the caller.
                Project.ProjErr = "Load link database " + LinkDb.DBName + "(" + LinkDb.DBType + ") failed. Reason: " + Project.ProjErr;
                Table.TblCustomError = "Database (" + Table.LinkDBID + "): " + Project.ProjErr;
                Table.TblSyncMessage = Table.TblCustomError;
                AddSyncItem("C", Table.TblType, Table.TblName, string.Empty, Table.TblSyncMessage, "", "");
                Project.ProjErr = string.Empty;
            }
            else if (Project.LinkDBSchema.TableCount < 1)
            {
                Table.TblCustomError = "Table not found in link database (" + LinkDb.DBName + ")";
                Table.TblSyncMessage = Table.TblCustomError;
                AddSyncItem("C", Table.TblType, Table.TblName, string.Empty, Table.TblSyncMessage, "", "");
            }
            else
            {
                // TableSeq(1) takes the first table by sequence, which is the single table the
                // load was restricted to.
                AGPTable tmp = Project.LinkDBSchema.TableSeq(1);
                SyncLinkTable(ref Table, tmp);

                // For any SyncType other than "ALL", reports whose source is this table are
                // resynced at once, so they pick up the changed fields.
                if (AGPVars.SyncType != "ALL")
                {
                    foreach (AGPTable Table1 in Project.DB._Tables)
                    {
                        if (Table1.TblType == "REPORT" && Table1.TblRptSrc == Table.TblName)
                            SyncReport(Table1.TblName);
                    }
                }

                Project.LinkDBSchema = null;
            }
        }

        /// <summary>
        /// Resyncs every report table under a status window and then renumbers all tables from 1.
        /// </summary>
        private void SyncAllReports()
        {
            string sMessage = "Synchronizing Reports";

            AGPVars.STATUS.ShowStatus2(WindowHandle2, sMessage);
            AGPVars.STATUS.DispStatus("Please wait...");

            foreach (AGPTable Table in Project.DB._Tables)
            {
                if (Table.TblType == "REPORT")
                    SyncReport(Table.TblName);
            }

            // Renumbering happens before the status window closes, so TblSeq is contiguous again
            // after reports changed.
            Project.DB.SetTableSeq(1);
            AGPVars.STATUS.CloseStatus();
        }

        /// <summary>
        /// Rebuilds a report's fields from its source table, matching by name. Custom reports are
        /// left alone, and a missing or broken source only sets an error and leaves the fields as
        /// they were.
        /// </summary>
        public void SyncReport(string sTable)
        {
            if (this.DBCnt == 0)
                return;

            var Table = Project.DB.TableItem(sTable);
            if (Table == null)
                return;

            if (Table.TblReportType == "custom")
                return;

            // A report whose TblRptSrc no longer names a project table keeps its fields and gets
            // the error and a "C" sync item.
            if (!Project.DB.TableExist(Table.TblRptSrc))
            {
                Table.TblCustomError = "Source Table not found";
                Table.TblSyncMessage = Table.TblCustomError;
                AddSyncItem("C", Table.TblType, Table.TblName, string.Empty, Table.TblSyncMessage, "", "");
            }
            else
            {
                AGPTable tmp = Project.DB.TableItem(Table.TblRptSrc);
                // An error on the source table, for example from a failed link load in
                // SyncLinkTable, is passed on to the report instead of copying a possibly stale
                // schema.
                if (!string.IsNullOrEmpty(tmp.TblCustomError))
                {
                    Table.TblCustomError = "Source Table Error";
                    Table.TblSyncMessage = Table.TblCustomError;
                    AddSyncItem("C", Table.TblType, Table.TblName, string.Empty, Table.TblSyncMessage, "", "");
                }
                else
                {

                    // Table-level properties come from the source table, and the field loop below
                    // then copies field properties.
                    CopyTableSchema(ref Table, tmp, false);

                    foreach (AGPField Fld in Table._Fields)
                    {
                        if (Fld.FldIsCustom)
                            Fld.FldSync = true;
                        else
                            Fld.FldSync = false;
                    }

                    // The source table's fields are flagged the same way. Only source fields that
                    // match an existing report field are set true below, so afterwards the
                    // source's FldSync shows which of its fields the report already had.
                    foreach (AGPField Fld in tmp._Fields)
                    {
                        if (Fld.FldIsCustom)
                            Fld.FldSync = true;
                        else
                            Fld.FldSync = false;
                    }

                    // Unlike SyncLinkTable, matching here uses the name only, so a type change in
                    // the source flows into the report field through CopyFieldSchema.
                    foreach (AGPField FldSchema in tmp._Fields)
                    {
                        AGPField Fld = Table.FieldItem(FldSchema.FldName);

                        if (Fld != null)
                        {
                            CopyFieldSchema(FldSchema, ref Fld, false);

                            // Alias and source mapping are copied explicitly after
                            // CopyFieldSchema, so the report field refers to the same underlying
                            // column as the source field.
                            Fld.FldAlias = FldSchema.FldAlias;
                            Fld.FldSourceName = FldSchema.FldSourceName;
                            Fld.FldSourceTable = FldSchema.FldSourceTable;
                            Fld.FldSourceField = FldSchema.FldSourceField;

                            Fld.FldSync = true;
                            FldSchema.FldSync = true;
                        }
                        else
                        {
                            // A field that AddField refuses is skipped with no sync item.
                            if (!Table.AddField(FldSchema.FldName))
                                continue;
                            else
                            {
                                Fld = Table.FieldItem(FldSchema.FldName);
                                Fld.FldSyncMessage = "Add field";
                                AddSyncItem("A", "Field", Table.TblName, Fld.FldName, Fld.FldSyncMessage, "", "");
                                Fld.FldSync = true;
                                CopyFieldSchema(FldSchema, ref Fld, true);
                            }
                        }
                    }

                    List<string> DeleteFields = new List<string>();

                    // Report fields that are neither custom nor present in the source are removed.
                    // As in SyncLinkTable, names are collected before deleting.
                    foreach (AGPField Fld in Table._Fields)
                    {
                        if (!Fld.FldSync)
                        {
                            AddSyncItem("D", "Field", Table.TblName, Fld.FldName, "Delete field", "", "");
                            DeleteFields.Add(Fld.FldName);
                        }
                    }

                    foreach (string sFld in DeleteFields)
                        Table.DeleteField(sFld);

                    Table.SetFieldSeq(1);
                    // The report's error is cleared only on this success path.
                    Table.TblCustomError = string.Empty;
                }
            }
        }

        /// <summary>
        /// Removes master/detail definitions whose master or detail table, or any field used in one
        /// of their relations, no longer exists.
        /// </summary>
        private void SyncMasterDetails()
        {
            var Deletes = new List<KeyValuePair<string, string>>();

            foreach (AGPMasterDetail MasterDetail in Project.MasterDetails)
            {
                // The relation loop runs only when both tables exist, and it stops at the first
                // relation field that is missing on either side.
                bool bExist = Project.DB.TableExist(MasterDetail.MasterTable) && Project.DB.TableExist(MasterDetail.DetailTable);
                if (bExist)
                {
                    var Master = Project.DB.TableItem(MasterDetail.MasterTable);
                    var Detail = Project.DB.TableItem(MasterDetail.DetailTable);
                    foreach (AGPRelation r in MasterDetail.Relations)
                    {
                        if (!Master.FieldExist(r.MasterField) || !Detail.FieldExist(r.DetailField))
                        {
                            bExist = false;
                            break;
                        }
                    }
                }
                if (!bExist)
                {
                    // Every broken pair is recorded: if Orders→Items and Orders→Payments are both
                    // broken, both are passed to DeleteMasterDetail.
                    Deletes.Add(new KeyValuePair<string, string>(MasterDetail.MasterTable, MasterDetail.DetailTable));
                }
            }

            // Deletion happens after the loop, so Project.MasterDetails is not changed while it is
            // being enumerated.
            foreach (var kvp in Deletes)
                Project.DeleteMasterDetail(kvp.Key, kvp.Value);
        }

        /// <summary>
        /// Drops generated menu items whose table is gone or not loaded, then adds an item for
        /// every loaded table that has none.
        /// </summary>
        private void SyncMenu()
        {
            string menuUrl = string.Empty;
            List<int> menuIdx = new List<int>();

            foreach (AGPMenu M in Project._Menus)
            {
                // Only items with no MenuSource and no custom URL are treated as table items,
                // whose MenuUrl holds a table name; other items are never removed here.
                if (string.IsNullOrEmpty(M.MenuSource) && !M.MenuCustomUrl)
                {
                    menuUrl = M.MenuUrl;
                    // TableExist is checked first, and the || short-circuit keeps TableItem from
                    // being called for a missing name.
                    if (!Project.DB.TableExist(menuUrl) || !Project.DB.TableItem(menuUrl).TblLoaded)
                        menuIdx.Add(M.MenuId);                        
                }
            }

            // Ids are collected and deleted after the loop so _Menus is not changed during
            // enumeration.
            foreach (int idx in menuIdx)
                Project.DeleteMenu(idx);

            foreach (AGPTable T in Project.DB._Tables)
            {
                if (T.TblLoaded)
                {
                    // The new item uses the table's caption and name; one argument is TblList &&
                    // TblGen, which is true only when both flags are set.
                    if (!Project.MenuHasTable(string.Empty, T.TblName))
                        Project.AddMenu(-1, T.TblCaption, -1, false, string.Empty, string.Empty, 0, string.Empty, T.TblName, false, 0, T.TblList && T.TblGen, -1, "", false);
                }
            }
        }

        /// <summary>
        /// Serializes the whole project with Newtonsoft.Json. The registry value FormatJson under
        /// the general settings chooses indented or single-line output.
        /// </summary>
        public string Json()
        {
            string strFormatJson = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "FormatJson");
            bool useFormatJson = common.ConvertToBoolean(strFormatJson);

            return JsonConvert.SerializeObject(this.Project, useFormatJson ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Writes the Json() text to the given file. Any exception, such as a bad path, is stored
        /// in ProjErr and nothing is returned to show failure.
        /// </summary>
        public void SaveToJsonFile(string jsonFile)
        {
            XmlSerializer Serializer = new XmlSerializer(typeof(AGPProject));
            try
            {
                string jsonData = this.Json();
                
                // StreamWriter(string) creates or overwrites the file and writes UTF-8 without a
                // byte order mark.
                using (TextWriter Writer = new StreamWriter(jsonFile))
                    Writer.Write(jsonData);
            }
            catch (Exception ex)
            {
                Project.ProjErr = ex.Message;
            }
        }

        /// <summary>
        /// Saves the project as XML after validating, sorting and backing it up, then commits it.
        /// Failures are reported in ProjErr, and the dirty flag is cleared only when ProjErr stays
        /// empty.
        /// </summary>
        public void Save(string projFile)
        {
            Project.ProjErr = string.Empty;

            // Load calls the same check with true; here any non-zero result stops the save before
            // anything is changed or written.
            int res = this.CheckGitRemoteUrl(false);
            if (res != 0)
                Project.ProjErr = "Invalid Git Remote URL. Project is not saved.";
            else
            {
                // Saving under a file name that differs from the current one, compared
                // case-insensitively, clears the git remote and its credentials. The new copy is
                // therefore not tied to the same repository.
                if (!string.IsNullOrEmpty(Project.GitRemoteUrl) && !string.IsNullOrEmpty(AGPVars.ProjectFileName) && !string.Equals(AGPVars.ProjectFileName, projFile, StringComparison.OrdinalIgnoreCase))
                {
                    Project.GitRemoteUrl = string.Empty;
                    Project.GitUserName = string.Empty;
                    Project.GitPassword = string.Empty;
                }

                AGPVars.ProjectFileName = projFile;

                // Templates are removed before validation and serialization, and
                // SetupViewEditTemplates runs after the write on both the success and failure
                // paths.
                this.RemoveViewEditTemplates();
                this.ValidateProject();
                // SortSeq orders extensions, master/details, fields and tables by their Seq
                // values, so the XML is written in that order.
                this.SortSeq();

                string reg = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "MaxProjectBackupCount");
                int count = 10;
                // TryParse sets count to 0 when parsing fails, so an empty value or "abc" becomes
                // 0 and then 10, as does "-3"; "5" stays 5.
                int.TryParse(reg, out count);
                if (!(count > 0))
                    count = 10;

                // When the backup fails, the method returns before the project file is opened for
                // writing, so the existing file is not replaced; the templates are set up again.
                if (!this.BackupProject(projFile, AGPVars.BackupFolder, count))
                {
                    SetupViewEditTemplates();
                    return;
                }

                XmlSerializer Serializer = new XmlSerializer(typeof(AGPProject));
                try
                {
                    string message = "Saving project";
                    AGPVars.STATUS.ShowStatus2(WindowHandle2, message);
                    AGPVars.STATUS.DispStatus("Please wait...");
                                         
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    // Mapping the empty prefix to the empty namespace stops XmlSerializer from
                    // adding its default xsi and xsd declarations to the root element.
                    ns.Add(string.Empty, string.Empty);
                    
                    using (TextWriter Writer = new StreamWriter(projFile))
                        Serializer.Serialize(Writer, this.Project, ns);

                    AGPVars.STATUS.CloseStatus();

                    // The commit runs only after the file was written and with project versioning
                    // on, and an exception from it is caught below just like a write failure.
                    if (this.UseProjectVersioning())
                        this.CommitProject(projFile, true);

                }
                catch (Exception ex)
                {
                    // The status window is closed in the catch block as well, so a failed save
                    // does not leave it open.
                    AGPVars.STATUS.CloseStatus();
                    Project.ProjErr = ex.Message;
                }

                SetupViewEditTemplates();

                // Because ProjErr was cleared at the start, it is non-empty here only if this save
                // set it, for example in the git check or the catch block.
                if (String.IsNullOrEmpty(Project.ProjErr))
                    ResetDirtyFlag();
            }
        }

        //---------------- Language Phrases -------------------------
        private void DeleteFile(string fn)
        {
            // The existence check makes a missing file a no-op.
            if (File.Exists(fn))
                File.Delete(fn);
        }

        /// <summary>
        /// Copies the project, menu, table and field phrase collections into one AGPLanguagePhrases
        /// object and writes it as XML. It returns false and sets ProjErr on any exception.
        /// </summary>
        public bool SaveLanguagePhrasesToFile(string FileName)
        {
            AGPLanguagePhrases lp = new AGPLanguagePhrases();
            lp.ProjectPhrases = this.Project.ProjectPhrases;
            lp.MenuPhrases = this.Project.MenuPhrases;
            lp.TablePhrases = this.Project.TablePhrases;
            lp.FieldPhrases = Project.FieldPhrases;

            XmlSerializer Serializer = new XmlSerializer(typeof(AGPLanguagePhrases));
            try
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                ns.Add(string.Empty, string.Empty);

                using (TextWriter Writer = new StreamWriter(FileName))
                    Serializer.Serialize(Writer, lp, ns);

                return true;
            }
            catch (Exception ex)
            {
                Project.ProjErr = ex.Message;
                return false;
            }
            finally
            {
                lp = null;
            }
        }

        /// <summary>
        /// Replaces the project's four phrase collections with those read from an XML file written
        /// by SaveLanguagePhrasesToFile. It returns false and sets ProjErr on error.
        /// </summary>
        public bool LoadLanguagePhrasesFromFile(string FileName)
        {
            XmlSerializer Serializer = new XmlSerializer(typeof(AGPLanguagePhrases));
            XmlTextReader reader = new XmlTextReader(FileName);
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            reader.XmlResolver = null;
            try
            {
                AGPLanguagePhrases lp = (AGPLanguagePhrases)Serializer.Deserialize(reader);

                // The collections are assigned only after the whole file deserialized, so a
                // malformed file leaves the current phrases unchanged.
                Project.ProjectPhrases = lp.ProjectPhrases;
                Project.MenuPhrases = lp.MenuPhrases;
                Project.TablePhrases = lp.TablePhrases;
                Project.FieldPhrases = lp.FieldPhrases;
            }
            catch (Exception ex)
            {
                Project.ProjErr = ex.Message;
                return false;
            }
            finally
            {
                // The reader is closed in finally on both paths; true is returned only when the
                // try block completed.
                reader.Close();
            }
            return true;
        }

        public bool IsDirty()
        {
            // The dirty flag lives in AGPVars, so it is shared state rather than a field of this
            // generator.
            return AGPVars.IsDirty;
        }

        private void ResetDirtyFlag()
        {
            AGPVars.IsDirty = false;
        }

        //------------ Helper Methods ----------------------------
        private void SaveDataToFile(string sFile, string sData, bool bAscii)
        {
            // Any existing file is deleted, then the data is written. A failure is left in
            // ProjErr.
            try
            {
                if (File.Exists(sFile))
                {
                    File.Delete(sFile);
                }

                if (bAscii)
                {
                    // Encoding.ASCII writes '?' in place of every character outside ASCII.
                    using (StreamWriter sw = new StreamWriter(sFile, false, Encoding.ASCII))
                    {
                        sw.Write(sData);
                    }
                }
                else
                {
                    // Encoding.UTF8 makes StreamWriter write a byte order mark before the text.
                    using (StreamWriter sw = new StreamWriter(sFile, false, Encoding.UTF8))
                    {
                        sw.Write(sData);
                    }
                }
            }
            catch (Exception ex)
            {
                Project.ProjErr = ex.Message;
            }
        }

        private string ConvertBoolean(object v)
        {
            try
            {
                // Convert.ToBoolean turns true into "1", the string "False" into "0", the number 5
                // into "1" and null into "0". A string such as "abc" throws FormatException, which
                // the catch below also turns into "0".
                return Convert.ToBoolean(v) ? "1" : "0";
            }
            catch
            {
                return "0";
            }
        }

        private void SaveAttribute(XmlElement elem, string Name, string Value)
        {
            // SetNamedItem replaces an existing attribute with the same name, so a repeated call
            // keeps the last value.
            XmlAttribute a = elem.OwnerDocument.CreateAttribute(Name);
            a.InnerText = Value;
            elem.Attributes.SetNamedItem(a);
        }

        private void SaveCData(XmlElement elem, string val)
        {
            // Each call appends a new CDATA child, so calling twice on one element leaves two
            // sections.
            XmlCDataSection d = elem.OwnerDocument.CreateCDataSection(val);
            elem.AppendChild(d);
        }

        /// <summary>
        /// Applies platform defaults and the loaded property values to the project settings, then
        /// renumbers tables, fields, link databases, extensions, master/details and custom scripts
        /// from 1 in list order. For each extension it also reads type, module, version and
        /// extension properties from the extension's XML file.
        /// </summary>
        private void UpdateProjectSettings()
        {
            if (Project.DB == null)
                return;

            this.LoadPlatformDefault(true);

            // Defaults are loaded first and the loaded properties are applied over them, so any
            // value found in the project wins.
            foreach (AGPProject.AGProperty p in AGPVars.Properties_Loaded)
                SetV(p.Id, p.Value);

            // Settings are rebuilt from Properties only after every SetV call, so they see the
            // merged values.
            Project.Settings.Load(ref Project.Properties);

            int i;
            i = 0;
            foreach (AGPTable Table in Project.DB._Tables)
            {
                i++;
                Table.TblSeq = i;

                // count fields
                int fcount;
                fcount = 0;
                foreach (AGPField Fld in Table._Fields)
                {
                    fcount++;
                    Fld.FldSeq = fcount;
                }

                // A table is marked loaded when dynamic loading is off, or when it already has
                // fields. With DynamicLoadDB on, a table with 0 fields stays unloaded and one with
                // 3 fields becomes loaded; a table already loaded is never unset.
                if (!Table.TblLoaded && (!Project.DynamicLoadDB || fcount > 0))
                    Table.TblLoaded = true;
            }

            i = 0;
            foreach (AGPLinkDatabase LinkDb in Project.LinkDBs)
            {
                i++;
                LinkDb.DBSeq = i;
                // DBVar is reset to the link database's id on every call.
                LinkDb.DBVar = LinkDb.DBID;
            }

            i = 0;
            foreach (AGPExtension E in Project._Extensions)
            {
                i++;
                E.Seq = i;
                // Folder is always recomputed, even when XmlFile is empty, but the XML is read
                // only when both the file name and the folder are non-empty.
                E.Folder = common.GetExtensionFolder(E.XmlFile, false);

                if (!string.IsNullOrEmpty(E.XmlFile))
                {                    
                    var folder = E.Folder;
                    if (!string.IsNullOrEmpty(folder))
                    {
                        var xml = common.CombinePath(folder, E.XmlFile);
                        try
                        {
                            var doc = new XmlDocument();
                            doc.Load(xml);
                            var elem = doc.DocumentElement;
                            // The type attribute is optional; when it is missing, E.Type keeps its
                            // previous value.
                            var attrType = elem.Attributes["type"];
                            if (attrType != null)
                                E.Type = attrType.Value;
                            // "//module" and "//version" search the whole document and take the
                            // first match anywhere. An empty text leaves the current value in
                            // place.
                            var elemModule = elem.SelectSingleNode("//module");
                            if (elemModule != null && !string.IsNullOrEmpty(elemModule.InnerText))
                                E.Module = elemModule.InnerText;
                            elemModule = elem.SelectSingleNode("//version");
                            if (elemModule != null && !string.IsNullOrEmpty(elemModule.InnerText))
                                E.Version = elemModule.InnerText;

                            // The same extension XML supplies templates for the project, the
                            // database, and every table and field of the extension's own project.
                            E.PROJ.ExtProperties.Load(elem, "//Project/Attribute", ref E.PROJ.Properties, false);
                            E.PROJ.DB.ExtProperties.Load(elem, "//Project/Database/Attribute", ref E.PROJ.DB.Properties, false);                            
                            foreach (var tbl in E.PROJ.DB._Tables)
                            {
                                tbl.ExtProperties.Load(elem, "//Project/Database/Table/Attribute", ref tbl.Properties, false);
                                foreach (var fld in tbl._Fields)
                                {
                                    fld.ExtProperties.Load(elem, "//Project/Database/Table/Field/Attribute", ref fld.Properties, false);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            i = 0;
            foreach (AGPMasterDetail MasterDetail in Project.MasterDetails)
            {
                i++;
                MasterDetail.Seq = i;
            }

            i = 0;
            foreach (AGPCustomScript CustomScript in Project.CustomScripts)
            {
                i++;
                CustomScript.Seq = i;
            }
        }

        /// <summary>
        /// Orders the project's lists by their Seq values, tables last; it does nothing when there
        /// is no database.
        /// </summary>
        private void SortSeq()
        {
            if (Project.DB == null)
                return;

            Project._Extensions.Sort((x, y) => x.Seq.CompareTo(y.Seq));
            Project.MasterDetails.Sort((x, y) => x.Seq.CompareTo(y.Seq));
            foreach (AGPTable Table in Project.DB._Tables)
            {
                Table._Fields.Sort((x, y) => x.FldSeq.CompareTo(y.FldSeq));
            }

            Project.DB._Tables.Sort((x, y) => x.TblSeq.CompareTo(y.TblSeq));
        }

        /// <summary>
        /// Loads a project file into this generator, converting it first when the extension is
        /// foreign or the version is old. It then optionally syncs the database and rebuilds the
        /// menu. All failures end up in ProjErr; a generator that is already initialised refuses to
        /// load.
        /// </summary>
        public void Load(string projFile, bool Sync)
        {
            if (this.ProjInit)
            {
                Project.ProjErr = "Project already loaded.";
                return;
            }

            LoadDefault();

            AGPVars.ProjectFileName = projFile;

            try
            {
                var projVer = string.Empty;
                Project.ProjErr = string.Empty;

                XmlDocument docOptions = new XmlDocument();
                // GetV runs after LoadDefault and before the file is loaded, so a non-empty
                // default value overrides the value in the options file. A later setting with the
                // same id overwrites an earlier one.
                var optFile = common.LoadRegDefault("convert");
                var opts = new List<AGPProject.AGProperty>();
                AGPProject.AGProperty opt = null;
                if (File.Exists(optFile))
                {
                    docOptions.Load(optFile);
                    var xopts = docOptions.SelectNodes("/ew-setting/section/setting");
                    foreach (XmlNode xopt in xopts)
                    {
                        var id = ((XmlElement)xopt).GetAttribute("id");
                        var typ = ((XmlElement)xopt).GetAttribute("type");
                        var val = ((XmlElement)xopt).GetAttribute("value");
                        if (!string.IsNullOrEmpty(Convert.ToString(this.GetV(id))))
                            val = Convert.ToString(this.GetV(id));

                        opt = opts.Find(x => x.Id == id);
                        if (opt != null)
                        {
                            opt.Value = val;
                        }
                        else
                        {
                            opt = new AGPProject.AGProperty();
                            opt.Id = id;
                            opt.Type = typ;
                            opt.Value = val;
                            opts.Add(opt);
                        }
                    }
                }

                // loading project
                string message = "Loading " + common.GetFileName(projFile);
                AGPVars.STATUS.ShowStatus2(WindowHandle2, message);
                AGPVars.STATUS.DispStatus("Please wait...");
                // The status window is closed before the result is checked, so an early return
                // does not leave it open.
                var loaded = LoadProject(projFile);
                AGPVars.STATUS.CloseStatus();

                if (!loaded)
                    return;

                projVer = Project.Version;

                //---- For backward compatibility, when loading an old format Project ----
                bool Converted = false;
                // needSave compares the version stored in the file before any conversion; when it
                // differs, Project.Version is updated later.
                bool needSave = (Project.Version != AGPVars.ProductFullVersion);
                string projExt = common.GetFileExtension(projFile);

                // A file with a foreign extension first gets the conversion options merged into
                // its Properties JSON and is saved back in place, then the converter produces a
                // new file that is loaded.
                if (projExt.ToLowerInvariant() != AGPVars.ProjectExt)
                {
                    var doc = new XmlDocument();
                    doc.Load(projFile);
                    XmlNode elem = doc.DocumentElement.SelectSingleNode("Properties");
                    // A missing Properties element is created with "[]", so the JSON below parses
                    // to an empty list.
                    if (elem == null)
                    {
                        elem = doc.CreateNode("element", "Properties", "");
                        var cdata = doc.CreateCDataSection("[]");
                        elem.AppendChild(cdata);
                        doc.DocumentElement.AppendChild(elem);
                    }
                    var json = ((XmlCDataSection)elem.FirstChild).Data;
                    var properties = JsonConvert.DeserializeObject<List<AGPProject.AGProperty>>(json);
                    // Each option replaces any property with the same id, with its value converted
                    // by cData2 according to its type.
                    foreach (var cprp in opts)
                    {
                        opt = properties.Find(x => x.Id == cprp.Id);
                        if (opt != null)
                        {
                            properties.Remove(opt);
                        }
                        opt = new AGPProject.AGProperty();
                        opt.Id = cprp.Id;
                        opt.Type = cprp.Type;
                        opt.Value = common.cData2(cprp.Value, cprp.Type);
                        properties.Add(opt);
                    }
                    ((XmlCDataSection)elem.FirstChild).Data = JsonConvert.SerializeObject(properties);
                    // The original file is overwritten with the merged properties before
                    // conversion.
                    doc.Save(projFile);                

                    message = "Converting project to " + AGPVars.ProductDispName + " project";
                    AGPVars.STATUS.ShowStatus2(WindowHandle2, message);
                    AGPVars.STATUS.DispStatus("Please wait...");
                    ewconvert.EWConverter.Converter convert = new ewconvert.EWConverter.Converter();
                    // ConvertProject returns the path of the converted file, and that path becomes
                    // projFile when the load succeeds.
                    string newProjFile = convert.ConvertProject(projFile, AGPVars.ProductCode, AGPVars.ProductFullVersion);
                    loaded = LoadProject(newProjFile);
                    AGPVars.STATUS.CloseStatus();

                    if (!loaded)
                    {
                        convert = null;
                        Project.ProjErr = "Unable to convert project file from '" + projExt + "' to '" + AGPVars.ProjectExt + "'.";
                        return;
                    }

                    projFile = newProjFile;
                    projVer = Project.Version;

                    Converted = true;
                    convert = null;
                }

                // A CheckVersion result below -1 runs the upgrade conversion, 2 rejects the
                // project as newer than the software, and any other value continues as is.
                var verResult = this.CheckVersion(projVer, AGPVars.ProjectFileVersion);
                if (verResult < -1)
                {
                    var doc = new XmlDocument();
                    doc.Load(projFile);
                    XmlNode elem = doc.DocumentElement.SelectSingleNode("Properties");
                    if (elem == null)
                    {
                        elem = doc.CreateNode("element", "Properties", "");
                        var cdata = doc.CreateCDataSection("[]");
                        elem.AppendChild(cdata);
                        doc.DocumentElement.AppendChild(elem);
                    }
                    var json = ((XmlCDataSection)elem.FirstChild).Data;
                    var properties = JsonConvert.DeserializeObject<List<AGPProject.AGProperty>>(json);
                    foreach (var cprp in opts)
                    {
                        opt = properties.Find(x => x.Id == cprp.Id);
                        if (opt != null)
                        {
                            properties.Remove(opt);
                        }
                        opt = new AGPProject.AGProperty();
                        opt.Id = cprp.Id;
                        opt.Type = cprp.Type;
                        opt.Value = common.cData2(cprp.Value, cprp.Type);
                        properties.Add(opt);
                    }
                    ((XmlCDataSection)elem.FirstChild).Data = JsonConvert.SerializeObject(properties);
                    doc.Save(projFile);

                    message = "Converting project to new version (" + AGPVars.ProductFullMetaVersion + ")";
                    AGPVars.STATUS.ShowStatus2(WindowHandle2, message);
                    AGPVars.STATUS.DispStatus("Please wait...");
                    ewconvert.EWConverter.Converter convert = new ewconvert.EWConverter.Converter();
                    string newProjFile = convert.ConvertProject(projFile, AGPVars.ProductCode, AGPVars.ProductFullVersion);
                    loaded = LoadProject(newProjFile);
                    AGPVars.STATUS.CloseStatus();

                    // When loading the upgraded file fails, the original file, which already holds
                    // the merged options, is loaded again and Converted stays false.
                    if (!loaded)
                    {
                        // keep old file and load
                        loaded = this.LoadProject(projFile);
                    }
                    else
                    {
                        projFile = newProjFile;
                        Converted = true;
                    }
                    convert = null;
                }
                else if (verResult == 2)
                {
                    Project.ProjErr = "Project version (" + projVer + ") newer than software (" + AGPVars.ProductFullVersion + "). Please check.";
                    return;
                }

                //-------------------------------
                int gitRes = this.CheckGitRemoteUrl(true);
                // CheckGitRemoteUrl is called with true here and false in Save; only the results 1
                // and -1 change the load.
                if (gitRes == 1)
                {
                    //Deleted from the remote, need to refresh
                    loaded = LoadProject(projFile);
                    if (!loaded)
                        return;
                    // projVer is refreshed after the reload but is not used again in this method.
                    projVer = Project.Version;
                }
                else if (gitRes == -1)
                {
                    //Invalid key
                    this.UnLoadDB();
                    Project.ProjErr = "Invalid Team Encryption Key. Project is not loaded.";
                    return;
                }

                string unalignAabFile = Convert.ToString(this.GetV("UnalignAabFile"));
                // Any non-empty UnalignAabFile is replaced by the fixed name "app-release.aab"; an
                // empty value is left empty.
                if (!string.IsNullOrEmpty(unalignAabFile))
                {
                    this.SetV("UnalignAabFile", "app-release.aab");
                }

                // The project counts as dirty only when it was converted, so an unconverted
                // project loads clean even if its version was updated below.
                AGPVars.IsDirty = Converted;

                CheckProjectID();
                
                if (needSave) // project has been upgraded to new version
                {
                    // The version is raised in memory only; the file keeps its old version until
                    // the project is saved.
                    Project.Version = AGPVars.ProductFullVersion;
                }

                // When the template path stored in the project does not exist on disk, the
                // template from the user's registry settings is used.
                if (!File.Exists(Project.Template))
                {
                    common.reg_ValueKey = "Template";
                    Project.Template = common.LoadRegValue("HKCU", common.reg_Section_Settings_Project, common.reg_ValueKey);
                }

                if (Project.DB != null)
                {
                    // Database sync runs only when both the project's AutoSync and the caller's
                    // Sync are true.
                    if (Project.AutoSync && Sync)
                    {
                        int chkDB = this.CheckDB();
                        if (chkDB != 0)
                        {
                            // ShowStatus3 returns the index of the chosen button, so 0 means
                            // "Keep". The choice is stored in AGPVars.p_bKeep for later use.
                            AGPVars.p_bKeep = AGPVars.STATUS.ShowStatus3("Database changed", "Do you want to keep old definition or update to new definition?", "Keep,Update") == 0;
                            if (!AGPVars.p_bKeep)
                            {
                                SynchronizeDB(true);
                            }
                        }

                        if (!String.IsNullOrEmpty(Project.ProjErr))
                        {
                            // Only an error belonging to the main database, whose DBID equals
                            // ProjErrDb, asks whether to continue. Answer 1, "No", discards the
                            // project and stores the error text in ProjErrDb.
                            if (Project.DB.DBID == Project.ProjErrDb)
                            {
                                if (AGPVars.STATUS.ShowStatus3("Load database failed", Project.ProjErr + "\r\n\r\nDo you want to continue loading project?", "Yes,No") == 1)
                                {
                                    this.DeleteProj();
                                    Project.ProjErrDb = Project.ProjErr;
                                    return;
                                }
                            }
                        }

                        // On every other path a non-empty ProjErrDb clears both error fields, so
                        // the error does not count as a load failure.
                        if (!String.IsNullOrEmpty(Project.ProjErrDb))
                        {
                            Project.ProjErrDb = string.Empty;
                            Project.ProjErr = string.Empty;
                        }
                    }
                    // The menu is rebuilt whenever a database is present, whether or not sync ran.
                    this.SyncMenu();
                }
                else
                {
                    Project.ProjErr = "No Database Information in Project File.";
                }

                // These run even when the project has no database, after the error above was set.
                this.SetDBDataTypeCompat();

                this.SetupViewEditTemplates();

                // When conversion happened, projFile now points at the converted file, so later
                // saves go there.
                AGPVars.ProjectFileName = projFile;
            }
            catch (Exception ex)
            {
                // Any exception during loading is kept only as its message in ProjErr.
                Project.ProjErr = ex.Message;
            }
        }

        /// <summary>
        /// Handles MS Access databases in the project and returns false when the user chooses not
        /// to open it. Choosing to open switches the database to the SQL Server type string and
        /// clears host, user, password and connection string.
        /// </summary>
        private bool CheckAccessDB()
        {
            // Check Default Database (1 = MS Access)
            if (AGPVars.DBMSType(Project.DB.DBType) == 1)
            {
                int res1 = AGPVars.STATUS.ShowStatus3("MS Access not supported", "MS Access is not supported any more, it is recommended that you upsize your Access database to SQL Server. Do you want to open the project anyway?", "Yes,No");
                if (res1 == 0)
                {
                    Project.DB.DBType = "Microsoft SQL Server 2005/2008/2012";
                    Project.DB.DBHost = "";
                    Project.DB.DBUID = "";
                    Project.DB.DBPwd = "";
                    Project.DB.DBConnstr = "";
                }
                else
                {
                    return false;
                }
            }

            // For each Access link database, "Yes" to the first question queues it for removal.
            // "No" asks whether to open anyway, and declining that returns false at once, before
            // any queued removal is done.
            List<string> DeleteLinkDbResponse = new List<string>();
            // Check Link Databases
            foreach (var LinkDb in Project.LinkDBs)
            {
                if (AGPVars.DBMSType(LinkDb.DBType) == 1)
                {
                    var res = AGPVars.STATUS.ShowStatus3("MS Access not supported", "MS Access is not supported any more, Do you want to remove the linked tables for link database '" + LinkDb.DBName + "'?", "Yes,No");
                    if (res == 0)
                    {
                        DeleteLinkDbResponse.Add(LinkDb.DBID);
                        continue;
                    }
                    else
                        res = AGPVars.STATUS.ShowStatus3("MS Access not supported", "MS Access is not supported any more, it is recommended that you upsize your Access database '" + LinkDb.DBName + "' to SQL Server. Do you want to open the project anyway?", "Yes,No");

                    if (res == 0)
                    {
                        LinkDb.DBType = "Microsoft SQL Server 2005/2008/2012";
                        LinkDb.DBHost = "";
                        LinkDb.DBUID = "";
                        LinkDb.DBPwd = "";
                        LinkDb.DBConnstr = "";
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // Removal runs after the loop because LinkDBs is enumerated above; each queued
            // database's tables are deleted first, then the link database itself.
            foreach (var id in DeleteLinkDbResponse)
            {
                List<string> DeleteTables = new List<string>();
                foreach (var Tbl in Project.DB._Tables)
                {
                    if (Tbl.LinkDBID == id)
                        DeleteTables.Add(Tbl.TblName);
                }
                foreach (var tbl in DeleteTables)
                    Project.DB.DeleteTable(tbl);

                Project.DeleteLinkDb(id);
            }

            return true;
        }
    }
}
