using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;
using PlaybookWizard.Core.Plan;
using PlaybookWizard.Core.Playbooks;
using PlaybookWizard.Core.Ui;


namespace PlaybookWizard.Core.Online
{
    public static class Releases
    {
        public static readonly string[] ConfPaths = new string[] { "playbook.conf", "src/playbook/playbook.conf",
            "src/playbook.conf", "playbook/playbook.conf", "Playbook/playbook.conf", "src/Playbook/playbook.conf" };

        // GitHub refuses requests with no User-Agent.
        public const string UserAgent = "curl/7.55.1";

        static readonly Regex DotGit = new Regex(@"\.git$", RegexOptions.IgnoreCase);
        static readonly Regex NotName = new Regex(@"[^A-Za-z0-9_\-]", RegexOptions.IgnoreCase);

        public static GitInfo Git(string link)
        {
            Uri u = new Uri(DotGit.Replace(link.Trim(), "").TrimEnd('/'));
            string path = u.AbsolutePath.Trim('/');
            if (Regex.Split(path, "/").Length < 2) throw new ArgumentException("Not a repository link: " + link);
            switch (u.Host.ToLowerInvariant())
            {
                case "github.com":
                    return new GitInfo { Api = "https://api.github.com/repos/" + path + "/releases", Assets = "assets",
                        UrlKey = "browser_download_url", Host = "GitHub", Repo = path };
                case "gitlab.com":
                    return new GitInfo { Api = "https://gitlab.com/api/v4/projects/" + Uri.EscapeDataString(path) + "/releases",
                        Assets = "links", UrlKey = "direct_asset_url", Host = "GitLab", Repo = path };
                default:   // Gitea, Codeberg, Forgejo: GitHub's shape at /api/v1
                    return new GitInfo { Api = "https://" + u.Host + "/api/v1/repos/" + path + "/releases", Assets = "assets",
                        UrlKey = "browser_download_url", Host = u.Host, Repo = path };
            }
        }

        /// <summary>A repository's files are readable from a fixed address, so a file of it is fetchable
        /// without its releases (GitHub and GitLab).</summary>
        public static string RawBase(GitInfo g)
        {
            if (g.Host == "GitHub") return "https://raw.githubusercontent.com/" + g.Repo + "/HEAD/";
            if (g.Host == "GitLab") return "https://gitlab.com/" + g.Repo + "/-/raw/HEAD/";
            return null;
        }

        static readonly Regex NotTag = new Regex(@"[^A-Za-z0-9_\.\-]", RegexOptions.IgnoreCase);

        /// <summary>Strip a name to the characters file names keep.</summary>
        public static string SafeName(string name) { return NotName.Replace(name ?? "", ""); }

        // The service returns plain collections; these dig into them.
        public static object Prop(object o, string key)
        {
            IDictionary<string, object> d = o as IDictionary<string, object>;
            if (d != null) foreach (var kv in d) if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }
        public static string Str(object o, string key) { return Theme.ToText(Prop(o, key)); }
        public static bool Truthy(object v)
        {
            if (v == null) return false;
            if (v is bool) return (bool)v;
            if (v is string) return ((string)v).Length > 0;
            if (v is int) return (int)v != 0;
            if (v is long) return (long)v != 0;
            if (v is decimal) return (decimal)v != 0;
            if (v is double) return (double)v != 0;
            if (v is IDictionary) return true;
            ICollection c = v as ICollection;
            return c == null || (c.Count > 0 && (c.Count > 1 || Truthy(First(c))));   // [false] is false
        }
        static object First(IEnumerable e) { foreach (object x in e) return x; return null; }
        static List<object> Items(object v)
        {
            List<object> l = new List<object>();
            object[] arr = v as object[];
            if (arr != null) l.AddRange(arr);
            else
            {
                ArrayList a = v as ArrayList;
                if (a != null) foreach (object x in a) l.Add(x);
                else l.Add(v);
            }
            return l;
        }

