/*
 * A template control, read from a template's or an extension's control.xml by
 * AGPProject.LoadControls: one "control" element per control, its attributes named after the
 * members without the "Ctrl" prefix (id, type, ifiles, ofolderid, ...), and "session" child
 * elements named after the AGPSession members without "Sess". Members are properties because
 * template conditions read "ctrl.X" by reflection. AGControlItems is the generation list built
 * from the controls before each run, one AGControlItem per output file, indexed from 1.
 */
using System.Collections.Generic;

namespace EW
{
    public class AGPControl
    {
        public string CtrlID { get; set; } = string.Empty;
        /// <summary>
        /// table, report, field, folder, function, copy, other, simple, setting, batch, ...
        /// </summary>
        public string CtrlType { get; set; } = string.Empty;
        /// <summary>
        /// In an extension: "add", "change" or "delete" against the template's controls.
        /// </summary>
        public string CtrlAction { get; set; } = string.Empty;
        public string CtrlCond { get; set; } = string.Empty;
        /// <summary>
        /// Name of the extension the control came from; empty for the template's own controls.
        /// </summary>
        public string CtrlExt { get; set; } = string.Empty;
        /// <summary>
        /// Set by the cache check when the control must be regenerated.
        /// </summary>
        public bool CtrlGen { get; set; }
        public string CtrlIFiles { get; set; } = string.Empty;
        public string CtrlIFolder { get; set; } = string.Empty;
        public string CtrlOExt { get; set; } = string.Empty;
        public string CtrlOFile { get; set; } = string.Empty;
        public string CtrlOFolder { get; set; } = string.Empty;
        public string CtrlOFolderID { get; set; } = string.Empty;
        public string CtrlOFolderJson { get; set; } = string.Empty;
        public bool CtrlOverwrite { get; set; }
        public string CtrlRemark { get; set; } = string.Empty;
        public string CtrlTagExt { get; set; } = string.Empty;
        public List<AGPSession> SessionList { get; set; } = new List<AGPSession>();

        public int SessionCount
        {
            get { return SessionList.Count; }
        }

        /// <summary>
        /// Inserts before or after the session whose value is Location (LocType "before" or
        /// "after"); with no such session it is appended.
        /// </summary>
        public void AddSession(AGPSession Session, string Location, string LocType)
        {
            int i = SessionList.FindIndex(s => s.SessValue == Location);
            if (i < 0)
                SessionList.Add(Session);
            else
                SessionList.Insert((LocType ?? string.Empty).ToLowerInvariant() == "before" ? i : i + 1, Session);
        }

        /// <summary>
        /// Replaces the first session with the given value; nothing happens when none has it.
        /// </summary>
        public void ChangeSession(string Value, AGPSession Session)
        {
            int i = SessionList.FindIndex(s => s.SessValue == Value);
            if (i >= 0)
                SessionList[i] = Session;
        }

        public void DeleteSession(string Value)
        {
            SessionList.RemoveAll(s => s.SessValue == Value);
        }
    }

    /// <summary>
    /// One part of a control's output: a "key" session takes a named section of a template file,
    /// an "include" session includes a file.
    /// </summary>
    public class AGPSession
    {
        public string SessType { get; set; } = string.Empty;
        public string SessValue { get; set; } = string.Empty;
        public string SessIFile { get; set; } = string.Empty;
        public string SessCond { get; set; } = string.Empty;
        public string SessAction { get; set; } = string.Empty;
        public string SessExt { get; set; } = string.Empty;
        public string SessLocType { get; set; } = string.Empty;
        public string SessLocation { get; set; } = string.Empty;
        public string SessParm { get; set; } = string.Empty;
    }

    /// <summary>
    /// Generation list keyed by ItemId. Adding an id already present updates that entry.
    /// </summary>
    public class AGControlItems
    {
        public List<AGControlItem> Items = new List<AGControlItem>();

        public int Count()
        {
            return Items.Count;
        }

        /// <summary>
        /// 1-based position; null when out of range.
        /// </summary>
        public AGControlItem Item(int Index)
        {
            return Index >= 1 && Index <= Items.Count ? Items[Index - 1] : null;
        }

        public AGControlItem Item(string Id)
        {
            return Items.Find(i => i.ItemId == Id);
        }

        public bool ItemExist(string Id)
        {
            return Items.Exists(i => i.ItemId == Id);
        }

        public void Add(string Id, string Fn, bool Gen, string Remark)
        {
            AGControlItem item = Item(Id);
            if (item == null)
                Items.Add(item = new AGControlItem { ItemId = Id });
            item.ItemFn = Fn;
            item.ItemGen = Gen;
            item.ItemRemark = Remark;
        }

        public void Clear()
        {
            Items.Clear();
        }
    }

    public class AGControlItem
    {
        public string ItemId { get; set; } = string.Empty;
        /// <summary>
        /// Output file name.
        /// </summary>
        public string ItemFn { get; set; } = string.Empty;
        public bool ItemGen { get; set; }
        public string ItemRemark { get; set; } = string.Empty;
        /// <summary>
        /// Resolved destination path, recorded during generation.
        /// </summary>
        public string ItemDest { get; set; } = string.Empty;
    }
}
