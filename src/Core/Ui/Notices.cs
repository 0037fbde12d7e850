/*
 * Parses a plain-text notices file into an introduction and per-component sections, each with
 * heading lines, body paragraphs and a short licence name. Parse splits the file on dashed lines,
 * sends the introduction and each body through Paras, and gives each body to LicenseName.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PlaybookWizard.Core.Ui
{
    /// <summary>
    /// Head keeps non-blank heading lines untrimmed. License is empty when no known licence is
    /// recognised.
    /// </summary>
    public sealed class NoticeSection
    {
        public List<string> Head = new List<string>();
        public List<string> Paras = new List<string>();
        public string License = "";
    }

    public sealed class NoticesDoc
    {
        public List<string> Intro = new List<string>();
        public List<NoticeSection> Sections = new List<NoticeSection>();
    }

    // Joins wrapped lines into paragraphs and names each component's licence, so a short,
    // readable list can be shown instead of the raw file.
    public static class Notices
    {
        public static List<string> Paras(IEnumerable<string> lines)
        {
            var o = new List<string>();
            var b = new List<string>();
            // A blank or whitespace-only line ends the current paragraph, and other lines are
            // trimmed and joined with single spaces. Several blank lines in a row never yield an
            // empty paragraph.
            foreach (string l in lines)
            {
                if (l.Trim().Length == 0)
                {
                    if (b.Count > 0) { o.Add(string.Join(" ", b)); b.Clear(); }
                }
                else b.Add(l.Trim());
            }
            if (b.Count > 0) o.Add(string.Join(" ", b));
            return o;
        }

        public static string LicenseName(string text)
        {
            // Checks run in order and the first hit wins, so a GPL text that also mentions MIT
            // reports GPL. "GNU General Public License, version 3" gives GPL v3, and only one
            // version digit is read.
            Match m = Regex.Match(text, @"GNU General Public License,? version (\d)", RegexOptions.IgnoreCase);
            if (m.Success) return "GPL v" + m.Groups[1].Value;
            if (Regex.IsMatch(text, @"GNU General Public License", RegexOptions.IgnoreCase)) return "GPL";
            if (Regex.IsMatch(text, @"MIT License|\(MIT\)|\bMIT\b", RegexOptions.IgnoreCase)) return "MIT";
            if (Regex.IsMatch(text, @"Apache License", RegexOptions.IgnoreCase)) return "Apache 2.0";
            if (Regex.IsMatch(text, @"public domain", RegexOptions.IgnoreCase)) return "Public domain";
            return "";
        }

        public static NoticesDoc Parse(string raw)
        {
            raw = raw.Replace("\r", "");
            // Lines of ten or more dashes separate the parts. Part 0 is the introduction, each odd
            // part is a section heading, and the part after it is that section's body.
            var parts = Regex.Split(raw, @"(?m)^-{10,}\s*$");
            var doc = new NoticesDoc();
            var intro = new List<string>();
            string first = parts[0];
            foreach (string ln in Regex.Split(first, "\n", RegexOptions.IgnoreCase))
                if (!Regex.IsMatch(ln, @"^=+\s*$", RegexOptions.IgnoreCase)) intro.Add(ln);
            // Once lines made only of equals signs are dropped, a non-blank first line is removed
            // as the title.
            if (intro.Count > 0 && intro[0].Trim().Length > 0) intro.RemoveAt(0);
            doc.Intro = Paras(intro);
            for (int i = 1; i < parts.Length; i += 2)
            {
                var s = new NoticeSection();
                foreach (string ln in Regex.Split(parts[i], "\n", RegexOptions.IgnoreCase))
                    if (ln.Trim().Length > 0) s.Head.Add(ln);
                // A heading with no part after it gets an empty body and no licence.
                string text = i + 1 < parts.Length ? parts[i + 1] : "";
                s.Paras = Paras(Regex.Split(text, "\n", RegexOptions.IgnoreCase));
                s.License = LicenseName(text);
                doc.Sections.Add(s);
            }
            return doc;
        }
    }
}
