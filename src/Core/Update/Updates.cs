using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;

namespace PlaybookWizard.Core.Update
{
    public static class Updates
    {
        public const string AppId = "PlaybookWizard";
        public const string ManifestName = "manifest.json";
        public const string SignatureName = "manifest.json.sig";
        public const string OldSuffix = ".pbw-old";
        public const string StageFolder = ".pbw-update";

        // A response bigger than this is not a manifest.
        public const int MaxManifestBytes = 1048576;

        /// <summary>
        /// Returns false instead of throwing for a missing, non-Base64 or unreadable signature or
        /// key, or a key under 2048 bits, so callers only check the result. The signature covers
        /// the exact manifest bytes, so this must run on the bytes as received, before they are
        /// parsed.
        /// </summary>
        public static bool VerifySignature(byte[] manifest, string signatureText, string publicKeyXml)
        {
            if (manifest == null || string.IsNullOrWhiteSpace(signatureText) || string.IsNullOrWhiteSpace(publicKeyXml)) return false;
            byte[] sig;
            try { sig = Convert.FromBase64String(signatureText.Trim()); }
            catch (FormatException) { return false; }
            using (var rsa = new RSACng())
            {
                try { rsa.FromXmlString(publicKeyXml); }
                catch (Exception e) when (e is CryptographicException || e is XmlException || e is FormatException) { return false; }
                // Below 2048 bits an RSA key buys nothing worth the stronger hash next to it.
                if (rsa.KeySize < 2048) return false;
                return rsa.VerifyData(manifest, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>
        /// Must use the same SHA-256 hash and PKCS#1 padding as VerifySignature. Unlike that
        /// method, a bad key throws here.
        /// </summary>
        public static string Sign(byte[] manifest, string privateKeyXml)
        {
            using (var rsa = new RSACng())
            {
                rsa.FromXmlString(privateKeyXml);
                return Convert.ToBase64String(rsa.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        /// <summary>
        /// Every rejected manifest ends in a FormatException. A manifest for another app, with no
        /// files or with a duplicate path, is refused as a whole, not in part.
        /// </summary>
        public static UpdateManifest Parse(string json)
        {
            object o;
            try { o = new JavaScriptSerializer().DeserializeObject(json ?? ""); }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) { throw new FormatException("manifest.json is not valid JSON: " + e.Message); }
            var d = o as IDictionary<string, object>;
            if (d == null) throw new FormatException("manifest.json is not a JSON object");
            var m = new UpdateManifest { App = UpdateConfig.Text(d, "app"), Notes = UpdateConfig.Text(d, "notes"), Released = UpdateConfig.Text(d, "released") };
            // The app name must match exactly, case included.
            if (m.App != AppId) throw new FormatException("manifest.json is for \"" + m.App + "\", not " + AppId);
            if (!Version.TryParse(UpdateConfig.Text(d, "version"), out m.Version)) throw new FormatException("manifest.json has no valid version");
            // JavaScriptSerializer hands back JSON arrays as object[], so any other shape counts
            // as no list.
            if (!d.TryGetValue("files", out object arr) || !(arr is object[] files) || files.Length == 0) throw new FormatException("manifest.json lists no files");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var x in files)
            {
                var f = x as IDictionary<string, object>;
                if (f == null) throw new FormatException("manifest.json has a file entry that is not an object");
                // Only a real JSON true marks a file as one to keep.
                UpdateFile uf;
                var e2 = new UpdateFile
                {
                    Path = UpdateConfig.Text(f, "path").Replace('/', '\\'),
                    Url = UpdateConfig.Text(f, "url"),
                    Sha256 = UpdateConfig.Text(f, "sha256").ToLowerInvariant(),
                    Keep = f.TryGetValue("keep", out object k) && k is bool b && b
                };
                uf = e2;
                if (!IsSafeRelativePath(uf.Path)) throw new FormatException("manifest.json has an unsafe file path: " + uf.Path);
                if (!IsSafeRelativeUrl(uf.Url)) throw new FormatException("manifest.json has an unsafe link: " + uf.Url);
                if (!Hex64.IsMatch(uf.Sha256)) throw new FormatException("manifest.json has no valid SHA-256 for " + uf.Path);
                // NumberStyles.None refuses a sign, spaces or a decimal point, so 1024 passes
                // while -1 and 1024.5 fail. A size given as the string "1024" also passes.
                if (!f.TryGetValue("size", out object size) || !long.TryParse(Convert.ToString(size, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out uf.Size)) throw new FormatException("manifest.json has no valid size for " + uf.Path);
                // Compared without case, as Windows does, so "A.dll" and "a.dll" count as the same
                // file.
                if (!seen.Add(uf.Path)) throw new FormatException("manifest.json lists " + uf.Path + " twice");
                m.Files.Add(uf);
            }
            return m;
        }

        /// <summary>
        /// No colon is allowed, so a path cannot carry a drive letter or a stream name.
        /// </summary>
        private static readonly Regex SafePath = new Regex(@"^[A-Za-z0-9 _.\-+()\\]+$");
        /// <summary>
        /// No colon, backslash, '?' or '#', so a link cannot carry a scheme, a query or a fragment.
        /// </summary>
        private static readonly Regex SafeUrl = new Regex(@"^[A-Za-z0-9_.\-+()/%]+$");
        private static readonly Regex Hex64 = new Regex(@"^[0-9a-f]{64}$");

        // A manifest the signing key holder would have written never has these, so one with them
        // is wrong regardless of who signed it, and the Url join in FileUrl must not get to
        // decide whether a path is allowed to reach outside the program folder.
        public static bool IsSafeRelativePath(string p)
        {
            if (string.IsNullOrEmpty(p) || p.Length > 200 || !SafePath.IsMatch(p)) return false;
            if (p.StartsWith("\\", StringComparison.Ordinal) || p.EndsWith("\\", StringComparison.Ordinal)) return false;
            foreach (string part in p.Split('\\'))
            {
                // Windows drops trailing dots and spaces from a name, so "a." and "a " would reach
                // the same file as "a".
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal)) return false;
            }
            // The manifest may not name a spare or a staged file, since Swap and CleanUp move and
            // delete those.
            if (p.EndsWith(OldSuffix, StringComparison.OrdinalIgnoreCase) || p.StartsWith(StageFolder, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        // Windows drive letters, UNC paths and scheme names make Uri resolve somewhere else.
        public static bool IsSafeRelativeUrl(string u)
        {
            // A leading "/" would resolve against the server root instead of the manifest's
            // folder.
            if (string.IsNullOrEmpty(u) || u.Length > 400 || !SafeUrl.IsMatch(u) || u.StartsWith("/", StringComparison.Ordinal)) return false;
            foreach (string part in u.Split('/')) if (part.Length == 0 || part == "." || part == "..") return false;
            return true;
        }

        public static string FileUrl(UpdateConfig c, UpdateFile f)
        {
            return new Uri(new Uri(c.Url), f.Url).AbsoluteUri;
        }

        // Putting a new address on every https request keeps caches from answering with a file
        // from an earlier run. A plain http root keeps seeing the address it was built from.
        public static string FreshUrl(UpdateConfig c, string name, DateTime now)
        {
            string u = new Uri(new Uri(c.Url), name).AbsoluteUri;
            if (!u.StartsWith("https:", StringComparison.OrdinalIgnoreCase)) return u;
            // Fourteen digits of UTC time to the second, so two requests in the same second share
            // an address.
            return u + "?t=" + now.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        public static bool IsNewer(UpdateManifest m, Version current)
        {
            // With either version unknown, nothing counts as newer, so no update is offered.
            if (m.Version == null || current == null) return false;
            // A build is not "older" just because its counter is unset, and trailing zeros are the
            // same number, so 0.4.7 is not newer than 0.4.7.0.
            return Normal(m.Version) > Normal(current);
        }
        private static Version Normal(Version v) { return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision)); }

        /// <summary>
        /// Gives 64 lowercase hex characters, the form Parse demands of the manifest.
        /// </summary>
        public static string Sha256File(string file)
        {
            using (SHA256 h = SHA256.Create())
            using (var s = File.OpenRead(file))
            {
                var sb = new System.Text.StringBuilder(64);
                foreach (byte b in h.ComputeHash(s)) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        // The manifest names the program as PlaybookWizard.exe or LORVITOR Wizard.exe whatever the
        // shipped file is called in the build being updated, so the real name is put in before
        // anything is judged, downloaded or put in place.
        public static void MapProgramFile(UpdateManifest m, string exeFileName)
        {
            // Must run before Needed and Swap. The file name is the one on disk.
            if (m == null || string.IsNullOrEmpty(exeFileName)) return;
            foreach (UpdateFile f in m.Files)
            {
                if (string.Equals(f.Path, "PlaybookWizard.exe", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f.Path, "LORVITOR Wizard.exe", StringComparison.OrdinalIgnoreCase))
                    f.Path = exeFileName;
            }
        }

        // The files in place that are not what the manifest says, downloaded below.
        public static List<UpdateFile> Needed(UpdateManifest m, string programDir)
        {
            var todo = new List<UpdateFile>();
            foreach (UpdateFile f in m.Files)
            {
                // Throws FormatException for a path that would land outside programDir.
                string target = Target(programDir, f);
                if (!File.Exists(target)) { todo.Add(f); continue; }
                // A file that keeps its own settings between versions should not roll them back by
                // replacing it with the copy the manifest was built from, so one in place is left
                // alone even when it is not the signed one.
                if (f.Keep) continue;
                // Length is compared first, so a file of the wrong size is never hashed.
                if (new FileInfo(target).Length != f.Size || Sha256File(target) != f.Sha256) todo.Add(f);
            }
            return todo;
        }

        // The file's place under the program folder, refusing anything that would land outside it.
        public static string Target(string programDir, UpdateFile f)
        {
            // The trailing backslash stops "C:\App" from also admitting "C:\AppOld\x" through the
            // prefix match.
            string root = Path.GetFullPath(programDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, f.Path));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new FormatException("outside the program folder: " + f.Path);
            return full;
        }

        // Files come down here rather than over the live copies, so a download that fails or is
        // rejected leaves the files that were working in place.
        public static string StageDir(string programDir) { return Path.Combine(programDir, StageFolder); }
        public static string Staged(string programDir, UpdateFile f)
        {
            // f.Path was already held to IsSafeRelativePath by Parse, so it stays under the stage
            // folder.
            return Path.Combine(StageDir(programDir), f.Path);
        }

        // Returns what is wrong with a staged file, or "" when it is safe to put in place.
        public static string CheckDownload(string file, UpdateFile f)
        {
            // Size and hash must both match the signed manifest.
            if (!File.Exists(file)) return f.Path + " was not downloaded";
            long size = new FileInfo(file).Length;
            if (size != f.Size) return string.Format(CultureInfo.InvariantCulture, "{0} has the wrong size ({1} bytes, expected {2})", f.Path, size, f.Size);
            if (Sha256File(file) != f.Sha256) return f.Path + " doesn't match its SHA-256 (damaged or changed on the server)";
            return "";
        }

        // Sets each existing file aside under its .pbw-old name, then puts the staged one in its
        // place. When that fails, whatever has been put in place is moved back.
        public static void Swap(string programDir, List<UpdateFile> files)
        {
            // An entry is recorded before its staged file is moved in, so a failure on that very
            // move still gets its spare restored.
            var done = new List<(string target, string spare, string staged)>();
            try
            {
                foreach (UpdateFile f in files)
                {
                    string target = Target(programDir, f);
                    string staged = Staged(programDir, f);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    string spare = null;
                    // File.Move will not overwrite an existing file, so the old one has to leave
                    // first.
                    if (File.Exists(target)) { spare = FreeOldName(target); File.Move(target, spare); }
                    done.Add((target, spare, staged));
                    File.Move(staged, target);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                var notBack = new List<string>();
                // Undone newest first, the reverse of how they were put in place.
                for (int i = done.Count - 1; i >= 0; i--)
                {
                    (string target, string spare, string staged) = done[i];
                    try
                    {
                        // The staged file is gone only if its move into place happened, and only
                        // then is the new copy moved back to the stage.
                        if (File.Exists(target) && !File.Exists(staged)) File.Move(target, staged);
                        if (spare != null) File.Move(spare, target);
                    }
                    catch (Exception e3) when (e3 is IOException || e3 is UnauthorizedAccessException) { notBack.Add(target + ": " + e3.Message); }
                }
                string e2 = "The new files could not be put in place: " + e.Message;
                if (notBack.Count > 0) e2 += Environment.NewLine + "Some files could not be put back: " + string.Join("; ", notBack);
                // The first error is kept as the inner exception. Files that could not be restored
                // are listed in the message.
                throw new IOException(e2, e);
            }
        }

        // The name a file is set aside under: an earlier spare is deleted, and one that cannot be
        // deleted makes way for a numbered name.
        static string FreeOldName(string target)
        {
            string spare = target + OldSuffix;
            int n = 2;
            // For example, with "x.dll.pbw-old" locked, "x.dll.pbw-old2" is tried, then 3, until a
            // name is free or deletable.
            while (File.Exists(spare))
            {
                try { File.Delete(spare); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { spare = target + OldSuffix + n.ToString(CultureInfo.InvariantCulture); }
                n++;
            }
            return spare;
        }

        public static List<string> CleanUp(string programDir)
        {
            var notRemoved = new List<string>();
            if (!Directory.Exists(programDir)) return notRemoved;
            // Everything a swap set aside, numbered or not.
            foreach (string file in Directory.GetFiles(programDir, "*.pbw-old*", SearchOption.AllDirectories))
            {
                // Matches from the wildcard are checked again against the full name, so only names
                // that really contain .pbw-old are deleted.
                if (file.IndexOf(OldSuffix, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try { File.Delete(file); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { notRemoved.Add(file); }
                }
            }
            string stage = StageDir(programDir);
            if (Directory.Exists(stage))
            {
                // Failures are returned, not thrown, so the caller can report what is left.
                try { Directory.Delete(stage, true); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { notRemoved.Add(stage); }
            }
            return notRemoved;
        }

        public static string SizeText(long bytes)
        {
            // Under 1 MiB the size is shown in KB, never below 1: 300 bytes gives "1 KB" and 5120
            // gives "5 KB". Larger sizes get one decimal: 1572864 gives "1.5 MB".
            return bytes < 1048576 ? string.Format(CultureInfo.InvariantCulture, "{0:0} KB", Math.Max(1, bytes / 1024.0)) : string.Format(CultureInfo.InvariantCulture, "{0:0.0} MB", bytes / 1048576.0);
        }
    }
}
