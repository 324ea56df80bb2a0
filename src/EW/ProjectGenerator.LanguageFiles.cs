/*
 * Builds per-language phrase files and queues or counts page generation for a project.
 * CreateLangFile loads a source language XML, rebuilds its project section from comma-separated
 * attribute lists kept in the registry, and saves the document as XML or passes it to
 * SaveLangToJson and its helpers for JSON output. Work runs in two phases over the control lists.
 * A test run only registers items or counts would-be output files, and a real run reads each
 * item's ItemGen flag to decide what to write. Other helpers copy a locale JSON file, write a
 * schema sync log grouped by table, unpack a template archive, and recount the files flagged for
 * generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;
using System.Xml;

namespace EW
{
    public partial class ProjectGenerator
    {
        /// <summary>
        /// Returns false when the source file is missing or the build fails, and true on a test
        /// run. On a real run it returns the item's ItemGen flag, so false covers both a failed
        /// build and an item switched off.
        /// </summary>
        private bool CreateLangFile(string ItemId, string ItemMsg, string ItemRemark, string infile, string outfolder, string outfile, bool testrun, bool IsMultiLanguage, bool UseJson)
        {
            if (String.IsNullOrEmpty(infile) || !File.Exists(infile))
                return false;

            string tmpfile = outfile;
            // outDSN is resolved on both branches but only used on the real run below.
            string outDSN = OutDSN(outfolder, tmpfile, testrun);
            if (testrun)
            {
                // A test run writes nothing; it only registers ItemId with the output name and
                // remark, so that a later real run can look up ItemGen for the same id.
                Project.ControlList.Add(ItemId, tmpfile, true, ItemRemark);
            }
            else
            {
                bool bGen = true;
                // An item that no test run has registered defaults to being generated.
                if (Project.ControlList.ItemExist(ItemId))
                    bGen = Project.ControlList.Item(ItemId).ItemGen;

                if (bGen)
                {
                    string msg = ItemMsg;
                    AGPVars.STATUS.SendMessage(msg + "\r\n");

                    XmlDocument xmldoc = null;
                    try
                    {
                        xmldoc = new XmlDocument();
                        xmldoc.Load(infile);
                        XmlElement xmlroot = xmldoc.DocumentElement;

                        // lang is the language id derived from the source file name, and it keys
                        // every Project.Language lookup below.
                        string lang = Project.Language.GetFileId(common.GetFileName(infile));

                        // Month and day are not zero-padded, so month 3 and day 7 give year/3/7.
                        xmlroot.SetAttribute("date", DateTime.Now.Year.ToString() + "/" + DateTime.Now.Month.ToString() + "/" + DateTime.Now.Day.ToString());

                        // global phrases/attributes ===============
                        XmlNodeList nodeList = xmldoc.SelectNodes("//global/phrase");
                        foreach (XmlNode node in nodeList)
                        {
                            // Ids keep their case only in JSON mode; in XML mode an id MyPhrase
                            // becomes myphrase. The same rule applies to every id written below.
                            string id = common.GetNodeAtt(node, "id");
                            ((XmlElement)node).SetAttribute("id", UseJson ? id : id.ToLowerInvariant());
                            string imageurl = common.GetNodeAtt(node, "imageurl");
                            if (!String.IsNullOrEmpty(imageurl))
                            {
                                // Brace placeholders in the image URL are swapped for folder
                                // paths, as ConvertImageUrl shows.
                                imageurl = ConvertImageUrl(imageurl);
                                ((XmlElement)node).SetAttribute("imageurl", imageurl);
                            }
                        }

                        // Existing project elements are dropped and one empty project element is
                        // appended at the end of the root, so repeated runs over the same source
                        // do not stack project sections.
                        nodeList = xmldoc.SelectNodes("//project");
                        foreach (XmlNode node in nodeList)
                            node.ParentNode.RemoveChild(node);
                        XmlNode xmlProject = xmldoc.CreateElement("project");
                        xmlroot.AppendChild(xmlProject);

                        // Project phrases ===============
                        string phrases = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "LanguageProjectAttributes");
                        // The registry value is a comma-separated list of property names. Each
                        // trimmed name is looked up as a translated project phrase, but only in
                        // multi-language mode. It then falls back to a public property of
                        // AGPVars.PROJ read by reflection. A name matching neither, or resolving
                        // to an empty string, produces no phrase element.
                        if (!String.IsNullOrEmpty(phrases))
                        {
                            string[] aPhrases = phrases.Split(',');
                            foreach (string phrase in aPhrases)
                            {
                                string phr = phrase.Trim();
                                string phrasevalue = string.Empty;
                                if (IsMultiLanguage)
                                    phrasevalue = Project.Language.GetProjectPhrase(lang, phr);
                                if (String.IsNullOrEmpty(phrasevalue))
                                {
                                    PropertyInfo pi = AGPVars.PROJ.GetType().GetProperty(phr);
                                    if (pi != null)
                                        phrasevalue = pi.GetValue(AGPVars.PROJ, null)?.ToString();
                                }
                                if (!String.IsNullOrEmpty(phrasevalue))
                                {
                                    XmlNode projPhraseNode = xmldoc.CreateElement("phrase");
                                    xmlProject.AppendChild(projPhraseNode);
                                    ((XmlElement)projPhraseNode).SetAttribute("id", (UseJson? phr : phr.ToLowerInvariant()));
                                    ((XmlElement)projPhraseNode).SetAttribute("value", phrasevalue);
                                }
                            }
                        }

                        // Menu phrases ===============
                        phrases = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "LanguageMenuAttributes");
                        if (!String.IsNullOrEmpty(phrases))
                        {
                            string[] aPhrases = phrases.Split(',');
                            // Menus are indexed from 1 to MenuCount. Every menu gets a menu
                            // element carrying its MenuId even when none of its phrases resolve,
                            // so empty menu elements can appear.
                            for (int j = 1; j <= Project.MenuCount; j++)
                            {
                                AGPMenu m = Project.MenuItem(j);
                                XmlNode menuNode = xmldoc.CreateElement("menu");
                                ((XmlElement)menuNode).SetAttribute("id", m.MenuId.ToString());
                                xmlProject.AppendChild(menuNode);
                                foreach (string phrase in aPhrases)
                                {
                                    string phr = phrase.Trim();
                                    string phrasevalue = string.Empty;
                                    if (IsMultiLanguage)
                                        phrasevalue = Project.Language.GetMenuPhrase(lang, m.MenuId.ToString(), phr);
                                    if (String.IsNullOrEmpty(phrasevalue))
                                    {
                                        PropertyInfo pi = m.GetType().GetProperty(phr);
                                        if (pi != null)
                                            phrasevalue = pi.GetValue(m, null)?.ToString();
                                    }
                                    if (!String.IsNullOrEmpty(phrasevalue))
                                    {
                                        XmlNode menuPhraseNode = xmldoc.CreateElement("phrase");
                                        menuNode.AppendChild(menuPhraseNode);
                                        ((XmlElement)menuPhraseNode).SetAttribute("id", (UseJson? phr : phr.ToLowerInvariant()));
                                        ((XmlElement)menuPhraseNode).SetAttribute("value", phrasevalue);
                                    }
                                }
                            }
                        }

                        // Table & Fields phrases ===============
                        phrases = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "LanguageTableAttributes");
                        // Field attribute names are read once and applied to every field of every
                        // loaded table. Fields are only reached when table attributes are also
                        // configured, because the field loop sits inside the table branch.
                        string phrases2 = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "LanguageFieldAttributes");
                        if (!String.IsNullOrEmpty(phrases))
                        {
                            string[] aPhrases = phrases.Split(',');
                            foreach (AGPTable Tbl in Project.DB._Tables)
                            {
                                // Tables whose TblLoaded flag is false get neither a table element
                                // nor any field elements.
                                if (!Tbl.TblLoaded)
                                    continue;

                                XmlNode tableNode = xmldoc.CreateElement("table");
                                string tblvar = Tbl.TblVar;
                                ((XmlElement)tableNode).SetAttribute("id", (UseJson? tblvar : tblvar.ToLowerInvariant()));
                                xmlProject.AppendChild(tableNode);
                                foreach (string phrase in aPhrases)
                                {
                                    string phr = phrase.Trim();
                                    string phrasevalue = string.Empty;
                                    // tblpagecaptions is matched case-insensitively and never
                                    // emitted as a table phrase.
                                    if (phr.ToLowerInvariant() == "tblpagecaptions")
                                        continue;

                                    if (IsMultiLanguage)
                                        phrasevalue = Project.Language.GetTablePhrase(lang, Tbl.TblName, phr);
                                    if (String.IsNullOrEmpty(phrasevalue))
                                    {
                                        PropertyInfo pi = Tbl.GetType().GetProperty(phr);
                                        if (pi != null)
                                            phrasevalue = pi.GetValue(Tbl, null)?.ToString() ?? String.Empty;
                                    }
                                    if (!String.IsNullOrEmpty(phrasevalue))
                                    {
                                        XmlNode tablePhraseNode = xmldoc.CreateElement("phrase");
                                        tableNode.AppendChild(tablePhraseNode);
                                        ((XmlElement)tablePhraseNode).SetAttribute("id", (UseJson? phr : phr.ToLowerInvariant()));
                                        ((XmlElement)tablePhraseNode).SetAttribute("value", phrasevalue);
                                    }
                                }

                                if (!String.IsNullOrEmpty(phrases2))
                                {
                                    string[] aPhrases2 = phrases2.Split(',');
                                    foreach (AGPField Fld in Tbl._Fields)
                                    {
                                        // Every field gets a field element keyed by FldParm,
                                        // whether or not any of its phrases resolve.
                                        XmlNode fieldNode = xmldoc.CreateElement("field");
                                        ((XmlElement)fieldNode).SetAttribute("id", (UseJson? Fld.FldParm : Fld.FldParm.ToLowerInvariant()));
                                        tableNode.AppendChild(fieldNode);
                                        foreach (string phrase in aPhrases2)
                                        {
                                            string phr = phrase.Trim();
                                            string phrasevalue = string.Empty;
                                            string tags = string.Empty;
                                            // FldTagValues is handled apart from other attributes.
                                            // Its raw value is a list of value,caption pairs
                                            // separated by '|', and the two output formats store
                                            // it differently.
                                            if (phr.ToLowerInvariant() == "fldtagvalues")
                                            {
                                                if (!String.IsNullOrEmpty(Fld.FldTagValues))
                                                {
                                                    // Example: Y,Yes|N,No splits into Y,Yes and N,No,
                                                    // and empty segments are dropped. A segment without
                                                    // a caption, such as Y, is skipped but still uses up
                                                    // its index i. Numbering therefore follows position,
                                                    // and the next pair becomes number 2.
                                                    string[] ss = Fld.FldTagValues.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                                                    for (int i = 0; i < ss.Length; i++)
                                                    {
                                                        string[] tag_pair = ss[i].Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                                        if (tag_pair.Length < 2)
                                                            continue;

                                                        if (UseJson)
                                                        {
                                                            // In JSON mode all pairs go into one array string.
                                                            // The translated caption is looked up under
                                                            // FldTagValue plus the 1-based pair position, and
                                                            // the raw caption is the fallback.
                                                            string tagId = "FldTagValue" + Convert.ToString(i + 1);
                                                            if (!String.IsNullOrEmpty(tags))
                                                                tags += ",";
                                                            string escaped_tagvalue = AGPVars.doublequote(tag_pair[0], 0);
                                                            phrasevalue = string.Empty;
                                                            if (IsMultiLanguage)
                                                                phrasevalue = Project.Language.GetFieldPhrase(lang, Tbl.TblName, Fld.FldName, tagId);
                                                            if (String.IsNullOrEmpty(phrasevalue))
                                                                phrasevalue = AGPVars.doublequote(tag_pair[1], 0);
                                                            // For Y,Yes|N,No, tags grows to
                                                            // ["Y","Yes"],["N","No"] and gets its outer brackets
                                                            // after the loop.
                                                            tags += "[\"" + escaped_tagvalue + "\",\"" + phrasevalue + "\"]";
                                                        }
                                                        else
                                                        {
                                                            // In XML mode each pair becomes two phrase elements:
                                                            // fldtagvalue<n> holds the value and
                                                            // fldtagcaption<n> holds the caption. Both ids are
                                                            // lowercased because UseJson is false on this
                                                            // branch.
                                                            string tagId = "FldTagValue" + Convert.ToString(i + 1);
                                                            phrasevalue = AGPVars.doublequote(tag_pair[0], 0);
                                                            XmlNode phraseNode = xmldoc.CreateElement("phrase");
                                                            fieldNode.AppendChild(phraseNode);
                                                            ((XmlElement)phraseNode).SetAttribute("id", (UseJson? tagId : tagId.ToLowerInvariant()));
                                                            ((XmlElement)phraseNode).SetAttribute("value", phrasevalue);
                                                            tagId = "FldTagCaption" + Convert.ToString(i + 1);
                                                            phrasevalue = string.Empty;
                                                            if (IsMultiLanguage)
                                                                phrasevalue = Project.Language.GetFieldPhrase(lang, Tbl.TblName, Fld.FldName, tagId);
                                                            if (String.IsNullOrEmpty(phrasevalue))
                                                                phrasevalue = AGPVars.doublequote(tag_pair[1], 0);
                                                            phraseNode = xmldoc.CreateElement("phrase");
                                                            fieldNode.AppendChild(phraseNode);
                                                            ((XmlElement)phraseNode).SetAttribute("id", (UseJson? tagId : tagId.ToLowerInvariant()));
                                                            ((XmlElement)phraseNode).SetAttribute("value", phrasevalue);
                                                        }
                                                    }
                                                    // The combined array is stored as a single phrase
                                                    // with id FldTagValues. SaveLangToJson later emits
                                                    // it under a tagValues key as encoded string text.
                                                    if (UseJson && !String.IsNullOrEmpty(tags))
                                                    {
                                                        tags = "[" + tags + "]";
                                                        XmlNode phraseNode = xmldoc.CreateElement("phrase");
                                                        fieldNode.AppendChild(phraseNode);
                                                        ((XmlElement)phraseNode).SetAttribute("id", "FldTagValues");
                                                        ((XmlElement)phraseNode).SetAttribute("value", tags);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Other field attributes follow the same order as
                                                // tables: the translation first in multi-language
                                                // mode, then the field property read by reflection.
                                                if (IsMultiLanguage)
                                                    phrasevalue = Project.Language.GetFieldPhrase(lang, Tbl.TblName, Fld.FldName, phr);
                                                if (String.IsNullOrEmpty(phrasevalue))
                                                {
                                                    PropertyInfo pi = Fld.GetType().GetProperty(phr);
                                                    if (pi != null)
                                                        phrasevalue = pi.GetValue(Fld, null)?.ToString() ?? String.Empty;
                                                }
                                                if (!String.IsNullOrEmpty(phrasevalue))
                                                {
                                                    XmlNode fieldPhraseNode = xmldoc.CreateElement("phrase");
                                                    fieldNode.AppendChild(fieldPhraseNode);
                                                    ((XmlElement)fieldPhraseNode).SetAttribute("id", (UseJson? phr : phr.ToLowerInvariant()));
                                                    ((XmlElement)fieldPhraseNode).SetAttribute("value", phrasevalue);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The output folder is created before saving. In JSON mode the assembled
                        // XML document is only an intermediate and is never written itself.
                        string outDir = Path.GetDirectoryName(outDSN);
                        common.ForceFolder(outDir);

                        if (UseJson)
                        {
                            SaveLangToJson(outDSN, xmldoc);
                        }
                        else
                        {
                            xmldoc.Save(outDSN);
                        }
                        // Progress advances only after a successful save.
                        UpdateProgress();
                    }
                    catch(Exception ex)
                    {
                        // Any failure, including a malformed source XML, is reported with the
                        // output file name and returns false. The finally clause only drops the
                        // document reference.
                        AGPVars.STATUS.SendMessage("Create language file " + outfile + " failed: " + ex.Message + "\r\n", true);
                        return false;
                    }
                    finally
                    {
                        xmldoc = null;
                    }
                }
                // A disabled item returns false here without any status message.
                return bGen;
            }
            return true;
        }

        /// <summary>
        /// Builds the JSON text as a list of string fragments joined once at the end. Only a root
        /// named ew-language, in any case, is written; any other root produces no file and no
        /// error. Exceptions are stored in Project.ProjErr instead of being thrown, so
        /// CreateLangFile treats a failed JSON save as success.
        /// </summary>
        private void SaveLangToJson(string langFile, XmlDocument xmldoc)
        {
            try
            {
                List<string> objStream = new List<string>();
                XmlElement xmlroot = xmldoc.DocumentElement;
                if (xmlroot.Name.ToLowerInvariant() == "ew-language")
                {
                    objStream.Add("{ ");
                    // Root attributes come first, each key prefixed with two underscores, so date
                    // becomes __date. The last attribute gets no trailing comma, which is why each
                    // global phrase below is preceded by its own separator.
                    SaveLangNodeToJson(ref objStream, xmlroot, true);
                    XmlNodeList nodes = xmlroot.SelectNodes("global/phrase");
                    int i = 0;
                    foreach (XmlNode node in nodes)
                    {
                        string strJson = LangPhraseToJson(node);
                        if (!String.IsNullOrEmpty(strJson))
                        {
                            objStream.Add(", ");
                            objStream.Add(strJson);
                        }
                    }

                    // Project phrases go under a project key. A separator is placed only between
                    // entries that were kept, as tracked by i.
                    nodes = xmlroot.SelectNodes("project/phrase");
                    objStream.Add(",\r\n");
                    objStream.Add("\"project\": {");
                    i = 0;
                    foreach (XmlNode node in nodes)
                    {
                        string strJson = LangPhraseToJson(node);
                        if (!String.IsNullOrEmpty(strJson))
                        {
                            if (i > 0)
                                objStream.Add(", ");
                            i++;
                            objStream.Add(strJson);
                        }
                    }

                    objStream.Add("},\r\n");
                    // Each menu contributes only its first phrase element's value, keyed by the
                    // menu id. Ids starting with a digit get an underscore prefix, so menu 12
                    // becomes _12.
                    nodes = xmlroot.SelectNodes("project/menu");
                    objStream.Add("\"__menu\": {");
                    i = 0;
                    foreach (XmlNode node in nodes)
                    {
                        string text_id = common.GetNodeAtt(node, "id");
                        XmlNode phraseNode = node.SelectSingleNode("phrase");
                        if (phraseNode != null)
                        {
                            string text_value = common.GetNodeAtt(phraseNode, "value");
                            if (!String.IsNullOrEmpty(text_id) && !String.IsNullOrEmpty(text_value))
                            {
                                // text_id is known to be non-empty here, so taking its first
                                // character cannot fail.
                                if (System.Text.RegularExpressions.Regex.IsMatch(text_id.Substring(0, 1), @"[0-9]"))
                                    text_id = "_" + text_id;
                                if (i > 0)
                                    objStream.Add(", ");
                                i++;
                                objStream.Add("\"" + AGPVars.JsEncode2(text_id) + "\": \"" + AGPVars.JsEncode2(text_value) + "\"");
                            }
                        }
                    }

                    objStream.Add("},\r\n");
                    // Tables go under __tables, each with an optional caption and a fields object.
                    // i is incremented before output, so the comma after a table is omitted only
                    // for the last table node.
                    nodes = xmlroot.SelectNodes("project/table");
                    objStream.Add("\"__tables\": {");
                    i = 0;
                    foreach (XmlNode node in nodes)
                    {
                        string tableVar = common.GetNodeAtt(node, "id");
                        i++;
                        objStream.Add("\"" + AGPVars.JsEncode2(tableVar) + "\": {");
                        // The caption is whichever phrase comes first in document order, meaning
                        // the first table attribute in the registry list that resolved to a value.
                        XmlNode phraseNode = node.SelectSingleNode("phrase");
                        if (phraseNode != null)
                        {
                            string caption = common.GetNodeAtt(phraseNode, "value");
                            if (!String.IsNullOrEmpty(caption))
                                objStream.Add("\"caption\": \"" + AGPVars.JsEncode2(caption) + "\", ");
                        }
                        objStream.Add("\"fields\": {");
                        XmlNodeList nodesF = node.SelectNodes("field");
                        int j = 0;
                        foreach (XmlNode node2 in nodesF)
                        {
                            string fieldVar = common.GetNodeAtt(node2, "id");
                            XmlNodeList subnodes = node2.SelectNodes("phrase");
                            string fields = string.Empty;
                            foreach (XmlNode subnode in subnodes)
                            {
                                string key = common.GetNodeAtt(subnode, "id");
                                string text_value = common.GetNodeAtt(subnode, "value");
                                string prop = string.Empty;
                                if (!String.IsNullOrEmpty(key) && !String.IsNullOrEmpty(text_value))
                                {
                                    // Only field phrase ids longer than three characters that
                                    // start with fld, in any case, are kept. The prefix is cut and
                                    // the next letter lowercased: FldCaption becomes caption and
                                    // fldtagvalue1 becomes tagvalue1. All other ids are dropped.
                                    if (key.Length > 3 && key.ToLowerInvariant().StartsWith("fld"))
                                    {
                                        prop = key.Substring(3);
                                        prop = prop.Substring(0, 1).ToLowerInvariant() + prop.Substring(1);
                                    }
                                    else
                                        prop = string.Empty;
                                    if (!String.IsNullOrEmpty(prop))
                                    {
                                        if (!String.IsNullOrEmpty(fields))
                                            fields += ", ";
                                        fields += "\"" + prop + "\": \"" + AGPVars.JsEncode2(text_value) + "\"";
                                    }
                                }
                            }
                            if (!String.IsNullOrEmpty(fields))
                                objStream.Add((j++ > 0 ? ", " : string.Empty) + "\"" + AGPVars.JsEncode2(fieldVar) + "\": {" + fields + "}");
                        }
                        objStream.Add("}");
                        objStream.Add("}" + (i < nodes.Count ? "," : string.Empty) + "\r\n");
                    }
                    // These two braces close __tables and then the root object.
                    objStream.Add("}\r\n");
                    objStream.Add("}\r\n");

                    // save to file
                    using (StreamWriter writer = new StreamWriter(langFile, false, Encoding.UTF8))
                    {
                        // The file is overwritten, and StreamWriter with Encoding.UTF8 writes a
                        // byte order mark before the text.
                        writer.Write(String.Join(string.Empty, objStream.ToArray()));
                    }
                }
            }
            catch (Exception e)
            {
                Project.ProjErr = e.Message;
            }
        }

        /// <summary>
        /// Writes every attribute of node as a key/value pair. Only the last pair omits its
        /// trailing comma, which the count taken before the loop decides. The list is only appended
        /// to, never replaced.
        /// </summary>
        private void SaveLangNodeToJson(ref List<string> objStream, XmlNode node, bool isRoot = false)
        {
            // All attribute nodes
            int attribNodeCount = node.Attributes.Count;
            int i = 0;
            foreach (XmlAttribute attrNode in node.Attributes)
            {
                i++;
                bool isLast = i == attribNodeCount;
                SaveAttributeToJson(ref objStream, attrNode, isLast, false, isRoot);
            }
        }

        /// <summary>
        /// Writes one attribute as a JSON fragment. valueOnly emits just the value; otherwise a key
        /// is added, prefixed with __ for root attributes.
        /// </summary>
        private void SaveAttributeToJson(ref List<string> objStream, XmlAttribute attr, bool isLast, bool valueOnly, bool isRoot = false)
        {
            string text_value = attr.Value;
            // Only the exact lowercase strings true and false are emitted bare as JSON booleans.
            // True, numbers and everything else are quoted after JsEncode2.
            if (text_value == "true" || text_value == "false")
            {
            }
            else
            {
                text_value = "\"" + AGPVars.JsEncode2(text_value) + "\"";
            }
            if (valueOnly)
            {
                objStream.Add(text_value + (isLast ? "" : ","));
            }
            else
            {
                string node_name = attr.Name;
                if (isRoot)
                    node_name = "__" + node_name;
                objStream.Add("\"" + AGPVars.JsEncode2(node_name) + "\":" + text_value + (isLast ? "" : ","));
            }
        }

        /// <summary>
        /// Returns "id": "value" for a phrase, or an empty string when either attribute is empty;
        /// callers use that to skip the entry. An id starting with a digit gets an underscore, so
        /// 1stPage becomes _1stPage.
        /// </summary>
        private string LangPhraseToJson(XmlNode node)
        {
            string text_id = common.GetNodeAtt(node, "id");
            if (!String.IsNullOrEmpty(text_id) && System.Text.RegularExpressions.Regex.IsMatch(text_id.Substring(0, 1), @"[0-9]"))
                text_id = "_" + text_id;
            string text_value = common.GetNodeAtt(node, "value");
            if (!String.IsNullOrEmpty(text_id) && !String.IsNullOrEmpty(text_value))
                return "\"" + AGPVars.JsEncode2(text_id) + "\": \"" + AGPVars.JsEncode2(text_value) + "\"";
            return string.Empty;
        }

        /// <summary>
        /// Writes the locale text returned by LoadLocale as indented JSON into the locale output
        /// folder. It returns false only for an empty locale or when &lt;locale&gt;.json is absent
        /// from the registry's LocaleFolder; write errors go to Project.ProjErr and still return
        /// true. The output folder is created before the test-run check, so even a test run creates
        /// it.
        /// </summary>
        private bool CreateLocaleFile(string locale, bool testrun, string outfolder = "")
        {
            if (String.IsNullOrEmpty(locale))
                return false;

            string outfile = locale + ".json";
            string localefile = LoadLocale(locale);
            string outfolder2 = common.LoadRegDefault("LocaleFolder");
            string sourcelocalefile = common.CombinePath(outfolder2, outfile);
            if (!File.Exists(sourcelocalefile))
                return false;
            // Without an explicit folder, the folder registered under the _locale id is used.
            string output_folder = String.IsNullOrEmpty(outfolder)? GetFolderByID("_locale", null, null): outfolder;
            string outDSN = OutDSN(output_folder, outfile, testrun);
            common.ForceFolder(Path.GetDirectoryName(outDSN));
            // The control id is @@locale_ followed by the locale, for example @@locale_en-US. A
            // test run registers it, and a real run reads its ItemGen flag, which defaults to
            // true.
            string ctrlid = "@@locale_" + locale;
            string tmp_name = "Create locale file";
            string msg = "Creating locale file " + outfile + "...";
            if (testrun)
            {
                Project.ControlList.Add(ctrlid, outfile, true, tmp_name);
            }
            else
            {
                bool bGen = true;
                if (Project.ControlList.ItemExist(ctrlid))
                    bGen = Project.ControlList.Item(ctrlid).ItemGen;

                if (bGen)
                {
                    AGPVars.STATUS.SendMessage(msg + "\r\n");
                    try
                    {
                        // Any existing file is deleted first. File.CreateText writes UTF-8 without
                        // a byte order mark.
                        if (File.Exists(outDSN))
                            File.Delete(outDSN);
                        using (StreamWriter sw = File.CreateText(outDSN))
                        {
                            Newtonsoft.Json.JsonSerializer serializer = new Newtonsoft.Json.JsonSerializer();
                            // A round trip through DeserializeObject and SerializeObject
                            // re-indents the text. Malformed locale text throws here, and the
                            // message lands in ProjErr.
                            var pp = Newtonsoft.Json.JsonConvert.DeserializeObject(localefile);
                            var ppp = Newtonsoft.Json.JsonConvert.SerializeObject(pp, Newtonsoft.Json.Formatting.Indented);
                            sw.Write(ppp);
                        }
                    }
                    catch (Exception ex)
                    {
                        Project.ProjErr = ex.Message;
                    }
                }
                return true;
            }
            return true;
        }

        /// <summary>
        /// Replaces each {id} placeholder with the folder that GetFolderByID returns for the
        /// trimmed id. If images resolved to img, {images}/logo.png would become img/logo.png.
        /// Replace swaps every copy of the same placeholder text at once, and a URL without braces
        /// comes back unchanged.
        /// </summary>
        private string ConvertImageUrl(string url)
        {
            string ret = url;
            if (!String.IsNullOrEmpty(url))
            {
                string regx = @"{([^}]*)}";
                foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(url, regx))
                {
                    string groupValue = match.Groups[1].Value.Trim();
                    groupValue = GetFolderByID(groupValue, null, null);
                    ret = ret.Replace(match.Groups[0].Value, groupValue);
                }
            }
            return ret;
        }

        /// <summary>
        /// Walks all project controls, indexed from 1, for one table and returns how many output
        /// files OutputFile accepts. When testrun is false it returns 0 at once.
        /// </summary>
        private int GenTableScript(AGPTable Tbl, bool testrun)
        {
            int generated = 0;
            if (!testrun)
                return generated;
            for (int j = 1; j <= Project.ControlCount; j++)
            {
                AGPControl ctrl = Project.ControlItem(j);
                // A control qualifies only if GenTableUnit accepts it for this table and it is not
                // jsdata. When the table's own control list has an entry under CtrlItemId, that
                // entry's ItemGen flag also has to allow it.
                bool bGen = GenTableUnit(Tbl, ctrl.CtrlID, ctrl.CtrlType, ctrl.CtrlCond);
                if (ctrl.CtrlID == "jsdata")
                    bGen = false;
                if (bGen)
                {
                    string ctrlid = CtrlItemId(ctrl);
                    if (Tbl.ControlList.ItemExist(ctrlid))
                    {
                        bGen = Tbl.ControlList.Item(ctrlid).ItemGen;
                    }
                }
                if (bGen)
                {
                    string filename = ctrl.CtrlOFile;
                    string folderid = ctrl.CtrlOFolderID;
                    string folder = ctrl.CtrlOFolder;

                    if (testrun)
                    {
                        string fn = GetFileNameByCtrl(ctrl, Tbl.TblVar, string.Empty);
                        string outfolder = GetFolder(folderid, folder);
                        string outDSN = OutDSN(outfolder, fn, testrun);
                        // The count rises only when OutputFile returns true for the resolved path.
                        if (OutputFile(outDSN, true, true, testrun))
                            generated++;
                    }
                    else
                    {
                        // This branch logs progress and appends a generateFile(path, file name,
                        // cache name, control id, table name) call to objNodeJsScript, then
                        // increments gen_file_count. The cache name is the temp file's base name,
                        // inserted without quotes.
                        string ext = ctrl.CtrlID;
                        string tag = string.Empty;
                        if (!String.IsNullOrEmpty(ctrl.CtrlTagExt))
                            tag = "_" + ctrl.CtrlTagExt;
                        string fn = GetFileNameByCtrl(ctrl, Tbl.TblVar, string.Empty);
                        string tmpfile = GetTmpFileName(ctrl);
                        // Stops early with the count so far when an error is already recorded or
                        // the status reports cancellation.
                        if (!String.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled())
                            return generated;
                        AGPVars.STATUS.SendMessage("Preparing generation for file " + fn + " (" + ctrl.CtrlID + ")...\r\n");
                        string outfolder = GetFolder(folderid, folder);
                        string outDSN = OutDSN(outfolder, fn, testrun);
                        // testrun = false. Add generation log
                        WriteGenLog(outDSN);
                        string sCacheFile = common.GetFileNameWithoutExtension(tmpfile);
                        string fileFull = common.GetFileName(outDSN);
                        objNodeJsScript.Add("generateFile('" + AGPVars.JsEncode(outDSN) + "', '" + AGPVars.JsEncode(fileFull) + "', " + sCacheFile + ", '" + AGPVars.JsEncode(ctrl.CtrlID) + "', '" + AGPVars.JsEncode(Tbl.TblName) + "');\r\n");
                        gen_file_count++;
                        if (!String.IsNullOrEmpty(Project.ProjErr))
                        {
                            // A recorded error is prefixed with the product name, table and
                            // control id before returning.
                            Project.ProjErr = AGPVars.ProductDispName + ": Generate Table " + Tbl.TblName + " " + ctrl.CtrlID + " page error\r\n" + Project.ProjErr;
                            return generated;
                        }
                    }
                }
            }
            return generated;
        }

        /// <summary>
        /// Field-level counterpart of GenTableScript. The table name and variable come from
        /// Project.DB.CurrentTableItem, so the field's table must already be current. Only fields
        /// with FldGenerate and controls of type field whose condition passes are counted, and it
        /// returns 0 when testrun is false.
        /// </summary>
        private int GenFieldScript(AGPField Fld, bool testrun)
        {
            int generated = 0;
            if (!testrun)
                return generated;
            bool bGen = Fld.FldGenerate;
            if (bGen)
            {
                string tblname = Project.DB.CurrentTableItem.TblName;
                string tblvar = Project.DB.CurrentTableItem.TblVar;
                for (int j = 1; j <= Project.ControlCount; j++)
                {
                    AGPControl ctrl = Project.ControlItem(j);
                    if (ctrl.CtrlType != "field")
                        continue;
                    if (!CheckCond(ctrl.CtrlCond, null, null))
                        continue;
                    string filename = ctrl.CtrlOFile;
                    if (testrun)
                    {
                        // The output name is built from the current table's variable and the
                        // field's FldParm.
                        string fn = GetFileNameByCtrl(ctrl, tblvar, Fld.FldParm);
                        string outfolder = GetFolder(ctrl.CtrlOFolderID, ctrl.CtrlOFolder);
                        string outDSN = OutDSN(outfolder, fn, testrun);
                        if (OutputFile(outDSN, true, true, testrun))
                            generated++;
                    }
                    else
                    {
                        string ext = ctrl.CtrlID;
                        string tag = string.Empty;
                        if (!String.IsNullOrEmpty(ctrl.CtrlTagExt))
                            tag = "_" + ctrl.CtrlTagExt;
                        string fn = GetFileNameByCtrl(ctrl, tblvar, Fld.FldParm);

                        AGPVars.STATUS.SendMessage("Preparing generation for file " + fn + "...\r\n");
                        string tmpfile = GetTmpFileName(ctrl);
                        string outfolder = GetFolder(ctrl.CtrlOFolderID, ctrl.CtrlOFolder);
                        string outDSN = OutDSN(outfolder, fn, testrun);
                        // testrun = false. Add generation log
                        WriteGenLog(outDSN);
                        string sCacheFile = common.GetFileNameWithoutExtension(tmpfile);
                        string fileFull = common.GetFileName(outDSN);
                        // The queued call takes the same arguments as the table version plus the
                        // field name.
                        objNodeJsScript.Add("generateFile('" + AGPVars.JsEncode(outDSN) + "', '" + AGPVars.JsEncode(fileFull) + "', " + sCacheFile + ", '" + AGPVars.JsEncode(ctrl.CtrlID) + "', '" + AGPVars.JsEncode(tblname) + "', '" + AGPVars.JsEncode(Fld.FldName) + "');\r\n");
                        gen_file_count++;
                    }
                }
            }
            return generated;
        }

        private void WriteGenLog(string fn)
        {
        }

        /// <summary>
        /// Writes SyncList sorted by table and then field name to a timestamped log in
        /// AGPVars.ReportFolder, after three header lines. Project.SyncLog gets the path only when
        /// there were entries. FileMode.CreateNew throws if a log with the same second-resolution
        /// name already exists.
        /// </summary>
        private void WriteSyncLog()
        {
            string dt = DateTime.Now.Year.ToString() + "-" + common.ZeroPad(DateTime.Now.Month,2) + "-" + common.ZeroPad(DateTime.Now.Day,2) + " " + common.ZeroPad(DateTime.Now.Hour,2) + ":" + common.ZeroPad(DateTime.Now.Minute,2) + ":" + common.ZeroPad(DateTime.Now.Second,2);
            // Separators are stripped from dt, so the name takes the form
            // ProjVar_yyyyMMddHHmmss.log.
            string sFilename = AGPVars.ReportFolder + "\\" + Project.ProjVar + "_" + dt.Replace("-","").Replace(":","").Replace(" ","") + ".log";
            // OrderBy and ThenBy are stable sorts, so items with the same table and field keep
            // their SyncList order.
            List<AGSyncItem> sync_list = SyncList.OrderBy(s => s.ItemTableName).ThenBy(s => s.ItemFieldName).ToList<AGSyncItem>();
            // write log file
            using (var f = new StreamWriter(File.Open(sFilename, FileMode.CreateNew), Encoding.UTF8))
            {
                string buffLine = "# Software: " + AGPVars.ProductDispName;
                f.WriteLine(buffLine);
                buffLine = "# Version: " + AGPVars.ProductFullMetaVersion;
                f.WriteLine(buffLine);
                buffLine = "# Date: " + dt;
                f.WriteLine(buffLine);
                // write details
                string tableName = string.Empty;
                for (int j = 0; j < sync_list.Count; j++)
                {
                    AGSyncItem item = sync_list.ElementAt(j);
                    string itemAction = string.Empty;
                    string itemName = string.Empty;
                    // Action codes A, C and D map to labels padded to seven characters so the
                    // columns line up. Any other code prints seven asterisks.
                    switch (item.ItemAction)
                    {
                        case "A": itemAction = "ADDED  "; break;
                        case "C": itemAction = "CHANGED"; break;
                        case "D": itemAction = "DELETED"; break;
                        default: itemAction = "*******"; break;
                    }
                    // Only field items show table->field; every other item type shows just the
                    // table name.
                    switch (item.ItemType.ToLowerInvariant())
                    {
                        case "field":
                            itemName = item.ItemTableName + "->" + item.ItemFieldName;
                            break;
                        default:
                            itemName = item.ItemTableName;
                            break;
                    }

                    buffLine = itemAction + " : (" + item.ItemType + ") " + itemName;
                    // Only changed items carry a detail message.
                    if (item.ItemAction == "C")
                        buffLine += " - " + item.ItemMessage;
                    // A heading block is written each time the table name changes, and the sort
                    // groups each table's items so each table heads once. Items with an empty
                    // table name at the start get no heading.
                    if (tableName != item.ItemTableName)
                    {
                        tableName = item.ItemTableName;
                        f.WriteLine(string.Empty);
                        f.WriteLine("#");
                        f.WriteLine("#" + tableName);
                        f.WriteLine("#");
                    }
                    f.WriteLine(buffLine);
                }
            }
            // The file is created even when the list is empty; in that case SyncLog is cleared so
            // nothing points to it.
            if (sync_list.Count > 0)
                Project.SyncLog = sFilename;
            else
                Project.SyncLog = string.Empty;
        }

        /// <summary>
        /// Returns the folder holding a template's files, starting from the base folder that
        /// AddFolder returns. With bUseGitSource set, that base folder is returned unchanged.
        /// Otherwise, with Unzip set, the archive is extracted unless a template root already
        /// exists and ForceUnzip is false. An empty TemplateFile or any exception returns an empty
        /// string, and the exception message goes to ProjErr.
        /// </summary>
        private string GetTemplateFolder(string TemplateFile, string ItemName, bool IsExtension, bool Unzip, bool ForceUnzip, bool bUseGitSource)
        {
            string parentfolder = string.Empty;
            if (!String.IsNullOrEmpty(TemplateFile))
            {
                try
                {
                    string templatename = common.GetFileNameWithoutExtension(TemplateFile);
                    parentfolder = AddFolder(templatename, ItemName, IsExtension);
                    if (bUseGitSource) // Github project
                    {
                    }
                    else
                    {
                        if (Unzip)
                        {
                            bool ToUnzip = ForceUnzip;
                            if (!ToUnzip)
                            {
                                // check if root folder exists & not empty
                                string ItemRoot = common.GetTemplateRoot(parentfolder);
                                // When no root is found, extraction is forced; otherwise the found
                                // root is returned and the archive is left untouched.
                                if (String.IsNullOrEmpty(ItemRoot))
                                    ToUnzip = true;
                                else
                                    parentfolder = ItemRoot;
                            }
                            if (ToUnzip)
                            {
                                // A missing archive skips extraction, and the base folder is
                                // returned.
                                if (File.Exists(TemplateFile))
                                {
                                    string root_folder = parentfolder.Replace("/", "\\");
                                    if (root_folder.Substring(root_folder.Length) == "\\")
                                        root_folder = root_folder.Substring(0, root_folder.Length - 1);
                                    // The old folder is deleted recursively first so that files
                                    // from an earlier extraction do not remain beside the new
                                    // ones.
                                    if (Directory.Exists(root_folder))
                                        Directory.Delete(root_folder, true);
                                    // Extraction overwrites always, recreates directories and
                                    // keeps file attributes. It goes into parentfolder in its
                                    // original slash form.
                                    Unzipper.ZipName = TemplateFile;
                                    Unzipper.RetainAttributes = true;
                                    Unzipper.RecreateDirs = true;
                                    Unzipper.OverwriteMode = velriRio.enumOverwriteModes.omAlways;
                                    Unzipper.DestDir = parentfolder;
                                    Unzipper.Unzip();
                                    // The root is looked up again after extraction; if none is
                                    // found, the base folder is returned.
                                    string ItemRoot = common.GetTemplateRoot(parentfolder);
                                    if (!String.IsNullOrEmpty(ItemRoot))
                                        parentfolder = ItemRoot;
                                }
                            }
                        }
                    }
                    return parentfolder;
                }
                catch (Exception e)
                {
                    Project.ProjErr = e.Message;
                    return string.Empty;
                }
            }
            else
            {
                // not template path?!
                return string.Empty;
            }
        }

        /// <summary>
        /// Counts the generation-flagged entries in the project control list and in each table's
        /// control list. Each flagged entry adds one for every project control with the same CtrlID
        /// whose condition holds. For example, a table list with two flagged items that each match
        /// one passing control adds 2. Lists are indexed from 1.
        /// </summary>
        private int GetGenCount()
        {
            int generated = 0;
            for (int i = 1; i <= Project.ControlList.Count(); i++)
            {
                AGControlItem item = Project.ControlList.Item(i);
                if (item.ItemGen)
                {
                    foreach (AGPControl ctrl in Project.Controls)
                    {
                        if (ctrl.CtrlID == item.ItemId && CheckCond(ctrl.CtrlCond, null, null))
                            generated++;
                    }
                }
            }

            foreach (AGPTable Tbl in Project.DB._Tables)
            {
                // Each table is made current before its conditions are checked, and the last table
                // remains current after the loop.
                Project.DB.SetTableItem(Tbl);
                for (int i = 1; i <= Tbl.ControlList.Count(); i++)
                {
                    AGControlItem item = Tbl.ControlList.Item(i);
                    if (item.ItemGen)
                    {
                        foreach (AGPControl ctrl in Project.Controls)
                        {
                            if (ctrl.CtrlID == item.ItemId && CheckCond(ctrl.CtrlCond, null, null))
                                generated++;
                        }
                    }
                }
            }

            return generated;
        }

        /// <summary>
        /// Empties the project and per-table control lists. Every later ItemExist check then fails,
        /// so items default to being generated until a new test run registers them.
        /// </summary>
        private void ClearGenerateList()
        {
            Project.ControlList.Clear();
            foreach (AGPTable Tbl in Project.DB._Tables)
            {
                Tbl.ControlList.Clear();
            }
        }

    }
}
