/*
 * Holds the settings of one linked database as a serializable record, with most values mapped to
 * XML attributes of the same name. Nearly every string setter turns null into an empty string and
 * sets the shared AGPVars.IsDirty flag. Because XmlSerializer assigns values through these
 * setters, loading a record also sets that flag. The user ID, password and server-map-path flag
 * are written to XML only through paired "_Serialized" properties, which encrypt and decrypt
 * through common or map the bool to "1"/"0". Setting DBName also derives DBVar.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EW;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace EW
{
	[Serializable()]
	public class AGPDatabase_base
	{
		/// <summary>
		/// Excluded from both JSON and XML, and unlike most setters here it leaves IsDirty
		/// untouched, so toggling it never marks the project modified.
		/// </summary>
		[ComVisible(false)]
		[JsonIgnore()]
		[XmlIgnore()]
		public bool DBLoadSchema
		{
			get
			{
				return _DBLoadSchema;
			}
			set
			{
				_DBLoadSchema = value;
			}
		}

		private bool _DBLoadSchema = false;

		/// <summary>
		/// An auto-property that is never serialized and never sets IsDirty, so its value lives
		/// only in memory.
		/// </summary>
		[JsonIgnore()]
		[XmlIgnore()]
		public int DBSeq { get; set; }

		/// <summary>
		/// Each instance gets its own empty list. Because the field is internal, XmlSerializer and
		/// Newtonsoft's default settings, which only handle public members, leave it out.
		/// </summary>
		internal List<AGPLinkTable> DBLinkTableList = new List<AGPLinkTable>();


		[XmlAttribute("DBID")]
		public string DBID
		{
			get => this._DBID;
			// IsDirty is set before the comparison-free store, so assigning the same value again
			// still marks the project modified. The null-to-empty rule keeps the getter from ever
			// returning null.
			set
			{
				AGPVars.IsDirty = true;
				this._DBID = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBName")]
		public string DBName
		{
			get => this._DBName;
			// DBVar is rebuilt on every assignment. Only the part before the last dot is kept, so
			// "sales.backup.mdb" becomes "sales.backup", while a name without a dot, including an
			// empty one, is passed whole to AGPVars.strfieldName.
			set
			{
				AGPVars.IsDirty = true;
				this._DBName = string.IsNullOrEmpty(value) ? string.Empty : value;
				string DBVarDBName = this._DBName;
				if (DBVarDBName.LastIndexOf(".") >= 0)
					DBVarDBName = DBVarDBName.Substring(0, DBVarDBName.LastIndexOf("."));
				this.DBVar = AGPVars.strfieldName(DBVarDBName, "");
			}
		}

		/// <summary>
		/// An alias of DBID that is kept out of serialization so the ID is not written twice.
		/// Writes go through the DBID setter, so they also set IsDirty.
		/// </summary>
		[JsonIgnore()]
		[XmlIgnore()]
		public string Key
		{
			get =>
				this.DBID;

			set =>
				this.DBID = string.IsNullOrEmpty(value) ? string.Empty : value;
		}

		/// <summary>
		/// XML-ignored but still written by JSON. It is an auto-property, so setting it directly
		/// neither marks the project dirty nor is checked against DBName.
		/// </summary>
		[XmlIgnore()]
		public string DBVar { get; set; }


		[XmlAttribute("DBType")]
		public string DBType
		{
			get => this._DBType;
			set
			{
				AGPVars.IsDirty = true;
				this._DBType = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBPath")]
		public string DBPath
		{
			get => this._DBPath;
			set
			{
				AGPVars.IsDirty = true;
				this._DBPath = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}



		/// <summary>
		/// The real flag. XML-ignored because the XML attribute is produced by
		/// DBUseServerMapPath_Serialized instead.
		/// </summary>
		[XmlIgnore()]
		public bool DBUseServerMapPath
		{
			get => this._DBUseServerMapPath;
			set
			{
				AGPVars.IsDirty = true;
				this._DBUseServerMapPath = value;
			}
		}

		/// <summary>
		/// Written as "1" or "0". On read, only the exact string "1" gives true, so "true", "yes"
		/// or an empty attribute all give false. JSON skips this property and uses the bool
		/// directly.
		/// </summary>
		[JsonIgnore()]
		[XmlAttribute("DBUseServerMapPath")]
		public string DBUseServerMapPath_Serialized
		{
			get =>
				this.DBUseServerMapPath ? "1" : "0";

			set =>
				this.DBUseServerMapPath = value == "1";
		}



		[XmlAttribute("DBPhyPath")]
		public string DBPhyPath
		{
			get => this._DBPhyPath;
			set
			{
				AGPVars.IsDirty = true;
				this._DBPhyPath = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBSID")]
		public string DBSID
		{
			get => this._DBSID;
			set
			{
				AGPVars.IsDirty = true;
				this._DBSID = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBConnectionMethod")]
		public string DBConnectionMethod
		{
			get => this._DBConnectionMethod;
			set
			{
				AGPVars.IsDirty = true;
				this._DBConnectionMethod = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBURL")]
		public string DBURL
		{
			get => this._DBURL;
			set
			{
				AGPVars.IsDirty = true;
				this._DBURL = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBHost")]
		public string DBHost
		{
			get => this._DBHost;
			set
			{
				AGPVars.IsDirty = true;
				this._DBHost = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBPort")]
		public string DBPort
		{
			get => this._DBPort;
			set
			{
				AGPVars.IsDirty = true;
				this._DBPort = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBEncoding")]
		public string DBEncoding
		{
			get => this._DBEncoding;
			set
			{
				AGPVars.IsDirty = true;
				this._DBEncoding = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}


		/// <summary>
		/// The plain user ID. It never reaches XML directly; only its encrypted form does.
		/// </summary>
		[XmlIgnore()]
		public string DBUID
		{
			get => this._DBUID;
			set
			{
				AGPVars.IsDirty = true;
				this._DBUID = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		/// <summary>
		/// Each XML write calls common.EncryptField on the current DBUID. Each read decrypts the
		/// attribute and sends the result through the DBUID setter, which sets IsDirty and turns a
		/// null result into an empty string.
		/// </summary>
		[JsonIgnore()]
		[XmlAttribute("DBUID")]
		public string DBUID_Serialized
		{
			get =>
				common.EncryptField(this.DBUID);

			set =>
				this.DBUID = common.DecryptField(value);
		}

		[XmlIgnore()]
		public string DBPwd
		{
			get => this._DBPwd;
			set
			{
				AGPVars.IsDirty = true;
				this._DBPwd = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		/// <summary>
		/// Mirrors DBUID_Serialized for the password: it is encrypted when written, and when read
		/// it is decrypted and sent through the DBPwd setter.
		/// </summary>
		[JsonIgnore()]
		[XmlAttribute("DBPwd")]
		public string DBPwd_Serialized
		{
			get =>
				common.EncryptField(this.DBPwd);

			set =>
				this.DBPwd = common.DecryptField(value);
		}



		/// <summary>
		/// DBQuoteS and DBQuoteE are stored separately. Nothing here checks that both are set or
		/// that they match.
		/// </summary>
		[XmlAttribute("DBQuoteS")]
		public string DBQuoteS
		{
			get => this._DBQuoteS;
			set
			{
				AGPVars.IsDirty = true;
				this._DBQuoteS = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBQuoteE")]
		public string DBQuoteE
		{
			get => this._DBQuoteE;
			set
			{
				AGPVars.IsDirty = true;
				this._DBQuoteE = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBConnstr")]
		public string DBConnstr
		{
			get => this._DBConnstr;
			set
			{
				AGPVars.IsDirty = true;
				this._DBConnstr = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBADOVer")]
		public string DBADOVer
		{
			get => this._DBADOVer;
			set
			{
				AGPVars.IsDirty = true;
				this._DBADOVer = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBDBMSName")]
		public string DBDBMSName
		{
			get => this._DBDBMSName;
			set
			{
				AGPVars.IsDirty = true;
				this._DBDBMSName = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBDBMSVer")]
		public string DBDBMSVer
		{
			get => this._DBDBMSVer;
			set
			{
				AGPVars.IsDirty = true;
				this._DBDBMSVer = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBOLEDBVer")]
		public string DBOLEDBVer
		{
			get => this._DBOLEDBVer;
			set
			{
				AGPVars.IsDirty = true;
				this._DBOLEDBVer = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBProviderName")]
		public string DBProviderName
		{
			get => this._DBProviderName;
			set
			{
				AGPVars.IsDirty = true;
				this._DBProviderName = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}


		[XmlAttribute("DBProviderVer")]
		public string DBProviderVer
		{
			get => this._DBProviderVer;
			set
			{
				AGPVars.IsDirty = true;
				this._DBProviderVer = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBSchema")]
		public string DBSchema
		{
			get => this._DBSchema;
			set
			{
				AGPVars.IsDirty = true;
				this._DBSchema = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		/// <summary>
		/// Serialized to JSON but not to XML. It never sets IsDirty.
		/// </summary>
		[ComVisible(false)]
		[XmlIgnore()]
		public bool DBDataTypeCompat { get; set; }

		[XmlAttribute("DBSslCaCert")]
		public string DBSslCaCert
		{
			get => this._DBSslCaCert;
			set
			{
				AGPVars.IsDirty = true;
				this._DBSslCaCert = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBSslCert")]
		public string DBSslCert
		{
			get => this._DBSslCert;
			set
			{
				AGPVars.IsDirty = true;
				this._DBSslCert = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBSslCipherList")]
		public string DBSslCipherList
		{
			get => this._DBSslCipherList;
			set
			{
				AGPVars.IsDirty = true;
				this._DBSslCipherList = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBSslKey")]
		public string DBSslKey
		{
			get => this._DBSslKey;
			set
			{
				AGPVars.IsDirty = true;
				this._DBSslKey = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		[XmlAttribute("DBSslMode")]
		public string DBSslMode
		{
			get => this._DBSslMode;
			set
			{
				AGPVars.IsDirty = true;
				this._DBSslMode = string.IsNullOrEmpty(value) ? string.Empty : value;
			}
		}

		/// <summary>
		/// The backing fields start as empty or false, so every getter returns a non-null value
		/// even before any setter runs. The setters' null-to-empty rule keeps this true afterwards.
		/// </summary>
		private string _DBID = string.Empty;
		private string _DBName = string.Empty;
		private string _DBType = string.Empty;
		private string _DBPath = string.Empty;
		private bool _DBUseServerMapPath = false;
		private string _DBPhyPath = string.Empty;
		private string _DBSID = string.Empty;
		private string _DBConnectionMethod = string.Empty;
		private string _DBURL = string.Empty;
		private string _DBHost = string.Empty;
		private string _DBPort = string.Empty;
		private string _DBEncoding = string.Empty;
		private string _DBUID = string.Empty;
		private string _DBPwd = string.Empty;
		private string _DBQuoteS = string.Empty;
		private string _DBQuoteE = string.Empty;
		private string _DBConnstr = string.Empty;
		private string _DBADOVer = string.Empty;
		private string _DBDBMSName = string.Empty;
		private string _DBDBMSVer = string.Empty;
		private string _DBOLEDBVer = string.Empty;
		private string _DBProviderName = string.Empty;
		private string _DBProviderVer = string.Empty;
		private string _DBSchema = string.Empty;
		private string _DBSslCaCert = string.Empty;
		private string _DBSslCert = string.Empty;
		private string _DBSslCipherList = string.Empty;
		private string _DBSslKey = string.Empty;
		private string _DBSslMode = string.Empty;
	}

	/// <summary>
	/// Inherits every setting and rule from AGPDatabase_base and adds no members of its own.
	/// </summary>
	[Serializable()]
	public class AGPLinkDatabase : AGPDatabase_base
	{
	}
}
