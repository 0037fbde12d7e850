/*
 * Matches text against a wildcard pattern by turning the pattern into an anchored,
 * case-insensitive regex. Backtick makes the next character literal, * becomes .*, ? becomes . and
 * a bracket group becomes a character class; every other character is regex-escaped. For example,
 * "file?.`*" becomes ^file.\.\*$.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace PlaybookWizard.Core.Engine
{
    /// <summary>Wildcard matching with *, ?, [charlist] and backtick
    /// escapes, case-insensitive. A bracket that never closes, or an empty
    /// one, is a syntax error rather than "match a literal bracket", hence
    /// the exception.</summary>
    public static class Wildcard
    {
        public static bool Like(string text, string pattern)
        {
            // Null text or a null pattern never matches, and no exception is thrown.
            if (text == null || pattern == null) return false;
            // A new Regex is built on every call.
            Regex re = ToRegex(pattern);
            return re.IsMatch(text);
        }

        public static Regex ToRegex(string pattern)
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                // A trailing backtick has nothing after it to escape, so it falls through and is
                // matched literally.
                if (c == '`' && i + 1 < pattern.Length)
                {
                    sb.Append(Regex.Escape(pattern[++i].ToString()));
                    continue;
                }
                if (c == '*') { sb.Append(".*"); continue; }
                if (c == '?') { sb.Append('.'); continue; }
                if (c == '[')
                {
                    // The first ']' closes the group, so a group can never contain ']'.
                    int close = pattern.IndexOf(']', i + 1);
                    if (close < 0 || close == i + 1)
                        throw new ArgumentException("The specified wildcard character pattern is not valid: " + pattern);
                    if (close > i + 1)
                    {
                        sb.Append('[');
                        string inner = pattern.Substring(i + 1, close - i - 1);
                        foreach (char ch in inner)
                        {
                            switch (ch)
                            {
                                // A hyphen is left as is, so "[a-c]" stays a range.
                                case '-': sb.Append("-"); break;
                                case '\\':
                                case '^':
                                case '[':
                                // Escaping makes these characters literal, so "[^a]" matches '^'
                                // or 'a' rather than negating the group.
                                case ']': sb.Append("\\" + ch); break;
                                default: sb.Append(ch); break;
                            }
                        }
                        sb.Append(']');
                        i = close;
                        continue;
                    }
                }
                sb.Append(Regex.Escape(c.ToString()));
            }
            sb.Append('$');
            // With Singleline, * and ? also match newlines.
            return new Regex(sb.ToString(),
                RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }
    }
}
