/*
 * The project's menu: a flat list of items (saved as "Menu" elements) linked into a tree by
 * MenuParentId (-1 for a top item). A table item has no MenuSource and no custom URL, and its
 * MenuUrl is the table name; SyncMenu adds one for every loaded table and drops those whose table
 * is gone. Items are found by MenuId, by position (1-based, after SortMenu in MenuSeq order) or by
 * table name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace EW
{
    public partial class AGPProject
    {
        [JsonProperty("Menus")]
        [XmlElement("Menu")]
        public List<AGPMenu> _Menus = new List<AGPMenu>();

        [XmlIgnore]
        [JsonIgnore]
        public AGPMenus Menus { get { return new AGPMenus(); } }

        [XmlIgnore]
        [JsonIgnore]
        public int MenuCount { get { return _Menus.Count; } }

        /// <summary>
        /// Adds an item and returns its MenuId. MenuId -1 takes the next free id (largest + 1) and
        /// MenuSeq 0 or less puts the item last.
        /// </summary>
        public int AddMenu(int MenuId, string MenuText, int MenuParentId, bool MenuIsHeader, string MenuIcon, string MenuTarget, int MenuSeq, string MenuSource,
            string MenuUrl, bool MenuCustomUrl, int MenuLevel, bool MenuGen, int MenuGroupId, string MenuClass, bool MenuIsNavbar)
        {
            if (MenuId < 0)
                MenuId = _Menus.Count == 0 ? 1 : _Menus.Max(m => m.MenuId) + 1;
            _Menus.Add(new AGPMenu
            {
                MenuId = MenuId, MenuText = MenuText, MenuParentId = MenuParentId, MenuIsHeader = MenuIsHeader, MenuIcon = MenuIcon, MenuTarget = MenuTarget,
                MenuSeq = MenuSeq > 0 ? MenuSeq : _Menus.Count + 1, MenuSource = MenuSource, MenuUrl = MenuUrl, MenuCustomUrl = MenuCustomUrl, MenuLevel = MenuLevel,
                MenuGen = MenuGen, MenuGroupId = MenuGroupId, MenuClass = MenuClass, MenuIsNavbar = MenuIsNavbar
            });
            AGPVars.IsDirty = true;
            return MenuId;
        }

        /// <summary>
        /// Removes the item with this MenuId.
        /// </summary>
        public bool DeleteMenu(int MenuId)
        {
            if (_Menus.RemoveAll(m => m.MenuId == MenuId) == 0) return false;
            AGPVars.IsDirty = true;
            return true;
        }

        /// <summary>
        /// The Index-th item (1-based), null when out of range.
        /// </summary>
        public AGPMenu MenuItem(int Index)
        {
            return Index >= 1 && Index <= _Menus.Count ? _Menus[Index - 1] : null;
        }

        /// <summary>
        /// True when a table item (no custom URL) with this source and table name exists.
        /// </summary>
        public bool MenuHasTable(string MenuSource, string TableName)
        {
            return GetMenuItemByTableName(MenuSource, TableName) != null;
        }

        public AGPMenu GetMenuItemByTableName(string MenuSource, string TableName)
        {
            return _Menus.Find(m => !m.MenuCustomUrl && m.MenuSource == (MenuSource ?? string.Empty) && m.MenuUrl == TableName);
        }

        /// <summary>
        /// Removes the table items (no source, no custom URL) of the table.
        /// </summary>
        public void DeleteMenuByTableName(string TableName)
        {
            if (_Menus.RemoveAll(m => !m.MenuCustomUrl && string.IsNullOrEmpty(m.MenuSource) && m.MenuUrl == TableName) > 0)
                AGPVars.IsDirty = true;
        }

        /// <summary>
        /// Orders the items by MenuSeq (items with the same MenuSeq keep their order).
        /// </summary>
        public void SortMenu()
        {
            _Menus = _Menus.OrderBy(m => m.MenuSeq).ToList();
        }
    }

    /// <summary>
    /// Kept as the type of ProjectGenerator.MenuList; the items are in AGPProject._Menus.
    /// </summary>
    public class AGPMenus
    {
    }

    /// <summary>
    /// One menu item. String members are never null (the language files read them by name).
    /// </summary>
    public class AGPMenu
    {
        private string _MenuText = string.Empty, _MenuIcon = string.Empty, _MenuTarget = string.Empty, _MenuSource = string.Empty, _MenuUrl = string.Empty, _MenuClass = string.Empty;

        [XmlAttribute]
        public int MenuId { get; set; }
        [XmlAttribute]
        public string MenuText { get { return _MenuText; } set { _MenuText = value ?? string.Empty; } }
        /// <summary>
        /// MenuId of the parent item, -1 for a top item.
        /// </summary>
        [XmlAttribute]
        public int MenuParentId { get; set; } = -1;
        [XmlAttribute]
        public bool MenuIsHeader { get; set; }
        [XmlAttribute]
        public string MenuIcon { get { return _MenuIcon; } set { _MenuIcon = value ?? string.Empty; } }
        [XmlAttribute]
        public string MenuTarget { get { return _MenuTarget; } set { _MenuTarget = value ?? string.Empty; } }
        [XmlAttribute]
        public int MenuSeq { get; set; }
        /// <summary>
        /// Who added the item (e.g. an extension); empty for table items and the user's own.
        /// </summary>
        [XmlAttribute]
        public string MenuSource { get { return _MenuSource; } set { _MenuSource = value ?? string.Empty; } }
        /// <summary>
        /// The table name, or with MenuCustomUrl a URL.
        /// </summary>
        [XmlAttribute]
        public string MenuUrl { get { return _MenuUrl; } set { _MenuUrl = value ?? string.Empty; } }
        [XmlAttribute]
        public bool MenuCustomUrl { get; set; }
        [XmlAttribute]
        public int MenuLevel { get; set; }
        [XmlAttribute]
        public bool MenuGen { get; set; }
        [XmlAttribute]
        public int MenuGroupId { get; set; } = -1;
        [XmlAttribute]
        public string MenuClass { get { return _MenuClass; } set { _MenuClass = value ?? string.Empty; } }
        [XmlAttribute]
        public bool MenuIsNavbar { get; set; }
    }
}
