/*
 * Decides whether a plan step is skipped on this PC and gives the reason shown in the Log.
 * RunContext.ForThisPc gathers what a condition is tested against: the picked options, the
 * playbook's built-in conditions, the upgrade being run, and the OS build, UBR and architecture
 * read from the registry and runtime. SkipRules.Reason then goes through a step's conditions in
 * order and returns the first check that fails. AmeList and BuildMatches handle list and build
 * specs, where a leading "!" negates an item.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using PlaybookWizard.Core.Playbooks;

namespace PlaybookWizard.Core.Plan
{
    /// <summary>What a skip rule is tested against: the options and builds the playbook itself knows.</summary>
    public sealed class RunContext
    {
        /// <summary>
        /// The default is a case-insensitive set, but ForThisPc replaces it with the caller's
        /// collection as given.
        /// </summary>
        public ICollection<string> Picked { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public IReadOnlyCollection<string> Builtin { get; set; } = new string[0];
        /// <summary>
        /// Build and Ubr stay 0 when the registry key or its values are missing or unreadable, so a
        /// spec like "&gt;=19041" then fails.
        /// </summary>
        public int Build { get; set; }
        public int Ubr { get; set; }
        public string Arch { get; set; } = "";
        /// <summary>The old install this playbook is upgrading, or <c>null</c> for a clean install.</summary>
        public UpgradeInfo Upgrade { get; set; }

        /// <summary>The PC the tool is running on.</summary>
        public static RunContext ForThisPc(Playbook pb, ICollection<string> picked, UpgradeInfo upgrade)
        {
            // The playbook supplies the built-in conditions; the OS fields are filled in below.
            var ctx = new RunContext { Picked = picked, Builtin = pb.BuiltinConditions, Upgrade = upgrade };
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (k != null)
                {
                    // int.TryParse leaves 0 on failure, and a missing value converts to an empty
                    // string, which also gives 0.
                    int bldBuild;
                    int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber"),
                        System.Globalization.CultureInfo.InvariantCulture), out bldBuild);
                    ctx.Build = bldBuild;
                    object ubr = k.GetValue("UBR");
                    // UBR is only taken when the registry returns it as an int; any other type
                    // leaves 0.
                    ctx.Ubr = ubr is int ? (int)ubr : 0;
                }
            }
            // The enum name, such as "X64" or "Arm64", is what cpuArch specs are compared against,
            // ignoring case.
            ctx.Arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
            return ctx;
        }
    }

    public static class SkipRules
    {
        /// <summary>Why a step did not run right now, or "" when it ran. This is what the Log says next to each SKIPPED step.</summary>
        public static string Reason(PlanStep step, RunContext ctx)
        {
            // Each condition is tested in turn, and the first failing check ends the loop; a step
            // with no conditions returns "".
            foreach (Condition c in step.Conds)
            {
                // The upgrade check comes first, and its wording depends on whether this run is an
                // upgrade at all.
                if (!Upgrades.IsApplicable(ctx.Upgrade, c))
                    return ctx.Upgrade != null ? "not for this upgrade" : "only when upgrading";
                if (c.Has("option") && !Conditions.Test(c.Text("option"), ctx.Picked, ctx.Builtin))
                    return "option: " + c.Text("option");
                if (c.Has("options"))
                {
                    bool fits = AmeList(Yaml.YamlValues.Items(c["options"]),
                        o => Conditions.Test(o, ctx.Picked, ctx.Builtin));
                    if (!fits)
                        return "options: " + string.Join(", ", Yaml.YamlValues.Items(c["options"]));
                }
                if (c.Has("builds"))
                {
                    bool fits = AmeList(Yaml.YamlValues.Items(c["builds"]), b => BuildMatches(b, ctx));
                    if (!fits)
                        return "builds: " + string.Join(", ", Yaml.YamlValues.Items(c["builds"]));
                }
                if (c.Has("cpuArch"))
                {
                    string spec = c.Text("cpuArch").Trim();
                    // Only one leading "!" counts as negation, but all of them are stripped before
                    // comparing. For example, "!X64" on an X64 PC gives negated=true and
                    // same=true, so the step is skipped.
                    bool negated = spec.StartsWith("!", StringComparison.Ordinal);
                    bool same = string.Equals(spec.TrimStart('!'), ctx.Arch, StringComparison.OrdinalIgnoreCase);
                    if (same == negated)
                        return "cpuArch: " + c.Text("cpuArch");
                }
                // With iso or oobe set to "only", the step is always skipped here with the
                // matching reason.
                if (c.Has("iso") && string.Equals(c.Text("iso"), "only", StringComparison.OrdinalIgnoreCase))
                    return "only when building an ISO";
                if (c.Has("oobe") && string.Equals(c.Text("oobe"), "only", StringComparison.OrdinalIgnoreCase))
                    return "only during Windows setup (OOBE)";
            }
            return "";
        }

        /// <summary>Lists of usual conditions: at least one positive has to match, and no negative may fail.</summary>
        public static bool AmeList(List<string> items, Func<string, bool> test)
        {
            // The test gets each item with its "!" still attached, so it must handle the negation
            // itself, as BuildMatches and the option test do.
            bool anyPositive = false;
            foreach (string o in items)
                if (!o.StartsWith("!", StringComparison.Ordinal) && test(o)) { anyPositive = true; break; }
            // An empty list, or one made only of negated items, never fits.
            if (!anyPositive) return false;
            foreach (string o in items)
                if (o.StartsWith("!", StringComparison.Ordinal) && !test(o)) return false;
            return true;
        }

        /// <summary>
        /// A spec with a dot is compared against the running build and its UBR as <c>build.ubr</c>,
        /// otherwise against the build number alone.
        /// </summary>
        public static bool BuildMatches(string spec, RunContext ctx)
        {
            // A spec made of only "!" and a number is negated after parsing. A number that cannot
            // be parsed returns false whether or not it was negated.
            string s = spec.Trim();
            bool reverse = false;
            if (s.StartsWith("!", StringComparison.Ordinal)) { s = s.TrimStart('!'); reverse = true; }
            decimal value = ctx.Build;
            // With a dot, the value becomes build.ubr as a decimal. For example, build 22631 with
            // UBR 3447 gives 22631.3447, so "<22631.4000" fits.
            if (s.Contains(".")) value = decimal.Parse(ctx.Build + "." + ctx.Ubr + "", System.Globalization.CultureInfo.InvariantCulture);
            string compare = "";
            // Two-character operators are tried first, so ">=" is not read as ">" followed by
            // "=5".
            foreach (string op in new[] { ">=", "<=", ">", "<" })
                if (s.StartsWith(op, StringComparison.Ordinal)) { compare = op; s = s.Substring(op.Length); break; }
            decimal wanted;
            if (!decimal.TryParse(s.Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out wanted))
                return false;
            // With no operator, the spec must equal the value exactly.
            bool fits = compare == ">=" ? value >= wanted : compare == "<=" ? value <= wanted
                      : compare == ">" ? value > wanted : compare == "<" ? value < wanted : value == wanted;
            return reverse ? !fits : fits;
        }
    }
}
