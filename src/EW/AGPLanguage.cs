/*
 * Language files and the project's translated phrases. A language file (install's languages
 * folder) is XML with the root "ew-language" whose "id" and "desc" attributes name the language,
 * and "global/phrase" elements (id, value) that the generator copies into the output:
 *   <ew-language id="en-US" desc="English"><global><phrase id="Add" value="Add"/></global></ew-language>
 * Load remembers a file's id and description under its file name. The phrases the user gives
 * project settings, menu items, tables and fields in other languages are kept in the project's
 * ProjectPhrases, MenuPhrases, TablePhrases and FieldPhrases lists, keyed by language id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace EW
{
    public class AGPLanguage
    {
        private readonly AGPProject m_Project;
        /// <summary>
        /// File name (any letter case) -> { id, desc }.
        /// </summary>
        private readonly Dictionary<string, string[]> m_Files = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public AGPLanguage(AGPProject Project)
        {
            m_Project = Project;
        }

        private static string FileKey(string FileName)
        {
            return Path.GetFileName((FileName ?? string.Empty).Replace('\\', '/'));
        }

        /// <summary>
        /// Reads the id and description of a language file. False when it is missing, not XML or
        /// its root is not ew-language.
        /// </summary>
        public bool Load(string FileName)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(FileName);
                XmlElement root = doc.DocumentElement;
                if (!string.Equals(root.Name, "ew-language", StringComparison.OrdinalIgnoreCase)) return false;
                m_Files[FileKey(FileName)] = new string[] { root.GetAttribute("id"), root.GetAttribute("desc") };
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void ResetFiles()
        {
            m_Files.Clear();
        }

        /// <summary>
        /// Entry of a file; one not loaded yet is loaded from the language folder first
        /// (AGPVars.LanguageFolder, or the registry default before a generation has set it).
        /// </summary>
        private string[] FileItem(string FileName)
        {
            string[] f;
            string key = FileKey(FileName);
            string folder = string.IsNullOrEmpty(AGPVars.LanguageFolder) ? common.LoadRegDefault("LanguageFolder") : AGPVars.LanguageFolder;
            if (!m_Files.TryGetValue(key, out f) && !string.IsNullOrEmpty(key) && Load(common.CombinePath(folder, key)))
                m_Files.TryGetValue(key, out f);
            return f;
        }

        /// <summary>
        /// The language id of the file, e.g. "en-US" for english.xml; empty when it can't be read.
        /// </summary>
        public string GetFileId(string FileName)
        {
            return FileItem(FileName)?[0] ?? string.Empty;
        }

        public string GetFileDesc(string FileName)
        {
            return FileItem(FileName)?[1] ?? string.Empty;
        }

        /// <summary>
        /// The phrase getters give an empty string when the project has no such phrase.
        /// </summary>
        public string GetProjectPhrase(string LanguageId, string Attribute)
        {
            return m_Project.ProjectPhrases.Find(p => p.LanguageId == LanguageId && p.ProjectAttribute == Attribute)?.Phrase ?? string.Empty;
        }

        public string GetMenuPhrase(string LanguageId, string MenuId, string Attribute)
        {
            return m_Project.MenuPhrases.Find(p => p.LanguageId == LanguageId && p.MenuId == MenuId && p.MenuAttribute == Attribute)?.Phrase ?? string.Empty;
        }

        public string GetTablePhrase(string LanguageId, string TableName, string Attribute)
        {
            return m_Project.TablePhrases.Find(p => p.LanguageId == LanguageId && p.TableName == TableName && p.TableAttribute == Attribute)?.Phrase ?? string.Empty;
        }

        public string GetFieldPhrase(string LanguageId, string TableName, string FieldName, string Attribute)
        {
            return m_Project.FieldPhrases.Find(p => p.LanguageId == LanguageId && p.TableName == TableName && p.FieldName == FieldName && p.FieldAttribute == Attribute)?.Phrase ?? string.Empty;
        }

        /// <summary>
        /// A project setting (e.g. AppName) in one language.
        /// </summary>
        public class AGProjectPhrase
        {
            [XmlAttribute]
            public string LanguageId { get; set; } = string.Empty;
            [XmlAttribute]
            public string ProjectAttribute { get; set; } = string.Empty;
            [XmlAttribute]
            public string Phrase { get; set; } = string.Empty;
        }

        /// <summary>
        /// A menu item's attribute (e.g. MenuText) in one language; MenuId is the item's id as text.
        /// </summary>
        public class AGMenuPhrase
        {
            [XmlAttribute]
            public string LanguageId { get; set; } = string.Empty;
            [XmlAttribute]
            public string MenuId { get; set; } = string.Empty;
            [XmlAttribute]
            public string MenuAttribute { get; set; } = string.Empty;
            [XmlAttribute]
            public string Phrase { get; set; } = string.Empty;
        }

        /// <summary>
        /// A table's attribute (e.g. TblCaption) in one language.
        /// </summary>
        public class AGTablePhrase
        {
            [XmlAttribute]
            public string LanguageId { get; set; } = string.Empty;
            [XmlAttribute]
            public string TableName { get; set; } = string.Empty;
            [XmlAttribute]
            public string TableAttribute { get; set; } = string.Empty;
            [XmlAttribute]
            public string Phrase { get; set; } = string.Empty;
        }

        /// <summary>
        /// A field's attribute (e.g. FldCaption, FldTagCaption1) in one language.
        /// </summary>
        public class AGFieldPhrase
        {
            [XmlAttribute]
            public string LanguageId { get; set; } = string.Empty;
            [XmlAttribute]
            public string TableName { get; set; } = string.Empty;
            [XmlAttribute]
            public string FieldName { get; set; } = string.Empty;
            [XmlAttribute]
            public string FieldAttribute { get; set; } = string.Empty;
            [XmlAttribute]
            public string Phrase { get; set; } = string.Empty;
        }
    }

    /// <summary>
    /// The four phrase lists of a project as one document (Save/LoadLanguagePhrasesFromFile).
    /// </summary>
    [XmlRoot("LanguagePhrases")]
    public class AGPLanguagePhrases
    {
        [XmlElement("ProjectPhrase")]
        public List<AGPLanguage.AGProjectPhrase> ProjectPhrases = new List<AGPLanguage.AGProjectPhrase>();
        [XmlElement("MenuPhrase")]
        public List<AGPLanguage.AGMenuPhrase> MenuPhrases = new List<AGPLanguage.AGMenuPhrase>();
        [XmlElement("TablePhrase")]
        public List<AGPLanguage.AGTablePhrase> TablePhrases = new List<AGPLanguage.AGTablePhrase>();
        [XmlElement("FieldPhrase")]
        public List<AGPLanguage.AGFieldPhrase> FieldPhrases = new List<AGPLanguage.AGFieldPhrase>();
    }
}
