/*
 * Splits a template into blocks for the script generator (CreateScript, CreateSyscodeScript).
 * Markers:
 *   <!--##=expr##-->            Function: BlockName is the expression whose value is output. When
 *                               only spaces/tabs precede it on its line it is FunctionIndent and
 *                               BlockIndent holds them, so later output lines are indented alike.
 *   <!--## code ##-->           Script: BlockValue is the JavaScript code.
 *   <!--##@phrase##-->          Language: BlockName is the phrase id.
 *   <!--##include file/name##-->  the session "name" of file (the whole file when name is empty),
 *                               parsed in place.
 *   <!--##session name##--> ... <!--##/session##-->  a named section, read by GetSession; the
 *                               markers themselves give no block.
 * Everything else is Content (BlockValue is the text). A script or session marker standing alone
 * on its line takes the whole line with it. Errors (unclosed marker, missing include) go to the
 * project's ProjErr.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace EW
{
    public class AGPParser
    {
        public enum AGBlockType { Content, Script, Function, FunctionIndent, Language }

        private class AGBlock
        {
            public AGBlockType Type;
            public string Value = string.Empty;
            public string Name = string.Empty;
            public string Indent = string.Empty;
        }

        private const string TagStart = "<!--##";
        private const string TagEnd = "##-->";
        private readonly List<AGBlock> m_Blocks = new List<AGBlock>();
        private readonly List<string> m_Includes = new List<string>();
        private int m_BlockID = 1;
        private bool m_Error = false;

        /// <summary>Number of blocks of the last Parse.</summary>
        public int Count => m_Blocks.Count;

        /// <summary>The current block, 1-based.</summary>
        public int BlockID
        {
            get => m_BlockID;
            set => m_BlockID = value;
        }

        private AGBlock Current => m_Blocks[m_BlockID - 1];
        public AGBlockType BlockType => Current.Type;
        public string BlockValue => Current.Value;
        public string BlockName => Current.Name;
        public string BlockIndent => Current.Indent;

        /// <summary>Parses a template into blocks, replacing those of an earlier call.</summary>
        public void Parse(string sSrc)
        {
            m_Blocks.Clear();
            m_Includes.Clear();
            m_BlockID = 1;
            m_Error = false;
            ParseInto(sSrc ?? string.Empty);
        }

        private void ParseInto(string src)
        {
            int pos = 0;
            while (pos < src.Length)
            {
                int start = src.IndexOf(TagStart, pos, StringComparison.Ordinal);
                if (start < 0)
                {
                    AddContent(src.Substring(pos));
                    return;
                }
                int end = src.IndexOf(TagEnd, start + TagStart.Length, StringComparison.Ordinal);
                if (end < 0)
                {
                    Fail("Missing \"" + TagEnd + "\" for the tag at position " + start.ToString());
                    return;
                }
                string tag = src.Substring(start + TagStart.Length, end - start - TagStart.Length);
                int next = end + TagEnd.Length;
                string lead = LineLead(src, start, pos);
                string trimmed = tag.Trim();
                Match inc = Regex.Match(trimmed, @"^include\s+(\S*?)/(\S*)$", RegexOptions.IgnoreCase);
                if (trimmed.StartsWith("=") || trimmed.StartsWith("@"))
                {
                    AddContent(src.Substring(pos, start - pos));
                    string name = trimmed.Substring(1).Trim();
                    AGBlockType type = trimmed[0] == '@' ? AGBlockType.Language : string.IsNullOrEmpty(lead) ? AGBlockType.Function : AGBlockType.FunctionIndent;
                    m_Blocks.Add(new AGBlock { Type = type, Name = name, Value = name, Indent = type == AGBlockType.FunctionIndent ? lead : string.Empty });
                }
                else if (inc.Success)
                {
                    AddContent(src.Substring(pos, start - pos));
                    string id = (inc.Groups[1].Value + "/" + inc.Groups[2].Value).ToLowerInvariant();
                    if (m_Includes.Contains(id))
                    {
                        Fail("Circular include \"" + trimmed + "\"");
                        return;
                    }
                    string content = ReadSession(inc.Groups[1].Value, inc.Groups[2].Value);
                    if (content == null)
                    {
                        Fail("Session \"" + inc.Groups[2].Value + "\" not found in \"" + inc.Groups[1].Value + "\"");
                        return;
                    }
                    m_Includes.Add(id);
                    ParseInto(content);
                    m_Includes.Remove(id);
                }
                else
                {
                    // Script or session marker: a marker alone on its line takes the line.
                    int after = StandaloneEnd(src, next);
                    if (lead != null && after >= 0)
                    {
                        AddContent(src.Substring(pos, start - lead.Length - pos));
                        next = after;
                    }
                    else
                        AddContent(src.Substring(pos, start - pos));
                    if (!Regex.IsMatch(trimmed, @"^(session\s+\S.*|/session)$", RegexOptions.IgnoreCase))
                        m_Blocks.Add(new AGBlock { Type = AGBlockType.Script, Value = trimmed });
                }
                if (m_Error) return;
                pos = next;
            }
        }

        private void AddContent(string text)
        {
            if (!string.IsNullOrEmpty(text))
                m_Blocks.Add(new AGBlock { Type = AGBlockType.Content, Value = text });
        }

        private void Fail(string msg)
        {
            m_Error = true;
            if (AGPVars.PROJ != null) AGPVars.PROJ.ProjErr = msg;
        }

        /// <summary>
        /// The spaces/tabs between the start of the line and the marker at start ("" when the
        /// marker opens the line), or null when other text precedes it on that line. Text before
        /// pos (already consumed) counts as "other text" only when it is on the same line.
        /// </summary>
        private static string LineLead(string src, int start, int pos)
        {
            int i = start;
            while (i > 0 && (src[i - 1] == ' ' || src[i - 1] == '\t')) i--;
            if (i > 0 && src[i - 1] != '\n') return null;
            if (i < pos) return null;
            return src.Substring(i, start - i);
        }

        /// <summary>The position after trailing spaces/tabs and one line break (or the end), -1 if other text follows.</summary>
        private static int StandaloneEnd(string src, int i)
        {
            while (i < src.Length && (src[i] == ' ' || src[i] == '\t')) i++;
            if (i == src.Length) return i;
            if (src[i] == '\r' && i + 1 < src.Length && src[i + 1] == '\n') return i + 2;
            if (src[i] == '\n') return i + 1;
            return -1;
        }

        /// <summary>
        /// Returns the text of session sName in a template file: the first of a comma-separated
        /// list that has it, looked up as given (if rooted), in AGPVars.CurrentFolder, then in
        /// AGPVars.TemplateFolder. An empty name gives the whole file. A missing file or session
        /// sets ProjErr and gives "".
        /// </summary>
        public static string GetSession(string sFile, string sName)
        {
            string text = ReadSession(sFile, sName);
            if (text == null && AGPVars.PROJ != null)
                AGPVars.PROJ.ProjErr = "Session \"" + sName + "\" not found in \"" + sFile + "\"";
            return text ?? string.Empty;
        }

        /// <summary>The session text, or null when no listed file has it.</summary>
        private static string ReadSession(string sFile, string sName)
        {
            var rxStart = new Regex(@"<!--##\s*session\s+" + Regex.Escape((sName ?? string.Empty).Trim()) + @"\s*##-->[ \t]*(\r?\n)?", RegexOptions.IgnoreCase);
            var rxEnd = new Regex(@"(?<=\n)[ \t]*<!--##\s*/session\s*##-->|<!--##\s*/session\s*##-->", RegexOptions.IgnoreCase);
            foreach (string f in (sFile ?? string.Empty).Split(','))
            {
                string path = f.Trim();
                if (!(Path.IsPathRooted(path) && File.Exists(path)))
                {
                    path = common.CombinePath(AGPVars.CurrentFolder, f.Trim());
                    if (!File.Exists(path)) path = common.CombinePath(AGPVars.TemplateFolder, f.Trim());
                }
                if (!File.Exists(path)) continue;
                string text = common.LoadFile(path);
                if (string.IsNullOrEmpty(sName)) return text;
                Match m = rxStart.Match(text);
                if (!m.Success) continue;
                int from = m.Index + m.Length;
                Match e = rxEnd.Match(text, from);
                return e.Success ? text.Substring(from, e.Index - from) : text.Substring(from);
            }
            return null;
        }
    }
}
