/*
 * Drives one generation run for the loaded project within the ProjectGenerator class. Loading
 * deserializes the project XML and routes unknown attributes into property bags. Settings move
 * between the registry, a platform XML file and the project object by matching value names to
 * property names through reflection. GenScript is the main path: it checks the database, template
 * folder, extension caches and template version, writes one JSON per module extension and then the
 * main JSON, and calls GenerateScript. SetupNodeJsScript and the syscode helpers build the Node.js
 * lines that require that JSON, and RunTempScript runs node on the cached JSON.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Data;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.Linq;
using LibGit2Sharp;
using Esprima;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace EW
{
	public partial class ProjectGenerator
	{
		/// <summary>
		/// Returns 0 when there is no remote URL, when the stored URL already parses as absolute
		/// http or https, or when checkKey is false. With checkKey set and an unreadable URL, it
		/// prompts for a key and stores it, then decrypts the URL with it. It returns 1 if the
		/// decrypted text is a valid http or https URL. Otherwise it puts the previous key back and
		/// returns -1. The decrypted URL is only tested and is not written back to the project.
		/// </summary>
		private int CheckGitRemoteUrl(bool checkKey)
		{
			int res = 0;
			if (!string.IsNullOrEmpty(Project.GitRemoteUrl))
			{
				velriRio.Progress prog = AGPVars.EWPROG;
				string teamEncryptionKey = common.GetTeamEncryptionKey();
				// Without checkKey, a missing key is requested once and saved, so later decryption
				// through common has a key to use.
				if (!checkKey && string.IsNullOrEmpty(teamEncryptionKey))
				{
					teamEncryptionKey = prog.Prompt("Team Encryption Key", "Please set Team Encryption Key for project", "");
					common.SetTeamEncryptionKey(teamEncryptionKey);
				}
				string origKey = teamEncryptionKey;

				string url = Project.GitRemoteUrl;
				Uri uri;
				bool valid = (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps));
				if (!valid && checkKey)
				{
					teamEncryptionKey = prog.Prompt("Team Encryption Key", "Please enter valid Team Encryption Key", "");
					common.SetTeamEncryptionKey(teamEncryptionKey);
					url = common.DecryptField(url);
					if (!string.IsNullOrEmpty(url))
						valid = (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps));
					if (!valid)
					{
						// Restoring origKey keeps a wrong entry from replacing a key that was
						// stored earlier.
						common.SetTeamEncryptionKey(origKey);
						res = -1;
					}
					else
					{
						res = 1;
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Recomputes the compatibility flag for the main database and for every linked database.
		/// All flags are reset to false first, so a flag can only become true through a table
		/// scanned in this run. Once one table sets a flag, later tables for that database are not
		/// scanned.
		/// </summary>
		private void SetDBDataTypeCompat()
		{
			bool bSqlServer = true;
			bool bCompat = false;
			// default
			Project.DB.DBDataTypeCompat = false;
			// temp clear all to false
			foreach (AGPLinkDatabase Db in Project.LinkDBs)
			{
				Db.DBDataTypeCompat = false;
			}
			// check each table
			foreach (AGPTable Tbl in Project.DB._Tables)
			{
				if (Tbl.TblLoaded)
				{
					// Plain tables, views and custom views belong to the main database, and only
					// Microsoft SQL Server types are examined.
					if (Tbl.TblType == "TABLE" || Tbl.TblType == "VIEW" || Tbl.TblType == "CUSTOMVIEW")
					{
						// DB/tables
						bSqlServer = Project.DB.DBType.ToUpperInvariant().Contains("MICROSOFT SQL SERVER");
						// ignore if existing true, as user setting is in effect
						bCompat = Project.DB.DBDataTypeCompat;
						if (bSqlServer && !bCompat)
							Project.DB.DBDataTypeCompat = GetDataTypeCompat(Tbl);
					}
					else if (Tbl.TblType == "LINKTABLE")
					{   //linked db/tables
						string LinkDBID = Tbl.LinkDBID;
						// A linked table whose LinkDBID is not registered is skipped and leaves no
						// flag behind.
						if (Project.LINKDBS.DBExist(LinkDBID))
						{
							AGPLinkDatabase LinkDB = Project.LINKDBS.Item(LinkDBID);
							bSqlServer = LinkDB.DBType.ToUpperInvariant().Contains("MICROSOFT SQL SERVER");
							// ignore if existing true, as user setting is in effect
							bCompat = LinkDB.DBDataTypeCompat;
							if (bSqlServer && !bCompat)
								LinkDB.DBDataTypeCompat = GetDataTypeCompat(Tbl);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true at the first field whose FldType equals 141, 145 or 146, and false for a
		/// table with no fields or no such field.
		/// </summary>
		private bool GetDataTypeCompat(AGPTable Tbl)
		{
			foreach (AGPField Fld in Tbl._Fields)
			{
				if (Fld.FldType == 141 || Fld.FldType == 145 || Fld.FldType == 146)
					// exit, data type compatible
					return true;
			}
			return false;
		}

		/// <summary>
		/// Deserializes the project XML into AGPVars.PROJ and returns false when the serializer
		/// raises InvalidOperationException, which is how XmlSerializer reports malformed content.
		/// The error details go to Project.ProjErr. The finally block closes the reader on both the
		/// success and the error path. An empty path, which is what the converter returns when it
		/// fails, gives false.
		/// </summary>
		private bool LoadProject(string sProjFile)
		{
			if (string.IsNullOrEmpty(sProjFile))
				return false;
			XmlSerializer xml = new XmlSerializer(typeof(AGPProject));
			// The loaded-properties list is rebuilt before deserializing because
			// LoadUnknownAttribute fills it during Deserialize, so it holds only this file's
			// attributes.
			AGPVars.Properties_Loaded = null;
			AGPVars.Properties_Loaded = new List<AGPProject.AGProperty>();
			xml.UnknownAttribute += new XmlAttributeEventHandler(LoadUnknownAttribute);
			XmlTextReader xmldoc = new XmlTextReader(sProjFile);
			try
			{
				// The flag is cleared here because the unknown-attribute handler sets it whenever
				// an extension element carries an attribute the serializer does not map.
				AGPVars.LoadExtensionException = false;
				AGPVars.PROJ = (AGPProject)xml.Deserialize(xmldoc);
				UpdateProjectSettings();
				SetTableKey(); //becaused added in v1.3.1, old vers not befined table key
								  // to avoid FK error
				AGPVars.PROJ.DB.SetTableItem(1);
			}
			catch (InvalidOperationException err)
			{
				Project.ProjErr = " Message: " + err.Message + ", Inner exception: " + err.InnerException + ", Source: " + err.Source + ", Stack trace: " + err.StackTrace;
				return false;
			}
			finally
			{
				xmldoc.Close();
			}
			return true;
		}

		/// <summary>
		/// Called by XmlSerializer for each attribute with no matching member. Project attributes
		/// are kept through SetProperty_Loaded. Attributes on the four extension element types go
		/// into that element's own Properties bag and raise LoadExtensionException. Attributes on
		/// any other type are dropped.
		/// </summary>
		private void LoadUnknownAttribute(object sender, XmlAttributeEventArgs e)
		{
			if (e.ObjectBeingDeserialized is AGPProject)
			{
				SetProperty_Loaded(e.Attr.Name, e.Attr.Value);
			}
			else if (e.ObjectBeingDeserialized is AGPExtProj)
			{
				AGPVars.LoadExtensionException = true;
				AGPExtProj element = (AGPExtProj)e.ObjectBeingDeserialized;
				element.ExtProperties.SetProperty(ref element.Properties, e.Attr.Name, e.Attr.Value);
			}
			else if (e.ObjectBeingDeserialized is AGPExtDb)
			{
				AGPVars.LoadExtensionException = true;
				AGPExtDb element = (AGPExtDb)e.ObjectBeingDeserialized;
				element.ExtProperties.SetProperty(ref element.Properties, e.Attr.Name, e.Attr.Value);
			}
			else if (e.ObjectBeingDeserialized is AGPExtTable)
			{
				AGPVars.LoadExtensionException = true;
				AGPExtTable element = (AGPExtTable)e.ObjectBeingDeserialized;
				element.ExtProperties.SetProperty(ref element.Properties, e.Attr.Name, e.Attr.Value);
			}
			else if (e.ObjectBeingDeserialized is AGPExtField)
			{
				AGPVars.LoadExtensionException = true;
				AGPExtField element = (AGPExtField)e.ObjectBeingDeserialized;
				element.ExtProperties.SetProperty(ref element.Properties, e.Attr.Name, e.Attr.Value);
			}
		}
		private void CheckProjectID()
		{
			// An ID is created only when none exists, so a saved project keeps its ID across
			// loads.
			if (string.IsNullOrEmpty(Project.ProjID))
				Project.ProjID = AGPVars.STATUS.GetGUID();
		}
		/// <summary>
		/// Compares only the first two dot-separated parts. It returns 2 or -2 when the major parts
		/// differ, and 1, -1 or 0 from the minor parts. For example, "3.0" against "2.5" gives 2,
		/// and "1.5.1" against "1.4" gives 1. Any conversion or index failure, such as a one-part
		/// string like "1", falls to the catch and returns 0.
		/// </summary>
		private int CheckVersion(string s1, string s2)
		{
			try
			{
				// 1.5 or 1.5.1 - time to get serious with the check! ;)
				string[] a1 = s1.Split(new char[] { '.' });
				string[] a2 = s2.Split(new char[] { '.' });
				int ci = a1.Length;
				if (ci > a2.Length) ci = a2.Length;
				if (ci >= 0)
				{
					if (Convert.ToInt32(a1[0]) > Convert.ToInt32(a2[0]))
						return 2;
					else if (Convert.ToInt32(a1[0]) == Convert.ToInt32(a2[0]))
					{
						if (ci >= 1)
						{
							if (Convert.ToInt32(a1[1]) > Convert.ToInt32(a2[1]))
								return 1;
							else if (Convert.ToInt32(a1[1]) < Convert.ToInt32(a2[1]))
								return -1;
							else
								// equal
								return 0;
						}
						else
							// equal
							return 0;
					}
					else
						return -2;
				}
			}
			catch (Exception)
			{ }
			return 0;
		}

		/// <summary>
		/// Takes each value under the HKCU Project settings key whose name matches a public
		/// property of Project and assigns it. The value is converted when the property is bool,
		/// int or long. A failed conversion or assignment skips only that value. The fixed
		/// assignments after the loop override any registry value for those properties. The
		/// platform file is then applied without addonly, so its settings overwrite the ones read
		/// here.
		/// </summary>
		public void LoadDefault()
		{
			common.GetInfo();
			RegistryKey key1 = Registry.CurrentUser;
			string key0 = common.reg_Section_Settings + @"\Project";
			RegistryKey subkey1 = key1.OpenSubKey(key0);
			if (subkey1 != null)
			{
				foreach (string s in subkey1.GetValueNames())
				{
					object o = subkey1.GetValue(s);
					var kind = subkey1.GetValueKind(s);
					PropertyInfo myPropInfo = Project.GetType().GetProperty(s);
					if (myPropInfo != null)
					{
						try
						{
							if (myPropInfo.PropertyType == typeof(bool))
								myPropInfo.SetValue(Project, Convert.ToBoolean(o), null);
							else if (myPropInfo.PropertyType == typeof(int))
								myPropInfo.SetValue(Project, Convert.ToInt32(o), null);
							else if (myPropInfo.PropertyType == typeof(long))
								myPropInfo.SetValue(Project, Convert.ToInt64(o), null);
							else
								myPropInfo.SetValue(Project, o, null);
						}
						catch (Exception)
						{
						}
					}
				}
				subkey1.Close();
			}
			sUserfile = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "UserCode");
			Project.AutoSync = true;
			Project.AutoBrowse = false;
			Project.OtherGen = true;
			Project.PagerStyle = 2;
			LoadPlatformDefault(false);
		}

		private void LoadPlatformDefault(bool addonly)
		{
			// The platform file path comes from the registry defaults. Any load or parse failure
			// is swallowed, which leaves the current settings unchanged.
			string FPlatform = common.LoadRegDefault("PlatformFile");
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(FPlatform);
				XmlNodeList sects = doc.SelectNodes("ew-setting/section");
				foreach (XmlNode sect in sects)
				{
					XmlNodeList sets = sect.SelectNodes("setting");
					foreach (XmlNode set in sets)
					{
						string kid = common.GetNodeAtt(set, "id");
						string ktype = common.GetNodeAtt(set, "type");
						string kvalue = common.GetNodeAtt(set, "value");
						// With addonly, a setting is applied only when no property with that id
						// exists yet. Without addonly, every setting in every section is applied
						// through SetV.
						if (!addonly || !PropertyExists(kid))
							SetV(kid, kvalue);
					}
				}
				doc = null;
			}
			catch
			{ }
		}

		/// <summary>
		/// Copies the advanced-filter, settings and extension sections from HKLM into HKCU, each
		/// with all its subkeys.
		/// </summary>
		private void CopyFromLocalMachine()
		{
			string key = common.reg_Section_AdvancedFilters;
			CopySectionFromLocalMachine(key);
			key = common.reg_Section_Settings;
			CopySectionFromLocalMachine(key);
			key = common.reg_Section_Extensions;
			CopySectionFromLocalMachine(key);
		}

		/// <summary>
		/// Copies every value with its original registry kind into the same path under HKCU, then
		/// recurses into each subkey. If the native path is absent, the 32-bit WOW6432Node view is
		/// tried, which only works when the key contains "Software\". Errors are swallowed, so a
		/// failure can leave a partial copy.
		/// </summary>
		private void CopySectionFromLocalMachine(string sSectionKey)
		{
			try
			{
				RegistryKey key1 = Registry.LocalMachine;
				RegistryKey key2 = Registry.CurrentUser;
				RegistryKey subkey = key1.OpenSubKey(sSectionKey);
				if (subkey == null)
					subkey = key1.OpenSubKey(sSectionKey.Replace("Software\\", @"Software\WOW6432Node\"));
				if (subkey == null)
					return;
				RegistryKey subkey2 = key2.CreateSubKey(sSectionKey);
				foreach (string name in subkey.GetValueNames())
				{
					object oValue = subkey.GetValue(name);
					RegistryValueKind kind = subkey.GetValueKind(name);
					subkey2.SetValue(name, oValue, kind);
				}
				foreach (string name in subkey.GetSubKeyNames())
				{
					CopySectionFromLocalMachine(sSectionKey + "\\" + name);
				}
				subkey.Close();
				subkey2.Close();

			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Writes back only values whose names already exist under the HKCU Project and Database
		/// keys. The existing value set decides which properties are saved, and each keeps its
		/// stored registry kind. Null properties are skipped. The Database section is written only
		/// when DBCnt is not zero, and UserCode is always saved.
		/// </summary>
		public void SaveDefault()
		{
			RegistryKey key1 = Registry.CurrentUser;
			string key0 = common.reg_Section_Settings + @"\Project";
			RegistryKey subkey1 = key1.OpenSubKey(key0);
			if (subkey1 != null)
			{
				foreach (string s in subkey1.GetValueNames())
				{
					object o = subkey1.GetValue(s);
					var kind = subkey1.GetValueKind(s);
					PropertyInfo myPropInfo = Project.GetType().GetProperty(s);
					if (myPropInfo != null)
					{
						object o1 = myPropInfo.GetValue(Project, null);
						if (o1 != null)
							common.SaveRegValue("HKCU", key0, s, kind, o1);
					}
				}
			}
			if (DBCnt != 0)
			{
				key0 = common.reg_Section_Settings + @"\Database";
				subkey1 = key1.OpenSubKey(key0);
				if (subkey1 != null)
				{
					foreach (string s in subkey1.GetValueNames())
					{
						object o = subkey1.GetValue(s);
						var kind = subkey1.GetValueKind(s);
						PropertyInfo myPropInfo = Project.DB.GetType().GetProperty(s);
						if (myPropInfo != null)
						{
							object o1 = myPropInfo.GetValue(Project.DB, null);
							if (o1 != null)
								common.SaveRegValue("HKCU", key0, s, kind, o1);
						}
					}
				}
			}
			common.SaveRegValue("HKCU", common.reg_Section_Settings_General, "UserCode", RegistryValueKind.String, sUserfile);
		}

		/// <summary>
		/// The "USER SELECT" entry always comes first, ahead of the type-specific operator lines.
		/// </summary>
		public string FldSrchOprs(int ftype)
		{
			string CRLF = "\r\n";
			return "USER SELECT" + CRLF + FldSrchOprsList(ftype);
		}

		/// <summary>
		/// Builds the operator list from the field-type category. Category 4 gets only "=" and
		/// "&lt;&gt;". Category 3 gets the comparisons, BETWEEN and the three LIKE forms, 10 lines
		/// in all. Every other category gets "=", "&lt;&gt;", the four comparisons and BETWEEN, 7
		/// lines.
		/// </summary>
		private string FldSrchOprsList(int ftype)
		{
			string CRLF = "\r\n";
			string str = "=" + CRLF + "<>";
			string str2 = "<" + CRLF + "<=" + CRLF + ">" + CRLF + ">=" + CRLF + "BETWEEN";
			string str3 = "LIKE" + CRLF + "NOT LIKE" + CRLF + "STARTS WITH";
			if (AGPVars.GetFieldType(ftype) == 4)
			{
				str = "=" + CRLF + "<>";
			}
			else if (AGPVars.GetFieldType(ftype) == 3)
				str += CRLF + str2 + CRLF + str3;
			else
				str += CRLF + str2;
			return str;
		}

		private void SetDefaultLogo()
		{
		}

		/// <summary>
		/// Returns the path of the main JSON file on success. On any abort it returns an empty
		/// string with the reason in Project.ProjErr, and a cancelled status also returns an empty
		/// string. The order matters: caches are checked before control.xml is loaded, module JSON
		/// files are written before extensions are merged, and the main JSON and cache file are
		/// written before GenerateScript runs.
		/// </summary>
		public string GenScript()
		{
			if (Project.DB == null)
			{
				Project.ProjErr = "Database not loaded. Generation aborted.";
				return string.Empty;
			}
			else if (!(Project.DB.TableCount > 0))
			{
				Project.ProjErr = "No tables found in the Database. Generation aborted.";
				return string.Empty;
			}
			AGPVars.STATUS.SendMessage("Initializing generation...\r\n");
			Project.Cancelled = false;
			Project.ProjErr = string.Empty;
			bool useTemplateGit = common.UseGitSource();

			string template = LoadTemplateDefault(Project.Template);
			// The cache is keyed by the template file name without its extension, and a new
			// AGPCache is created for every run.
			string cacheKey = common.GetFileNameWithoutExtension(template);
			if (Project.GenCache != null)
				Project.GenCache = null;
			Project.GenCache = new AGPCache(cacheKey);
			if (useTemplateGit)
				// no subfolder as-is
				AGPVars.TemplateFolder = template;
			else
				// "template" subfolder
				AGPVars.TemplateFolder = GetTemplateFolder(template, "template", false, true, !AGPVars.p_bKeep, useTemplateGit);
			if (string.IsNullOrEmpty(AGPVars.TemplateFolder))
			{
				Project.ProjErr = "Create script folder for " + template + " failed. Delete template cache and try again.";
				return string.Empty;
			}

			int ret = 0;
			bool needUpdateCacheFile = false;
			List<string> lstInvalid = new List<string>();
			if (AGPVars.STATUS.StatusIsCancelled()) return string.Empty;
			AGPVars.STATUS.SendMessage("Checking extension files...\r\n");
			// Each enabled extension's folder is resolved by its kind. Under the git source no
			// cache check is done. A negative CheckCache result asks the user what to do: code 2
			// aborts, code 0 queues the extension for deletion, and any other code only disables
			// it. Both of the last two force the cache file to be rewritten.
			foreach (AGPExtension ext in Project._Extensions)
			{
				ret = 0;
				if (ext.Enabled)
				{
					if (ext.IsViewTemplate)
						ext.Folder = common.GetCustomViewTagFolder(ext.XmlFile);
					else if (ext.IsEditTemplate)
						ext.Folder = common.GetCustomEditTagFolder(ext.XmlFile);
					else
						ext.Folder = common.GetExtensionFolder(ext.XmlFile);
					string extId = ext.Name;

					if (!string.IsNullOrEmpty(ext.Template))
					{
						string extFile = common.CombinePath(ext.Folder, ext.Template);
						if (useTemplateGit)
							ret = 0; // skip, no cache check - read file/folder hash from git!
						else
							ret = CheckCache("extension", extId, extFile);
						if (ret < 0)
						{
							AGPVars.ExtensionName = extId;
							int code = AGPVars.STATUS.ShowStatus3("Extension " + extId + " not found", "Do you want to delete/ignore the extension or cancel generation?", "Delete,Ignore,Cancel");
							if (code == 2)
							{
								Project.ProjErr = "Error in loading the '" + extId + "' extension. Generation aborted.";
								return string.Empty;
							}
							else if (code == 0)
							{
								lstInvalid.Add(extId);
							}
							ext.Enabled = false;
							needUpdateCacheFile = true;
						}
						if (ret >= 0)
						{
							// An extension found or skipped is still checked against its own
							// extension cache entry, and a stale entry forces the rewrite.
							if (!CheckExtensionCache(extId)) needUpdateCacheFile = true;
						}
					}
				}
			}
			// Deletions wait until the loop ends because removing entries while enumerating
			// _Extensions would change the collection being iterated.
			foreach (string sName in lstInvalid)
				Project.DeleteExtension(sName);

			// check extensions in cache vs project settings
			List<string> extNames = new List<string>();
			foreach (AGPExtension ext in Project._Extensions)
			{
				if (ext.Enabled && !string.IsNullOrEmpty(ext.Template))
					extNames.Add(ext.Name);
			}
			// When the cached extension group no longer matches the enabled, templated extensions,
			// the whole group is dropped so the extensions are cached again below.
			if (!Project.GenCache.MatchCacheGroup("extension", extNames))
			{
				Project.GenCache.DeleteCacheGroup("extension");
				needUpdateCacheFile = true;
			}

			SaveControlList();
			SetDefaultLogo();
			if (AGPVars.STATUS.StatusIsCancelled()) return string.Empty;
			bool hasCodeBaseDiff = false;
			if (!Project.LoadControls(AGPVars.TemplateFolder + @"\control.xml", ref Project.Controls, ref Project.ControlFileMetaData, true))
			{
				return string.Empty;
			}
			// check template version
			int cv = CheckVersion(Project.ControlFileMetaData["version"], AGPVars.TemplateVersion);
			if (cv == 2)
			{
				Project.ProjErr = AGPVars.ProductDispName + ": Template version (" + Project.ControlFileMetaData["version"] + ") newer than software version (" + AGPVars.ProductFullVersion + "). Generation aborted.";
				return string.Empty;
			}
			else if (cv < 0)
			{
				Project.ProjErr = AGPVars.ProductDispName + ": Template version (" + Project.ControlFileMetaData["version"] + ") older than minimum required (" + AGPVars.TemplateVersion + "). Generation aborted.";
				return string.Empty;
			}
			if (AGPVars.STATUS.StatusIsCancelled()) return string.Empty;
			AGPVars.STATUS.SendMessage("Loading codebase file...\r\n");
			string codebasefile = common.LoadRegDefault("CodeBase");
			if (File.Exists(codebasefile))
				Project.CodeBase.Load(codebasefile);
			// Generated cache files are deleted when the cache must be rebuilt, or when cached
			// files are not kept and the template is not taken from git. ExceptionFileList names
			// files that DelFiles is told to spare.
			if (!AGPVars.p_bKeep || needUpdateCacheFile || hasCodeBaseDiff)
			{
				if (needUpdateCacheFile || hasCodeBaseDiff || (!AGPVars.p_bKeep && !useTemplateGit))
				{
					if (AGPVars.STATUS.StatusIsCancelled()) return string.Empty;
					DelFiles(Project.GenCache.CacheFolder, Project.GenCacheExt, ExceptionFileList);
					Project.GenCache.DeleteCacheGroup(Project.GenCacheExt);
				}
				// new extension caching
				if (needUpdateCacheFile)
				{
					if (AGPVars.STATUS.StatusIsCancelled()) return string.Empty;

					foreach (AGPExtension ext in Project._Extensions)
					{
						if (ext.Enabled)
						{
							string extName = ext.Name;
							string extTemplate = ext.Template;
							if (!string.IsNullOrEmpty(extTemplate))
							{
								bool ok = false;
								extTemplate = common.CombinePath(ext.Folder, ext.Template);
								if (useTemplateGit)
								{ // template is a folder
									// Under git an extension template is a folder named like the
									// template without its extension. For example, a template path
									// ending in "abc.zip" becomes a path ending in "abc". Only the
									// extension cache entry is written for it.
									int i = extTemplate.LastIndexOf(".");
									if (i >= 0) extTemplate = extTemplate.Substring(0, i);
									ok = Directory.Exists(extTemplate);
								}
								else // template is a file
									ok = File.Exists(extTemplate);
								if (ok)
								{
									if (useTemplateGit)
									{ // template is a folder

									}
									else
									{
										WriteCache("extension", extName, extTemplate);
									}
									WriteExtensionCache(extName);
								}
							}
						}
					}
				}
			}
			if (AGPVars.STATUS.StatusIsCancelled()) return string.Empty;

			AGPVars.STATUS.SendMessage("Checking master/detail relationship...\r\n");
			Project.CheckMasterDetailSequence();

			string destination = Project.Destination;

			common.ForceFolder(Project.Destination);

			if (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled()) return string.Empty;

			// The module loop below clears the extension list and changes Template and
			// Destination, so these are saved first and restored after the loop.
			BackupExtensionsAndPaths();

			// Each enabled module extension gets its own JSON in the cache folder, named from the
			// project variable and the extension XML file name. Generation is simulated as a full
			// master run with GenAllFiles forced on, no extensions and its own control list. The
			// flag and the control list are restored after each module.
			foreach (AGPExtension ext in exts)
			{
				if (ext.Enabled && !string.IsNullOrEmpty(ext.Module))
				{
					string path2 = common.GetCurrentTemplateFolder(ext.Name);
					string ctrlfile = common.CombinePath(path2, "control.xml");
					if (Project.LoadControls(ctrlfile, ref Project.Controls, ref Project.ControlFileMetaData, false))
					{
						Project.Template = System.IO.Path.Combine(common.GetFilePath(this.template), ext.Template);
						Project.Destination = GetServerPath(this.destination, ext);
						// generate in its own cache folder
						string extKey = common.GetFileNameWithoutExtension(ext.XmlFile);
						string sCacheFolder = Project.GenCache.CacheFolder;
						string outputFile = ScriptFileName(extKey, "json");
						AGPVars.STATUS.DispStatus("Generating " + outputFile + " (" + ext.Type + ")...");
						outputFile = common.CombinePath(sCacheFolder, outputFile);
						// to simulate master run
						bool bGenAllFiles = AGPVars.GenAllFiles;
						BackupControlList();
						AGPVars.GenAllFiles = true;
						ClearExtensions();
						ClearGenerateList();
						BuildGenerateList();
						SaveControlList();
						SaveToJsonFile(outputFile);
						AGPVars.GenAllFiles = bGenAllFiles;
						RestoreControlList();

					}
				}
			}


			// The module runs loaded other control.xml files into Project.Controls, so the main
			// template's controls are loaded again before merging.
			RestoreExtensionsAndPaths();
			if (!Project.LoadControls(AGPVars.TemplateFolder + @"\control.xml", ref Project.Controls, ref Project.ControlFileMetaData, true))
			{
				return string.Empty;
			}

			AGPVars.STATUS.SendMessage("Merging extensions...\r\n");
			bool ext_is_OK = true;
			List<string> lstExtOff = new List<string>();
			// Only non-module extensions are merged into the main run. A failed merge disables the
			// extension, removes its cache entry and adds its name to the list shown to the user.
			foreach (AGPExtension ext in Project._Extensions)
			{
				if (ext.Enabled && string.IsNullOrEmpty(ext.Module))
				{
					string extTemplate = ext.Template;
					if (!string.IsNullOrEmpty(extTemplate))
					{
						string extName = ext.Name;
						string extFolder = ext.Folder;
						string extXmlFile = common.CombinePath(extFolder, ext.XmlFile);
						bool b = MergeExtension(extXmlFile, extName);
						if (!b)
						{
							ext.Enabled = false;
							Project.GenCache.DeleteCache("extension", extName);
							lstExtOff.Add(extName);
							ext_is_OK = false;
						}
					}
				}
			}
			if (!ext_is_OK)
			{
				// Code 0 is the "Yes" choice and lets generation continue without the disabled
				// extensions.
				int code = AGPVars.STATUS.ShowStatus3("Error in loading extensions", "Extensions " + string.Join(", ", lstExtOff) + " are disabled due to error in loading the extensions. Do you want to continue generation?", "Yes,No");
				if (code != 0)
				{
					Project.ProjErr = "Error in loading extensions. Generation aborted.";
					Project.GenCache.WriteCacheFile(); //since MergeExtension updated the cache file, need to save here!
					Project.GenCache = null; // clean up
					return string.Empty;
				}
			}


			// generate main json
			string sCacheFolderF = Project.GenCache.CacheFolder;
			// For a project variable "MyApp" this names the file "myapp.json" inside the cache
			// folder.
			string outputFileF = ScriptFileName(string.Empty, "json");
			AGPVars.STATUS.DispStatus("Generating " + outputFileF + "...");
			outputFileF = common.CombinePath(sCacheFolderF, outputFileF);
			SaveToJsonFile(outputFileF);

			Project.GenCache.WriteCacheFile();


			CreateOutputFolders();

			// Success is judged only by ProjErr, so the return value of GenerateScript does not
			// change what this method returns.
			ret = GenerateScript(false);
			Project.GenCache = null; // clean up
			if (string.IsNullOrEmpty(Project.ProjErr))
			{
				return outputFileF;
			}
			else
				return string.Empty;
		}

		/// <summary>
		/// Copies the current extensions, template and destination into the shared exts, template
		/// and destination fields. exts is cleared first so repeated backups do not pile up.
		/// </summary>
		internal void BackupExtensionsAndPaths()
		{
			exts.Clear();
			foreach (var item in Project._Extensions)
				exts.Add(item);
			template = Project.Template;
			destination = Project.Destination;
		}

		/// <summary>
		/// Empties only the project's own list, while the backup in exts keeps the real extensions.
		/// </summary>
		internal void ClearExtensions()
		{
			Project._Extensions.Clear();

		}

		/// <summary>
		/// Puts back the saved extensions and paths, then clears exts. It must follow
		/// BackupExtensionsAndPaths, because a second restore would leave the project with no
		/// extensions.
		/// </summary>
		internal void RestoreExtensionsAndPaths()
		{
			Project._Extensions.Clear();
			foreach (var item in exts)
				Project._Extensions.Add(item);
			exts.Clear();
			Project.Template = template;
			Project.Destination = destination;
		}

		/// <summary>
		/// Appends the bootstrap lines to objNodeJsScript in the order node must run them. The
		/// project JSON is loaded first and exposed as global PROJ, DB and CONTROLS. The system
		/// module, the function controls and the user code follow. Each file required from the
		/// cache folder is added to ExceptionFileList so cache cleanup does not delete it.
		/// </summary>
		internal void SetupNodeJsScript()
		{
			bool writeFileSync = GetVBoolean("NodeWriteFileSync");
			gen_file_count = 0;
			objNodeJsScript.Add("// Project json\r\n");
			objNodeJsScript.Add("let json = require('./" + ScriptFileName(string.Empty, "json") + "');\r\n");
			objNodeJsScript.Add("// Set up global objects\r\n");
			objNodeJsScript.Add("global.InstallPath = \"" + AGPVars.JsEncode2(common.GetInstallPath()) + "\";\r\n");
			if (common.UseGitSource())
			{
				objNodeJsScript.Add("global.GitPath = \"" + AGPVars.JsEncode2(common.GetGitPath()) + "\";\r\n");
			}
			objNodeJsScript.Add("global.PROJ = json;\r\n");
			objNodeJsScript.Add("global.DB = PROJ.DB;\r\n");
			objNodeJsScript.Add("global.CONTROLS = json.Controls;\r\n");

			objNodeJsScript.Add("// System module\r\n");
			// An empty SyscodeFileName is the signal from LoadSyscodeFile that no custom copy
			// exists, so the module is loaded from the install path.
			if (string.IsNullOrEmpty(AGPVars.SyscodeFileName))
			{
				// taken from install path, double slash for JS
				objNodeJsScript.Add("require(global.InstallPath + '" + AGPVars.JsEncode(AGPVars.SyscodeFile) + "');\r\n");
			}
			else
			{
				// taken from this json folder
				objNodeJsScript.Add("require('./" + AGPVars.SyscodeFileName + "');\r\n");
				if (!ExceptionFileList.Contains(AGPVars.SyscodeFileName))
					ExceptionFileList.Add(AGPVars.SyscodeFileName);
			}
			// Controls are read with 1-based indexing up to ControlCount. Only function controls
			// other than syscode that have an include file become globals named after their
			// control ID.
			for (int i = 1; i <= Project.ControlCount; i++)
			{
				AGPControl Ctrl = Project.ControlItem(i);
				if (Ctrl.CtrlID != "syscode" && Ctrl.CtrlType == "function" && !string.IsNullOrEmpty(Ctrl.CtrlIFiles))
				{
					objNodeJsScript.Add("global." + Ctrl.CtrlID + " = require('./" + Ctrl.CtrlIFiles + "');\r\n");
					if (!ExceptionFileList.Contains(Ctrl.CtrlIFiles))
						ExceptionFileList.Add(Ctrl.CtrlIFiles);
				}
			}

			// The user code file is copied into the cache folder, overwriting any earlier copy, so
			// the relative require in the script can find it.
			string s4 = common.LoadRegDefault("UserCode");
			if (!string.IsNullOrEmpty(s4))
			{
				string s5 = common.GetFileName(s4);
				if (!ExceptionFileList.Contains(s5))
					ExceptionFileList.Add(s5);
				// copy to other folder
				string s6 = common.CombinePath(Project.GenCache.CacheFolder, s5);
				File.Copy(s4, s6, true);

				// no cache, no build for user code

				objNodeJsScript.Add("global.usercode = require('./" + s5 + "');\r\n");
			}
		}
		/// <summary>
		/// Builds the lower-cased project variable plus an optional key with its dots replaced. For
		/// example, "MyApp" with key "ext.v2" and extension "json" gives "myapp_ext_v2.json", and
		/// with no key the default gives "myapp.js".
		/// </summary>
		internal string ScriptFileName(string sKey = "", string sExt = "js")
		{
			return Project.ProjVar.ToLowerInvariant() + (string.IsNullOrEmpty(sKey) ? string.Empty : "_" + sKey.Replace(".", "_")) + "." + sExt;
		}
		public string RunScriptFunction(string sName)
		{
			return string.Empty;
		}
		#region "Build cache"

		public void RunCacheScript()
		{
			RunTempScript();
		}

		/// <summary>
		/// Builds a "node &lt;script&gt; &lt;json&gt;" command and hands it to ExecuteSend with the
		/// node folder under the git path or install path as the second argument. The script is
		/// syscode\functions.js in git, or the product's own module under node_modules. The JSON is
		/// read from the template's cache folder under the app data folder.
		/// </summary>
		private void RunTempScript(string sParm = "")
		{
			string sProduct = AGPVars.ProductName.ToLowerInvariant();
			string appname = common.GetFileNameWithoutExtension(Project.Template);

			string script_app = sProduct + ".js";
			if (common.UseGitSource())
			{
				script_app = Path.Combine(common.GetGitPath(), "syscode", "functions.js");
			}
			else
			{
				script_app = Path.Combine(common.GetInstallPath(), "node", "node_modules", sProduct, script_app);
			}
			string script_file = Path.Combine(AGPVars.AppDataFolder, appname, "cache", ScriptFileName(string.Empty, "json"));
			string sParm2 = (common.UseGitSource() ? common.GetGitPath() : common.GetInstallPath()) + @"\node"; // directory: installpath or gitpath
			string sParm1 = "node \"" + script_app + "\" \"" + script_file + "\"";

			AGPVars.STATUS.ExecuteSend(sParm1, sParm2);
		}

		/// <summary>
		/// Replaces each {...} token in the command text. {PROJ.Name} becomes that Project
		/// property, and an unknown property leaves the token as it is. The three APK tokens
		/// resolve to paths. Any other token, including dotted ones of another type, is returned
		/// unchanged.
		/// </summary>
		private string ParseBatchParms(string commands)
		{
			return Regex.Replace(commands,
			"{([^}]*)}",
			m =>
			{
				string key = m.Value;

				if (key.Contains('.'))
				{
					string[] arrs = key.Trim('{', '}').Split(new char[] { '.' });
					string type = arrs[0].Trim().ToUpperInvariant();
					string name = arrs[1].Trim();
					if (type == "PROJ")
					{
						PropertyInfo myPropInfo = Project.GetType().GetProperty(name);
						if (myPropInfo != null)
							key = Convert.ToString(myPropInfo.GetValue(Project, null));
					}
				}
				else if (key.ToLowerInvariant() == "{unalignapk}")
				{
					// The default unaligned APK path is Destination plus the configured or
					// built-in folder and file. A release APK found by searching platforms/android
					// replaces it.
					string s = Convert.ToString(GetV("UnalignApkPath"));
					if (string.IsNullOrEmpty(s))
						s = "platforms/android/build/outputs/apk";
					string s2 = Convert.ToString(GetV("UnalignApkFile"));
					if (string.IsNullOrEmpty(s2))
						s2 = @"android-release-unsigned.apk";
					key = common.CombinePath(common.CombinePath(Project.Destination, s), s2);
					string s1 = "platforms/android";
					s1 = common.CombinePath(Project.Destination, s1);
					if (Directory.Exists(s1))
					{
						string s3 = GetApkFile(s1);
						if (!string.IsNullOrEmpty(s3)) key = s3;

					}
				}
				else if (key.ToLowerInvariant() == "{alignapk}")
				{
					key = common.CombinePath(Project.Destination, Project.ProjVar + ".apk");
				}
				else if (key.ToLowerInvariant() == "{androidbuildtoolspath}")
				{
					// Only the first control with this ID is used, thanks to the break. Among its
					// subfolders, the one with the highest leading integer wins. For example,
					// "28.0.3" and "30.0.2" give "30.0.2". Names that do not start with a number
					// are skipped.
					key = string.Empty;
					int i1 = 0;
					foreach (var Ctrl in Project.Controls)
					{
						if (Ctrl.CtrlID.ToLowerInvariant() == "@androidbuildtoolspath")
						{
							string s = Ctrl.CtrlIFolder;
							// When the configured folder is missing, the same path under "Program
							// Files" is tried in place of "Program Files (x86)".
							if (!Directory.Exists(s)) s = s.Replace("Program Files (x86)", "Program Files");
							if (Directory.Exists(s))
							{
								DirectoryInfo di = new DirectoryInfo(s);
								DirectoryInfo[] dis = di.GetDirectories();
								foreach (DirectoryInfo d in dis)
								{
									string[] s2 = d.Name.Split(new char[] { '.' });
									try
									{
										int i2 = Convert.ToInt32(s2[0]);
										if (string.IsNullOrEmpty(key) || i2 > i1)
										{
											key = common.CombinePath(s, d.Name);
											i1 = i2;
										}
									}
									catch
									{ }
								}
							}
							break;
						}
					}
				}
				return key;
			},
			RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// Searches depth-first, checking a folder's files before its subfolders. It returns the
		/// first .apk whose name contains "release" (matched case-sensitively) and not "x86", or an
		/// empty string when no file matches or the folder is missing.
		/// </summary>
		private string GetApkFile(string folder)
		{
			if (Directory.Exists(folder))
			{
				DirectoryInfo d = new DirectoryInfo(folder);
				FileInfo[] fs = d.GetFiles();
				foreach (FileInfo f in fs)
				{
					string s = common.GetFileExtension(f.Name);
					if (s.ToLowerInvariant() == "apk")
					{
						if (f.Name.Contains("release") && !f.Name.Contains("x86"))
						{
							return common.CombinePath(folder, f.Name);
						}
					}
				}
				DirectoryInfo[] ds = d.GetDirectories();
				foreach (DirectoryInfo d1 in ds)
				{
					string s = Path.Combine(folder, d1.Name);
					string s1 = GetApkFile(s);
					if (!string.IsNullOrEmpty(s1)) return s1;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Tries to copy a custom syscode file into the cache folder and returns its full path. If
		/// that fails and ProjErr is empty, it falls back to the product module under the install
		/// path. That fallback returns a path relative to the install folder and clears
		/// SyscodeFileName, which SetupNodeJsScript reads as the signal to use InstallPath.
		/// </summary>
		private string LoadSyscodeFile(string sSyscodeFileName)
		{
			string script_file = common.CombinePath(Project.GenCache.CacheFolder, sSyscodeFileName);
			if (CreateSyscodeFile(script_file, false)) return script_file;
			else if (!string.IsNullOrEmpty(Project.ProjErr)) // has custom file, but node_module file missing
			{
				return string.Empty;
			}
			string path = "\\node\\node_modules\\" + AGPVars.ProductName.ToLowerInvariant() + "\\" + AGPVars.ProductName.ToLowerInvariant() + ".js";
			if (File.Exists(common.GetInstallPath() + path))
			{
				AGPVars.SyscodeFileName = string.Empty; // signal to use global path
				return path;
			}
			else
			{
				Project.ProjErr = "Load node module " + AGPVars.ProductName.ToLowerInvariant() + ".js failed. Please check.";
				return string.Empty;
			}
		}
		/// <summary>
		/// Takes the custom syscode folder from the registry defaults and passes it on with the
		/// "syscode" module name.
		/// </summary>
		public bool CreateSyscodeFile(string SyscodeFile, bool IsBatch = true)
		{
			string s = common.LoadRegDefault("syscode");
			return CreateSyscodeFile(SyscodeFile, IsBatch, s, "syscode");
		}
		/// <summary>
		/// Copies the file that has the same name as SyscodeFile from the registry's syscode folder
		/// over SyscodeFile. It returns false when the setting is empty or that file does not
		/// exist.
		/// </summary>
		private bool CreateSyscodeFile(string SyscodeFile, bool IsBatch, string SysFileFolder, string Module)
		{
			string s = common.LoadRegDefault("syscode");
			if (!string.IsNullOrEmpty(s))
			{
				string s1 = common.GetFileName(SyscodeFile);
				s = common.CombinePath(s, s1);
				if (File.Exists(s))
				{
					File.Copy(s, SyscodeFile, true);
					return true;
				}
			}
			return false;
		}
		#endregion
	}
}
