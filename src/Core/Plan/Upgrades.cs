/*
 * Works out whether this run upgrades an earlier install of the same playbook, and which steps
 * apply when it does. ReadApplied gathers previous installs from a registry subtree and from
 * playbook.conf files in folders under common application data. FindFrom matches the new
 * playbook's conf against that list by unique id, or else by name and username, then parses both
 * versions and checks UpgradableFrom. The resulting UpgradeInfo is what IsApplicable tests each
 * step condition against, as SkipRules.Reason does. Versions are three-part int arrays compared
 * part by part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using PlaybookWizard.Core.Playbooks;
using PlaybookWizard.Core.Yaml;

namespace PlaybookWizard.Core.Plan
{
    /// <summary>One playbook the machine already ran, as the registry or a leftover folder records it.</summary>
    public sealed class AppliedPlaybook
    {
        /// <summary>
        /// Only registry entries get an id; folder entries leave it null, so they can only match by
        /// name and username.
        /// </summary>
        public Guid? UniqueId;
        public string Name = "";
        public string Username = "";
        public string Version = "";
        /// <summary>
        /// Folder entries keep these empty, so a previousOption check treats their options as never
        /// offered.
        /// </summary>
        public string[] Available = new string[0];
        public string[] Selected = new string[0];
    }

    /// <summary>The old install an upgrading run is replacing.</summary>
    public sealed class UpgradeInfo
    {
        public AppliedPlaybook From;
        /// <summary>
        /// Old and New are three-part arrays from ParseVersion; NewText is the raw new Version
        /// text, which is looked up in onUpgradeVersions.
        /// </summary>
        public int[] Old;
        public int[] New;
        public string NewText = "";
    }

    public static class Upgrades
    {
        /// <summary>
        /// Missing parts become 0: "1.2" gives {1,2,0} and "1.2.3 beta" gives {1,2,3}. More than
        /// three parts, or any part that is not an integer such as "1.x" or "1..2", gives null.
        /// </summary>
        public static int[] ParseVersion(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim();
            // only the part before the first space is the version number
            int sp = s.IndexOf(' ');
            if (sp >= 0) s = s.Substring(0, sp);
            int[] v = new int[3];
            string[] parts = s.Split('.');
            if (parts.Length > 3) return null;
            for (int i = 0; i < parts.Length; i++)
            {
                int n;
                if (!int.TryParse(parts[i], out n)) return null;
                v[i] = n;
            }
            return v;
        }

        /// <summary>
        /// Both arrays must be non-null with at least three elements, which ParseVersion guarantees
        /// whenever it does not return null.
        /// </summary>
        public static int Compare(int[] a, int[] b)
        {
            for (int i = 0; i < 3; i++)
            {
                if (a[i] < b[i]) return -1;
                if (a[i] > b[i]) return 1;
            }
            return 0;
        }

        public static List<AppliedPlaybook> ReadApplied()
        {
            var list = new List<AppliedPlaybook>();
            // the machine-wide registry record
            using (RegistryKey applied = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\AME\Playbooks\Applied"))
            {
                if (applied != null)
                    foreach (string name in applied.GetSubKeyNames())
                    {
                        Guid id;
                        // Subkeys whose names are not GUIDs, with or without braces, are skipped.
                        if (!Guid.TryParse(name.Trim('{', '}'), out id)) continue;
                        using (RegistryKey k = applied.OpenSubKey(name))
                        {
                            if (k == null) continue;
                            // The option lists are kept only when stored as multi-string values;
                            // anything else leaves them empty.
                            list.Add(new AppliedPlaybook
                            {
                                UniqueId = id,
                                Name = Convert.ToString(k.GetValue("Name")) ?? "",
                                Username = Convert.ToString(k.GetValue("Username")) ?? "",
                                Version = Convert.ToString(k.GetValue("Version")) ?? "",
                                Available = k.GetValue("AvailableOptions") as string[] ?? new string[0],
                                Selected = k.GetValue("SelectedOptions") as string[] ?? new string[0]
                            });
                        }
                    }
            }
            // Leftovers: every playbook folder, in reverse name order.
            string parent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"AME\AppliedPlaybooks");
            if (Directory.Exists(parent))
            {
                // Registry entries come first, then folders in descending name order. FindFrom
                // keeps the first name and username match, so this order decides which entry wins.
                string[] dirs = Directory.GetDirectories(parent);
                Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
                Array.Reverse(dirs);
                foreach (string d in dirs)
                {
                    string f = Path.Combine(d, "playbook.conf");
                    if (!File.Exists(f)) continue;
                    // A malformed playbook.conf is skipped silently, while other exceptions, such
                    // as I/O errors, propagate.
                    try
                    {
                        // With no resolver, no external resources are fetched while loading.
                        var doc = new System.Xml.XmlDocument { XmlResolver = null };
                        doc.Load(f);
                        var conf = doc.DocumentElement;
                        list.Add(new AppliedPlaybook
                        {
                            Name = Playbook.ChildText(conf, "Name"),
                            Username = Playbook.ChildText(conf, "Username"),
                            Version = Playbook.ChildText(conf, "Version")
                        });
                    }
                    catch (System.Xml.XmlException) { }
                }
            }
            return list;
        }

        public static UpgradeInfo FindFrom(System.Xml.XmlElement conf, IEnumerable<AppliedPlaybook> applied)
        {
            Guid uid;
            // The UniqueId is accepted with or without braces.
            bool hasUid = Guid.TryParse(Playbook.ChildText(conf, "UniqueId").Trim('{', '}'), out uid);
            string name = Playbook.ChildText(conf, "Name");
            string user = Playbook.ChildText(conf, "Username");
            AppliedPlaybook from = null;
            foreach (AppliedPlaybook a in applied)
            {
                // An id match ends the search at once. The first name and username match, ignoring
                // case, is only kept as a fallback while the loop keeps looking for an id.
                if (hasUid && a.UniqueId.HasValue && a.UniqueId.Value == uid) { from = a; break; }
                if (from == null && Eq(a.Name, name) && Eq(a.Username, user)) from = a;
            }
            if (from == null) return null;
            int[] oldV = ParseVersion(from.Version), newV = ParseVersion(Playbook.ChildText(conf, "Version"));
            // If either version cannot be parsed, the run is treated as a clean install.
            if (oldV == null || newV == null) return null;
            // UpgradableFrom only matters when the installed version is newer than this one.
            bool allowed = false;
            foreach (System.Xml.XmlElement v in Playbook.Elements(conf.SelectSingleNode("UpgradableFrom"), null))
            {
                string spec = v.InnerText.Trim();
                if (Eq(spec, "any")) { allowed = true; break; }
                // A range such as "1.0-2.0" includes both ends, so an installed 2.0.0 is allowed.
                if (spec.Contains("-"))
                {
                    string[] r = spec.Split('-');
                    int[] lo = ParseVersion(r[0]), hi = ParseVersion(r[1]);
                    if (lo == null || hi == null || Compare(oldV, lo) < 0 || Compare(oldV, hi) > 0) continue;
                    allowed = true; break;
                }
                int[] single = ParseVersion(spec);
                if (single != null && Compare(single, oldV) == 0) { allowed = true; break; }
            }
            // Upgrades to the same or a newer version are always accepted. A downgrade, such as
            // installed 2.0.0 to new 1.5.0, needs an UpgradableFrom match.
            if (!allowed && Compare(oldV, newV) > 0) return null;
            return new UpgradeInfo { From = from, Old = oldV, New = newV, NewText = Playbook.ChildText(conf, "Version") };
        }

        /// <summary>A version= condition is a comparison, not always an equality.</summary>
        public static bool VersionMatches(int[] old, string spec)
        {
            string s = spec.Trim();
            bool neg = s.StartsWith("!", StringComparison.Ordinal);
            s = s.TrimStart('!');
            string cmp = "";
            foreach (string op in new[] { ">=", "<=", ">", "<" })
                if (s.StartsWith(op, StringComparison.Ordinal)) { cmp = op; s = s.Substring(op.Length); break; }
            // An unparsable version returns false, even when the spec is negated. For example,
            // "<1.2" with old {1,1,5} compares -1 and fits.
            int[] wanted = ParseVersion(s);
            if (wanted == null) return false;
            int c = Compare(old, wanted);
            bool fits = cmp == ">=" ? c >= 0 : cmp == "<=" ? c <= 0 : cmp == ">" ? c > 0 : cmp == "<" ? c < 0 : c == 0;
            return neg ? !fits : fits;
        }

        /// <summary>
        /// Whether a step's onUpgrade, onUpgradeVersions and previousOption conditions let it run for this upgrade,
        /// or for a clean install when <paramref name="up"/> is <c>null</c>.
        /// </summary>
        public static bool IsApplicable(UpgradeInfo up, Core.Plan.Condition c)
        {
            // Only the text "true", in any casing, means true; any other onUpgrade value means
            // false.
            bool? want = null;
            if (c.Has("onUpgrade"))
                want = c.Text("onUpgrade").ToLowerInvariant() == "true";
            // On a clean install, a step runs unless it says onUpgrade=true.
            if (up == null) return want != true;
            bool item = true;
            bool? want2 = null;
            List<string> versions = c.Has("onUpgradeVersions") ? YamlValues.Items(c["onUpgradeVersions"]) : new List<string>();
            // The old version fits when at least one plain item matches and no negated item fails,
            // the same rule AmeList uses.
            if (versions.Count > 0)
            {
                bool pos = false, neg = true;
                foreach (string v in versions)
                    if (!v.StartsWith("!", StringComparison.Ordinal) && VersionMatches(up.Old, v)) { pos = true; break; }
                foreach (string v in versions)
                    if (v.StartsWith("!", StringComparison.Ordinal) && !VersionMatches(up.Old, v)) { neg = false; break; }
                want2 = pos && neg;
                item = want2.Value;
            }
            // Without onUpgrade, the step runs on every upgrade, whatever onUpgradeVersions says.
            if (!want.HasValue) return true;
            // previousOption only counts when the previous install offered the option; then it has to have been selected
            string opt = null;
            if (c.Has("previousOption")) opt = c.Text("previousOption");
            else if (c.Has("option")) opt = c.Text("option");
            // The option check only runs when the version check passed. It passes when set to
            // "ignore", when the old install did not offer the option, or when the option was
            // selected there.
            if (item && !string.IsNullOrEmpty(opt))
                item = Eq(opt.Trim(), "ignore") || !ContainsCi(up.From.Available, opt) || ContainsCi(up.From.Selected, opt);
            // NewText is compared as text, so a list entry "1.2" does not match a NewText of
            // "1.2.0".
            if (Compare(up.Old, up.New) == 0 && (!want2.HasValue || !ContainsCi(versions, up.NewText)))
                // same version, and the step does not list exactly this version
                return !want.Value && !item;
            // onUpgrade=true runs when everything above fits, and onUpgrade=false runs when it
            // does not. For example, going from 1.0.0 to 2.0.0 with onUpgrade=true and
            // onUpgradeVersions "<2.0", the step runs.
            return want.Value ? item : !item;
        }

        /// <summary>
        /// Comparison is ordinal and ignores case.
        /// </summary>
        private static bool Eq(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        private static bool ContainsCi(IEnumerable<string> list, string s)
        {
            foreach (string x in list) if (Eq(x, s)) return true;
            return false;
        }
    }
}
