/*
 * Stand-in for the product's SQL parser COM component (velriRio, ISQLParser2). A small
 * hand-written tokenizer and parser for one SELECT statement: the select list (expressions,
 * table.field, AS alias, implicit alias) and the FROM list (tables, table aliases, JOINs), enough
 * to trace each output column of a custom view back to its source table and field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace velriRio
{
    public class SQLParser : ISQLParser2
    {
        /// <summary>A token: Kind is 'i' identifier, 'q' quoted identifier, 's' string, 'n' number, 'o' other.</summary>
        private class Tok
        {
            public char Kind;
            public string Text;
            public int Start, End;
            public bool Is(string word) => Kind == 'i' && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
            public bool IsName => Kind == 'q' || (Kind == 'i' && !Keywords.Contains(Text));
        }

        private class Column
        {
            public string Name, Expression, Table, Field;
            public bool IsAlias;
        }

        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "FROM", "WHERE", "GROUP", "ORDER", "HAVING", "LIMIT", "OFFSET", "UNION", "EXCEPT", "INTERSECT", "INTO",
            "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "NATURAL", "ON", "USING", "AS", "AND", "OR", "NOT",
            "IS", "IN", "LIKE", "BETWEEN", "CASE", "WHEN", "THEN", "ELSE", "END", "NULL", "TRUE", "FALSE", "DISTINCT", "WINDOW", "FOR"
        };
        private static readonly string[] ClauseEnd = { "WHERE", "GROUP", "ORDER", "HAVING", "LIMIT", "OFFSET", "UNION", "EXCEPT", "INTERSECT", "WINDOW", "FOR", "INTO" };

        private string sql;
        private List<Tok> toks;
        private readonly List<Column> columns = new List<Column>();
        /// <summary>Table alias or name to the real table name ("" for a derived table).</summary>
        private readonly Dictionary<string, string> tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> tableOrder = new List<string>();

        /// <summary>
        /// Parses ASQL (AType is not used) and returns false when it is not a SELECT statement or
        /// has an unclosed quote, comment or parenthesis.
        /// </summary>
        public bool ParseSQL(string ASQL, int AType)
        {
            columns.Clear();
            tables.Clear();
            tableOrder.Clear();
            sql = ASQL ?? string.Empty;
            toks = Tokenize(sql);
            if (toks == null)
                return false;
            // The statement's SELECT is the least nested one, so "(SELECT ...)" and a WITH clause both work.
            int i = -1, depth = 0, best = int.MaxValue;
            for (int k = 0; k < toks.Count; depth += Depth(toks[k++]))
                if (toks[k].Is("SELECT") && depth < best)
                {
                    best = depth;
                    i = k;
                }
            if (i < 0)
                return false;
            i++;
            while (i < toks.Count && (toks[i].Is("DISTINCT") || toks[i].Is("ALL") || toks[i].Is("DISTINCTROW")))
                i++;
            if (i + 1 < toks.Count && toks[i].Is("TOP"))
                i = toks[i + 1].Text == "(" ? SkipGroup(i + 1) : i + 2;
            // Select list: items are split at top-level commas up to FROM or the end of the clause.
            int start = i;
            for (depth = 0; ; i++)
            {
                Tok t = i < toks.Count ? toks[i] : null;
                if (t != null && (depth > 0 || t.Text != "," && t.Text != ";" && t.Text != ")" && !t.Is("FROM") && !ClauseEnd.Any(t.Is)))
                {
                    depth += Depth(t);
                    continue;
                }
                if (i > start)
                    AddColumn(start, i);
                start = i + 1;
                if (t == null || t.Text != ",")
                    break;
            }
            if (i < toks.Count && toks[i].Is("FROM"))
                ParseFrom(i + 1);
            // Qualifiers become real table names; an unqualified column belongs to the only table.
            foreach (Column c in columns.Where(c => c.Field != null || c.Name == "*"))
                c.Table = c.Table != null ? (tables.TryGetValue(c.Table, out string real) ? real : c.Table) : (tableOrder.Count == 1 ? tableOrder[0] : string.Empty);
            return true;
        }

        /// <summary>
        /// Gives, for the output column named AnAlias (case-insensitive), its expression text, its
        /// source table (aliases resolved to the real table name) and field, both empty when the
        /// column is not a plain column reference, and whether it was aliased. A name covered by
        /// a star item of one known table maps to that table's field of the same name. An unknown
        /// name gives empty values.
        /// </summary>
        public void GetScript(string AnAlias, ref string Expression, ref string Table, ref string Field, ref bool IsAlias)
        {
            Column c = columns.FirstOrDefault(x => string.Equals(x.Name, AnAlias, StringComparison.OrdinalIgnoreCase));
            Column star = columns.FirstOrDefault(x => x.Name == "*" && !string.IsNullOrEmpty(x.Table));
            if (c == null && star != null && columns.Count(x => x.Name == "*") == 1)
                c = new Column { Expression = star.Expression.Substring(0, star.Expression.Length - 1) + AnAlias, Table = star.Table, Field = AnAlias };
            Expression = c?.Expression ?? string.Empty;
            Table = c?.Table ?? string.Empty;
            Field = c?.Field ?? string.Empty;
            IsAlias = c != null && c.IsAlias;
        }

        /// <summary>Adds the select item made of tokens [from, to).</summary>
        private void AddColumn(int from, int to)
        {
            Column c = new Column();
            Tok last = toks[to - 1];
            bool asAlias = to - from >= 3 && toks[to - 2].Is("AS") && (last.IsName || last.Kind == 's');
            bool implicitAlias = !asAlias && to - from >= 2 && last.IsName && EndsExpression(toks[to - 2]);
            if (asAlias || implicitAlias)
            {
                c.IsAlias = true;
                c.Name = last.Text;
                to -= asAlias ? 2 : 1;
            }
            c.Expression = sql.Substring(toks[from].Start, toks[to - 1].End - toks[from].Start).Trim();
            // A plain column reference is name(.name)* (or ending in *): names at even positions, dots between.
            bool plain = (to - from) % 2 == 1;
            for (int k = from; plain && k < to; k++)
                plain = (k - from) % 2 == 0 ? toks[k].IsName || (k == to - 1 && toks[k].Text == "*") : toks[k].Text == ".";
            if (plain)
            {
                // Table holds the qualifier until ParseSQL resolves it; a star item is named "*".
                c.Table = to - from >= 3 ? toks[to - 3].Text : null;
                c.Field = toks[to - 1].Text == "*" ? null : toks[to - 1].Text;
                c.Name = c.Name ?? c.Field ?? "*";
            }
            c.Name = c.Name ?? c.Expression;
            columns.Add(c);
        }

        /// <summary>Reads the FROM list starting at token i: table references joined by commas or JOINs.</summary>
        private void ParseFrom(int i)
        {
            while (i < toks.Count)
            {
                string real;
                if (toks[i].Text == "(")
                {
                    i = SkipGroup(i);
                    real = string.Empty;
                }
                else
                {
                    real = toks[i++].Text;
                    while (i + 1 < toks.Count && toks[i].Text == ".")
                    {
                        real = toks[i + 1].Text;
                        i += 2;
                    }
                }
                if (i < toks.Count && toks[i].Is("AS"))
                    i++;
                string alias = i < toks.Count && toks[i].IsName ? toks[i++].Text : null;
                tables[real] = real;
                if (alias != null)
                    tables[alias] = real;
                tableOrder.Add(real);
                // Skip join conditions up to the next table reference or the end of the FROM clause.
                int depth = 0;
                for (; i < toks.Count; i++)
                {
                    Tok t = toks[i];
                    if (depth == 0 && (t.Text == ";" || ClauseEnd.Any(t.Is) || t.Text == ")"))
                        return;
                    if (depth == 0 && (t.Text == "," || t.Is("JOIN")))
                        break;
                    depth += Depth(t);
                }
                i++;
            }
        }

        private static int Depth(Tok t) => t.Text == "(" ? 1 : t.Text == ")" ? -1 : 0;

        /// <summary>Returns the index after the parenthesis group starting at token i.</summary>
        private int SkipGroup(int i)
        {
            int depth = 0;
            do
                depth += Depth(toks[i++]);
            while (depth > 0 && i < toks.Count);
            return i;
        }

        /// <summary>True when t can be the last token of an expression, so a name after it is an implicit alias.</summary>
        private static bool EndsExpression(Tok t) => t.IsName || t.Kind == 's' || t.Kind == 'n' || t.Text == ")" || t.Is("END") || t.Is("NULL") || t.Is("TRUE") || t.Is("FALSE");

        /// <summary>Splits s into tokens, skipping blanks and comments; null on an unclosed quote, comment or parenthesis.</summary>
        private static List<Tok> Tokenize(string s)
        {
            List<Tok> list = new List<Tok>();
            int i = 0, depth = 0;
            while (i < s.Length)
            {
                char ch = s[i];
                int start = i;
                if (char.IsWhiteSpace(ch))
                {
                    i++;
                    continue;
                }
                if (ch == '-' && i + 1 < s.Length && s[i + 1] == '-')
                {
                    while (i < s.Length && s[i] != '\n')
                        i++;
                    continue;
                }
                if (ch == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    i = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (i < 0)
                        return null;
                    i += 2;
                    continue;
                }
                Tok t = new Tok { Start = start };
                if (ch == '\'' || ch == '"' || ch == '`' || ch == '[')
                {
                    char close = ch == '[' ? ']' : ch;
                    System.Text.StringBuilder text = new System.Text.StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= s.Length)
                            return null;
                        if (s[i] == close)
                        {
                            // A doubled closing quote stands for the quote itself.
                            if (i + 1 < s.Length && s[i + 1] == close && close != ']')
                                i++;
                            else
                                break;
                        }
                        text.Append(s[i]);
                    }
                    i++;
                    t.Kind = ch == '\'' ? 's' : 'q';
                    t.Text = text.ToString();
                }
                else if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '@' || ch == '#' || ch == '$')
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$' || (char.IsDigit(ch) && s[i] == '.')))
                        i++;
                    t.Kind = char.IsDigit(ch) ? 'n' : 'i';
                    t.Text = s.Substring(start, i - start);
                }
                else
                {
                    i++;
                    t.Kind = 'o';
                    t.Text = ch.ToString();
                    depth += Depth(t);
                }
                t.End = i;
                list.Add(t);
            }
            return depth == 0 ? list : null;
        }
    }
}
