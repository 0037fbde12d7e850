#if LORVITOR_UTIL
#else
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using PlaybookWizard.Core.Ui;

namespace PlaybookWizard.Core.Setup
{
    /// <summary>What the playbook put on the stick, for the OOBE: text, files, and the next run's choices.</summary>
    public sealed class OobeConfig
    {
        public string Playbook = "playbook";
        public string Name = "";
        public string Created = "";
        public bool Auto;
        public List<string> Options = new List<string>();
        public List<string> Apps = new List<string>();

        public string ToJson()
        {
            var d = new Dictionary<string, object>();
            d["Playbook"] = Playbook ?? "";
            d["Options"] = new List<string>(Options);
            d["Apps"] = new List<string>(Apps);
            d["Auto"] = Auto;
            d["Name"] = Name ?? "";
            d["Created"] = Created ?? "";
            return new JavaScriptSerializer().Serialize(d);
        }

        public static OobeConfig FromJson(string json)
        {
            object o;
            try { o = string.IsNullOrWhiteSpace(json) ? null : new JavaScriptSerializer().DeserializeObject(json); }
            catch (ArgumentException) { return null; } catch (InvalidOperationException) { return null; }
            var d = o as IDictionary<string, object>;
            if (d == null) return null;
            var c = new OobeConfig
            {
                Playbook = Text(d, "Playbook"),
                Name = Text(d, "Name"),
                Created = Text(d, "Created"),
                Auto = Core.Playbooks.ChoicesFile.Truthy(Get(d, "Auto"))
            };
            foreach (var v in List(Get(d, "Options"))) if (Core.Playbooks.ChoicesFile.Truthy(v)) c.Options.Add(Theme.ToText(v));
            foreach (var v in List(Get(d, "Apps"))) if (Core.Playbooks.ChoicesFile.Truthy(v)) c.Apps.Add(Theme.ToText(v));
            return c;
        }

        static object Get(IDictionary<string, object> d, string key)
        {
            foreach (var kv in d) if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }
        static string Text(IDictionary<string, object> d, string key)
        {
            return Theme.ToText(Get(d, key));
        }
        static IEnumerable<object> List(object v)
        {
            var a = v as object[];
            if (a != null) return a;
            if (v == null) return new object[0];
            return new[] { v };
        }
    }

    /// <summary>A winget download to fetch at build time instead of during OOBE.</summary>
    public sealed class Prefetch
    {
        public string Url = "";
        public string Destination = "";   // absolute path on the installed PC
    }

    /// <summary>
    /// Turns the wizard's picks into what goes on the new media: a copy of the wizard for the
    /// installed PC and a line in the Windows Setup scripts.
    /// </summary>
    public static class MediaPayload
    {
        static readonly Encoding Utf8 = new UTF8Encoding(false);
        static readonly Encoding Ascii = new ASCIIEncoding();

        public static string Summary(int driverCount, int appCount, int wifiCount, bool unattend)
        {
            var bits = new List<string> { "the playbook" };
            if (driverCount == 1) bits.Add("1 driver");
            else if (driverCount > 1) bits.Add(driverCount + " drivers");
            if (appCount == 1) bits.Add("1 app to install");
            else if (appCount > 1) bits.Add(appCount + " apps to install");
            if (wifiCount == 1) bits.Add("1 Wi-Fi network");
            else if (wifiCount > 1) bits.Add(wifiCount + " Wi-Fi networks");
            if (unattend) bits.Add("an answer file");
            var joined = bits.Count == 1 ? bits[0] : string.Join(", ", bits.GetRange(0, bits.Count - 1).ToArray()) + " and " + bits[bits.Count - 1];
            return "With " + joined + ".";
        }

        /// <summary>The last line of the media report: what remains once the wizard is done.</summary>
        public static string DoneText(string text, IList<string> failed, IList<string> notes)
        {
            var bits = new List<string> { text };
            int n = 0;
            foreach (var f in failed ?? new string[0]) if (!string.IsNullOrEmpty(f)) n++;
            if (n > 0) bits.Add(n + " download(s) could not be fetched now; the playbook downloads them during the run.");
            foreach (var note in notes ?? new string[0]) if (!string.IsNullOrEmpty(note)) bits.Add(note);
            return string.Join(Environment.NewLine, bits.ToArray());
        }

