/*
 * Parses a subset of YAML into plain .NET objects and offers lenient accessors over the result.
 * Parse first reduces the text to indented, comment-free lines. ReadNode then looks at the current
 * line and hands off to ReadSeq, ReadMap or an inline scalar, and these recurse while sharing the
 * line cursor _i, so each reader must consume exactly the lines it owns. Flow text in braces or
 * brackets is joined across lines until it balances, then parsed with a character cursor over _fs
 * and _fp. Maps become YamlMap, sequences List<object>, tagged items YamlTagged and scalars
 * strings, and YamlValues flattens these for callers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace PlaybookWizard.Core.Yaml {
    /// <summary>Ordered mapping with case-insensitive keys. A missing key reads as null.</summary>
    public sealed class YamlMap : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// _keys keeps insertion order for enumeration and Keys, while _values does the lookups.
        /// The indexer setter is the only place that changes them, and it changes both together.
        /// </summary>
        private readonly List<string> _keys = new List<string>();
        private readonly Dictionary<string, object> _values =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public int Count { get { return _keys.Count; } }

        public IReadOnlyList<string> Keys { get { return _keys; } }

        public bool Contains(string key)
        {
            // A null key returns false rather than throwing.
            return key != null && _values.ContainsKey(key);
        }

        // A missing key reads as null. Callers use ToText and GetV, which treat null and empty as absent.
        public object this[string key]
        {
            get
            {
                object v;
                return key != null && _values.TryGetValue(key, out v) ? v : null;
            }
            set
            {
                if (key == null) throw new ArgumentNullException("key");
                // Setting a key that already exists, even in different case, keeps its first
                // spelling and position and only replaces the value. Setting "Name" and then
                // "name" leaves one entry keyed "Name".
                if (!_values.ContainsKey(key)) _keys.Add(key);
                _values[key] = value;
            }
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Each stored key is found in _values through the case-insensitive comparer.
            foreach (string k in _keys) yield return new KeyValuePair<string, object>(k, _values[k]);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A sequence item tagged "!name".</summary>
    public sealed class YamlTagged
    {
        public YamlTagged(string tag, int line, object body)
        {
            Tag = tag;
            Line = line;
            Body = body;
        }

        public string Tag { get; }
        /// <summary>
        /// Line is the 1-based source line of the dash that carried the tag.
        /// </summary>
        public int Line { get; }
        public object Body { get; }
    }

    /// <summary>Block-structure reader for the playbook subset plus just enough flow style
    /// (braces and brackets) for selections.conf. Maps arrive as YamlMap and sequences as
    /// List<object>, so the nesting is visible.
    /// Tolerant by design: anything it cannot parse comes back as text, and that is why
    /// every helper function coerces rather than cast.
    /// </summary>
    public sealed class YamlReader
    {
        /// <summary>
        /// One meaningful source line. Ind is its count of leading spaces after tab expansion, Text
        /// is its trimmed content without comment, and Number is its 1-based position in the text.
        /// </summary>
        private sealed class Line
        {
            public int Ind;
            public string Text;
            public int Number;

            public Line(int ind, string text, int number)
            {
                Ind = ind;
                Text = text;
                Number = number;
            }
        }

        /// <summary>
        /// _lines keeps only non-blank lines, while _raw keeps every original line so that block
        /// scalars can recover blank lines and exact indentation.
        /// </summary>
        private List<Line> _lines;
        private string[] _raw;
        /// <summary>
        /// Index of the next unconsumed entry in _lines, advanced by every recursive reader.
        /// </summary>
        private int _i;
        /// <summary>
        /// Character position inside _fs while flow text is being parsed.
        /// </summary>
        private int _fp;

        public static object Parse(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            var reader = new YamlReader();
            reader._lines = reader.GetLines(text);
            reader._i = 0;
            // Empty or comment-only input gives null, not an empty map.
            if (reader._lines.Count == 0) return null;
            // Only the node that starts at the first line is returned; lines that node does not
            // consume are never read.
            return reader.ReadNode();
        }

        /// <summary>
        /// Matches a single-quoted string with '' escapes or a double-quoted one with backslash
        /// escapes. IsBalanced removes these so that brackets inside quotes are not counted.
        /// </summary>
        private static readonly Regex QuotedRx = new Regex(@"'(?:[^']|'')*'|""(?:[^""\\]|\\.)*""",
            RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the tag up to whitespace, a colon, a brace or a bracket. Group 2 is the rest
        /// after an optional colon. A bare "!" does not match, which leaves both groups empty.
        /// </summary>
        private static readonly Regex TagRx = new Regex(@"^!([^\s:{\[]+):?\s*(.*)$", RegexOptions.Compiled);
        /// <summary>
        /// Matches key: value pairs inside one flat brace map. A value is a quoted string, a
        /// bracketed list with no nested ']', or text up to the next comma or closing brace.
        /// </summary>
        private static readonly Regex FlowPairRx = new Regex(
            @"([A-Za-z_][\w.\-]*)\s*:\s*('(?:[^']|'')*'" +
            @"|""(?:[^""\\]|\\.)*""" +
            @"|\[[^\]]*\]" +
            @"|[^,}]*)",
            RegexOptions.Compiled);

        public static string RemoveComment(string s)
        {
            if (s.IndexOf('#') < 0) return s.TrimEnd();
            char quote = '\0';
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (quote != '\0')
                {
                    // Inside single quotes '' is an escaped quote, and inside double quotes a
                    // backslash skips the next character. Only the matching quote closes the
                    // string.
                    if (quote == '\'' && c == '\'' && i + 1 < s.Length && s[i + 1] == '\'') i++;
                    else if (quote == '"' && c == '\\') i++;
                    else if (c == quote) quote = '\0';
                }
                else if (c == '\'' || c == '"')
                {
                    // A quote opens a string only at the start of the line or after :, -, comma, [
                    // or {. That way the apostrophe in don't does not hide a later comment.
                    string before = s.Substring(0, i).TrimEnd();
                    if (before.Length == 0 || ":-,[{".IndexOf(before[before.Length - 1]) >= 0) quote = c;
                }
                else if (c == '#' && (i == 0 || s[i - 1] == ' ' || s[i - 1] == '\t'))
                {
                    // A # starts a comment only at column 0 or after a space or tab, so a#b is
                    // kept. "key: v # note" becomes "key: v".
                    return s.Substring(0, i).TrimEnd();
                }
            }
            return s.TrimEnd();
        }

        private List<Line> GetLines(string text)
        {
            var result = new List<Line>();
            // Each tab becomes two spaces, so a tab counts as two columns of indentation.
            _raw = text.Replace("\r\n", "\n").Replace("\t", "  ").Split('\n');
            for (int n = 0; n < _raw.Length; n++)
            {
                string noComment = RemoveComment(_raw[n]);
                string trimmed = noComment.Trim();
                // Blank lines and the --- and ... markers are dropped, so a multi-document stream
                // is read as one.
                if (trimmed.Length == 0 || trimmed == "---" || trimmed == "...") continue;
                int indent = noComment.Length - noComment.TrimStart(' ').Length;  // tabs were already expanded
                // Number is 1-based and _raw is 0-based, so Number is also the 0-based index of
                // the next raw line. ReadBlockScalar depends on this.
                result.Add(new Line(indent, trimmed, n + 1));
            }
            return result;
        }

        public static string Unquote(string s)
        {
            s = s.Trim();
            // Single-quoted text only undoes '' doubling, so 'it''s' gives it's.
            if (s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'') return s.Substring(1, s.Length - 2).Replace("''", "'");
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
            {
                string inner = s.Substring(1, s.Length - 2);
                if (inner.IndexOf('\\') < 0) return inner;
                var sb = new StringBuilder();
                for (int i = 0; i < inner.Length; i++)
                {
                    char c = inner[i];
                    // \n, \t, \r and \0 are translated, and any other escaped character is taken
                    // literally, so \" gives " and \\ gives \. A trailing lone backslash is kept.
                    if (c == '\\' && i + 1 < inner.Length)
                    {
                        i++;
                        char e = inner[i];
                        if (e == 'n') sb.Append('\n');
                        else if (e == 't') sb.Append('\t');
                        else if (e == 'r') sb.Append('\r');
                        else if (e == '0') sb.Append('\0');
                        else sb.Append(e);
                    }
                    else sb.Append(c);
                }
                return sb.ToString();
            }
            // Unquoted text, or text with unmatched quotes, comes back trimmed and otherwise
            // unchanged.
            return s;
        }

        public static bool IsBalanced(string s)
        {
            if (s.IndexOf('{') < 0 && s.IndexOf('[') < 0) return true;
            string bare = QuotedRx.Replace(s, "");
            // Both kinds of bracket are counted together, after quoted strings are removed. "{a:
            // [1, 2" has two opens and no closes, so it is unbalanced.
            int opens = bare.Length - bare.Replace("{", "").Replace("[", "").Length;
            int closes = bare.Length - bare.Replace("}", "").Replace("]", "").Length;
            // Having more closes than opens also counts as balanced, which ends the joining of
            // lines.
            return opens <= closes;
        }

        /// <summary>
        /// The flow text being parsed. FromFlow sets it together with _fp before each call to
        /// ReadFlowValue.
        /// </summary>
        private string _fs = "";

        private void SkipFlowSpace()
        {
            while (_fp < _fs.Length && (_fs[_fp] == ' ' || _fs[_fp] == '\n')) _fp++;
        }

        private string ReadFlowScalar(bool isKey)
        {
            SkipFlowSpace();
            string s = _fs;
            int start = _fp;
            if (_fp < s.Length && (s[_fp] == '\'' || s[_fp] == '"'))
            {
                char q = s[_fp];
                _fp++;
                while (_fp < s.Length)
                {
                    char c = s[_fp];
                    if (q == '\'' && c == '\'')
                    {
                        // A doubled '' inside single quotes is skipped as an escaped quote.
                        if (_fp + 1 < s.Length && s[_fp + 1] == '\'') { _fp += 2; continue; }
                        _fp++; break;
                    }
                    if (q == '"' && c == '\\') { _fp += 2; continue; }
                    if (q == '"' && c == '"') { _fp++; break; }
                    _fp++;
                }
                // An unterminated quote runs to the end of the text. Math.Min covers the backslash
                // step, which can move _fp past the end.
                int end = Math.Min(_fp, s.Length);
                return Unquote(s.Substring(start, end - start));
            }
            while (_fp < s.Length)
            {
                char c = s[_fp];
                if (c == ',' || c == '}' || c == ']' ||
                    (isKey && c == ':' && (_fp + 1 >= s.Length || " {[".IndexOf(s[_fp + 1]) >= 0))) break;
                _fp++;
            }
            return s.Substring(start, _fp - start).Trim();
        }

        private object ReadFlowValue()
        {
            SkipFlowSpace();
            string s = _fs;
            // At the end of the text the value is null.
            if (_fp >= s.Length) return null;
            char c = s[_fp];
            if (c == '{')
            {
                _fp++;
                var map = new YamlMap();
                while (true)
                {
                    SkipFlowSpace();
                    // An unclosed map ends at the end of the text.
                    if (_fp >= s.Length) break;
                    if (s[_fp] == '}') { _fp++; break; }
                    if (s[_fp] == ',') { _fp++; continue; }
                    int before = _fp;
                    string key = ReadFlowScalar(true);
                    SkipFlowSpace();
                    object val = null;
                    if (_fp < s.Length && s[_fp] == ':')
                    {
                        _fp++;
                        val = ReadFlowValue();
                    }
                    // A key with no colon gets null. A repeated key overwrites the earlier value
                    // but keeps the first key's position.
                    map[key] = val;
                    // When nothing was consumed, the cursor is moved by one so the loop cannot
                    // spin. A stray ']' inside braces stores an empty key with null and is then
                    // skipped.
                    if (_fp == before) _fp++;
                }
                return map;
            }
            if (c == '[')
            {
                _fp++;
                var seq = new List<object>();
                while (true)
                {
                    SkipFlowSpace();
                    if (_fp >= s.Length) break;
                    if (s[_fp] == ']') { _fp++; break; }
                    if (s[_fp] == ',') { _fp++; continue; }
                    int before = _fp;
                    seq.Add(ReadFlowValue());
                    // The same guard applies here. A stray '}' inside brackets adds an empty
                    // string and is skipped.
                    if (_fp == before) _fp++;
                }
                return seq;
            }
            return ReadFlowScalar(false);
        }

        private object FromFlow(string s)
        {
            string t = s.Trim();
            // A brace map with no nested brace is read pair by pair with FlowPairRx. Anything else
            // goes through the character-level reader.
            if (t.StartsWith("{", StringComparison.Ordinal) && t.EndsWith("}", StringComparison.Ordinal) && t.IndexOf('{', 1) < 0)
            {
                var map = new YamlMap();
                foreach (Match p in FlowPairRx.Matches(t.Substring(1, t.Length - 2)))
                {
                    string k = p.Groups[1].Value;
                    string v = p.Groups[2].Value.Trim();
                    object val;
                    // A list value goes to the flow reader. Any other value becomes an unquoted
                    // string, so "{a: 1}" maps a to "1".
                    if (v.StartsWith("[", StringComparison.Ordinal))
                    {
                        _fs = v;
                        _fp = 0;
                        val = ReadFlowValue();
                    }
                    else val = Unquote(v);
                    // Unlike the character reader, this path keeps the first value of a repeated
                    // key.
                    if (!map.Contains(k)) map[k] = val;
                }
                return map;
            }
            _fs = t;
            _fp = 0;
            return ReadFlowValue();
        }

        private object FromInline(string v)
        {
            string t = v.Trim();
            if (t.StartsWith("{", StringComparison.Ordinal) || t.StartsWith("[", StringComparison.Ordinal)) return FromFlow(t);
            return Unquote(t);
        }

        private static string[] SplitKey(string t)
        {
            // Sequence items are never keys.
            if (t.StartsWith("- ", StringComparison.Ordinal) || t == "-") return null;
            if (t.IndexOf(':') < 0) return null;
            char quote = '\0';
            int depth = 0;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (quote != '\0')
                {
                    if (quote == '\'' && c == '\'' && i + 1 < t.Length && t[i + 1] == '\'') i++;
                    else if (quote == '"' && c == '\\') i++;
                    else if (c == quote) quote = '\0';
                }
                else if ((c == '\'' || c == '"') && i == 0) quote = c;
                else if (c == '[' || c == '{') depth++;
                else if (c == ']' || c == '}') depth--;
                else if (c == ':' && depth == 0 && (i + 1 == t.Length || t[i + 1] == ' '))
                {
                    // The split happens at the first depth-0 colon followed by a space or the end
                    // of the line. "a:b: c" gives key "a:b" and value "c". The key is unquoted,
                    // and the value is returned raw.
                    return new[] { Unquote(t.Substring(0, i).Trim()), t.Substring(i + 1).Trim() };
                }
            }
            return null;
        }

        private static bool IsDash(string t) { return t.StartsWith("- ", StringComparison.Ordinal) || t == "-"; }

        private object ReadFlowLines(string first)
        {
            // pyyaml allows a flow collection to span lines
            string joined = first;
            // Each following line is appended after a space, with its indentation ignored, until
            // the brackets balance or the lines run out. Every appended line is consumed from _i.
            while (_i < _lines.Count && !IsBalanced(joined))
            {
                joined = joined + " " + _lines[_i].Text;
                _i++;
            }
            return FromFlow(joined);
        }

        private string ReadBlockScalar(int parentInd, string style, int headerLine)
        {
            int n = headerLine;  // 0-based index of the first body line
            var body = new List<string>();
            while (n < _raw.Length)
            {
                string ln = _raw[n];
                // Blank raw lines stay inside the body. The first non-blank line indented no
                // deeper than the parent ends it.
                if (ln.Trim().Length == 0) { body.Add(""); n++; continue; }
                if (ln.Length - ln.TrimStart(' ').Length <= parentInd) break;
                body.Add(ln);
                n++;
            }
            while (body.Count > 0 && body[body.Count - 1] == "") body.RemoveAt(body.Count - 1);

            // The common indent is the smallest indent among non-blank lines, and it is removed
            // from every line. Lines at 4 and 6 spaces keep 0 and 2.
            int baseInd = int.MaxValue;
            foreach (string ln in body)
                if (ln.Length > 0) { int ind = ln.Length - ln.TrimStart(' ').Length; if (ind < baseInd) baseInd = ind; }
            if (baseInd == int.MaxValue) baseInd = 0;

            // Blank lines become "". The body was read from _raw, so _i is then moved past every
            // line numbered at most n, which is exactly the consumed body.
            var stripped = new List<string>();
            foreach (string ln in body) stripped.Add(ln.Length >= baseInd ? ln.Substring(baseInd) : "");
            while (_i < _lines.Count && _lines[_i].Number <= n) _i++;

            string text;
            // Literal | keeps line breaks. Folded > joins the non-blank lines with single spaces
            // and drops the blank ones.
            if (style.StartsWith("|", StringComparison.Ordinal)) text = string.Join("\n", stripped);
            else text = string.Join(" ", stripped.FindAll(delegate(string x) { return x.Length > 0; }));
            // Any header without '-', '+' included, adds one newline to non-empty text.
            if (!style.Contains("-") && text.Length > 0) text += "\n";
            return text;
        }

        /// <summary>
        /// Matches a block scalar header that stands alone as the value, such as |, &gt;-, |+ or
        /// |2.
        /// </summary>
        private static readonly Regex BlockHeaderRx = new Regex(@"^[|>][+-]?\d*$", RegexOptions.Compiled);

        private object ReadValueAfter(int ind, string v, int line)
        {
            // An empty value reads a nested node when the next line is indented deeper, or is a
            // dash at the same indent as in a key over an unindented list. Otherwise it is null.
            if (v.Length == 0)
            {
                if (_i < _lines.Count)
                {
                    Line nxt = _lines[_i];
                    if (nxt.Ind > ind || (nxt.Ind == ind && IsDash(nxt.Text))) return ReadNode();
                }
                return null;
            }
            if (BlockHeaderRx.IsMatch(v)) return ReadBlockScalar(ind, v, line);
            if ((v[0] == '{' || v[0] == '[') && !IsBalanced(v)) return ReadFlowLines(v);
            return FromInline(v);
        }

        private YamlMap ReadMap(int ind)
        {
            var map = new YamlMap();
            while (_i < _lines.Count)
            {
                Line ln = _lines[_i];
                // The map ends at a line with another indent or a line that is not a key, and that
                // line is left for the caller.
                if (ln.Ind != ind) break;
                string[] kv = SplitKey(ln.Text);
                if (kv == null) break;
                _i++;
                // The line number lets a block scalar locate its body in _raw.
                map[kv[0]] = ReadValueAfter(ind, kv[1], ln.Number);
            }
            return map;
        }

        private List<object> ReadSeq(int ind)
        {
            var list = new List<object>();
            while (_i < _lines.Count)
            {
                Line ln = _lines[_i];
                if (ln.Ind != ind || !IsDash(ln.Text)) break;
                string rest = ln.Text.Substring(1).TrimStart(' ');
                // itemInd is the column where the item's content starts. "-   a: 1" at indent 2
                // gives 2 + 4 = 6, so a map begun on the dash line lines up with its following
                // keys.
                int itemInd = ind + (ln.Text.Length - rest.Length);
                int itemLine = ln.Number;
                object val = null;
                if (rest.Length == 0)
                {
                    _i++;
                    // A bare dash takes a deeper-indented node below it, or else null.
                    if (_i < _lines.Count && _lines[_i].Ind > ind) val = ReadNode();
                }
                else if (rest.StartsWith("!", StringComparison.Ordinal))
                {
                    Match m = TagRx.Match(rest);
                    string tag = m.Groups[1].Value;
                    string body = m.Groups[2].Value.Trim();
                    _i++;
                    object inner = null;
                    if (body.Length > 0)
                    {
                        if ((body[0] == '{' || body[0] == '[') && !IsBalanced(body)) inner = ReadFlowLines(body);
                        else inner = FromInline(body);
                    }
                    else if (_i < _lines.Count && _lines[_i].Ind > ind) inner = ReadNode();
                    val = new YamlTagged(tag, itemLine, inner);
                }
                else if (SplitKey(rest) != null)
                {
                    // The dash line is replaced in place by a line at itemInd holding only the key
                    // text. ReadMap then reads it as the first key and continues with the later
                    // keys at that indent.
                    _lines[_i] = new Line(itemInd, rest, itemLine);
                    val = ReadMap(itemInd);
                }
                else
                {
                    _i++;
                    if ((rest[0] == '{' || rest[0] == '[') && !IsBalanced(rest)) val = ReadFlowLines(rest);
                    else val = FromInline(rest);
                }
                list.Add(val);
            }
            return list;
        }

        private object ReadNode()
        {
            if (_i >= _lines.Count) return null;
            Line ln = _lines[_i];
            if (IsDash(ln.Text)) return ReadSeq(ln.Ind);
            if (SplitKey(ln.Text) != null) return ReadMap(ln.Ind);
            // Anything else is a one-line scalar or flow value.
            _i++;
            return FromInline(ln.Text);
        }
    }

    /// <summary>Tolerant read-downs so drawing code does not cast everywhere.</summary>
    public static class YamlValues
    {
        /// <summary>Text form of a value for drawing only. Structure arrives as a
        /// YamlMap or a list instead of a string, so anything consuming that shape must
        /// route through here. Maps and tagged items render as a fixed type name.
        /// </summary>
        public static string ToText(object o)
        {
            if (o == null) return "";
            string s = o as string;
            if (s != null) return s;
            var list = o as List<object>;
            if (list != null)
            {
                var parts = new List<string>(list.Count);
                foreach (object item in list) parts.Add(ToText(item));
                // Lists flatten recursively with spaces, so [a, [b, c]] gives "a b c".
                return string.Join(" ", parts);
            }
            if (o is YamlMap) return "System.Collections.Specialized.OrderedDictionary";
            if (o is YamlTagged) return "System.Collections.Hashtable";
            return o.ToString();
        }

        public static object Get(object obj, string key)
        {
            YamlMap m = obj as YamlMap;
            // Non-maps, missing keys and stored nulls all read as null.
            return m == null || !m.Contains(key) ? null : m[key];
        }

        public static string GetV(object obj, string key, string def)
        {
            object v = Get(obj, key);
            if (v == null) return def;
            string s = ToText(v);
            // An empty string, or a value that flattens to empty such as an empty list, falls back
            // to def.
            return s.Length == 0 ? def : s;
        }

        public static List<string> GetList(object obj, string key)
        {
            object v = Get(obj, key);
            var result = new List<string>();
            if (v == null) return result;
            string s = v as string;
            // A single string becomes a one-item list and is not split.
            if (s != null) { result.Add(s); return result; }
            var list = v as List<object>;
            if (list != null)
            {
                foreach (object item in list) result.Add(ToText(item));
                return result;
            }
            result.Add(ToText(v));   // scalar or stray single value
            return result;
        }

        /// <summary>
        /// Works like GetList but on a value directly. Null gives an empty list, and a lone
        /// non-list value gives one item.
        /// </summary>
        public static List<string> Items(object v)
        {
            var result = new List<string>();
            var list = v as List<object>;
            if (list != null)
            {
                foreach (object item in list) result.Add(ToText(item));
            }
            else if (v != null)
            {
                result.Add(ToText(v));
            }
            return result;
        }
    }
}
