using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using PlaybookWizard.Core.Online;

namespace PlaybookWizard.Core.Playbooks
{
    /// <summary>One playbook the user opened.</summary>
    public sealed class LibraryEntry
    {
        /// <summary>The folder to reopen: the unpacked copy, or the user's own folder.</summary>
        public string Open = "";
        /// <summary>The .apbx it was unpacked from, or "" for a folder opened in place.</summary>
        public string Source = "";
        public string Title = "";
        public string Version = "";
        public DateTime When;
    }

    /// <summary>
    /// The per-user list of opened playbooks, kept as library.json in StoreDir beside the unpacked
    /// copies and the downloads folder.
    /// </summary>
    public sealed class Library
    {
        public Library() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PlaybookWizard", "playbooks")) { }

        public Library(string storeDir) { StoreDir = storeDir; }

        /// <summary>Where OpenApbx unpacks and where downloads/ lives.</summary>
        public string StoreDir { get; private set; }

        private string ListFile { get { return Path.Combine(StoreDir, "library.json"); } }

        /// <summary>The entries, newest added first. A missing or broken list is an empty one, so it never stops the wizard.</summary>
        public List<LibraryEntry> Load()
        {
            var list = new List<LibraryEntry>();
            if (!File.Exists(ListFile)) return list;
            object[] rows;
            try { rows = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(ListFile)) as object[]; }
            catch (ArgumentException) { return list; } catch (InvalidOperationException) { return list; }
            foreach (object r in rows ?? new object[0])
            {
                var e = new LibraryEntry { Open = Releases.Str(r, "Open"), Source = Releases.Str(r, "Source"),
                    Title = Releases.Str(r, "Title"), Version = Releases.Str(r, "Version") };
                if (e.Open.Length == 0) continue;
                DateTime.TryParse(Releases.Str(r, "When"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out e.When);
                list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// Records an opened playbook. It replaces the entry for the same folder, and the entry for
        /// the same .apbx, whose older unpacked copy goes with it.
        /// </summary>
        public void Add(string root, string source, string title, string version, DateTime when)
        {
            List<LibraryEntry> list = Load();
            foreach (LibraryEntry e in list.FindAll(delegate(LibraryEntry x) { return SamePath(x.Open, root) || (!string.IsNullOrEmpty(source) && SamePath(x.Source, source)); }))
            {
                list.Remove(e);
                if (!SamePath(e.Open, root)) DeleteCopy(e.Open);
            }
            list.Insert(0, new LibraryEntry { Open = root, Source = source ?? "", Title = title ?? "", Version = version ?? "", When = when });
            Save(list);
        }

        /// <summary>Drops the entry for root, and the unpacked copy when it is one the library made.</summary>
        public void Remove(string root)
        {
            List<LibraryEntry> list = Load();
            list.RemoveAll(delegate(LibraryEntry x) { return SamePath(x.Open, root); });
            Save(list);
            DeleteCopy(root);
        }

        /// <summary>The entries opened from an .apbx, newest first.</summary>
        public static List<LibraryEntry> ApbxEntries(IEnumerable<LibraryEntry> list)
        {
            // OrderBy is a stable sort, so entries of the same time keep the list's order.
            return list.Where(e => !string.IsNullOrEmpty(e.Source)).OrderByDescending(e => e.When).ToList();
        }

        /// <summary>Whether the newest entry's copy is still there to open.</summary>
        public static bool LastIsUsable(IList<LibraryEntry> entries)
        {
            return entries.Count > 0 && File.Exists(Path.Combine(entries[0].Open ?? "", "playbook.conf"));
        }

        private void Save(List<LibraryEntry> list)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (LibraryEntry e in list)
                rows.Add(new Dictionary<string, object> { { "Open", e.Open }, { "Source", e.Source }, { "Title", e.Title },
                    { "Version", e.Version }, { "When", e.When.ToString("o", CultureInfo.InvariantCulture) } });
            Directory.CreateDirectory(StoreDir);
            File.WriteAllText(ListFile, new JavaScriptSerializer().Serialize(rows));
        }

        // Only a folder OpenApbx made is deleted: the top folder under StoreDir that holds the
        // copy. A folder the user opened in place, and the downloads, are never touched.
        private void DeleteCopy(string root)
        {
            string store = Path.GetFullPath(StoreDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(root);
            if (!full.StartsWith(store, StringComparison.OrdinalIgnoreCase)) return;
            string top = full.Substring(store.Length).Split('\\', '/')[0];
            if (top.Length == 0 || string.Equals(top, "downloads", StringComparison.OrdinalIgnoreCase)) return;
            string dir = Path.Combine(store, top);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        private static bool SamePath(string a, string b)
        {
            return string.Equals((a ?? "").TrimEnd('\\', '/'), (b ?? "").TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
