using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using PlaybookWizard.Core.Ui;

namespace PlaybookWizard.Core.Online
{
    /// <summary>
    /// The list of playbooks "Get online" offers, as a JSON file served next to the updates.
    /// </summary>
    public static class Catalog
    {
        public const string RemoteName = "playbooks.json";
        /// <summary>Suffix of the file that remembers a download's source, content hash and version.</summary>
        public const string SourceSuffix = ".source";

        public static List<IDictionary<string, object>> Load(string file, out string error)
        {
            error = null;
            // A missing file gives an empty list and no error.
            if (!System.IO.File.Exists(file)) return new List<IDictionary<string, object>>();
            return Parse(System.IO.File.ReadAllText(file, System.Text.Encoding.UTF8), out error);
        }

        public static string RemoteUrl(string updateFolderUrl)
        {
            if (string.IsNullOrEmpty(updateFolderUrl)) return null;
            Uri u;
            // Only absolute https addresses are accepted; anything else gives null.
            if (!Uri.TryCreate(updateFolderUrl, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps) return null;
            return new Uri(u, RemoteName).AbsoluteUri;
        }

        public static List<IDictionary<string, object>> Parse(string raw, out string error)
        {
            error = null;
            var list = new List<IDictionary<string, object>>();
            raw = (raw ?? "").TrimStart('\uFEFF');
            string first;
            object root = TryParse(raw, out first);
            // The repair inserts a comma where a line ends in a value and the next starts with a
            // quote, brace or bracket. It also drops a comma before a closing brace or bracket. If
            // the repaired text parses, error stays null.
            if (root == null && raw.Length > 0)
            {
                // Hand-edited catalogues often lose a comma between entries or keep a trailing one.
                string fixedText = Regex.Replace(Regex.Replace(raw, "(\"|\\]|\\}|\\d|true|false|null)(\\s*\\r?\\n\\s*)(?=[\"\\{\\[])", "$1,$2"), ",(\\s*[\\}\\]])", "$1");
                string second;
                root = TryParse(fixedText, out second);
                // The message shown comes from parsing the unrepaired text.
                if (root == null) error = "playbooks.json could not be read, so \"Get online\" is hidden. Check it for a missing comma or quote." + Environment.NewLine + Environment.NewLine + first;
            }
            List<object> entries = new List<object>();
            // The serializer returns object[] for a JSON array and a dictionary for an object, so
            // a single top-level object counts as one entry.
            object[] a = root as object[];
            if (a != null) entries.AddRange(a);
            else if (root != null) entries.Add(root);
            foreach (object o in entries)
            {
                IDictionary<string, object> d = o as IDictionary<string, object>;
                if (d == null || !Has(d, "name")) continue;
                // Entries with nowhere to download from are left out.
                if (Has(d, "git") || Has(d, "url")) list.Add(d);
            }
            return list;
        }

        public static string SourceText(string url, string sha256, string version)
        {
            // The hash is lowercased, though CanReuse compares it ignoring case anyway.
            return "url=" + url + "\nsha256=" + (sha256 ?? "").ToLowerInvariant() + "\nversion=" + version + "\n";
        }

        public static Dictionary<string, string> ParseSource(string text)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in (text ?? "").Replace("\r", "").Split('\n'))
            {
                int i = line.IndexOf('=');
                // Splitting at the first "=" lets values contain "=". Lines without a key are
                // dropped, and a repeated key keeps its last value.
                if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return d;
        }

        public static bool CanReuse(IDictionary<string, object> entry, string source, string fileSha256)
        {
            if (source == null) return false;
            var s = ParseSource(source);
            string Get(string k) { string v; return s.TryGetValue(k, out v) ? v : ""; }
            // The copy on disk has to come from the same address as the catalogue entry.
            if (!string.Equals(Get("url"), (Text(entry, "url")).Trim(), StringComparison.Ordinal)) return false;
            // ...and be the same version, with a matching hash when the catalogue lists one.
            if (!string.Equals(Get("version"), (Text(entry, "version")).Trim(), StringComparison.Ordinal)) return false;
            string hash = (Text(entry, "sha256")).Trim();
            // When the catalogue entry lists no sha256, a matching url and version are enough to
            // reuse the file.
            return hash.Length == 0 || string.Equals(hash, fileSha256 ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Strings, numbers and booleans as text, missing as "": the catalogue is free-form enough that no field can be trusted.</summary>
        public static string Text(IDictionary<string, object> d, string key)
        {
            foreach (var kv in d)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return Theme.ToText(kv.Value);
            return "";
        }

        private static bool Has(IDictionary<string, object> d, string key) { return Text(d, key).Length > 0; }

        private static object TryParse(string text, out string error)
        {
            error = null;
            // Blank text returns null with no error message, so Parse reports nothing for an empty
            // file.
            if (string.IsNullOrWhiteSpace(text)) return null;
            try { return new JavaScriptSerializer().DeserializeObject(text); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { error = ex.Message; return null; }
        }
    }
}