        /// <summary>A volume label the imaging tools accept for the generated installer.</summary>
        public static string IsoLabel(string label)
        {
            var l = Regex.Replace(string.IsNullOrEmpty(label) ? "WINDOWS" : label, "[^A-Za-z0-9_]", "_");
            return l.Length <= 32 ? l : l.Substring(0, 32);
        }

        /// <summary>
        /// The command for building a boot-capable ISO:
        /// BIOS and UEFI both get El Torito.
        /// </summary>
        public static string MkisofsArgs(string label, string outIso, string stage)
        {
            return string.Format("-iso-level 4 -l -R -UDF -D -volid \"{0}\" "
                + "-b boot/etfsboot.com -no-emul-boot -boot-load-size 8 -hide boot.catalog "
                + "-eltorito-alt-boot -eltorito-platform efi -no-emul-boot -b efi/microsoft/boot/efisys.bin "
                + "-o \"{1}\" \"{2}\"", IsoLabel(label), outIso, stage);
        }

        /// <summary>The last percentage mkisofs printed, for driving a progress line.</summary>
        public static double MkisofsPercent(string output)
        {
            var all = Regex.Matches(output ?? "", @"(\d+(?:\.\d+)?)% done");
            if (all.Count == 0) return -1;
            return double.Parse(all[all.Count - 1].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The name of the generated ISO, sitting next to the original.</summary>
        public static string NewIsoName(string isoPath, string pbTitle)
        {
            return Path.GetFileNameWithoutExtension(isoPath) + " (" + Regex.Replace(pbTitle ?? "", @"[^A-Za-z0-9 _\-]", "") + ").iso";
        }

        /// <summary>Prefetch destination to a path relative to the system drive, or null if it is off-limits.</summary>
        public static string PrefetchRel(string destination, string systemDrive, string usersDir)
        {
            if (string.IsNullOrEmpty(destination)) return null;
            string sysRoot = (systemDrive ?? "C:").TrimEnd('\\') + "\\";
            if (!destination.StartsWith(sysRoot, StringComparison.OrdinalIgnoreCase)) return null;
            if (!string.IsNullOrEmpty(usersDir) && destination.StartsWith(usersDir, StringComparison.OrdinalIgnoreCase)) return null;
            return destination.Substring(sysRoot.Length);
        }

        public static bool IsProgramFile(string fileName)
        {
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            return ext == ".exe" || ext == ".dll" || ext == ".config" || ext == ".json" || ext == ".txt";
        }

        public static int DriverCount(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return 0;
            try { return Directory.GetFiles(dir, "*.inf", SearchOption.AllDirectories).Length; }
            catch (IOException) { return 0; }
              catch (UnauthorizedAccessException) { return 0; }
        }

        /// <summary>
        /// Copies a directory tree word for word and clears the read-only bit the media's installer
        /// files carry, so a later copy or save never needs that dance again.
        /// </summary>
        public static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(to, d.Substring(from.TrimEnd('\\').Length + 1)));
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                if (string.Equals(Path.GetFileName(f), ".complete", StringComparison.OrdinalIgnoreCase)) continue;   // download marker
                string target = Path.Combine(to, f.Substring(from.TrimEnd('\\').Length + 1));
                File.Copy(f, target, true);
                File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
            }
        }

