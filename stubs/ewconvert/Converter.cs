/*
 * Stand-in for ewconvert.EWConverter.Converter, the product's project converter (a separate
 * component that upgrades older project files and imports other products' project files). This
 * one only restamps the root: the version and the product code are set to the current ones and
 * the file is written next to the original under the product's project extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ewconvert.EWConverter
{
    public class Converter
    {
        /// <summary>Project file extension of each product code.</summary>
        private static readonly Dictionary<string, string> Extensions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "DBAPP", "amp" }
        };

        /// <summary>
        /// Writes a copy of ProjectFile whose root Version (attribute or child element) is
        /// Version and whose root ProductCode or ProjectType, where present, is ProductCode. The
        /// copy takes the product's extension (name.amp); when that is the original itself or
        /// already exists, the version is added to the name (name-2024.1.0.amp). Returns the
        /// copy's path, or an empty string when the product is unknown or the file cannot be read
        /// or written.
        /// </summary>
        public string ConvertProject(string ProjectFile, string ProductCode, string Version)
        {
            try
            {
                string ext;
                if (!Extensions.TryGetValue(ProductCode ?? string.Empty, out ext))
                    return string.Empty;
                XmlDocument doc = new XmlDocument();
                doc.Load(ProjectFile);
                XmlElement root = doc.DocumentElement;
                SetRootValue(root, "Version", Version, true);
                SetRootValue(root, "ProductCode", ProductCode, false);
                SetRootValue(root, "ProjectType", ProductCode, false);
                string newFile = Path.ChangeExtension(ProjectFile, ext);
                if (string.Equals(Path.GetFullPath(newFile), Path.GetFullPath(ProjectFile), StringComparison.OrdinalIgnoreCase) || File.Exists(newFile))
                    newFile = Path.Combine(Path.GetDirectoryName(ProjectFile), Path.GetFileNameWithoutExtension(ProjectFile) + "-" + Version + "." + ext);
                doc.Save(newFile);
                return newFile;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets the root's attribute or child element called name; when neither exists it adds
        /// the attribute only if add is set.
        /// </summary>
        private static void SetRootValue(XmlElement root, string name, string value, bool add)
        {
            XmlNode elem = root.SelectSingleNode(name);
            if (root.HasAttribute(name) || (elem == null && add))
                root.SetAttribute(name, value);
            if (elem != null)
                elem.InnerText = value;
        }
    }
}
