/*
 * Turns a plan step into a one-line readable description and a weight for the progress bar. Text
 * switches on the step's tag, ignoring case, and reads its parameters through V with per-field
 * defaults. It translates codes through the name tables and adds a user-scope note to HKCU
 * registry paths. Weight gives status steps 0, uses an explicit non-negative weight parameter when
 * one is present, and otherwise takes the per-tag table value or 1.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PlaybookWizard.Core.Yaml;

namespace PlaybookWizard.Core.Plan
{
    public static class StepInfo
    {
        /// <summary>
        /// Unknown runas values are shown as they are, lowercased.
        /// </summary>
        private static readonly Dictionary<string, string> RunAsNames = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) {
            { "trustedinstaller", "TrustedInstaller" }, { "system", "SYSTEM" },
            { "currentuser", "the signed-in user" }, { "currentuserelevated", "the signed-in user (admin)" } };
        /// <summary>
        /// Keys are service startup codes as text; codes not listed here are shown as "startup N"
        /// by Text.
        /// </summary>
        private static readonly Dictionary<string, string> StartupNames = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) {
            { "0", "Boot" }, { "1", "System" }, { "2", "Automatic" }, { "3", "Manual" }, { "4", "Disabled" } };
        /// <summary>
        /// Lookup returns "" for a scope missing from this table.
        /// </summary>
        private static readonly Dictionary<string, string> ScopeNames = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) {
            { "allusers", "all users" }, { "currentuser", "the signed-in user" }, { "activeusers", "signed-in users" }, { "defaultusers", "new users" } };

        /// <summary>
        /// Only the first character is uppercased, so "start" becomes "Start" and "deletefolder"
        /// becomes "Deletefolder".
        /// </summary>
        public static string Cap(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        private static string V(PlanStep s, string key, string def)
        {
            return YamlValues.GetV(s.P, key, def);
        }

        private static string Lookup(Dictionary<string, string> d, string key)
        {
            string v;
            return d.TryGetValue(key, out v) ? v : "";
        }

        public static string RunAsName(PlanStep step)
        {
            // With no runas given, the lowercased default maps to "TrustedInstaller".
            string r = V(step, "runas", "trustedInstaller").ToLowerInvariant();
            string v;
            return RunAsNames.TryGetValue(r, out v) ? v : r;
        }

        public static string Text(PlanStep step)
        {
            // The operation is lowercased so that the comparisons below can use lowercase
            // literals.
            string op = V(step, "operation", "").ToLowerInvariant();
            // The tag is lowercased so that any casing in the playbook reaches the same case.
            switch (step.Tag.ToLowerInvariant())
            {
                case "registryvalue":
                {
                    string path = V(step, "path", ""), name = V(step, "value", "(Default)"),
                        where = op == "delete" ? "Delete registry value " + name + " in " + path
                            : "Set " + path + " > " + name + " = " + V(step, "data", "") + " (" + V(step, "type", "?") + ")";
                    // Only HKCU paths get a scope. With none given, allUsers applies, so
                    // "HKCU\Software\X" ends with " for all users".
                    if (HkcuRx.IsMatch(path)) where += " for " + Lookup(ScopeNames, V(step, "scope", "allUsers").ToLowerInvariant());
                    return where;
                }
                case "registrykey":
                {
                    string path = V(step, "path", ""),
                        where = op == "add" ? "Create registry key " + path : "Delete registry key " + path;
                    if (HkcuRx.IsMatch(path)) where += " for " + Lookup(ScopeNames, V(step, "scope", "allUsers").ToLowerInvariant());
                    return where;
                }
                case "file":
                    return "Delete " + V(step, "path", "") + " (closing programs that lock it)";
                case "service":
                {
                    string name = V(step, "name", "");
                    if (op == "change")
                    {
                        string st = V(step, "startup", "");
                        // For example, startup "4" reads "Disabled", while "5" falls back to
                        // "startup 5".
                        string n = Lookup(StartupNames, st);
                        return "Set service " + name + " to " + (n.Length > 0 ? n : "startup " + st);
                    }
                    // With no operation, the step is described as deleting the service; the same
                    // default applies to scheduled tasks below.
                    if (op.Length == 0) op = "delete";
                    return Cap(op) + " service " + name;
                }
                case "scheduledtask":
                {
                    if (op.Length == 0) op = "delete";
                    // A deletefolder operation gets its own wording; other operations are shown
                    // capitalised, such as "Enable scheduled task".
                    return op == "deletefolder" ? "Delete scheduled task folder " + V(step, "path", "")
                        : Cap(op) + " scheduled task " + V(step, "path", "");
                }
                case "appx":
                {
                    if (op == "clearcache") return "Clear app data for " + V(step, "name", "");
                    // Only a value of "true", in any casing, counts as unregistering.
                    string verb = string.Equals(V(step, "unregister", "false"), "true", System.StringComparison.OrdinalIgnoreCase)
                        ? "Unregister" : "Remove";
                    return verb + " app " + V(step, "name", "") + " (" + V(step, "type", "family") + ")";
                }
                case "cmd":
                    return "Run command as " + RunAsName(step) + ": " + V(step, "command", "");
                case "powershell":
                    return "Run PowerShell as " + RunAsName(step) + ": " + V(step, "command", "");
                case "run":
                    // Trim drops the gap left by empty args, so exe "setup.exe" with no args reads
                    // "Run setup.exe as ...".
                    return ("Run " + V(step, "exe", "") + " " + V(step, "args", "")).Trim() + " as " + RunAsName(step);
                case "taskkill":
                    return "Close process " + V(step, "name", "");
                case "systempackage":
                    return "Remove Windows component " + V(step, "name", "");
                case "download":
                    // The url parameter is used when present; otherwise the git parameter is
                    // shown.
                    return "Download " + V(step, "url", V(step, "git", "")) + " to " + V(step, "destination", "");
                case "software":
                    return "Install " + V(step, "name", "") + " from " + V(step, "source", "Chocolatey");
                case "writestatus":
                case "status":
                    return "Status: " + V(step, "status", "");
                default:
                    // An unknown tag produces text starting with "!" and the tag as written.
                    return "!" + step.Tag + " (LORVITOR Wizard does not know this step yet)";
            }
        }

        /// <summary>How much space of the bar one step is worth; weight="" overrides it.</summary>
        private static readonly Dictionary<string, int> AmeWeights = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase) {
            { "registryValue", 1 }, { "registryKey", 1 }, { "file", 2 }, { "service", 4 }, { "scheduledTask", 1 },
            { "taskKill", 2 }, { "appx", 30 }, { "systemPackage", 15 }, { "cmd", 1 }, { "powerShell", 1 },
            { "run", 5 }, { "download", 150 }, { "software", 50 } };
        /// <summary>
        /// Matches only when the hive name is followed by a backslash, so a bare "HKCU" gets no
        /// scope note.
        /// </summary>
        private static readonly Regex HkcuRx = new Regex(@"^(HKCU|HKEY_CURRENT_USER)\\",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static int Weight(PlanStep step)
        {
            // Status steps weigh 0 even when they set an explicit weight, because this check comes
            // first.
            if (Core.Plan.PlanBuilder.Is(step.Tag, "status") || Core.Plan.PlanBuilder.Is(step.Tag, "writeStatus")) return 0;
            int w;
            // A negative or non-numeric weight is ignored, while "0" is accepted.
            if (int.TryParse(V(step, "weight", ""), out w) && w >= 0) return w;
            int d;
            // The table ignores case, so "appx" weighs 30; tags that are not listed weigh 1.
            return AmeWeights.TryGetValue(step.Tag, out d) ? d : 1;
        }
    }
}
