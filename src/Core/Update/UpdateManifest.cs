/*
 * Holds the update settings and the data describing an update. UpdateConfig.FromJson turns a JSON
 * settings string into a URL and a public key, and it returns null for anything it cannot use.
 * UpdateFile and UpdateManifest only carry a release's file list and metadata. Bytes totals the
 * declared sizes of whichever files the caller passes in.
 */
using System;
using System.Collections.Generic;


namespace PlaybookWizard.Core.Update {
    public sealed class UpdateConfig
    {
        /// <summary>Reads the update settings; returns null unless there is an https (or, when allowed, file) URL and an RSA public key.</summary>
        public static UpdateConfig FromJson(string json, bool allowFileUrl)
        {
            object parsed;
            try
            {
                // Blank input becomes null and is rejected by the dictionary check below.
                // Malformed JSON throws one of the two caught exceptions, which also gives null.
                parsed = string.IsNullOrWhiteSpace(json)
                    ? null
                    : new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(json);
            }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }

            // A JSON array or a bare value deserializes to something other than a dictionary, so
            // only a top-level object gets past here.
            IDictionary<string, object> d = parsed as IDictionary<string, object>;
            if (d == null) return null;

            UpdateConfig c = new UpdateConfig
            {
                Url = Text(d, "url"),
                PublicKey = Text(d, "publicKey")
            };
            // The key is only checked for a Modulus element, as in .NET's XML RSA key format; it
            // is not parsed here.
            if (c.Url.Length == 0 || c.PublicKey.IndexOf("<Modulus>", StringComparison.Ordinal) < 0) return null;
            if (!c.Url.EndsWith("/", StringComparison.Ordinal)) c.Url += "/";

            Uri u;
            if (!Uri.TryCreate(c.Url, UriKind.Absolute, out u)) return null;
            if (u.Scheme != Uri.UriSchemeHttps && !(allowFileUrl && u.Scheme == Uri.UriSchemeFile)) return null;
            return c;
        }

        // A number arrives as a number and would be lost as a string.
        internal static string Text(IDictionary<string, object> d, string key)
        {
            object v;
            // A missing key and a JSON null both give an empty string. Numbers are formatted with
            // the invariant culture, so 1.5 stays "1.5" in any locale.
            return d.TryGetValue(key, out v) && v != null
                ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture).Trim()
                : "";
        }

        public string Url = "";
        public string PublicKey = "";
    }

    public sealed class UpdateFile
    {
        public string Path = "";
        public string Url = "";
        public string Sha256 = "";
        public long Size;
        public bool Keep;
    }

    public sealed class UpdateManifest
    {
        public string App = "";
        public Version Version;
        public string Notes = "";
        public string Released = "";
        public List<UpdateFile> Files = new List<UpdateFile>();

        /// <summary>
        /// Sums Size over the sequence that is passed in, which need not be Files. An empty
        /// sequence gives 0.
        /// </summary>
        public long Bytes(IEnumerable<UpdateFile> files)
        {
            long t = 0;
            foreach (UpdateFile f in files) t += f.Size;
            return t;
        }
    }
}