        /// <summary>A release list, drafts out and pre-releases last. The deserializer's own ceiling is 2 MB.</summary>
        public static List<object> List(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new List<object>();
            object parsed;
            try { parsed = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                // The exception a caller should get is the one the text named - FormatException - not
                // the JSON type's InvalidOperationException.
                throw new FormatException("The release list could not be read: " + ex.Message, ex);
            }
            List<object> stable = new List<object>();
            foreach (object r in Items(parsed)) if (Truthy(r) && !Truthy(Prop(r, "draft"))) stable.Add(r);
            List<object> rel = stable.FindAll(r => !Truthy(Prop(r, "prerelease")));
            rel.AddRange(stable.FindAll(r => Truthy(Prop(r, "prerelease"))));
            return rel;
        }

        public static List<object> Assets(object release, GitInfo git)
        {
            // GitLab nests its asset list: assets.links
            if (git.Assets == "links")
            {
                object assets = Prop(release, "assets"), links = Prop(assets, "links");
                return !Truthy(assets) || !Truthy(links) ? new List<object>() : Items(links);
            }
            return Items(Prop(release, "assets"));
        }

        /// <summary>The first listed release that carries a .apbx.</summary>
        public static ApbxPick SelectApbx(IList<object> rels, GitInfo git)
        {
            foreach (object rel in rels)
                foreach (object a in Assets(rel, git))
                {
                    string name = Str(a, "name"), url = Str(a, git.UrlKey);
                    if (name.EndsWith(".apbx", StringComparison.OrdinalIgnoreCase) || url.EndsWith(".apbx", StringComparison.OrdinalIgnoreCase))
                    {
                        string tagText = Str(rel, "tag_name"), tag = NotTag.Replace(tagText, "");
                        return new ApbxPick { Release = rel, Asset = a, Url = url, Tag = tag, TagText = tagText };
                    }
                }
            return null;
        }

        static readonly Regex Hex64 = new Regex(@"^[0-9a-f]{64}$", RegexOptions.IgnoreCase);

        /// <summary>The digest GitHub (or a Gitea that mimics it) publishes on the asset: "sha256:" plus 64 hex.</summary>
        public static HashSource AssetHashSource(object release, object asset, GitInfo git)
        {
            Match m = Regex.Match(Str(asset, "digest"), @"^(?i)sha256:([0-9a-f]{64})$", RegexOptions.IgnoreCase);
            if (m.Success) return new HashSource { Hash = m.Groups[1].Value.ToLowerInvariant() };

            string name = Str(asset, "name");
            string[] candidates = new string[] { name + ".sha256", name + ".sha256sum", name + ".sha256.txt",
                "sha256sums", "sha256sums.txt", "sha256sum.txt", "sha256.txt", "checksums.txt", "checksum.txt", "checksums.sha256" };
            List<object> assets = Assets(release, git);
            foreach (string c in candidates)
                foreach (object a in assets)
                    if (string.Equals(Str(a, "name"), c, StringComparison.OrdinalIgnoreCase))
                        return new HashSource { Url = Str(a, git.UrlKey) };
            return new HashSource();
        }

        /// <summary>A checksum file's digest: "<hex>  <name>", GNU or BSD form, or the one hash it carries at all.</summary>
        public static string FindHashInText(string text, string fileName)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string[] lines = Regex.Split(text, @"\r?\n", RegexOptions.IgnoreCase);
            foreach (string line in lines)
            {
                Match m = Regex.Match(line, @"^\s*([0-9a-fA-F]{64})\s+\*?(.+?)\s*$");
                if (m.Success && string.Equals(Path.GetFileName(m.Groups[2].Value.Trim()), fileName, StringComparison.OrdinalIgnoreCase))
                    return m.Groups[1].Value.ToLowerInvariant();
                m = Regex.Match(line, @"^\s*SHA256\s*\((.+)\)\s*=\s*([0-9a-fA-F]{64})\s*$", RegexOptions.IgnoreCase);
                if (m.Success && string.Equals(Path.GetFileName(m.Groups[1].Value.Trim()), fileName, StringComparison.OrdinalIgnoreCase))
                    return m.Groups[2].Value.ToLowerInvariant();
            }
            MatchCollection all = Regex.Matches(text, @"(?<![0-9a-fA-F])[0-9a-fA-F]{64}(?![0-9a-fA-F])");
            return all.Count == 1 ? all[0].Value.ToLowerInvariant() : "";
        }

