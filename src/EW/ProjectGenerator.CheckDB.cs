/*
 * The database check on opening a project (CheckDB, SynchronizeDB) and the helpers the sync and
 * copy passes share. The schema is read into Project.DBSchema, a fresh AGPDatabase loaded with the
 * project's own connection settings, and compared with or synced into Project.DB by the passes
 * in ProjectGenerator.SyncSchema.cs and ProjectGenerator.SaveLoad.cs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EW
{
    public partial class ProjectGenerator
    {
        /// <summary>
        /// Schema attributes and identity of a field, which _CopyFieldSettings leaves alone.
        /// </summary>
        private static readonly List<string> FieldCopyExceptionList = new List<string> { "FldName", "FldVar", "FldSeq", "FldType", "FldTypeName",
            "NativeDataType", "FldSize", "FldAttribute", "FldIsPrimaryKey", "FldAutoIncrement", "FldReq", "FldUniqueIdx", "FldZeroLen", "FldQuoteS",
            "FldQuoteE", "FldSupport", "FldIsCustom", "FldSQL", "FldSourceName", "FldSourceTable", "FldSourceField", "FldAlias", "FldSync", "FldSyncMessage" };

        /// <summary>
        /// Drops the main database with its tables, so DBCnt is 0 and ProjInit false again, and
        /// closes the schema component's connection.
        /// </summary>
        public void UnLoadDB()
        {
            Project.DB = new AGPDatabase();
            AGPVars.EWSQL?.UnLoadDb();
        }

        /// <summary>
        /// Reads the main database's schema and counts its differences from the project: tables and
        /// views added, removed or of another type, and in tables loaded on both sides, fields
        /// added, removed or changed in type or size (custom fields aside). Returns 0 when they
        /// match, or when nothing could be read: a load error is left in ProjErr with ProjErrDb set
        /// to the main database's id. Reading the schema does not mark the project dirty.
        /// </summary>
        public int CheckDB()
        {
            bool dirty = AGPVars.IsDirty;
            if (DBCnt == 0 || !LoadDBSchema())
                return 0;
            int changes = Project.DB._Tables.Count(t => (t.TblType == "TABLE" || t.TblType == "VIEW") && !Project.DBSchema._Tables.Exists(s => s.TblName == t.TblName && s.TblType == t.TblType));
            foreach (AGPTable SchemaTbl in Project.DBSchema._Tables)
            {
                AGPTable DBTbl = Project.DB._Tables.Find(t => t.TblName == SchemaTbl.TblName && t.TblType == SchemaTbl.TblType);
                if (DBTbl == null)
                    changes++;
                else if (DBTbl.TblLoaded && SchemaTbl.TblLoaded)
                    changes += SchemaTbl._Fields.Count(s => !DBTbl._Fields.Exists(f => f.FldName == s.FldName && f.FldType == s.FldType && f.FldSize == s.FldSize))
                        + DBTbl._Fields.Count(f => !f.FldIsCustom && !SchemaTbl.FieldExist(f.FldName));
            }
            Project.DBSchema = null;
            AGPVars.IsDirty = dirty;
            return changes;
        }

        /// <summary>
        /// Brings the project in line with the main database: the mapping dialogue for renamed
        /// tables and fields, then tables and views. With SyncAll, custom views, link tables and
        /// reports follow. Master/details and menus are then checked, and the changes are written
        /// to the sync log (Project.SyncLog; a failed write is left in ProjErr). A database that
        /// cannot be read leaves its id in ProjErrDb, cleared first; when it is the main one, its
        /// error stays in ProjErr and nothing is synced.
        /// </summary>
        public void SynchronizeDB(bool SyncAll)
        {
            if (DBCnt == 0)
                return;
            Project.ProjErrDb = string.Empty;
            if (!LoadDBSchema())
                return;
            SyncDialogue();
            SyncSchema();
            Project.DBSchema = null;
            if (SyncAll)
            {
                // Reports are synced once, after their sources, rather than by each custom view.
                AGPVars.SyncType = "ALL";
                SyncAllCustoms();
                SyncAllLinkTables();
                SyncAllReports();
                AGPVars.SyncType = string.Empty;
            }
            SyncMasterDetails();
            SyncMenu();
            try
            {
                WriteSyncLog();
            }
            catch (Exception ex)
            {
                Project.ProjErr = ex.Message;
            }
        }

        /// <summary>
        /// Loads the whole main database into a fresh Project.DBSchema with the project's
        /// connection settings. On failure DBSchema is null, ProjErr says why and ProjErrDb holds
        /// the main database's id.
        /// </summary>
        private bool LoadDBSchema()
        {
            AGPDatabase db = Project.DB;
            Project.DBSchema = new AGPDatabase();
            Project.DBSchema.DBLoadSchema = true;
            if (Project.DBSchema.LoadDb(db.DBName, db.DBType, db.DBPath, db.DBPhyPath, db.DBUseServerMapPath, db.DBConnstr, db.DBSchema, db.DBHost, db.DBPort, db.DBUID, db.DBPwd,
                db.DBSID, db.DBConnectionMethod, db.DBURL, db.DBEncoding, string.Empty, string.Empty, db.DBSslCaCert, db.DBSslCert, db.DBSslCipherList, db.DBSslKey, db.DBSslMode) == 0)
                return true;
            Project.DBSchema = null;
            Project.ProjErrDb = db.DBID;
            Project.ProjErr = "Load database " + db.DBName + "(" + db.DBType + ") failed. Reason: " + Project.ProjErr;
            return false;
        }

        /// <summary>
        /// Gives every listed link table that is in the project the same error, as its custom
        /// error and its sync message.
        /// </summary>
        private void SetTblCustomError(List<AGPLinkTable> LinkTables, string ErrMessage)
        {
            foreach (AGPLinkTable LinkTable in LinkTables)
            {
                AGPTable Tbl = Project.DB.TableItem(LinkTable.ProjectTableName);
                if (Tbl == null)
                    continue;
                Tbl.TblCustomError = ErrMessage;
                Tbl.TblSyncMessage = ErrMessage;
            }
        }

        /// <summary>
        /// Copies a field's settings onto another field: every public property except the schema
        /// attributes in FieldCopyExceptionList and null values, then on request its extension
        /// settings and its non-empty phrases (appended under the target's names). Returns false
        /// when either table or field is missing.
        /// </summary>
        private bool _CopyFieldSettings(string SourceTable, string SourceField, string TargetTable, string TargetField, bool CopyExtensions, bool CopyPhrase)
        {
            AGPField Fld = Project.DB.TableExist(SourceTable) ? Project.DB.TableItem(SourceTable).FieldItem(SourceField) : null;
            AGPField TgtFld = Project.DB.TableExist(TargetTable) ? Project.DB.TableItem(TargetTable).FieldItem(TargetField) : null;
            if (Fld == null || TgtFld == null)
                return false;
            foreach (PropertyInfo prop in typeof(AGPField).GetProperties())
            {
                object val = prop.GetValue(Fld, null);
                if (prop.CanWrite && val != null && !FieldCopyExceptionList.Contains(prop.Name))
                    prop.SetValue(TgtFld, val, null);
            }
            if (CopyExtensions)
            {
                foreach (AGPExtension ext in Project._Extensions)
                {
                    AGPExtField extFld = ext.PROJ.DB.TableItem(SourceTable)?.FieldItem(SourceField);
                    if (extFld == null || !ext.PROJ.DB.AddTable(TargetTable) || !ext.PROJ.DB.TableItem(TargetTable).AddField(TargetField))
                        continue;
                    AGPExtField extTgt = ext.PROJ.DB.TableItem(TargetTable).FieldItem(TargetField);
                    foreach (AGPExtension.AGExtProperty p in extFld.Properties)
                        extTgt.ExtProperties.SetProperty(ref extTgt.Properties, p.Id, p.Value);
                }
            }
            if (CopyPhrase)
            {
                Project.FieldPhrases.AddRange(Project.FieldPhrases.FindAll(p => !string.IsNullOrEmpty(p.Phrase) && p.TableName == SourceTable && p.FieldName == SourceField)
                    .Select(p => new AGPLanguage.AGFieldPhrase { LanguageId = p.LanguageId, TableName = TargetTable, FieldName = TargetField, FieldAttribute = p.FieldAttribute, Phrase = p.Phrase }).ToList());
            }
            return true;
        }

        /// <summary>
        /// Completes a custom view field whose source expression the parser could not tie to a
        /// table or field. "t.f" (quotes dropped) names table t and field f; a bare name is looked
        /// for in the project tables named in the view's SQL. The source is set only when that
        /// table has that field.
        /// </summary>
        private void LoadSourceNames(string sTable, string sField)
        {
            AGPTable Tbl = Project.DB.TableItem(sTable);
            AGPField Fld = Tbl?.FieldItem(sField);
            if (Fld == null)
                return;
            string[] parts = Fld.FldSourceName.Split('.').Select(s => s.Trim(' ', '`', '"', '[', ']')).ToArray();
            string fldName = string.IsNullOrEmpty(Fld.FldSourceField) ? parts.Last() : Fld.FldSourceField;
            string tblName = !string.IsNullOrEmpty(Fld.FldSourceTable) ? Fld.FldSourceTable : parts.Length > 1 ? parts[parts.Length - 2] : null;
            AGPTable SrcTbl = Project.DB._Tables.Find(t => t != Tbl && (tblName != null ? t.TblName == tblName : Tbl.TblCustomSQL.Contains(t.TblName) && t.FieldExist(fldName)));
            if (SrcTbl == null || !SrcTbl.FieldExist(fldName))
                return;
            Fld.FldSourceTable = SrcTbl.TblName;
            Fld.FldSourceField = fldName;
        }

        /// <summary>
        /// Option values of a project field, e.g. the source column of a view field; empty when
        /// the table or field is missing.
        /// </summary>
        private string GetFldTagValues(string TableName, string FieldName)
        {
            AGPField Fld = Project.DB.TableExist(TableName) ? Project.DB.TableItem(TableName).FieldItem(FieldName) : null;
            return Fld?.FldTagValues ?? string.Empty;
        }

        /// <summary>
        /// Keeps the values of NewValues in their order, each with its caption from OldValues when
        /// that value was there before. Example: "a,a|b,b|c,c" with "a,Apple|x,X" gives
        /// "a,Apple|b,b|c,c".
        /// </summary>
        private string MergeTagValues(string NewValues, string OldValues)
        {
            string[] oldPairs = (OldValues ?? string.Empty).Split('|');
            return string.Join("|", NewValues.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => oldPairs.FirstOrDefault(o => o.Split(',')[0] == v.Split(',')[0]) ?? v));
        }
    }
}
