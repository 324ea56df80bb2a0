/*
 * A master/detail link between two project tables, saved as a "MasterDetail" element with one
 * "Relation" child per pair of linked fields. The project keeps the links in MasterDetails,
 * numbered by Seq from 1.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EW
{
    public class AGPMasterDetail
    {
        private bool _CascadeDelete, _CascadeUpdate, _EnforceReferentialIntegrity;

        [XmlAttribute]
        public string MasterTable { get; set; } = string.Empty;
        [XmlAttribute]
        public string DetailTable { get; set; } = string.Empty;
        [XmlAttribute]
        public int Seq { get; set; }
        [XmlAttribute]
        public bool CascadeDelete { get { return _CascadeDelete; } set { AGPVars.IsDirty = true; _CascadeDelete = value; } }
        [XmlAttribute]
        public bool CascadeUpdate { get { return _CascadeUpdate; } set { AGPVars.IsDirty = true; _CascadeUpdate = value; } }
        [XmlAttribute]
        public bool EnforceReferentialIntegrity { get { return _EnforceReferentialIntegrity; } set { AGPVars.IsDirty = true; _EnforceReferentialIntegrity = value; } }
        [XmlElement("Relation")]
        public List<AGPRelation> Relations = new List<AGPRelation>();

        /// <summary>
        /// False for an empty name or a pair already there.
        /// </summary>
        public bool AddRelation(string MasterField, string DetailField)
        {
            if (string.IsNullOrEmpty(MasterField) || string.IsNullOrEmpty(DetailField) || Relations.Exists(r => r.MasterField == MasterField && r.DetailField == DetailField)) return false;
            Relations.Add(new AGPRelation { MasterField = MasterField, DetailField = DetailField });
            AGPVars.IsDirty = true;
            return true;
        }

        public bool DeleteRelation(string MasterField, string DetailField)
        {
            if (Relations.RemoveAll(r => r.MasterField == MasterField && r.DetailField == DetailField) == 0) return false;
            AGPVars.IsDirty = true;
            return true;
        }
    }

    /// <summary>
    /// A master field and the detail field that refers to it.
    /// </summary>
    public class AGPRelation
    {
        [XmlAttribute]
        public string MasterField { get; set; } = string.Empty;
        [XmlAttribute]
        public string DetailField { get; set; } = string.Empty;
    }
}