        /// <summary>Check a downloaded file against its hash source. Delete-on-mismatch is the caller's job.</summary>
        public static HashCheck Confirm(string file, HashSource src, string fileName, string what, Func<string, string> fetch)
        {
            if (src == null) return new HashCheck { Ok = true };
            string expected = src.Hash ?? "";
            if (expected.Length == 0 && !string.IsNullOrEmpty(src.Url))
            {
                try { expected = FindHashInText(fetch(src.Url), fileName); }
                catch (Exception ex) when (ex is WebException || ex is IOException || ex is ArgumentException || ex is UriFormatException || ex is NotSupportedException || ex is System.Security.SecurityException) { expected = ""; }
            }
            if (!Hex64.IsMatch(expected)) return new HashCheck { Ok = true };   // couldn't get one - nothing to check against
            string got = Sha256(file);
            if (string.Equals(got, expected, StringComparison.OrdinalIgnoreCase)) return new HashCheck { Ok = true, Checked = true };
            string err = string.Format("The download of {0} doesn't match the SHA-256 checksum its release published, " +
                "so it was deleted and nothing was opened.\n\nExpected {1}\nGot      {2}\n\n" +
                "Try again later. If it keeps happening, tell the playbook's author.", what, expected, got);
            return new HashCheck { Ok = false, Checked = true, Error = err };
        }

        /// <summary>One file's SHA-256, lower-case hex.</summary>
        public static string Sha256(string file)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            using (FileStream fs = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>The version carried in a saved apbx's own name - BRLaunchTweaks-v0.9.3.apbx gives "v0.9.3",
        /// whatever the tag was. Empty when the name isn't the Library's saved shape.</summary>
        public static string DownloadedTag(string fileName, string catalogName)
        {
            Match m = Regex.Match(fileName ?? "", "^" + Regex.Escape(SafeName(catalogName)) + @"-(.+)\.apbx$", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>The library row a playbook's downloaded file matches. The match is the name in the apbx's
        /// own file name, for a file the Library put away (the SafeName prefix and the .apbx extension are
        /// the shape it writes, so a book of another name putting its own apbx in Downloads is nothing here).</summary>
        public static LibraryEntry FindDownloaded(string catalogName, IEnumerable<LibraryEntry> library, string downloadsDir)
        {
            string safe = SafeName(catalogName);
            if (safe.Length == 0) return null;
            string pat = "^" + Regex.Escape(safe) + @"(-[^\\]*)?\.apbx$", dl = downloadsDir.TrimEnd('\\') + "\\";
            foreach (LibraryEntry e in library)
            {
                string src = e.Source ?? "";
                if (src.Length == 0 || !src.StartsWith(dl, StringComparison.OrdinalIgnoreCase)) continue;
                if (Regex.IsMatch(Path.GetFileName(src), pat, RegexOptions.IgnoreCase)) return e;
            }
            return null;
        }

        /// <summary>A whole build number, or x.y plus a dot, and a "> <" test is the
        /// same predicate SkipRules applies at run time.</summary>
        public static bool BuildsOnThisPc(IEnumerable<string> builds, int build, int ubr)
        {
            RunContext ctx = new RunContext { Build = build, Ubr = ubr };
            string full = string.Format("{0}.{1}", build, ubr);
            foreach (string b in builds)
            {
                string v = (b ?? "").Trim();
                if (v.Length == 0) continue;
                if (Regex.IsMatch(v, @"^[<>!]"))
                {
                    if (SkipRules.BuildMatches(v, ctx)) return true;
                }
                else if (v == build.ToString() || full.StartsWith(v + ".", StringComparison.Ordinal) || full == v) return true;
            }
            return false;
        }

        public static List<string> BuildList(object entry)
        {
            List<string> l = new List<string>();
            object b = Prop(entry, "builds");
            if (b == null) return l;
            foreach (object x in Items(b)) l.Add(Theme.ToText(x));
            return l;
        }
    }
}
