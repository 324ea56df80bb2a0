/*
 * Loads, unloads and re-syncs the pieces of a project's database model: tables, views, custom
 * views, custom SQL fields and linked databases. It also lists the databases on a server and
 * copies table, field, master/detail and phrase settings from one table to another. Most public
 * methods first check how many databases are loaded, using DBCnt. They report failure through
 * Project.ProjErr and keep any message a lower-level call already set there. On success they clear
 * it and call SyncMenu. Custom field SQL is validated by running a query that returns no rows
 * against a throwaway AGPDatabase and copying the column attributes it reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.XPath;
using System.Windows.Forms;

namespace EW
{
    public partial class ProjectGenerator
    {
        /// <summary>
        /// Rebuilds a linked database's connection from the given settings and reloads every table
        /// the project already takes from it. Returns true only when the sync leaves
        /// Project.ProjErrDb empty. An unknown id fails at once, with nothing changed.
        /// </summary>
        public bool SyncLinkDB(string sDbID, string sDbName, string sDbType, string sPath, string sPhyPath, bool bDBUseServerMapPath, string sConnStr, string sSchema,
                                    string sHost, string sPort, string sUID, string sPwd, string sSID, string sMethod, string sUrl, string sEncoding,
                                    string sSslCaCert = "", string sSslCert = "", string sSslCipherList = "", string sSslKey = "", string sSslMode = "")
        {
            if (!Project.LINKDBS.DBExist(sDbID))
            {
                Project.ProjErr = "Link Database (" + sDbID + ") not found";
                return false;
            }

            //save linktables position
            List<AGPLinkTable> linkTables = new List<AGPLinkTable>();
            // Records each current link table of this database as a remote name / project name
            // pair, so SyncLinkTables can reload it under the same project name.
            foreach(AGPTable tbl in Project.DB._Tables)
            {
                if(tbl.TblType== "LINKTABLE" && tbl.LinkDBID == sDbID)
                {
                    linkTables.Add(new AGPLinkTable
                    {
                        TableName = tbl.LinkTableName,
                        ProjectTableName = tbl.TblName
                    });
                }
            }

            // Cleared here because, after the sync, an empty ProjErrDb is the only sign of
            // success.
            Project.ProjErrDb = string.Empty;

            AGPLinkDatabase ldb = new AGPLinkDatabase();
            ldb.DBName = sDbName;
            ldb.DBType = sDbType;
            ldb.DBPath = sPath;
            ldb.DBPhyPath = sPhyPath;
            ldb.DBUseServerMapPath = bDBUseServerMapPath;
            ldb.DBConnstr = sConnStr;
            ldb.DBSchema = sSchema;
            ldb.DBHost = sHost;
            ldb.DBPort = sPort;
            ldb.DBUID = sUID;
            ldb.DBPwd = sPwd;
            ldb.DBSID = sSID;
            ldb.DBConnectionMethod = sMethod;
            ldb.DBURL = sUrl;
            ldb.DBEncoding = sEncoding;

            ldb.DBSslCaCert = sSslCaCert;
            ldb.DBSslCert = sSslCert;
            ldb.DBSslCipherList = sSslCipherList;
            ldb.DBSslKey = sSslKey;
            ldb.DBSslMode = sSslMode;

            // The new settings travel in ldb; the saved pairs tell SyncLinkTables which tables to
            // reload and under which names.
            SyncLinkTables(sDbID, linkTables, true, ldb);
            ldb = null;

            if (string.IsNullOrEmpty(Project.ProjErrDb))
            {
                //restore table sequences
                Project.DB.SetTableSeq(1);

                Project.ProjErr = string.Empty;
                return true;
            }
            else
            {
                Project.ProjErr = "Load link database (" + sDbID + ") failed.";
                return false;
            }
        }

        /// <summary>
        /// Removes the link database entry and then every project table whose LinkDBID matches it.
        /// A table matches on its id alone, whatever its TblType. Returns false only when the id is
        /// unknown.
        /// </summary>
        public bool UnloadLinkDB(string sDbID)
        {
            if (!Project.LinkDBExist(sDbID))
            {
                Project.ProjErr = "Link Database with id '" + sDbID + "' not found";
                return false;
            }

            //delete linkdb & linktables
            Project.DeleteLinkDb(sDbID);

            // Names are gathered first and deleted afterwards, so that DeleteTable does not change
            // Project.DB._Tables while it is being enumerated.
            List<string> delTables = new List<string>();
            foreach (AGPTable tbl in Project.DB._Tables)
            {
                if (tbl.LinkDBID == sDbID)
                    delTables.Add(tbl.TblName);
            }

            foreach (string tbl in delTables)
                Project.DB.DeleteTable(tbl);

            return true;
        }

        /// <summary>
        /// Returns an id that no database in the project uses yet, the main one or any link
        /// database. It appends a rising counter to the wanted id until the result is free.
        /// Example: with "DB" and "DB1" both taken, "DB" becomes "DB1" with seq=2, then "DB2",
        /// which is free and returned. The comparison is exact and case-sensitive.
        /// </summary>
        private string GetDBID(string sDBID)
        {
            string wrkstr = sDBID;
            List<string> ls = new List<string>();

            ls.Add(Project.DB.DBVar);
            foreach (AGPLinkDatabase ldb in Project.LinkDBs)
            {
                ls.Add(ldb.DBID);
            }

            var seq = 1;
            while (ls.Find(s => s == wrkstr) != null)
            {
                wrkstr = sDBID + seq.ToString();
                seq++;
            }
            
            return wrkstr;
        }

        /// <summary>
        /// Loads one table from a link database into the project under a project-side name that
        /// must not be in use yet. Exactly one main database must be loaded. Errors are left in
        /// Project.ProjErr, since the method returns nothing.
        /// </summary>
        public void LoadLinkTable(string sLinkDBID, string sTableName, string sProjTableName)
        {
            if (DBCnt != 1)
            {
                Project.ProjErr = "Database not loaded.";
                return;
            }

            if(string.IsNullOrEmpty(sTableName))
            {
                Project.ProjErr = "Table name is empty.";
                return;
            }

            if(string.IsNullOrEmpty(sProjTableName))
            {
                Project.ProjErr = "Project table name is empty.";
                return;
            }

            if (Project.DB.TableExist(sProjTableName))
            {
                Project.ProjErr = "Table '" + sProjTableName + "' already exists.";
                return;
            }

            //get linkdb & path
            if(Project.LinkDBExist(sLinkDBID))
            {
                AGPLinkDatabase link = Project.LinkDBItem(sLinkDBID);

                // LoadDb runs with the link database's connection and SSL settings. It is given
                // both the remote table name and the project name, so the table is added to
                // Project.DB under sProjTableName.
                int ret = Project.DB.LoadDb(link.DBName, link.DBType, link.DBPath, link.DBPhyPath, link.DBUseServerMapPath, link.DBConnstr, link.DBSchema,
                                             link.DBHost, link.DBPort, link.DBUID, link.DBPwd, link.DBSID, link.DBConnectionMethod, link.DBURL, link.DBEncoding,
                                             sTableName, sProjTableName, link.DBSslCaCert, link.DBSslCert, link.DBSslCipherList, link.DBSslKey, link.DBSslMode);
                // A result of 0 alone is not trusted: the table must also now exist in the project
                // before it is tagged.
                if(ret == 0)
                {
                    if(Project.DB.TableExist(sProjTableName))
                    {
                        AGPTable tbl = Project.DB.TableItem(sProjTableName);
                        // These tags tie the table to its source. SyncLinkDB uses them to find the
                        // tables to reload, and UnloadLinkDB uses them to find the tables to
                        // delete.
                        tbl.LinkDBID = sLinkDBID;
                        tbl.LinkTableName = sTableName;

                        SyncMenu();
                        Project.ProjErr = string.Empty;
                    }
                    else
                    {
                        if(string.IsNullOrEmpty(Project.ProjErr))
                            Project.ProjErr = "Load link table '" + sTableName + "' (dbid: '" + sLinkDBID + "') failed.";
                    }
                }
                else
                {
                    if(string.IsNullOrEmpty(Project.ProjErr))
                        Project.ProjErr = "Load link table '" + sTableName + "' (dbid: '" + sLinkDBID + "') failed.";
                }
            }
            else
            {
                Project.ProjErr = "Link database '" + sLinkDBID + "' not found.";
            }
        }

        /// <summary>
        /// Adds a calculated field whose value is an SQL expression. The SQL is first probed as
        /// given, then once more wrapped in parentheses. The field is kept only if a probe returns
        /// its column attributes. Returns true on success.
        /// </summary>
        public bool LoadCustomField(string sTableName, string sFieldName, string sSQL)
        {
            if (DBCnt != 1)
            {
                Project.ProjErr = "Database not loaded.";
                return false;
            }

            if (string.IsNullOrEmpty(sTableName) || string.IsNullOrEmpty(sFieldName))
            {
                Project.ProjErr = "Table/field name is empty.";
                return false;
            }

            if (!Project.DB.TableExist(sTableName))
            {
                Project.ProjErr = "Table '" + sTableName + "' not exists.";
                return false;
            }

            AGPTable tbl = Project.DB.TableItem(sTableName);
            if(tbl.FieldExist(sFieldName))
            {
                Project.ProjErr = "Field '" + sFieldName + "' already exists.";
                return false;
            }

            // Cleared so that, after a failure, an empty ProjErr shows that no lower call set its
            // own message and the generic one can be used.
            Project.ProjErr = string.Empty;
            if (tbl.AddField(sFieldName))
            {
                AGPField fld = tbl.FieldItem(sFieldName);
                fld.FldSQL = sSQL;
                fld.FldIsCustom = true;

                // Default settings are loaded only after the probe has filled in the type and
                // size, since the defaults may depend on them.
                if(LoadCustomFieldAttr(fld, sTableName, sFieldName, sSQL))
                {
                    fld.FldSupport = true;
                    fld.LoadFldDefault();
                    Project.DB.SetTableItem(tbl.TblName);
                    Project.ProjErr = string.Empty;

                    return true;
                }

                //try with wrapped parenthesis
                string strSql = "(" + sSQL + ")";
                fld.FldSQL = strSql;
                if (LoadCustomFieldAttr(fld, sTableName, sFieldName, strSql))
                {
                    fld.FldSupport = true;
                    fld.LoadFldDefault();
                    Project.DB.SetTableItem(tbl.TblName);
                    Project.ProjErr = string.Empty;

                    return true;
                }
                else
                {
                    // Both probes failed, so the field added above is removed again. The table is
                    // not left holding a field without a known type.
                    tbl.DeleteField(sFieldName);
                    if(string.IsNullOrEmpty(Project.ProjErr))
                        Project.ProjErr = "Invalid custom field SQL: '" + sSQL + "'.";
                }
            }
            else
            {
                if (string.IsNullOrEmpty(Project.ProjErr))
                    Project.ProjErr = "Add custom field '" + sFieldName + "' failed.";
            }
            
            return false;
        }

        /// <summary>
        /// Works out the type, size and quoting of a custom field by running its SQL against the
        /// table's own source and reading the column metadata. Only on success are those attributes
        /// copied onto Fld. Returns false and leaves Fld untouched when the table or field is
        /// missing or the probe fails.
        /// </summary>
        private bool LoadCustomFieldAttr(AGPField Fld, string sTableName, string sFieldName, string sSQL)
        {
            if (DBCnt != 1)
                return false;

            if (!Project.DB.TableExist(sTableName))
                return false;

            AGPTable tbl = Project.DB.TableItem(sTableName);
            if (!tbl.FieldExist(sFieldName) || Fld == null)
                return false;

            string quoteS = Project.DB.DBQuoteS;
            string quoteE = Project.DB.DBQuoteE;
            AGPLinkDatabase ldb = null;


            // A link table is queried through its link database, so that database's quote
            // characters are used instead of the main database's.
            if (tbl.TblType == "LINKTABLE")
            {
                ldb = Project.LinkDBItem(tbl.LinkDBID);
                quoteS = ldb.DBQuoteS;
                quoteE = ldb.DBQuoteE;
            }

            // Name under which the probe result is stored in the throwaway AGPDatabase and then
            // looked up.
            string tblName = "TEMP";

            string tblSql = string.Empty;
            if (tbl.TblType == "CUSTOMVIEW")
            {
                // A custom view has no physical table, so its SQL becomes a derived table. The
                // EW_TMP_TABLE alias is there because many engines need a name on a subquery in
                // FROM.
                tblSql = "(" + tbl.TblCustomSQL + ") EW_TMP_TABLE";
            }
            else
            {
                // A link table is queried under its name in the link database.
                tblSql = AGPVars.QuotedName(ldb != null ? tbl.LinkTableName : tbl.TblName, quoteS, quoteE);
                if (!string.IsNullOrEmpty(tbl.TblSchema))
                    tblSql = AGPVars.QuotedName(tbl.TblSchema, quoteS, quoteE) + "." + tblSql;
            }

            // An empty expression is replaced by an empty string literal, so the SELECT is still
            // valid.
            if (string.IsNullOrEmpty(sSQL))
                sSQL = "''";

            // Example: field Total, SQL "Price*Qty", table Orders in schema dbo gives SELECT
            // Price*Qty AS <quoted Total> FROM <quoted dbo>.<quoted Orders>, followed by the
            // row-limiting clause below.
            tblSql = "SELECT " + sSQL + " AS " + AGPVars.QuotedName(sFieldName, quoteS, quoteE) + " FROM " + tblSql;

            // The clause is picked by the type of the database the probe runs on, the link
            // database for a link table. WHERE 0=1 returns no rows but still describes the
            // columns; SQLite gets LIMIT 1 instead.
            if ((ldb != null ? ldb.DBType : Project.DB.DBType)?.ToUpperInvariant() == "SQLITE")
                tblSql += " LIMIT 1";
            else
                tblSql += " WHERE 0=1";

            // A separate AGPDatabase is used, so the probe table never appears in the project's
            // own table list.
            AGPDatabase agpdb = new AGPDatabase();
            int ret = 0;
            if (tbl.TblType == "LINKTABLE")
            {
                ret = agpdb.LoadCustomView(ldb.DBName, ldb.DBType, ldb.DBPath, ldb.DBPhyPath, ldb.DBUseServerMapPath, ldb.DBConnstr, ldb.DBSchema,
                                            ldb.DBHost, ldb.DBPort, ldb.DBUID, ldb.DBPwd, ldb.DBSID, ldb.DBConnectionMethod, ldb.DBURL, ldb.DBEncoding,
                                            ldb.DBSslCaCert, ldb.DBSslCert, ldb.DBSslCipherList, ldb.DBSslKey, ldb.DBSslMode,
                                            tblName, tblSql);
            }
            else
            {
                ret = agpdb.LoadCustomView(Project.DB.DBName, Project.DB.DBType, Project.DB.DBPath, Project.DB.DBPhyPath, Project.DB.DBUseServerMapPath, Project.DB.DBConnstr, Project.DB.DBSchema,
                                            Project.DB.DBHost, Project.DB.DBPort, Project.DB.DBUID, Project.DB.DBPwd, Project.DB.DBSID, Project.DB.DBConnectionMethod, Project.DB.DBURL, Project.DB.DBEncoding,
                                            Project.DB.DBSslCaCert, Project.DB.DBSslCert, Project.DB.DBSslCipherList, Project.DB.DBSslKey, Project.DB.DBSslMode,
                                            tblName, tblSql);
            }

            // ret is set to 1 when the probe ran but the expected table or column is missing. The
            // final ret == 0 check therefore means "attributes copied".
            if (ret == 0)
            {
                if(agpdb.TableExist(tblName))
                {
                    AGPTable agpdbtbl = agpdb.TableItem(tblName);
                    if(agpdbtbl.FieldExist(sFieldName))
                    {
                        AGPField fldTmp = agpdbtbl.FieldItem(sFieldName);
                        //copy the db attributes
                        Fld.FldType = fldTmp.FldType;
                        Fld.FldTypeName = fldTmp.FldTypeName;
                        Fld.NativeDataType = fldTmp.NativeDataType;
                        Fld.FldAttribute = fldTmp.FldAttribute;

                        //ensure
                        Fld.FldAttribute = Fld.FldAttribute | 4L | 8L;

                        //update length only if changed to ensure edit text mask remains the same
                        if (Fld.FldSize != fldTmp.FldSize)
                        {
                            Fld.FldSize = fldTmp.FldSize;
                            Fld.FldTagMaxLength = Fld.FldSize;
                        }

                        Fld.FldZeroLen = fldTmp.FldZeroLen;
                        Fld.FldQuoteS = fldTmp.FldQuoteS;
                        Fld.FldQuoteE = fldTmp.FldQuoteE;
                        Project.ProjErr = string.Empty;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(Project.ProjErr))
                            Project.ProjErr = "Load custom field failed. Table " + tblName + " field " + sFieldName + " not found.";
                        ret = 1;
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(Project.ProjErr))
                        Project.ProjErr = "Load custom field failed. Table " + tblName + " not found.";
                    ret = 1;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(Project.ProjErr))
                    Project.ProjErr = "Load custom field failed.";
            }

            agpdb = null;
            return ret == 0;
        }

        /// <summary>
        /// Replaces the SQL of an existing custom field, probing it as given and then in
        /// parentheses, as LoadCustomField does. Unlike that method, it never deletes the field
        /// when both probes fail; it only returns false.
        /// </summary>
        public bool ChangeCustomField(string sTableName, string sFieldName, string sSQL)
        {
            if(DBCnt != 1)
            {
                Project.ProjErr = "Database not loaded.";
                return false;
            }

            if (string.IsNullOrEmpty(sTableName) || string.IsNullOrEmpty(sFieldName))
            {
                Project.ProjErr = "Table/field name is empty.";
                return false;
            }

            if (!Project.DB.TableExist(sTableName))
            {
                Project.ProjErr = "Table '" + sTableName + "' not exists.";
                return false;
            }

            AGPTable tbl = Project.DB.TableItem(sTableName);
            if (!tbl.FieldExist(sFieldName))
            {
                Project.ProjErr = "Field '" + sFieldName + "' not exists.";
                return false;
            }

            AGPField fld = tbl.FieldItem(sFieldName);
            // Only fields created as custom may have their SQL replaced. Fields read from the
            // database schema are refused.
            if(!fld.FldIsCustom)
            {
                Project.ProjErr = "Field '" + sFieldName + "' is not a custom field.";
                return false;
            }

            if(LoadCustomFieldAttr(fld, sTableName, sFieldName, sSQL))
            {
                // FldSQL is set only after the probe succeeds, so a failed first attempt does not
                // change the stored SQL.
                fld.FldSQL = sSQL;
                fld.LoadFldDefault();
                Project.ProjErr = string.Empty;
                Project.DB.SetTableItem(tbl.TblName);
                return true;
            }

            //test for wrapped sql
            string strsql = "(" + sSQL + ")";
            if(LoadCustomFieldAttr(fld, sTableName, sFieldName, strsql))
            {
                fld.FldSQL = strsql;
                fld.LoadFldDefault();
                Project.ProjErr = string.Empty;
                Project.DB.SetTableItem(tbl.TblName);
                return true;
            }

            if(string.IsNullOrEmpty(Project.ProjErr))
                Project.ProjErr = "Invalid custom field SQL: '" + sSQL + "'.";
            return false;
        }

        /// <summary>
        /// Removes a custom field from a table. Fields that came from the database schema are
        /// refused, so this cannot delete real columns.
        /// </summary>
        public bool UnloadCustomField(string sTableName, string sFieldName)
        {
            if (DBCnt != 1)
            {
                Project.ProjErr = "Database not loaded.";
                return false;
            }

            if (string.IsNullOrEmpty(sTableName) || string.IsNullOrEmpty(sFieldName))
            {
                Project.ProjErr = "Table/field name is empty.";
                return false;
            }

            if (!Project.DB.TableExist(sTableName))
            {
                Project.ProjErr = "Table '" + sTableName + "' not exists.";
                return false;
            }

            AGPTable tbl = Project.DB.TableItem(sTableName);
            if (!tbl.FieldExist(sFieldName))
            {
                Project.ProjErr = "Field '" + sFieldName + "' not exists.";
                return false;
            }

            AGPField fld = tbl.FieldItem(sFieldName);
            if (!fld.FldIsCustom)
            {
                Project.ProjErr = "Field '" + sFieldName + "' is not a custom field.";
                return false;
            }

            if(tbl.DeleteField(sFieldName))
            {
                Project.ProjErr = string.Empty;
                return true;
            }

            if(string.IsNullOrEmpty(Project.ProjErr))
                Project.ProjErr = "remove custom field '" + sFieldName + "' failed.";
            return false;
        }

        /// <summary>
        /// Loads a table's definition from the main database. When the table is not in the project
        /// yet, an empty entry is added first, and it is then filled by LoadDb. A table that is
        /// already loaded is refused with an error.
        /// </summary>
        public void LoadTable( string sTableName)
        {
            if (DBCnt != 1)
            {
                Project.ProjErr = "Database not loaded.";
                return;
            }

            //get table
            AGPTable tbl = Project.DB.TableItem(sTableName);
        
            // TableItem gives null for an unknown name. The new entry starts as neither loaded nor
            // generated until LoadDb fills it.
            if(tbl == null)
            {
                if(Project.DB.AddTable(sTableName))
                {
                    tbl = Project.DB.TableItem( sTableName);
                    tbl.TblGen = false;
                    tbl.TblLoaded = false;
                }
                else
                {
                    Project.ProjErr = "Table '" + sTableName + "' cannot be added.";
                    return;
                }
            }

            if(tbl.TblLoaded)
            {
                Project.ProjErr = "Table '" + sTableName + "' already loaded.";
                return;
            }

            // Lets pending window messages run so the UI stays current before the blocking load
            // and the status window.
            Application.DoEvents();
            string wrkstr = "Loading " + sTableName;
            AGPVars.STATUS.ShowStatus2(WindowHandle2, wrkstr);
            AGPVars.STATUS.DispStatus("Please wait...");

            // An empty project table name is passed, so LoadDb keeps the table under its own name,
            // unlike the link-table load.
            int ret = Project.DB.LoadDb(Project.DB.DBName, Project.DB.DBType, Project.DB.DBPath, Project.DB.DBPhyPath, Project.DB.DBUseServerMapPath, Project.DB.DBConnstr, Project.DB.DBSchema,
                                        Project.DB.DBHost, Project.DB.DBPort, Project.DB.DBUID, Project.DB.DBPwd, Project.DB.DBSID, Project.DB.DBConnectionMethod, Project.DB.DBURL, Project.DB.DBEncoding,
                                        sTableName, string.Empty, Project.DB.DBSslCaCert, Project.DB.DBSslCert, Project.DB.DBSslCipherList, Project.DB.DBSslKey, Project.DB.DBSslMode);

            // The status window is closed before the result is checked, so it also closes when the
            // load fails.
            AGPVars.STATUS.CloseStatus();
            if(ret != 0)
            {
                if(string.IsNullOrEmpty(Project.ProjErr))
                    Project.ProjErr = "Load Database failed.";
                return;
            }

            SyncMenu();
            Project.ProjErr = string.Empty;
        }

        /// <summary>
        /// Drops a loaded table's fields but keeps its entry, marked as not loaded and not
        /// generated. LoadTable can then load it again, because it accepts an existing entry that
        /// is not loaded.
        /// </summary>
        public void UnLoadTable(string sTableName)
        {
            if (DBCnt != 1)
            {
                Project.ProjErr = "database not loaded.";
                return;
            }

            //get table
            AGPTable tbl = Project.DB.TableItem(sTableName);
            if(tbl == null)
            {
                Project.ProjErr = "Table " + sTableName + " not found.";
                return;
            }

            if(!tbl.TblLoaded)
            {
                Project.ProjErr = "Table '" + sTableName + "' not loaded.";
                return;
            }

            //unload
            tbl._Fields.Clear();
            tbl.TblLoaded = false;
            tbl.TblGen = false;

            SyncMenu();
            Project.ProjErr = string.Empty;
        }

        /// <summary>
        /// Connects at server level and returns the database names the SQL helper reports. On error
        /// it returns an empty string and puts the message in Project.ProjErr. It never touches
        /// Project.DB.
        /// </summary>
        public string LoadDatabaseNames(string sDbType, string sHost, string sPort, string sUID, string sPwd, string sSID, string sMethod, string sUrl, string sEncoding,
                                        string sSslCaCert = "", string sSslCert = "", string sSslCipherList = "", string sSslKey = "", string sSslMode = "")
        {
            Project.ProjErr = string.Empty;

            try
            {
                // AGPVars.EWSQL is one shared instance. SSL values below are set only when given,
                // so empty arguments leave whatever values an earlier call set on it.
                pridario.ewSQL _cewSQL = AGPVars.EWSQL;

                _cewSQL.License = "YOUR_LICENSE_KEY";
                // A connection-string setup is reached through ODBC. Every other type is passed
                // through unchanged.
                string stype = sDbType.ToUpperInvariant() == "CONNECTIONSTRING" ? "ODBC" : sDbType;
                _cewSQL.ServerType = stype;
                _cewSQL.RegPath = "Software\\" + common.ProperPathName(AGPVars.ProductName) + "\\" + AGPVars.ProductVersion + "\\Settings";

                if (!string.IsNullOrEmpty(sSslCaCert))
                    _cewSQL.SsLCaCert = sSslCaCert;

                if (!string.IsNullOrEmpty(sSslCert))
                    _cewSQL.SslCert = sSslCert;

                if (!string.IsNullOrEmpty(sSslCipherList))
                    _cewSQL.SslCipherList = sSslCipherList;

                if (!string.IsNullOrEmpty(sSslKey))
                    _cewSQL.SslKey = sSslKey;

                if (!string.IsNullOrEmpty(sSslMode))
                    _cewSQL.SslMode = sSslMode;

                string sQuoteChr = AGPVars.QuoteChr(sDbType, sMethod);
                // A quote character of "NA" means the type has none, and it is passed as empty.
                string quoteChr = sQuoteChr == "NA" ? string.Empty : sQuoteChr;

                int iport = 0;
                // A port that is empty or not numeric stays 0.
                int.TryParse(sPort, out iport);

                // The database name is empty on purpose: the connection goes to the server only,
                // to list its databases.
                _cewSQL.LoadDb(sHost, string.Empty, sUID, sPwd, iport,
                                     sMethod, sUrl, sEncoding, quoteChr);

                // The helper's error text is copied even after a successful call; an empty text
                // leaves ProjErr clear.
                Project.ProjErr = _cewSQL.Error;
                string ret = _cewSQL.DatabaseNames;

                _cewSQL.UnLoadDb();

                return ret;
            }
            catch (Exception ex)
            {
                Project.ProjErr = ex.Message;
            }

            return string.Empty;
        }

        /// <summary>
        /// Loads the main project database when none is loaded yet. Only mysql and postgresql are
        /// accepted, in any letter case. Any other type returns at once without setting ProjErr. A
        /// database name is required.
        /// </summary>
        public void LoadDBMySQL(string sDbName, string sDbType, string sHost, string sPort, string sUID,
                                        string sPwd, string sSID, string sMethod, string sUrl, string sEncoding)
        {
            if(DBCnt != 0)
            {
                Project.ProjErr = "Database already loaded.";
                return;
            }

            switch (sDbType.ToLowerInvariant())
            {
                case "mysql":
                case "postgresql":
                    if (string.IsNullOrEmpty(sDbName))
                    {
                        Project.ProjErr = "Invalid DBName specified.";
                        return;
                    }
                    break;
                default:
                    return;
            }

            //load the table
            Application.DoEvents();

            string dbid = "DB";

            //set the Database
            Project.DB.DBID = dbid;
            Project.DB.DBName = sDbName;
            Project.DB.DBType = sDbType;
            Project.XMLEncoding = sEncoding;

            // All seven trailing SSL and related arguments are empty, so this path never passes
            // SSL settings.
            int ret = Project.DB.LoadewDB(sHost, sDbName, sDbType, sUID, sPwd, sPort, sSID, sMethod, sUrl, sEncoding,
                                                    string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, 
                                                    string.Empty, string.Empty);
            if(ret != 0)
            {
                // On failure only the id and name are reset. The type and XML encoding stay as set
                // above.
                Project.DB.DBID = "";
                Project.DB.DBName = "";

                if(string.IsNullOrEmpty(Project.ProjErr))
                    Project.ProjErr = "Load Database failed.";
                return;
            }

            SyncMenu();
            Project.ProjErr = string.Empty;
        }

        /// <summary>
        /// Builds a project table from a custom SELECT statement on the main database. The name
        /// must not be in use yet. When asked, settings are copied from each source column the view
        /// selects.
        /// </summary>
        public void LoadCustomView(string sTableName, string sSQL, bool bCopyFields)
        {
            if (DBCnt == 0)
            {
                Project.ProjErr = "Database not loaded.";
                return;
            }

            //check table if exists
            if (Project.DB.TableExist(sTableName) )
            {
                Project.ProjErr = "Table/View " + sTableName + " already exists.";
                return;
            }

            //load the table
            string wrkstr = "Loading " + sTableName;
            AGPVars.STATUS.ShowStatus2(WindowHandle2, wrkstr);
            AGPVars.STATUS.DispStatus("Please wait...");
            Application.DoEvents();

            int ret = Project.DB.LoadCustomView(Project.DB.DBName, Project.DB.DBType, Project.DB.DBPath, Project.DB.DBPhyPath, Project.DB.DBUseServerMapPath, Project.DB.DBConnstr, Project.DB.DBSchema,
                                                Project.DB.DBHost, Project.DB.DBPort, Project.DB.DBUID, Project.DB.DBPwd, Project.DB.DBSID, Project.DB.DBConnectionMethod, Project.DB.DBURL, Project.DB.DBEncoding,
                                                Project.DB.DBSslCaCert, Project.DB.DBSslCert, Project.DB.DBSslCipherList, Project.DB.DBSslKey, Project.DB.DBSslMode,
                                                sTableName, sSQL);
            AGPVars.STATUS.CloseStatus();

            if (ret == 0)
            {
                AGPTable tbl = Project.DB.TableItem(sTableName);

                //handle unnamed fields
                foreach (AGPField fld in tbl._Fields)
                {
                    if (!string.IsNullOrEmpty(fld.FldSourceName) && (string.IsNullOrEmpty(fld.FldSourceTable) || string.IsNullOrEmpty(fld.FldSourceField)))
                        LoadSourceNames(tbl.TblName, fld.FldName);
                }

                if (bCopyFields)
                {
                    foreach (AGPField fld in tbl._Fields)
                    {
                        if (!string.IsNullOrEmpty(fld.FldSourceTable) && !string.IsNullOrEmpty(fld.FldSourceField))
                        {
                            // Settings are copied from the source column to the view field of the
                            // same position, with phrases not copied.
                            _CopyFieldSettings(fld.FldSourceTable, fld.FldSourceField, tbl.TblName, fld.FldName, true, false);
                        }
                    }
                }

                SyncMenu();
                Project.ProjErr = string.Empty;
                return;
            }
            
            if (string.IsNullOrEmpty(Project.ProjErr))
                Project.ProjErr = "Load custom view failed.";
        }
        
        /// <summary>
        /// Loads a database view as a table through LoadTable and marks it VIEW when it has no type
        /// yet. When bCopyFields is set, the view's SQL is used to trace each field back to its
        /// source column and copy that column's settings.
        /// </summary>
        public void LoadView(string sViewName, string sSQL, bool bCopyFields)
        {
            if(DBCnt == 0)
            {
                Project.ProjErr = "Database not loaded.";
                return;
            }

            LoadTable(sViewName);
            // LoadTable clears ProjErr on success. Any text left here means it failed, including
            // when the view was already loaded.
            if (!string.IsNullOrEmpty(Project.ProjErr))
                return;

            if (Project.DB.TableExist(sViewName))
            {
                AGPTable tbl = Project.DB.TableItem(sViewName);
                if (string.IsNullOrEmpty(tbl.TblType))
                    tbl.TblType = "VIEW";

                if (bCopyFields)
                {
                    // The SQL is briefly treated as custom SQL, so ParseCustomSql can fill in each
                    // field's source table and field.
                    tbl.TblSQL = sSQL;
                    tbl.TblCustomSQL = sSQL;
                    tbl.ParseCustomSql();

                    foreach (AGPField fld in tbl._Fields)
                    {
                        if (!string.IsNullOrEmpty(fld.FldSourceTable) && !string.IsNullOrEmpty(fld.FldSourceField))
                        {
                            _CopyFieldSettings(fld.FldSourceTable, fld.FldSourceField, tbl.TblName, fld.FldName, true, false);
                        }

                        // The source links are cleared and TblCustomSQL is reset after copying, so
                        // the table does not keep custom-view data.
                        fld.FldAlias = false;
                        fld.FldSourceName = string.Empty;
                        fld.FldSourceTable = string.Empty;
                        fld.FldSourceField = string.Empty;
                    }
                    tbl.TblCustomSQL = string.Empty;
                }
            }
        }

        /// <summary>
        /// Turns a custom view into a real database view named TargetName, which must already exist
        /// with exactly the same field names. Matching fields take the view's schema attributes,
        /// the table takes the view's type and drops its custom SQL, and it is renamed when the
        /// names differ. Returns false without setting ProjErr when a name is empty or the source
        /// is missing.
        /// </summary>
        public bool ChangeCustomViewToView(string SourceName, string TargetName)
        {
            if (string.IsNullOrEmpty(SourceName) || string.IsNullOrEmpty(TargetName))
                return false;

            if (!Project.DB.TableExist(SourceName))
                return false;

            AGPTable tbl = Project.DB.TableItem(SourceName);
            if (tbl.TblType != "CUSTOMVIEW")
            {
                Project.ProjErr = "Source table is not a custom view.";
                return false;
            }
            if(!string.IsNullOrEmpty(tbl.TblCustomError))
            {
                Project.ProjErr = "Custom view has error.";
                return false;
            }

            // The target's schema is loaded into Project.CustomViewSchema. Every exit after this
            // point sets it back to null.
            Project.CustomViewSchema = new AGPDatabase();
            Project.CustomViewSchema.DBLoadSchema = true;
            int ret = Project.CustomViewSchema.LoadDb(Project.DB.DBName, Project.DB.DBType, Project.DB.DBPath, Project.DB.DBPhyPath, Project.DB.DBUseServerMapPath, Project.DB.DBConnstr, Project.DB.DBSchema,
                                                        Project.DB.DBHost, Project.DB.DBPort, Project.DB.DBUID, Project.DB.DBPwd, Project.DB.DBSID, Project.DB.DBConnectionMethod, Project.DB.DBURL, Project.DB.DBEncoding,
                                                        TargetName, string.Empty,
                                                        Project.DB.DBSslCaCert, Project.DB.DBSslCert, Project.DB.DBSslCipherList, Project.DB.DBSslKey, Project.DB.DBSslMode);
            // Only one table may be loaded for the target name; zero or several counts as failure.
            if(!(ret == 0 && Project.CustomViewSchema.TableCount == 1))
            {
                Project.CustomViewSchema = null;
                Project.ProjErr = "Load view failed.";
                return false;
            }

            AGPTable tblSchema = Project.CustomViewSchema.TableItem(1);
            // Equal field counts plus every schema field existing in the custom view mean both
            // sides have the same set of field names.
            if(tbl.FieldCount != tblSchema.FieldCount)
            {
                Project.CustomViewSchema = null;
                Project.ProjErr = "Fields mismatched.";
                return false;
            }

            foreach(AGPField fld in tblSchema._Fields)
            {
                if(!tbl.FieldExist(fld.FldName))
                {
                    Project.CustomViewSchema = null;
                    Project.ProjErr = "Fields mismatched.";
                    return false;
                }
            }

            foreach (AGPField fld in tblSchema._Fields)
            {
                if(tbl.FieldExist(fld.FldName))
                {
                    AGPField fl = tbl.FieldItem(fld.FldName);
                    // Schema attributes are copied into the custom view's own field object,
                    // keeping the rest of its settings. Source links are then cleared, since a
                    // plain view has none.
                    CopyFieldSchema(fld, ref fl, false);

                    fl.FldAlias = false;
                    fl.FldSourceName = string.Empty;
                    fl.FldSourceTable = string.Empty;
                    fl.FldSourceField = string.Empty;
                }
            }

            tbl.TblType = tblSchema.TblType;
            tbl.TblCustomSQL = string.Empty;

            Project.CustomViewSchema = null;

            if(TargetName != SourceName)
            {
                // The rename happens last, after all field and type changes were made under the
                // source name.
                Project.DB.ChangeTable(SourceName, TargetName);
            }
            
            return true;
        }

        /// <summary>
        /// Public entry point that always copies phrases. Copying master/detail links is left to
        /// the caller.
        /// </summary>
        public bool CopyTableSettings(string SourceTable, string TargetTable, bool CopyMasterDetails)
        {
            return _CopyTableSettings(SourceTable, TargetTable, true, CopyMasterDetails);
        }

        /// <summary>
        /// Copies table-level properties, every field's settings and, on request, phrases and
        /// master/detail links from one existing table to another. Returns false only when either
        /// table is missing.
        /// </summary>
        private bool _CopyTableSettings(string SourceTable, string TargetTable, bool CopyPhrase = false, bool CopyMasterDetail = false)
        {
            if (!Project.DB.TableExist(SourceTable))
                return false;

            AGPTable tbl = Project.DB.TableItem(SourceTable);
            if (!Project.DB.TableExist(TargetTable))
                return false;

            AGPTable tgtTable = Project.DB.TableItem(TargetTable);

            //copy table
            if(CopyMasterDetail)
            {
                _CopyMasterDetails(tbl, tgtTable);
            }

            // Every public property is copied through reflection, except names in
            // TableSyncExceptionList and properties ending in "_Serialized". A target property
            // that is missing or read-only is skipped. A null source value is skipped too, so the
            // target keeps its own value.
            PropertyInfo[] props = tbl.GetType().GetProperties();
            foreach (PropertyInfo prop in props)
            {
                if (!AGPVars.TableSyncExceptionList.Contains(prop.Name) && !prop.Name.EndsWith("_Serialized"))
                {
                    PropertyInfo tgtProp = tgtTable.GetType().GetProperty(prop.Name);
                    if(tgtProp != null && tgtProp.CanWrite)
                    {
                        object val = prop.GetValue(tbl, null);
                        if (val != null)
                            tgtProp.SetValue(tgtTable, val, null);
                    }
                }
            }

            //copy fields
            foreach (AGPField fld in tbl._Fields)
                _CopyFieldSettings(SourceTable, fld.FldName, TargetTable, fld.FldName, true, CopyPhrase);

            //copy phrases
            if(CopyPhrase)
            {
                // Matching phrases are collected first and appended afterwards, so
                // Project.TablePhrases is not changed while it is enumerated. Empty phrases are
                // not copied.
                List<AGPLanguage.AGTablePhrase> tmpphr = new List<AGPLanguage.AGTablePhrase>();
                foreach (AGPLanguage.AGTablePhrase phr in Project.TablePhrases)
                {
                    if(!string.IsNullOrEmpty(phr.Phrase) && phr.TableName == SourceTable)
                    {
                        AGPLanguage.AGTablePhrase add = new AGPLanguage.AGTablePhrase();
                        add.LanguageId = phr.LanguageId;
                        add.TableName = TargetTable;
                        add.TableAttribute = phr.TableAttribute;
                        add.Phrase = phr.Phrase;
                        tmpphr.Add(add);
                    }
                }
                Project.TablePhrases.AddRange(tmpphr);
            }

            return true;
        }

        /// <summary>
        /// Gives the target table the master/detail links the source has, in the same role. When
        /// the source is master of D, the target becomes master of D. When the source is the detail
        /// of M, M becomes master of the target. Pairs that already exist are skipped, so a second
        /// run adds nothing.
        /// </summary>
        private bool _CopyMasterDetails(AGPTable SourceTable, AGPTable TargetTable)
        {
            List<AGPMasterDetail> mds = Project.MasterDetails.FindAll(
                md => md.MasterTable == SourceTable.TblName || md.DetailTable == SourceTable.TblName);

            foreach (AGPMasterDetail md in mds)
            {
                // A link from the source to itself matches both branches. Example: source S with
                // S→S and target T adds T→S here and S→T below.
                if (md.MasterTable == SourceTable.TblName)
                {
                    if(!Project.MasterDetailExist(TargetTable.TblName, md.DetailTable))
                    {
                        if(Project.AddMasterDetail(TargetTable.TblName, md.DetailTable))
                        {
                            AGPMasterDetail mdn = Project.MasterDetailItem(TargetTable.TblName, md.DetailTable);
                            _CopyMasterDetail(md, mdn);
                        }
                    }
                }

                if (md.DetailTable == SourceTable.TblName)
                {
                    if(!Project.MasterDetailExist(md.MasterTable, TargetTable.TblName))
                    {
                        if(Project.AddMasterDetail(md.MasterTable, TargetTable.TblName))
                        {
                            AGPMasterDetail mdn = Project.MasterDetailItem(md.MasterTable, TargetTable.TblName);
                            _CopyMasterDetail(md, mdn);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Copies the cascade and integrity flags and adds every field relation from mdo to mdn.
        /// Relations mdn already has are not removed.
        /// </summary>
        private bool _CopyMasterDetail(AGPMasterDetail mdo, AGPMasterDetail mdn)
        {
            mdn.CascadeDelete = mdo.CascadeDelete;
            mdn.CascadeUpdate = mdo.CascadeUpdate;
            mdn.EnforceReferentialIntegrity = mdo.EnforceReferentialIntegrity;

            //copy relations
            foreach (AGPRelation rel in mdo.Relations)
            {
                mdn.AddRelation(rel.MasterField, rel.DetailField);
            }
            
            return true;
        }

        /// <summary>
        /// Public entry point that always passes true for both trailing flags of
        /// _CopyFieldSettings. The last flag is the one the table copy uses to control phrase
        /// copying.
        /// </summary>
        public bool CopyFieldSettings(string SourceTable, string SourceField, string TargetTable, string TargetField)
        {
            return _CopyFieldSettings(SourceTable, SourceField, TargetTable, TargetField, true, true);
        }

    }

}
