/*
 * Brings the project's saved tables, views, custom views and link tables in line with schemas
 * loaded from the databases, keeping user settings wherever an item can be matched. SyncDialogue
 * and SyncLinkDialogue let the user map saved items to schema names, renaming the saved item in
 * place. SyncSchema, SyncCustom and SyncLinkTables then match by name, copy schema properties onto
 * saved items, and add or delete whatever is left over. Every pass works through the TblSync and
 * FldSync flags: they are reset, set as matches are found, and anything still unflagged is treated
 * as gone. Renames only keep settings when made before a matching pass, since those passes delete
 * saved items whose names are not in the schema; every addition (A), change or error (C) and
 * deletion (D) is appended to SyncList through AddSyncItem.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;
using EW;
using ewconvert;
using Newtonsoft.Json;
using System.Linq;
using Newtonsoft.Json.Linq;
#pragma warning disable 219, 169, 168
#region "Advance Generator Class"

namespace EW
{
    public partial class ProjectGenerator
    {
        #region Class Internal Functions
        /// <summary>
        /// Lets the user map saved tables, views and fields that are missing from the schema onto
        /// schema items that are missing from the project, renaming each mapped saved item so its
        /// settings survive. An empty TableName covers everything; otherwise only that table is
        /// offered. Returns the name to continue with: TableName itself, or the schema name it was
        /// renamed to. SyncList is cleared first, so later entries start a fresh list.
        /// </summary>
        private string SyncDialogue(string TableName = "")
        {
            string StartTable = TableName;
            // Maps each schema name a table was renamed to back to that table's previous project
            // name, so the field rename entries below can name the table as it was before.
            Dictionary<string, string> NewTables = new Dictionary<string, string>();
            SyncList.Clear();
            // Tables and views are handled in separate rounds, so a saved table can only be mapped
            // to a schema table and a view only to a schema view.
            string[] tblTypes = new string[] { "TABLE", "VIEW" };
            for (int t = 0; t < tblTypes.Length; t++)
            {
                var tblType = tblTypes[t];
                var tblTypeLower = tblType.ToLowerInvariant();
                List<string> DBNewTableName = new List<string>();
                List<string> DBOldTableName = new List<string>();
                // Clears the flags for this type; custom fields start flagged so they are never
                // offered as rename candidates in the field pass.
                foreach (AGPTable DBTbl in Project.DB._Tables)
                {
                    if (DBTbl.TblType == tblType)
                    {
                        DBTbl.TblSync = false;
                        foreach (AGPField DBFld in DBTbl._Fields)
                        {
                            if (DBFld.FldIsCustom)
                                DBFld.FldSync = true;
                            else
                                DBFld.FldSync = false;
                        }
                    }
                }
                // A schema item with no saved item of the same name and type becomes a mapping
                // target; a saved match is flagged so it is not offered as a candidate.
                foreach (AGPTable SchemaTbl in Project.DBSchema._Tables)
                {
                    if (SchemaTbl.TblType == tblType)
                    {
                        AGPTable DBTbl = Project.DB._Tables.Find(tbl => tbl.TblName == SchemaTbl.TblName && tbl.TblType == SchemaTbl.TblType);
                        if (DBTbl == null)
                            DBOldTableName.Add(SchemaTbl.TblName);
                        else
                            DBTbl.TblSync = true;
                    }
                }
                // Saved items of this type with no schema match become candidates; with a start
                // table, only that one table can be offered.
                foreach (AGPTable DBTbl in Project.DB._Tables)
                {
                    if (DBTbl.TblSync == false && DBTbl.TblType == tblType && (string.IsNullOrEmpty(StartTable) || StartTable == DBTbl.TblName))
                    {
                        DBNewTableName.Add(DBTbl.TblName);
                    }
                }
                // The dialogue opens only when both sides are non-empty. For example, a schema
                // table Customers2 with a saved table Customers left unmatched lists Customers2
                // under New table and offers Customers under Old table.
                if (DBOldTableName.Count > 0 && DBNewTableName.Count > 0)
                {
                    string sCaption = "New " + tblTypeLower + " found in schema";
                    string sTitle = "To use old settings, please select the old " + tblTypeLower + "(s) which you would like to map to the new " + tblTypeLower + "(s)";
                    string sLeftColumnCaption = "New " + tblTypeLower;
                    string sRightColumnCaption = "Old " + tblTypeLower;
                    // sNewNames lines up by index with sOldNames because MatchNewNames returns one
                    // entry per schema name in the same order: the saved table picked for it, or
                    // the schema name itself when nothing was picked.
                    string[] sNewNames = MatchNewNames(sCaption, sTitle, sLeftColumnCaption, sRightColumnCaption, DBOldTableName, DBNewTableName).ToArray();
                    string[] sOldNames = DBOldTableName.ToArray();
                    for (int i = 0; i < sOldNames.Length; i++)
                    {
                        // Equal names mean nothing was mapped for this entry, which is every
                        // entry's case when the dialogue is cancelled.
                        if (sNewNames[i] != sOldNames[i])
                        {
                            // Rename the schema table name first, otherwise the table settings are lost
                            Project.DB.ChangeTable(sNewNames[i], sOldNames[i]);
                            // When the single table being synced is the one renamed, StartTable
                            // follows it, so the field pass below and the caller find it under its
                            // new name.
                            if (sNewNames[i] == StartTable)
                                StartTable = sOldNames[i];
                            // The entry is recorded only when a table now exists under the schema
                            // name, so a rename that did not take effect leaves no record.
                            if (Project.DB.TableExist(sOldNames[i]))
                            {
                                AddSyncItem("C",this.Project.DB.TableItem(sOldNames[i]).TblType, sNewNames[i], string.Empty, "Rename " + sNewNames[i] + " to " + sOldNames[i], sOldNames[i], string.Empty);
                                NewTables.Add(sOldNames[i], sNewNames[i]);
                            }
                            // The else-if chain updates only the first setting that named the old
                            // table, so at most one of these roles changes per rename.
                            if (sNewNames[i] == Project.SecTbl)
                            {
                                Project.SecTbl = sOldNames[i];
                            }
                            else if (sNewNames[i] == Project.DB.UserLevelTbl)
                            {
                                Project.DB.UserLevelTbl = sOldNames[i];
                            }
                            else if (sNewNames[i] == Project.DB.UserLevelPrivTbl)
                            {
                                Project.DB.UserLevelPrivTbl = sOldNames[i];
                            }
                            // Master/detail links keep pointing at the renamed table, on either
                            // side.
                            foreach (AGPMasterDetail md in Project.MasterDetails)
                            {
                                if (md.MasterTable == sNewNames[i])
                                    md.MasterTable = sOldNames[i];
                                if (md.DetailTable == sNewNames[i])
                                    md.DetailTable = sOldNames[i];
                            }
                        }
                    }
                }
            }
            // In the field pass, each saved table that exists under a schema name can have fields
            // missing from the schema mapped onto schema fields missing from the project. The two
            // lists are reused and cleared per table.
            List<string> DBNewFieldName = new List<string>();
            List<string> DBOldFieldName = new List<string>();
            foreach (AGPTable SchemaTbl in Project.DBSchema._Tables)
            {
                AGPTable ProjectTable = Project.DB.TableItem(SchemaTbl.TblName);
                // The lookup is by name only, and the table must be loaded. The FldSync flags read
                // below are the ones reset in the table pass, with custom fields already flagged.
                if (ProjectTable != null && (string.IsNullOrEmpty(StartTable) || StartTable == SchemaTbl.TblName) && ProjectTable.TblLoaded == true)
                {
                    DBOldFieldName.Clear();
                    DBNewFieldName.Clear();
                    foreach (AGPField SchemaFld in SchemaTbl._Fields)
                    {
                        // Schema fields with a saved match are flagged; the rest become mapping
                        // targets.
                        if (ProjectTable.FieldExist(SchemaFld.FldName))
                            ProjectTable.FieldItem(SchemaFld.FldName).FldSync = true;
                        else
                            DBOldFieldName.Add(SchemaFld.FldName);
                    }
                    // Saved fields still unflagged, meaning neither in the schema nor custom,
                    // become candidates.
                    foreach (AGPField ProjectFld in ProjectTable._Fields)
                    {
                        if (ProjectFld.FldSync == false)
                            DBNewFieldName.Add(ProjectFld.FldName);
                    }
                    if (DBOldFieldName.Count > 0 && DBNewFieldName.Count > 0)
                    {
                        string sCaption = "Table: " + ProjectTable.TblName + " - New fields found in schema";
                        string sTitle = "To use old settings, please select the old fields which you would like to map to the new fields";
                        string sLeftColumnCaption = "New field";
                        string sRightColumnCaption = "Old field";
                        // Index-aligned with sOldNames as in the table pass: each entry is the
                        // saved field picked for that schema field, or the schema field's own
                        // name.
                        string[] sNewNames = MatchNewNames(sCaption, sTitle, sLeftColumnCaption, sRightColumnCaption, DBOldFieldName, DBNewFieldName).ToArray();
                        string[] sOldNames = DBOldFieldName.ToArray();
                        for (int i = 0; i < sOldNames.Length; i++)
                        {
                            if (sNewNames[i] != sOldNames[i])
                            {
                                // Renaming the saved field to the schema name lets SyncSchema
                                // match it and keep its settings, instead of deleting it and
                                // adding a fresh field.
                                ProjectTable.ChangeField(sNewNames[i], sOldNames[i]);
                                string tblName = ProjectTable.TblName;
                                // If this table was itself renamed in the table pass, the entry
                                // records the table under its previous name.
                                if (NewTables.ContainsKey(tblName))
                                    tblName = NewTables[tblName];
                                // Recorded only when the field now exists under the schema name.
                                if (ProjectTable.FieldExist(sOldNames[i]))
                                {
                                    AddSyncItem("C","Field", tblName, sNewNames[i], "Rename " + sNewNames[i] + " to " + sOldNames[i], ProjectTable.TblName, sOldNames[i]);
                                }
                                // Security and user level settings that name the renamed field
                                // follow it; as with tables, only the first matching setting in
                                // each chain changes.
                                if (ProjectTable.TblName == Project.SecTbl)
                                {
                                    if (Project.SecLoginIDFld == sNewNames[i])
                                        Project.SecLoginIDFld = sOldNames[i];
                                    else if (Project.SecPasswdFld == sNewNames[i])
                                        Project.SecPasswdFld = sOldNames[i];
                                    else if (Project.SecEmailFld == sNewNames[i])
                                        Project.SecEmailFld = sOldNames[i];
                                    else if (Project.DB.SecuUserIDFld == sNewNames[i])
                                        Project.DB.SecuUserIDFld = sOldNames[i];
                                    else if (Project.DB.SecuParentUserIDFld == sNewNames[i])
                                        Project.DB.SecuParentUserIDFld = sOldNames[i];
                                    else if (Project.DB.SecUserLevelFld == sNewNames[i])
                                        Project.DB.SecUserLevelFld = sOldNames[i];
                                }
                                else if (ProjectTable.TblName == Project.DB.UserLevelTbl)
                                {
                                    if (Project.DB.UserLevelIdFld == sNewNames[i])
                                        Project.DB.UserLevelIdFld = sOldNames[i];
                                    else if (Project.DB.UserLevelNameFld == sNewNames[i])
                                        Project.DB.UserLevelNameFld = sOldNames[i];
                                }
                                else if (ProjectTable.TblName == Project.DB.UserLevelPrivTbl)
                                {
                                    if (Project.DB.UserLevelPrivTblNameFld == sNewNames[i])
                                        Project.DB.UserLevelPrivTblNameFld = sOldNames[i];
                                    else if (Project.DB.UserLevelPrivUserLevelFld == sNewNames[i])
                                        Project.DB.UserLevelPrivUserLevelFld = sOldNames[i];
                                    else if (Project.DB.UserLevelPrivPrivFld == sNewNames[i])
                                        Project.DB.UserLevelPrivPrivFld = sOldNames[i];
                                }
                                // The table's own user ID field setting follows the rename too.
                                if (ProjectTable.TblUserIDFld == sNewNames[i])
                                    ProjectTable.TblUserIDFld = sOldNames[i];
                                // Every relation of a master/detail that has this table on either
                                // side has both its master and detail field names checked against
                                // the old name.
                                foreach (AGPMasterDetail md in Project.MasterDetails)
                                {
                                    if (md.MasterTable == ProjectTable.TblName)
                                    {
                                        foreach (AGPRelation rel in md.Relations)
                                        {
                                            if (rel.MasterField == sNewNames[i])
                                                rel.MasterField = sOldNames[i];
                                            if (rel.DetailField == sNewNames[i])
                                                rel.DetailField = sOldNames[i];
                                        }
                                    }
                                    if (md.DetailTable == ProjectTable.TblName)
                                    {
                                        foreach (AGPRelation rel in md.Relations)
                                        {
                                            if (rel.MasterField == sNewNames[i])
                                                rel.MasterField = sOldNames[i];
                                            if (rel.DetailField == sNewNames[i])
                                                rel.DetailField = sOldNames[i];
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Either the caller's TableName unchanged, or the schema name it was mapped to.
            return StartTable;
        }
        /// <summary>
        /// Runs the field mapping dialogue for one link table against its schema table, renaming
        /// saved fields the user maps so their settings carry over. Does nothing unless both tables
        /// are given and Tbl is loaded. It resets the FldSync flags itself, with custom fields
        /// preset so they are never offered, and does not clear SyncList.
        /// </summary>
        private void SyncLinkDialogue(ref AGPTable Tbl, AGPTable SchemaTbl)
        {
            List<string> tableFieldName = new List<string>();
            List<string> linkfieldName = new List<string>();
            if (Tbl != null && Tbl.TblLoaded && SchemaTbl != null)
            {
                foreach (AGPField DBFld in Tbl._Fields)
                {
                    if (DBFld.FldIsCustom)
                        DBFld.FldSync = true;
                    else
                        DBFld.FldSync = false;
                }
                linkfieldName.Clear();
                tableFieldName.Clear();
                // Schema fields missing from the link table become mapping targets; matched ones
                // are flagged.
                foreach (AGPField SchemaFld in SchemaTbl._Fields)
                {
                    if (Tbl.FieldExist(SchemaFld.FldName))
                        Tbl.FieldItem(SchemaFld.FldName).FldSync = true;
                    else
                        linkfieldName.Add(SchemaFld.FldName);
                }
                // Saved fields left unflagged become the candidates offered in the dialogue.
                foreach (AGPField DBFld in Tbl._Fields)
                {
                    if (DBFld.FldSync == false)
                        tableFieldName.Add(DBFld.FldName);
                }
                if (linkfieldName.Count > 0 && tableFieldName.Count > 0)
                {
                    string sCaption = "Link Table: " + Tbl.TblName + " - New fields found in schema";
                    string sTitle = "To use old settings, please select the old fields which you would like to map to the new fields";
                    string sLeftColumnCaption = "New field";
                    string sRightColumnCaption = "Old field";
                    // One entry per schema field in the same order: the picked saved field or the
                    // schema field's own name, so equal names mean no rename.
                    string[] sNewNames = MatchNewNames(sCaption, sTitle, sLeftColumnCaption, sRightColumnCaption, linkfieldName, tableFieldName).ToArray();
                    string[] sOldNames = linkfieldName.ToArray();
                    for (int i = 0; i < sOldNames.Length; i++)
                    {
                        if (sNewNames[i] != sOldNames[i])
                        {
                            // The entry below records the table under the same name on both sides,
                            // since the link table itself is not renamed here.
                            Tbl.ChangeField(sNewNames[i], sOldNames[i]);
                            if (Tbl.FieldExist(sOldNames[i]))
                            {
                                AddSyncItem("C","Field", Tbl.TblName, sNewNames[i], "Rename " + sNewNames[i] + " to " + sOldNames[i], Tbl.TblName, sOldNames[i]);
                            }
                            // Relations on master/details that use this link table on either side
                            // follow the renamed field.
                            foreach (AGPMasterDetail md in Project.MasterDetails)
                            {
                                if (md.MasterTable == Tbl.TblName)
                                {
                                    foreach (AGPRelation rel in md.Relations)
                                    {
                                        if (rel.MasterField == sNewNames[i])
                                            rel.MasterField = sOldNames[i];
                                        if (rel.DetailField == sNewNames[i])
                                            rel.DetailField = sOldNames[i];
                                    }
                                }
                                if (md.DetailTable == Tbl.TblName)
                                {
                                    foreach (AGPRelation rel in md.Relations)
                                    {
                                        if (rel.MasterField == sNewNames[i])
                                            rel.MasterField = sOldNames[i];
                                        if (rel.DetailField == sNewNames[i])
                                            rel.DetailField = sOldNames[i];
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Shows the mapping form with newNameList as the rows to map and oldNameList as the
        /// choices. Returns a list with the same length and order as newNameList: each entry is the
        /// choice picked for that row, or the row's own name when none was picked. Callers rely on
        /// this alignment and compare each entry with its row to find renames.
        /// </summary>
        private List<string> MatchNewNames(string caption, string title, string leftColumnCaption, string rightColumnCaption, List<string> newNameList, List<string> oldNameList)
        {
            // The form is created directly: Marshal.GetTypeFromCLSID, the COM route, throws on
            // Mono.
            velriRio.MappingForm mapping = new velriRio.MappingForm();
            mapping.Caption = caption;
            mapping.Title = title;
            mapping.LeftColumnCaption = leftColumnCaption;
            mapping.RightColumnCaption = rightColumnCaption;
            for (int newCnt = 0; newCnt < newNameList.Count; newCnt++)
                mapping.AddItem(newNameList.ElementAt(newCnt));
            for (int oldCnt = 0; oldCnt < oldNameList.Count; oldCnt++)
                mapping.AddOption(oldNameList.ElementAt(oldCnt));
            // The picks are read back only when Execute returns true.
            if (mapping.Execute())
            {
                List<string> mapList = new List<string>();
                for (int newCnt = 0; newCnt < newNameList.Count; newCnt++)
                {
                    // A null or empty pick keeps the row's own name, which callers treat as no
                    // rename.
                    string oldName = mapping.GetItem(newNameList.ElementAt(newCnt));
                    if (!string.IsNullOrEmpty(oldName))
                        mapList.Add(oldName);
                    else
                        mapList.Add(newNameList.ElementAt(newCnt));
                }
                mapping = null;
                return mapList;
            }
            else
            {
                mapping = null;
                // Returns the input list itself, so every entry equals its row and no rename
                // happens.
                return newNameList;
            }
        }
        /// <summary>
        /// Matches saved tables and views against Project.DBSchema by name and type, then updates,
        /// adds and deletes saved items so they follow the schema while matched items keep their
        /// user settings. An empty TableName syncs everything and shows a status window; otherwise
        /// only that table is processed. Added items take schema defaults, and changes are recorded
        /// both on the item's sync message and in SyncList.
        /// </summary>
        private void SyncSchema(string TableName = "")
        {
            // For a single-table sync, the host is filled in only when the project has none; a
            // full sync below overwrites the host, DBMS version and provider name.
            if (string.IsNullOrEmpty(Project.DB.DBHost) && !string.IsNullOrEmpty(Project.DBSchema.DBHost))
                Project.DB.DBHost = Project.DBSchema.DBHost;
            // A non-empty DBMS version from the schema always replaces the saved one.
            if (!string.IsNullOrEmpty(Project.DBSchema.DBDBMSVer))
                Project.DB.DBDBMSVer = Project.DBSchema.DBDBMSVer;
            bool fullSync = string.IsNullOrEmpty(TableName);
            if (fullSync)
            {
                Project.DB.DBHost = Project.DBSchema.DBHost;
                Project.DB.DBDBMSVer = Project.DBSchema.DBDBMSVer;
                Project.DB.DBProviderName = Project.DBSchema.DBProviderName;
                string sCaption = "Synchronizing Tables and Views";
                AGPVars.STATUS.ShowStatus2(WindowHandle2, sCaption);
                AGPVars.STATUS.DispStatus("Please wait...");
            }


            // In the reset pass, every in-scope table starts unsynced and every non-custom field
            // starts unflagged, with old messages cleared. Custom fields start flagged, so the
            // field delete pass never removes them.
            foreach (AGPTable DBTbl in Project.DB._Tables)
            {
                if ((string.IsNullOrEmpty(TableName) || TableName == DBTbl.TblName) && (DBTbl.TblType == "TABLE" || DBTbl.TblType == "VIEW"))
                {
                    DBTbl.TblSync = false;
                    DBTbl.TblSyncMessage = string.Empty;
                    foreach (AGPField DBFld in DBTbl._Fields)
                    {
                        if (DBFld.FldIsCustom)
                            DBFld.FldSync = true;
                        else
                            DBFld.FldSync = false;
                        DBFld.FldSyncMessage = string.Empty;
                    }
                }
            }
            // In the match pass, tables flagged here survive the table delete pass and fields
            // flagged here survive the field delete pass.
            foreach (AGPTable SchemaTbl in Project.DBSchema._Tables)
            {
                if ((string.IsNullOrEmpty(TableName) || TableName == SchemaTbl.TblName) && (SchemaTbl.TblType == "TABLE" || SchemaTbl.TblType == "VIEW"))
                {
                    // Name and type must both match; a name match with a different type goes to
                    // the else branch as a type change.
                    AGPTable DBTbl = Project.DB._Tables.Find(t => t.TblName == SchemaTbl.TblName && t.TblType == SchemaTbl.TblType);
                    if (DBTbl != null)
                    {
                        DBTbl.TblSync = true;
                        // Fields of a matched table are synced only when the table is loaded.
                        if (DBTbl.TblLoaded)
                        {
                            // With bInit false, SQL and updatable are copied while a saved key is
                            // kept unless empty; any key difference is handled after the field
                            // loop.
                            CopyTableSchema(ref DBTbl, SchemaTbl, false);
                            foreach (AGPField SchemaFld in SchemaTbl._Fields)
                            {
                                // On an exact name and type match, the saved field keeps its
                                // settings and takes the schema's column properties.
                                AGPField DBFld = DBTbl._Fields.Find(f => f.FldName == SchemaFld.FldName && f.FldType == SchemaFld.FldType);
                                if (DBFld != null)
                                {
                                    DBFld.FldSync = true;
                                    // A custom field now found in the schema stops being custom,
                                    // so it can be deleted later if it leaves the schema.
                                    if (DBFld.FldIsCustom)
                                        DBFld.FldIsCustom = false;
                                    CopyFieldSchema(SchemaFld, ref DBFld, false);
                                }
                                else
                                {
                                    // With no exact match, a field with the same name means its
                                    // type changed, and no field at all means it is new.
                                    DBFld= DBTbl.FieldItem(SchemaFld.FldName);
                                    if (DBFld != null)
                                    {
                                        if (SchemaFld.FldType != DBFld.FldType)
                                        {
                                            DBFld.FldSyncMessage = "Changed type from " + DBFld.FldType + " to " + SchemaFld.FldType;
                                            AddSyncItem("C", "Field",DBTbl.TblName, DBFld.FldName,DBFld.FldSyncMessage,"","");
                                            DBFld.FldSync = true;
                                            // Type-dependent settings are reset only when the type
                                            // group changes. A new type in the same GetFieldType
                                            // group keeps them; a move to another group calls
                                            // LoadFldDataTypeDefault.
                                            int saveFieldType = DBFld.FldType;
                                            CopyFieldSchema(SchemaFld, ref DBFld, false);
                                            if (AGPVars.GetFieldType(SchemaFld.FldType) != AGPVars.GetFieldType(saveFieldType))
                                                DBFld.LoadFldDataTypeDefault();
                                        }
                                    }
                                    else
                                    {
                                        // New fields use bInit true, so they take their default,
                                        // option values and caption from the schema and then load
                                        // default settings.
                                        if (DBTbl.AddField(SchemaFld.FldName))
                                        {
                                            DBFld = DBTbl.FieldItem(SchemaFld.FldName);
                                            DBFld.FldSyncMessage = "Added field";
                                            AddSyncItem("A", "Field", DBTbl.TblName, DBFld.FldName, DBFld.FldSyncMessage,"","");
                                            DBFld.FldSync = true;
                                            CopyFieldSchema(SchemaFld, ref DBFld,true);
                                        }
                                    }
                                }
                            }
                            DBTbl.SetFieldSeq(1);
                            //Primary key
                            if (DBTbl.TblType == "TABLE")
                            {
                                // Both keys go through common.SortKey before the comparison, and
                                // the user is asked only when those results differ.
                                if (common.SortKey(DBTbl.TblKey) != common.SortKey(SchemaTbl.TblKey))
                                {
                                    int nButton = AGPVars.STATUS.ShowStatus3("Primary key for '" + DBTbl.TblName + "' has been modified", "Do you want to keep or update the primary key?", "Keep,Update");
                                    // A return of 1 takes the schema key and records the change;
                                    // any other value keeps the saved key and records nothing.
                                    if (nButton == 1)
                                    {
                                        DBTbl.TblSyncMessage = "Changed key from " + DBTbl.TblKey + " to " + SchemaTbl.TblKey;
                                        AddSyncItem("C", DBTbl.TblType, DBTbl.TblName, string.Empty, DBTbl.TblSyncMessage,"","");
                                        DBTbl.TblKey = SchemaTbl.TblKey;
                                    }
                                }
                            }
                            // Runs for every loaded matched table, whether or not the key changed.
                            SetFldFromTblKey(DBTbl.TblName);
                        }
                    }
                    else
                    {
                        // With no name and type match, either a saved table with this name has
                        // another type, or the table is new.
                        bool reload = false;
                        DBTbl = Project.DB.TableItem(SchemaTbl.TblName);
                        if (DBTbl != null)
                        {
                            // A type change is recorded and every saved field is dropped; with
                            // reload set, the fields are rebuilt from the schema below or left
                            // empty under dynamic loading.
                            if (DBTbl.TblType != SchemaTbl.TblType)
                            {
                                DBTbl.TblSyncMessage = "Changed type from " + DBTbl.TblType + " to " + SchemaTbl.TblType;
                                AddSyncItem("C", DBTbl.TblType, DBTbl.TblName, string.Empty, DBTbl.TblSyncMessage,"","");
                                reload = true;
                                DBTbl._Fields.Clear();
                            }
                        }
                        else
                        {
                            // If AddTable returns false, DBTbl stays null and reload stays false,
                            // so nothing more happens for this schema table.
                            if (Project.DB.AddTable(SchemaTbl.TblName))
                            {
                                DBTbl = Project.DB.TableItem(SchemaTbl.TblName);
                                DBTbl.TblSyncMessage = "Add " + SchemaTbl.TblType;
                                AddSyncItem("A", SchemaTbl.TblType, DBTbl.TblName, string.Empty, DBTbl.TblSyncMessage,"","");
                                DBTbl.TblSchema = SchemaTbl.TblSchema;
                                reload = true;
                            }
                        }
                        if (reload)
                        {
                            // Flagged so the table delete pass keeps it.
                            DBTbl.TblSync = true;
                            DBTbl.TblType = SchemaTbl.TblType;
                            // Under dynamic loading the table is left unloaded and not generated,
                            // with no fields. Otherwise it is loaded now with schema defaults, and
                            // every schema field is added as new.
                            if (Project.DynamicLoadDB)
                            {
                                DBTbl.TblLoaded = false;
                                DBTbl.TblGen = false;
                            }
                            else
                            {
                                DBTbl.TblLoaded = true;
                                DBTbl.TblGen = true;
                                CopyTableSchema(ref DBTbl, SchemaTbl, true);
                                foreach (AGPField SchemaFld in SchemaTbl._Fields)
                                {
                                    if (DBTbl.AddField(SchemaFld.FldName))
                                    {
                                        AGPField DBFld = DBTbl.FieldItem(SchemaFld.FldName);
                                        DBFld.FldSyncMessage = "New field";
                                        AddSyncItem("A", "Field", DBTbl.TblName, DBFld.FldName, DBFld.FldSyncMessage,"","");
                                        CopyFieldSchema(SchemaFld, ref DBFld, true);
                                        DBFld.FldSync = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            //Delete table
            var pendingDeleteTable = new List<string>();
            // The table delete pass records every in-scope table or view still unsynced, with one
            // entry per field, and then removes it. Names are collected first and deleted after
            // the loop, because changing _Tables while a foreach enumerates it would throw.
            foreach (AGPTable DBTbl in Project.DB._Tables)
            {
                if ((string.IsNullOrEmpty(TableName) || DBTbl.TblName == TableName) && (DBTbl.TblType == "TABLE" || DBTbl.TblType == "VIEW"))
                {
                    if (DBTbl.TblSync == false)
                    {
                        AddSyncItem("D", DBTbl.TblType, DBTbl.TblName, string.Empty, "Delete table");
                        foreach (AGPField SchemaFld in DBTbl._Fields)
                        {
                            AddSyncItem("D", "Field",DBTbl.TblName,SchemaFld.FldName,"Delete field");
                        }
                        pendingDeleteTable.Add(DBTbl.TblName);
                    }
                }
            }
            foreach (var tblName in pendingDeleteTable)
                Project.DB.DeleteTable(tblName);
            //Delete field
            foreach (AGPTable DBTbl in Project.DB._Tables)
            {
                // The field delete pass records and removes every field still unflagged in the
                // remaining in-scope tables, again after the loop. The same list is reused for
                // field names and cleared per table.
                if ((string.IsNullOrEmpty(TableName) || DBTbl.TblName == TableName) && (DBTbl.TblType == "TABLE" || DBTbl.TblType == "VIEW"))
                {
                    pendingDeleteTable.Clear();
                    foreach (AGPField DBFld in DBTbl._Fields)
                    {
                        if (DBFld.FldSync == false)
                        {
                            AddSyncItem("D", "Field", DBTbl.TblName, DBFld.FldName,"Delete field");
                            pendingDeleteTable.Add(DBFld.FldName);
                        }
                    }
                    foreach (var fldName in pendingDeleteTable)
                        DBTbl.DeleteField(fldName);
                }
            }
            Project.DB.SetTableSeq(1);
            // Closes only the status window that the full sync opened.
            if (fullSync)
            {
                AGPVars.STATUS.CloseStatus();
            }
        }
        /// <summary>
        /// Appends one entry to SyncList in call order, so the list follows the sequence of changes
        /// made. The new names default to empty, which is what every non-rename entry passes.
        /// </summary>
        private void AddSyncItem(string Action, string ItemType, string TableName, string FieldName, string ItemMessage, string NewTableName = "", string NewFieldName = "")
        {
            AGSyncItem item = new AGSyncItem();
            item.ItemAction = Action;
            item.ItemType = ItemType;
            item.ItemTableName = TableName;
            item.ItemFieldName = FieldName;
            item.ItemMessage = ItemMessage;
            item.ItemNewTableName = NewTableName;
            item.ItemNewFieldName = NewFieldName;
            SyncList.Add(item);
        }
        /// <summary>
        /// Copies table-level schema properties onto a saved table. With bInit true, as for new or
        /// retyped tables, the type and key come from the schema and table defaults are loaded.
        /// Otherwise the saved key is kept unless it is empty, so a user-set key survives.
        /// </summary>
        private void CopyTableSchema(ref AGPTable Tbl, AGPTable SchemaTbl, bool bInit)
        {
            Tbl.TblUpdatable = SchemaTbl.TblUpdatable;
            Tbl.TblSQL = SchemaTbl.TblSQL;
            if (bInit)
            {
                Tbl.TblType = SchemaTbl.TblType;
                Tbl.TblKey = SchemaTbl.TblKey;
                Tbl.LoadTableDefault();
            }
            else
            {
                if (string.IsNullOrEmpty(Tbl.TblKey))
                    Tbl.TblKey = SchemaTbl.TblKey;
            }
        }
        /// <summary>
        /// Copies column properties from a schema field onto a saved field while keeping user
        /// settings where it can; a null on either side makes it do nothing. With bInit true the
        /// field also takes its default, option values and caption from the schema and loads
        /// default settings. Otherwise only option values for native data types 247 and 248 are
        /// merged into the saved ones.
        /// </summary>
        private void CopyFieldSchema(AGPField SrcFld, ref AGPField DestFld, bool bInit)
        {
            if (SrcFld == null)
                return;
            if (DestFld == null)
                return;
            DestFld.FldType = SrcFld.FldType;
            DestFld.FldTypeName = SrcFld.FldTypeName;
            DestFld.NativeDataType = SrcFld.NativeDataType;
            DestFld.FldSupport = SrcFld.FldSupport;
            // Generation follows support, so any saved FldGenerate choice is always replaced.
            DestFld.FldGenerate = DestFld.FldSupport;
            DestFld.FldIsPrimaryKey = SrcFld.FldIsPrimaryKey;
            // Entry settings change only when auto-increment turns on or off. Turning it on stops
            // the field from being entered on add or multi-update and sets the HTML tag to NO;
            // turning it off restores those with a TEXT tag. When the flag does not change, the
            // user's choices stay.
            if (!DestFld.FldAutoIncrement && SrcFld.FldAutoIncrement)
            {
                DestFld.FldAdd = false;
                DestFld.FldAddOpt = false;
                DestFld.FldMultiUpdate = false;
                DestFld.FldHtmlTag = "NO";
            }
            else if (DestFld.FldAutoIncrement && !SrcFld.FldAutoIncrement)
            {
                DestFld.FldAdd = true;
                DestFld.FldAddOpt = true;
                DestFld.FldMultiUpdate = true;
                DestFld.FldHtmlTag = "TEXT";
            }
            DestFld.FldAutoIncrement = SrcFld.FldAutoIncrement;
            DestFld.FldAttribute = SrcFld.FldAttribute;
            DestFld.FldReq = SrcFld.FldReq;
            // Max length follows the size only when the size changed, so a user-set max length
            // survives while the size stays the same.
            if (DestFld.FldSize != SrcFld.FldSize)
            {
                DestFld.FldSize = SrcFld.FldSize;
                DestFld.FldTagMaxLength = DestFld.FldSize;
            }
            DestFld.FldUniqueIdx = SrcFld.FldUniqueIdx;
            DestFld.FldZeroLen = SrcFld.FldZeroLen;
            DestFld.FldQuoteS = SrcFld.FldQuoteS;
            DestFld.FldQuoteE = SrcFld.FldQuoteE;
            if (bInit)
            {
                DestFld.FldDefault = SrcFld.FldDefault;
                DestFld.FldTagValues = SrcFld.FldTagValues;
                DestFld.FldCaption = SrcFld.FldCaption;

                DestFld.LoadFldDefault();
            }
            else
            {
                // The non-short-circuit | evaluates both comparisons, but the result is the same
                // as with ||.
                if ((SrcFld.NativeDataType == 247 | SrcFld.NativeDataType == 248))
                {
                    string sFldOptValues = string.Empty;
                    // Values come from the source table and field when both are set, since the
                    // negated | is true only when neither is empty; otherwise they come from the
                    // schema field's own values.
                    if (!(string.IsNullOrEmpty(SrcFld.FldSourceTable) | string.IsNullOrEmpty(SrcFld.FldSourceField)))
                        sFldOptValues = GetFldTagValues(SrcFld.FldSourceTable, SrcFld.FldSourceField);
                    else
                        sFldOptValues = SrcFld.FldTagValues;
                    // An empty result leaves the saved values alone; otherwise the values are
                    // merged with MergeTagValues rather than replaced.
                    if (!string.IsNullOrEmpty(sFldOptValues))
                        DestFld.FldTagValues = MergeTagValues(sFldOptValues, DestFld.FldTagValues);
                }
            }
        }
        /// <summary>
        /// Syncs every custom view in turn under one status window, then calls SetTableSeq once.
        /// </summary>
        private void SyncAllCustoms()
        {
            string sCaption = "Synchronizing Custom Views";
            AGPVars.STATUS.ShowStatus2(WindowHandle2, sCaption);
            AGPVars.STATUS.DispStatus("Please wait...");
            foreach (AGPTable DBTbl in Project.DB._Tables)
            {
                if (DBTbl.TblType == "CUSTOMVIEW")
                    SyncCustom(DBTbl.TblName);
            }
            Project.DB.SetTableSeq(1);
            AGPVars.STATUS.CloseStatus();
        }
        /// <summary>
        /// Reloads one custom view's schema from its custom SQL against the project database and
        /// syncs the saved fields with it. Returns at once when DBCnt is zero or the table is not
        /// found. A load failure is stored on the table and recorded as a change; on success,
        /// fields are updated, added and flagged as in SyncSchema. Unflagged fields are then
        /// deleted, key fields set and the SQL parsed, and reports built on this view are synced
        /// unless SyncType is ALL.
        /// </summary>
        public void SyncCustom(string sTable)
        {
            if (DBCnt == 0)
                return;
            AGPTable DBTbl = Project.DB.TableItem(sTable);
            if (DBTbl == null)
                return;
            // Project.CustomViewSchema holds the loaded schema only for this call and is set to
            // null at the end.
            Project.CustomViewSchema = new AGPDatabase();
            Project.CustomViewSchema.DBLoadSchema = true;
            // A non-zero Err means the load failed, with the reason left in Project.ProjErr.
            int Err = Project.CustomViewSchema.LoadCustomView(Project.DB.DBName, Project.DB.DBType, Project.DB.DBPath, Project.DB.DBPhyPath, Project.DB.DBUseServerMapPath,Project.DB.DBConnstr, Project.DB.DBSchema, Project.DB.DBHost, Project.DB.DBPort, Project.DB.DBUID, Project.DB.DBPwd, Project.DB.DBSID, Project.DB.DBConnectionMethod, Project.DB.DBURL, Project.DB.DBEncoding, Project.DB.DBSslCaCert, Project.DB.DBSslCert, Project.DB.DBSslCipherList, Project.DB.DBSslKey, Project.DB.DBSslMode, sTable, DBTbl.TblCustomSQL);
            if (Err != 0)
            {
                DBTbl.TblCustomError = Project.ProjErr;
                DBTbl.TblSyncMessage = DBTbl.TblCustomError;
                AddSyncItem("C", DBTbl.TblType, DBTbl.TblName, string.Empty, DBTbl.TblSyncMessage,"","");
                // ProjErr is cleared after use so the message does not carry into a later error.
                Project.ProjErr = string.Empty;
            }
            else
            {
                DBTbl.TblCustomError = string.Empty;
                // The view's schema is the first table of the loaded database.
                AGPTable SchemaTbl = Project.CustomViewSchema.TableSeq(1);
                // Custom fields start flagged; unlike SyncSchema, a matched custom field here
                // keeps its custom flag.
                foreach (AGPField DBFld in DBTbl._Fields)
                {
                    if (DBFld.FldIsCustom)
                        DBFld.FldSync = true;
                    else
                        DBFld.FldSync = false;
                }
                // With bInit false, a saved key is kept unless it is empty; custom views get no
                // key prompt.
                CopyTableSchema(ref DBTbl, SchemaTbl, false);
                foreach (AGPField SchemaFld in SchemaTbl._Fields)
                {
                    AGPField DBFld = DBTbl._Fields.Find(f => f.FldName == SchemaFld.FldName && f.FldType == SchemaFld.FldType);
                    if (DBFld != null)
                    {
                        DBFld.FldSync = true;
                        CopyFieldSchema(SchemaFld, ref DBFld, false);
                    }
                    else
                    {
                        DBFld= DBTbl.FieldItem(SchemaFld.FldName);
                        if (DBFld != null)
                        {
                            if (SchemaFld.FldType != DBFld.FldType)
                            {
                                DBFld.FldSyncMessage = "Change type from " + DBFld.FldType + " to " + SchemaFld.FldType;
                                AddSyncItem("C", "Field", DBTbl.TblName, DBFld.FldName, DBFld.FldSyncMessage,"","");
                                DBFld.FldSync = true;
                                // As in SyncSchema, type-dependent settings are reset only when
                                // the GetFieldType group changes.
                                int saveFieldType = DBFld.FldType;
                                CopyFieldSchema(SchemaFld, ref DBFld, false);
                                if (AGPVars.GetFieldType(SchemaFld.FldType) != AGPVars.GetFieldType(saveFieldType))
                                    DBFld.LoadFldDataTypeDefault();
                            }
                        }
                        else
                        {
                            // New fields take schema defaults through bInit true.
                            if (DBTbl.AddField(SchemaFld.FldName))
                            {
                                DBFld = DBTbl.FieldItem(SchemaFld.FldName);
                                DBFld.FldSyncMessage = "Add field";
                                AddSyncItem("A", "Field", DBTbl.TblName,DBFld.FldName, DBFld.FldSyncMessage,"","");
                                DBFld.FldSync = true;
                                CopyFieldSchema(SchemaFld, ref DBFld, true);
                            }
                        }
                    }
                }
            }
            // Fields left unflagged are recorded and deleted after the loop, because removing from
            // _Fields during the foreach would throw; the list holds field names despite its name.
            // After a load failure the flags were not set, so the fields are kept.
            var pendingDeleteTable = new List<string>();
            foreach (AGPField DBFld in DBTbl._Fields)
            {
                if (Err == 0 && DBFld.FldSync == false)
                {
                    AddSyncItem("D", "Field", DBTbl.TblName, DBFld.FldName, "Delete field");
                    pendingDeleteTable.Add(DBFld.FldName);
                }
            }
            foreach (var fldName in pendingDeleteTable)
                DBTbl.DeleteField(fldName);
            // Key fields are set only when the view has a key.
            if (!string.IsNullOrEmpty(DBTbl.TblKey))
                SetFldFromTblKey(DBTbl.TblName);
            // Parsing runs after the field list is final.
            DBTbl.ParseCustomSql();
            DBTbl.SetFieldSeq(1);
            // When SyncType is ALL, no reports are synced from here; otherwise every report whose
            // TblRptSrc is this view is synced by name.
            if (AGPVars.SyncType != "ALL")
            {
                foreach (AGPTable ReporTbl in Project.DB._Tables)
                {
                    if (ReporTbl.TblType == "REPORT" && ReporTbl.TblRptSrc == DBTbl.TblName)
                        SyncReport(ReporTbl.TblName);
                }
            }
            Project.CustomViewSchema = null;
        }
        /// <summary>
        /// Groups link tables by LinkDBID so that each link database is loaded once for all of its
        /// tables. Each entry pairs the table's name in the link database with its project name.
        /// </summary>
        private void SyncAllLinkTables()
        {
            string sCaption = "Synchronizing Link Tables";
            AGPVars.STATUS.ShowStatus2(WindowHandle2, sCaption);
            AGPVars.STATUS.DispStatus("Please wait...");
            Dictionary<string, List<AGPLinkTable>> linkdbTable = new Dictionary<string, List<AGPLinkTable>>();
            foreach (AGPTable DBTbl in Project.DB._Tables)
            {
                if (DBTbl.TblType == "LINKTABLE")
                {
                    if (!linkdbTable.ContainsKey(DBTbl.LinkDBID))
                        linkdbTable.Add(DBTbl.LinkDBID, new List<AGPLinkTable>());
                    linkdbTable[DBTbl.LinkDBID].Add(new AGPLinkTable()
                    {
                        TableName = DBTbl.LinkTableName,
                        ProjectTableName = DBTbl.TblName
                    });
                }
            }
            foreach (var linkTable in linkdbTable)
            {
                SyncLinkTables(linkTable.Key,linkTable.Value);
            }
            Project.DB.SetTableSeq(1);
            AGPVars.STATUS.CloseStatus();
        }
        /// <summary>
        /// Loads the schema of one link database for the given tables and syncs each saved link
        /// table with its schema table. Returns at once when the project has no link database with
        /// this ID. When SrcLinkDb is given, it supplies the connection settings instead of the
        /// project's entry, and CopySchema copies the loaded database properties into the project's
        /// entry.
        /// </summary>
        private void SyncLinkTables(string Dbid, List<AGPLinkTable> LinkTables, bool CopySchema = false, AGPLinkDatabase SrcLinkDb = null)
        {
            if (!Project.LinkDBExist(Dbid))
                return;
            AGPLinkDatabase LinkDb = SrcLinkDb != null ? SrcLinkDb : Project.LinkDBItem(Dbid);
            Project.LinkDBSchema = new AGPDatabase();
            Project.LinkDBSchema.DBLoadSchema = true;
            Project.LinkDBSchema.DBLinkTableList = LinkTables;
            string NPg = "#";
            string BPg = "#";
            // The two markers passed to LoadDb are # when tables are listed and @ when the list is
            // empty; only the list's size chooses between them.
            if (LinkTables.Count == 0)
            {
                NPg = "@";
                BPg = "@";
            }
            int Err = Project.LinkDBSchema.LoadDb(LinkDb.DBName, LinkDb.DBType, LinkDb.DBPath, LinkDb.DBPhyPath, LinkDb.DBUseServerMapPath,LinkDb.DBConnstr, LinkDb.DBSchema, LinkDb.DBHost, LinkDb.DBPort, LinkDb.DBUID, LinkDb.DBPwd, LinkDb.DBSID, LinkDb.DBConnectionMethod, LinkDb.DBURL, LinkDb.DBEncoding, NPg, BPg, LinkDb.DBSslCaCert, LinkDb.DBSslCert, LinkDb.DBSslCipherList, LinkDb.DBSslKey, LinkDb.DBSslMode);
            // On failure, every listed table gets the same error through SetTblCustomError and a
            // change entry. ProjErr is prefixed before use and cleared after, and ProjErrDb names
            // the failing database.
            if (Err != 0)
            {
                Project.ProjErrDb = Dbid;
                Project.ProjErr = "Load link database " + LinkDb.DBName + "(" + LinkDb.DBType + ") failed. Reason: " + Project.ProjErr;
                string errMessage = "Database (" + Dbid + "): " + Project.ProjErr;
                SetTblCustomError(LinkTables, errMessage);
                foreach (var linkTable in LinkTables)
                {
                    AddSyncItem("C", "LINKTABLE", linkTable.ProjectTableName, string.Empty, errMessage,"","");
                }
                Project.ProjErr = string.Empty;
            }
            else
            {
                if (CopySchema)
                {
                    AGPLinkDatabase ProjLinkDB = Project.LinkDBItem(Dbid);
                    CopyLinkDBPrps(Project.LinkDBSchema, ref ProjLinkDB);
                }
                foreach (var linkTable in LinkTables)
                {
                    string  ProjectTableName = linkTable.ProjectTableName;
                    // Link tables no longer in the project are skipped.
                    if (Project.DB.TableExist(ProjectTableName) == false)
                        continue;
                    AGPTable DBTbl = Project.DB.TableItem(ProjectTableName);
                    // A table missing from the loaded schema only gets an error recorded; its
                    // saved fields are left as they are.
                    if (Project.LinkDBSchema.TableExist(ProjectTableName) == false)
                    {
                        DBTbl.TblCustomError = "Table not found in link database (" + LinkDb.DBName + ")";
                        DBTbl.TblSyncMessage = DBTbl.TblCustomError;
                        AddSyncItem("C", DBTbl.TblType, DBTbl.TblName, string.Empty, DBTbl.TblSyncMessage,"","");
                    }
                    else
                    {
                        AGPTable SchemaTbl = Project.LinkDBSchema.TableItem(ProjectTableName);
                        SyncLinkTable(ref DBTbl, SchemaTbl);
                    }
                }
                // The schema object is set to null once every listed table has been handled.
                Project.LinkDBSchema = null;
            }
        }
        #endregion
    }
}
#endregion
