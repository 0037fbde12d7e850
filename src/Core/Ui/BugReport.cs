/*
 * Builds a plain-text bug report from facts about a run, and writes report files into a zip with
 * known personal values masked. Text lays out ReportFacts as labelled lines with CRLF endings, and
 * WriteZip passes every file through Protect with the same replacement pairs before storing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace PlaybookWizard.Core.Ui
{
    /// <summary>
    /// One requirement, printed by Text as "  [State] Title: Text".
    /// </summary>
    public sealed class ReportReq
    {
        public string State = "", Title = "", Text = "";
    }

    /// <summary>
    /// Holds everything Text prints. A list field that stays empty drops its section, except Files,
    /// whose line is always written.
    /// </summary>
    public sealed class ReportFacts
    {
        public bool Admin, Oobe;
        public int Step;
        public string Version = "", Date = "", Playbook = "", PbVersion = "", Applied = "no";
        public WindowsInfo Win = new WindowsInfo();
        public List<string> Options = new List<string>(), Apps = new List<string>(), Warnings = new List<string>(), Files = new List<string>();
        public List<ReportReq> Reqs = new List<ReportReq>();
    }

    /// <summary>
    /// Text prints this on one line as Product Display (build Build.Ubr, Edition, Arch).
    /// </summary>
    public sealed class WindowsInfo
    {
        public string Product = "", Display = "", Build = "", Ubr = "", Edition = "", Arch = "";
    }

    // Turns what the user can see into text they can paste.
    public static class BugReport
    {
        // Replaces each value with its stand-in, longest first, so a longer value is not cut down
        // by a shorter one inside it. Only whole values are replaced, never a fragment of a
        // longer word.
        public static string Protect(string text, System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, string>> pairs)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Values shorter than three characters are skipped.
            var v = new List<string>();
            var n = new List<string>();
            // Keys and replacements go into two parallel lists that shrink together. A null
            // replacement becomes an empty string.
            foreach (System.Collections.Generic.KeyValuePair<string, string> p in pairs) { if ((p.Key ?? "").Length >= 3) { v.Add(p.Key); n.Add(p.Value ?? ""); } }
            while (v.Count > 0)
            {
                int at = 0;
                // Picks the longest remaining key, and the earliest one on a tie. For keys abc and
                // abcdef, abcdef is replaced first, so abc cannot split it.
                for (int i = 1; i < v.Count; i++) if (v[i].Length > v[at].Length) at = i;
                // The lookarounds stop a match that touches a letter or digit on either side. With
                // key abc, "x abc." matches but "abc1" and "xabc" do not. Case is ignored.
                string old = "(?<![A-Za-z0-9])" + Regex.Escape(v[at]) + "(?![A-Za-z0-9])";
                // Dollar signs are doubled so the replacement is inserted literally and not read
                // as a group reference.
                text = Regex.Replace(text, old, n[at].Replace("$", "$$"), RegexOptions.IgnoreCase);
                v.RemoveAt(at); n.RemoveAt(at);
            }
            return text;
        }

        // Windows builds from 22000 up are Windows 11, even when the product name still says
        // Windows 10.
        public static string ProductName(string product, string build)
        {
            product = product ?? "";
            int b;
            // A build that is not a whole number leaves the name as it is. "Windows 10 Pro" with
            // build 22631 becomes "Windows 11 Pro", and with build 19045 it stays unchanged.
            if (Int32.TryParse(build, out b) && b >= 22000 && product.StartsWith("Windows 10", StringComparison.Ordinal))
                return "Windows 11" + product.Substring("Windows 10".Length);
            return product;
        }

        static string B(bool v) { return v ? "True" : "False"; }

        public static string Text(ReportFacts f)
        {
            var s = new StringBuilder();
            s.Append("LORVITOR Wizard bug report\r\n" + new string('=', 21) + "\r\n");
            s.AppendFormat("Wizard version : {0}", f.Version).Append("\r\n");
            s.AppendFormat("Made           : {0}", f.Date).Append("\r\n");
            s.AppendFormat("Windows        : {0} {1} (build {2}.{3}, {4}, {5})", f.Win.Product, f.Win.Display, f.Win.Build, f.Win.Ubr, f.Win.Edition, f.Win.Arch).Append("\r\n");
            s.AppendFormat("Administrator  : {0}", B(f.Admin)).Append("\r\n");
            s.AppendFormat("Run from media : {0}", B(f.Oobe)).Append("\r\n\r\n");

            // Options are listed only when a playbook is named. Otherwise the Playbook line says
            // none was opened and no Options line follows.
            if (!string.IsNullOrEmpty(f.Playbook))
            {
                s.AppendFormat("Playbook       : {0} {1}", f.Playbook, f.PbVersion).Append("\r\n");
                s.AppendFormat("Options picked : {0}", f.Options.Count > 0 ? string.Join(", ", f.Options) : "(none)").Append("\r\n");
            }
            else s.Append("Playbook       : (none opened)\r\n");
            s.AppendFormat("Page           : {0}", f.Step).Append("\r\n");
            s.AppendFormat("Applied        : {0}", f.Applied).Append("\r\n\r\n");

            if (f.Reqs.Count > 0)
            {
                s.Append("Requirements\r\n");
                foreach (ReportReq r in f.Reqs) s.AppendFormat("  [{0}] {1}: {2}", r.State, r.Title, r.Text).Append("\r\n");
                s.Append("\r\n");
            }
            if (f.Apps.Count > 0)
            {
                s.Append("Apps\r\n");
                foreach (string a in f.Apps) s.Append("  " + a + "\r\n");
                s.Append("\r\n");
            }
            if (f.Warnings.Count > 0)
            {
                s.Append("Warnings while loading\r\n");
                foreach (string w in f.Warnings) s.Append("  " + w + "\r\n");
                s.Append("\r\n");
            }
            s.Append("Files: " + string.Join(", ", f.Files) + "\r\n");
            return s.ToString();
        }

        public static void WriteZip(string zipPath, IList<KeyValuePair<string, string>> files, IList<KeyValuePair<string, string>> pairs)
        {
            // ZipArchiveMode.Create cannot open a file that already exists, so an older zip at the
            // same path is removed first.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            // Each pair in files is an entry name and its text. Null text counts as empty, and the
            // masked text is written as UTF-8 without a byte order mark.
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                foreach (KeyValuePair<string, string> f in files)
                    using (var w = new StreamWriter(zip.CreateEntry(f.Key).Open(), new UTF8Encoding(false))) w.Write(Protect(f.Value ?? "", pairs));
        }
    }
}