        /// <summary>
        /// Adds install lines to sources\$OEM$\$$\Setup\Scripts\SetupComplete.cmd, which Setup runs
        /// as its last step. The answer file may already copy a
        /// script of its own there from the same stick, so existing lines are kept.
        /// </summary>
        public static void AddSetupCompleteLines(string sourcesDir, string marker, string lines)
        {
            string dir = Path.Combine(sourcesDir, @"$OEM$\$$\Setup\Scripts");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "SetupComplete.cmd");
            string changed = SetupScripts.AppendOnce(File.Exists(path) ? File.ReadAllText(path) : "", marker, lines);
            if (changed != null) File.WriteAllText(path, changed, Ascii);
        }

        /// <summary>
        /// Puts a copy of the wizard, its tools, the playbook and the OOBE choices under
        /// sources\$OEM$\$1, fetches the downloads that can be fetched now, and wires the wizard's
        /// start after Windows Setup. Returns the downloads that could not be fetched.
        /// </summary>
        public static List<string> WriteOobe(string sourcesDir, string programDir, string playbookRoot,
            OobeConfig cfg, IEnumerable<Prefetch> downloads, string systemDrive, string usersDir,
            Action<string, string> download)
        {
            string oem = Path.Combine(sourcesDir, "$OEM$");
            string camera = Path.Combine(oem, @"$1");
            string root = Path.Combine(camera, "PlaybookWizard");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Directory.CreateDirectory(root);

            // The wizard's program files and tools, word for word, from this PC's copy
            foreach (string f in Directory.GetFiles(programDir)) if (IsProgramFile(f)) File.Copy(f, Path.Combine(root, Path.GetFileName(f)), true);
            string tools = Path.Combine(programDir, "tools");
            if (Directory.Exists(tools)) CopyTree(tools, Path.Combine(root, "tools"));
            CopyTree(playbookRoot, Path.Combine(root, cfg.Playbook));
            File.WriteAllText(Path.Combine(root, "oobe.json"), cfg.ToJson(), Utf8);

            // Downloads fetched now go straight to their place on the installed PC;
            // the ones that fail are left for the run.
            var failed = new List<string>();
            foreach (var d in downloads ?? new Prefetch[0])
            {
                string rel = PrefetchRel(d.Destination, systemDrive, usersDir);
                if (string.IsNullOrEmpty(d.Url) || rel == null) continue;
                string file = Path.Combine(camera, rel);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    download(d.Url, file);
                }
                catch (OutOfMemoryException) { throw; }
                  catch (Exception) { failed.Add(d.Url); }   // the build output reports these
            }

            // The scheduled task that opens the wizard after Windows Setup
            File.WriteAllText(Path.Combine(root, "oobe-task.xml"), SetupScripts.OobeTaskXml(), new UnicodeEncoding(false, true));
            AddSetupCompleteLines(sourcesDir, SetupScripts.OobeMarker, SetupScripts.OobeTaskLines());

            // The all-account Startup folder backs up the scheduled task for the first interactive sign-in
            string startup = Path.Combine(camera, @"ProgramData\Microsoft\Windows\Start Menu\Programs\StartUp");
            Directory.CreateDirectory(startup);
            File.WriteAllText(Path.Combine(startup, "PlaybookWizard-OOBE.cmd"), SetupScripts.StartupLauncher(), Ascii);

            // The copy script in sources\$OEM$: it copies the wizard to the system drive
            File.WriteAllText(Path.Combine(oem, "PlaybookWizard-Setup.cmd"), SetupScripts.MediaCopyScript(), Ascii);
            return failed;
        }

        /// <summary>
        /// Writes the media's answer file with the step that copies the wizard, and adds setup lines
        /// so the new Windows installs the playbook's drivers and configures its Wi-Fi.
        /// Returns what the wizard should tell the user about.
        /// </summary>
        public static List<string> AddExtras(string root, UnattendOptions unattend,
            int driverCount, bool noWuDrivers, int wifiCount)
        {
            var notes = new List<string>();
            string answer = Path.Combine(root, "autounattend.xml");
            string existing = File.Exists(answer) ? File.ReadAllText(answer) : "";
            bool custom = existing.Length > 0 && !existing.Contains("Made by Playbook Wizard");
            string built;
            if (unattend != null) built = AnswerFile.Build(unattend);
            else if (existing.Length > 0) built = existing;
            else built = AnswerFile.Build(new UnattendOptions());
            try { built = AnswerFile.AddCopyStep(built); }
            catch (Exception ex) when (ex is System.Xml.XmlException || ex is FormatException)
            {
                notes.Add("The answer file already on the media couldn't be read (" + ex.Message + "), so it was left as it is. With the newer Windows Setup the wizard may not start.");
                return notes;
            }
            if (custom)
            {
                File.Copy(answer, answer + ".bak", true);
                notes.Add(unattend != null
                    ? "The answer file that was already there is kept as autounattend.xml.bak."
                    : "Your answer file is kept; one step that copies the wizard was added to it (the original is autounattend.xml.bak).");
            }
            File.WriteAllText(answer, built, Utf8);

            string sources = Path.Combine(root, "sources");
            if (driverCount > 0) AddSetupCompleteLines(sources, SetupScripts.DriversMarker, SetupScripts.DriverLines());
            if (noWuDrivers) AddSetupCompleteLines(sources, SetupScripts.NoWuMarker, SetupScripts.NoWuDriverLines());
            if (wifiCount > 0) AddSetupCompleteLines(sources, SetupScripts.WifiMarker, SetupScripts.WifiLines());
            return notes;
        }
    }
}
#endif
