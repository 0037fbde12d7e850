using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using PlaybookWizard.Core.Archive;

namespace PlaybookWizard.Core.Playbooks
{
    /// <summary>What is not a playbook, said in words the open dialog can show.</summary>
    public sealed class PlaybookException : Exception
    {
        public PlaybookException(string message) : base(message) { }
    }

    /// <summary>An unpacked playbook: its folder and its playbook.conf.</summary>
    public sealed class Playbook
    {
        /// <summary>The path it was opened from: the .apbx file, or the folder itself.</summary>
        public string Source { get; private set; }
        /// <summary>The folder that holds playbook.conf and the Configuration folder.</summary>
        public string Root { get; private set; }
        public XmlDocument Conf { get; private set; }

        private Playbook(string source, string root, XmlDocument conf)
        {
            Source = source;
            Root = root;
            Conf = conf;
        }

        /// <summary>The Title, or the Name when the playbook has no title.</summary>
        public string Title
        {
            get
            {
                string t = ConfText("Title");
                return t.Length > 0 ? t : ConfText("Name");
            }
        }

        public string ConfText(string name) { return ChildText(Conf.DocumentElement, name); }

        /// <summary>
        /// Option names that hold whatever the user picks, listed under BuiltinConditions in
        /// playbook.conf, so a step can be tied to them like an option.
        /// </summary>
        public IReadOnlyCollection<string> BuiltinConditions
        {
            get
            {
                var o = new List<string>();
                foreach (XmlElement e in Elements(Conf.DocumentElement.SelectSingleNode("BuiltinConditions"), null))
                    if (e.InnerText.Trim().Length > 0) o.Add(e.InnerText.Trim());
                return o;
            }
        }

        /// <summary>The option pages in the order playbook.conf lists them.</summary>
        public IEnumerable<XmlElement> Pages()
        {
            return Elements(Conf.DocumentElement.SelectSingleNode("FeaturePages"), null);
        }

        /// <summary>A page's options: the elements inside its Options child.</summary>
        public static IEnumerable<XmlElement> Options(XmlElement page)
        {
            return Elements(page.SelectSingleNode("Options"), null);
        }

        /// <summary>What the option says to the user: its Text, or its Name when it has none.</summary>
        public static string OptionText(XmlElement option)
        {
            string t = ChildText(option, "Text");
            return t.Length > 0 ? t : ChildText(option, "Name");
        }

        /// <summary>The trimmed text of the first child element called name, or "".</summary>
        public static string ChildText(XmlNode node, string name)
        {
            XmlNode c = node == null ? null : node.SelectSingleNode(name);
            return c == null ? "" : c.InnerText.Trim();
        }

        /// <summary>The child elements called name, or every child element when name is null.</summary>
        public static List<XmlElement> Elements(XmlNode node, string name)
        {
            var o = new List<XmlElement>();
            if (node == null) return o;
            foreach (XmlNode c in node.ChildNodes)
            {
                XmlElement e = c as XmlElement;
                if (e != null && (name == null || e.LocalName == name)) o.Add(e);
            }
            return o;
        }

        public static bool IsApbxPath(string path)
        {
            return !string.IsNullOrEmpty(path) && path.EndsWith(".apbx", StringComparison.OrdinalIgnoreCase) && File.Exists(path);
        }

        /// <summary>Opens an unpacked copy in place.</summary>
        public static Playbook OpenFolder(string path)
        {
            return new Playbook(path, path, ReadConf(path));
        }

        /// <summary>
        /// Unpacks the archive into its own folder under storeDir and opens it there. The folder is
        /// named after the file and its content, so opening the same file again reuses the name
        /// and a changed file gets a new one.
        /// </summary>
        public static Playbook OpenApbx(string path, string storeDir, string password)
        {
            if (!File.Exists(path)) throw new PlaybookException("The file was not found: " + path);
            byte[] data = File.ReadAllBytes(path);
            string hash;
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data), 0, 6).Replace("-", "").ToLowerInvariant();
            string dest = Path.Combine(storeDir, Path.GetFileNameWithoutExtension(path) + "-" + hash);
            // Unpacked beside the final folder first, so a failed unpack leaves no half copy behind.
            string temp = dest + ".part";
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            Directory.CreateDirectory(temp);
            try
            {
                SevenZipArchive.ExtractAll(data, password, temp);
                string root = FindRoot(temp);
                if (root == null) throw new PlaybookException("This archive holds no playbook.conf, so it is not a playbook.");
                ReadConf(root);
                if (Directory.Exists(dest)) Directory.Delete(dest, true);
                Directory.Move(temp, dest);
            }
            catch
            {
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
                throw;
            }
            string unpacked = FindRoot(dest);
            return new Playbook(path, unpacked, ReadConf(unpacked));
        }

        // playbook.conf sits at the top of the archive, or inside its one top folder.
        private static string FindRoot(string dir)
        {
            if (File.Exists(Path.Combine(dir, "playbook.conf"))) return dir;
            string[] subs = Directory.GetDirectories(dir);
            if (subs.Length == 1 && File.Exists(Path.Combine(subs[0], "playbook.conf"))) return subs[0];
            return null;
        }

        private static XmlDocument ReadConf(string root)
        {
            string file = Path.Combine(root, "playbook.conf");
            if (!File.Exists(file)) throw new PlaybookException("This folder holds no playbook.conf, so it is not a playbook: " + root);
            var doc = new XmlDocument();
            try { doc.Load(file); }
            catch (XmlException e) { throw new PlaybookException("playbook.conf can't be read: " + e.Message); }
            if (doc.DocumentElement == null) throw new PlaybookException("playbook.conf is empty.");
            return doc;
        }
    }
}
