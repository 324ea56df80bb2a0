/*
 * The project's template controls, its generation lists and its extensions. Controls come from
 * the template's control.xml each run and are not saved; ControlList is the generation list of
 * project-level items (tables keep their own), and OtherGenList is its saved "id=flag" form.
 * Extensions are saved as "Extension" elements and numbered by Seq from 1.
 *
 * control.xml (and an extension's XML file, which carries its controls the same way):
 *   <template>                        any root name; its attributes go into the metadata too
 *     <version>2024.1</version>       text-only child elements of the root are metadata
 *     <control id="list" type="table" ifiles="list.html" ofolderid="_views" ofile="list" oext="html">
 *       <session type="key" value="header" ifile="" cond="" action="add" loctype="after" location="" parm=""/>
 *     </control>
 *   </template>
 * Control attributes are the AGPControl member names without "Ctrl" and session attributes the
 * AGPSession names without "Sess", in any letter case; "overwrite" takes true/1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace EW
{
    public partial class AGPProject
    {
        [XmlIgnore]
        public List<AGPControl> Controls = new List<AGPControl>();
        /// <summary>
        /// Metadata of the loaded control.xml; "version" is always present (empty when the file
        /// has none).
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, string> ControlFileMetaData = new Dictionary<string, string>();
        [XmlIgnore]
        [JsonIgnore]
        public List<AGPControl> ExtControls = new List<AGPControl>();
        [XmlIgnore]
        [JsonIgnore]
        public Dictionary<string, string> ExtControlFileMetaData = new Dictionary<string, string>();
        [XmlIgnore]
        public AGControlItems ControlList = new AGControlItems();
        [XmlIgnore]
        [JsonIgnore]
        public AGControlItems _ControlList = new AGControlItems();
        [XmlIgnore]
        [JsonIgnore]
        public string _OtherGenList2 = string.Empty;

        private int m_CurrentCtrl = 0;

        private bool _OtherGen;
        public bool OtherGen
        {
            get { return _OtherGen; }
            set { AGPVars.IsDirty = true; _OtherGen = value; }
        }

        private string _OtherGenList = string.Empty;
        /// <summary>
        /// Saved on/off flags of the project-level generation list, e.g. "app=1,routes=0".
        /// </summary>
        public string OtherGenList
        {
            get { return _OtherGenList; }
            set { AGPVars.IsDirty = true; _OtherGenList = value; }
        }

        /// <summary>
        /// Replaces Ctrls and Meta with the contents of FileName. On failure it returns false, and
        /// for the main template (IsMain) it also sets ProjErr.
        /// </summary>
        public bool LoadControls(string FileName, ref List<AGPControl> Ctrls, ref Dictionary<string, string> Meta, bool IsMain)
        {
            Ctrls = new List<AGPControl>();
            Meta = new Dictionary<string, string> { { "version", string.Empty } };
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(FileName);
                XmlElement root = doc.DocumentElement;
                foreach (XmlAttribute a in root.Attributes)
                    Meta[a.Name] = a.Value;
                foreach (XmlNode n in root.ChildNodes)
                    if (n is XmlElement && n.SelectSingleNode("*") == null && n.Name != "control")
                        Meta[n.Name] = n.InnerText.Trim();
                foreach (XmlNode n in root.SelectNodes("//control"))
                {
                    AGPControl c = new AGPControl();
                    SetAttributes(c, "Ctrl", n);
                    foreach (XmlNode sn in n.SelectNodes("session"))
                    {
                        AGPSession s = new AGPSession();
                        SetAttributes(s, "Sess", sn);
                        c.SessionList.Add(s);
                    }
                    Ctrls.Add(c);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (IsMain)
                    ProjErr = "Load control file '" + FileName + "' failed. " + ex.Message;
                return false;
            }
        }

        private static void SetAttributes(object o, string Prefix, XmlNode n)
        {
            foreach (XmlAttribute a in n.Attributes)
            {
                PropertyInfo p = o.GetType().GetProperty(Prefix + a.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p != null && p.CanWrite)
                    p.SetValue(o, p.PropertyType == typeof(bool) ? common.ConvertToBoolean(a.Value) : a.Value, null);
            }
        }

        public void AddControl(AGPControl Ctrl)
        {
            Controls.Add(Ctrl);
        }

        /// <summary>
        /// Removes the controls with the same id and type.
        /// </summary>
        public void DeleteControl(AGPControl Ctrl)
        {
            Controls.RemoveAll(c => c.CtrlID == Ctrl.CtrlID && c.CtrlType == Ctrl.CtrlType);
        }

        /// <summary>
        /// 1-based; the control found becomes CurrentControl. Null when out of range.
        /// </summary>
        public AGPControl ControlItem(int Index)
        {
            if (Index < 1 || Index > Controls.Count) return null;
            m_CurrentCtrl = Index;
            return Controls[Index - 1];
        }

        [JsonIgnore]
        public int ControlCount
        {
            get { return Controls.Count; }
        }

        /// <summary>
        /// The control last returned by ControlItem, or null.
        /// </summary>
        public AGPControl CurrentControl()
        {
            return m_CurrentCtrl >= 1 && m_CurrentCtrl <= Controls.Count ? Controls[m_CurrentCtrl - 1] : null;
        }

        [JsonProperty("Extensions")]
        [XmlElement("Extension")]
        public List<AGPExtension> _Extensions = new List<AGPExtension>();

        [XmlIgnore]
        [JsonIgnore]
        public AGPExtensions Extensions
        {
            get { return new AGPExtensions(this); }
        }

        [JsonIgnore]
        public int ExtensionCount
        {
            get { return _Extensions.Count; }
        }

        /// <summary>
        /// False for an empty name or a name already added; a new extension gets the next Seq.
        /// </summary>
        public bool AddExtension(string Name)
        {
            if (string.IsNullOrEmpty(Name) || ExtensionExist(Name)) return false;
            _Extensions.Add(new AGPExtension { Name = Name, Seq = _Extensions.Count + 1 });
            AGPVars.IsDirty = true;
            return true;
        }

        /// <summary>
        /// Removes the extension and numbers the rest from 1 again in Seq order.
        /// </summary>
        public bool DeleteExtension(string Name)
        {
            if (_Extensions.RemoveAll(e => e.Name == Name) == 0) return false;
            int i = 0;
            foreach (AGPExtension e in _Extensions.OrderBy(x => x.Seq).ToList())
                e.Seq = ++i;
            AGPVars.IsDirty = true;
            return true;
        }

        public bool ExtensionExist(string Name)
        {
            return _Extensions.Exists(e => e.Name == Name);
        }

        public AGPExtension ExtensionItem(string Name)
        {
            return _Extensions.Find(e => e.Name == Name);
        }

        /// <summary>
        /// The Index-th extension (1-based) in Seq order.
        /// </summary>
        public AGPExtension ExtensionSeq(int Index)
        {
            return _Extensions.OrderBy(e => e.Seq).ElementAtOrDefault(Index - 1);
        }
    }
}
