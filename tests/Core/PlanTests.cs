/*
 * Tests for building a playbook's step plan from the YAML under data/plan, and for the rules that
 * decide which steps a run keeps. Builder opens that fixture folder again for each call, and Up
 * builds the UpgradeInfo that RunContext carries, or null when no old version is given. Build's
 * output is fed to SkipRules.Reason, where an empty string means the step is kept. StepInfo
 * supplies each step's text and weight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PlaybookWizard.Core.Plan;
using PlaybookWizard.Core.Playbooks;
using PlaybookWizard.Core.Yaml;
using Xunit;

namespace PlaybookWizard.Tests.Core
{
    public class PlanTests
    {
        private static PlanBuilder Builder()
        {
            return new PlanBuilder(Playbook.OpenFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "plan")));
        }

        private static UpgradeInfo Up(string old, string now)
        {
            // The earlier run offered x and y and picked only y, which the previousOption rows are
            // tested against.
            var from = new AppliedPlaybook { Available = new[] { "x", "y" }, Selected = new[] { "y" } };
            return old == null ? null : new UpgradeInfo { From = from, Old = Upgrades.ParseVersion(old), New = Upgrades.ParseVersion(now), NewText = now };
        }

        [Fact]
        public void BuildFollowsIncludesAndWarnsInsteadOfThrowing()
        {
            PlanBuilder b = Builder();
            List<PlanStep> plan = b.Build();
            // Build flattens includes in file order; a broken include is warned about and dropped,
            // and the build goes on.
            Assert.Equal("writeStatus registryValue appx cmd file service", string.Join(" ", plan.Select(s => s.Tag)));
            PlanStep cmd = plan[3];
            Assert.Equal(Path.Combine("Configuration", "tasks", "upgrade.yml") + ":2", cmd.Rel + ":" + cmd.Line);
            // The option include first, then the builds include, then the step's own map.
            Assert.Equal(new[] { "privacy", "", "" }, cmd.Conds.Select(c => c.Text("option")));
            Assert.True(cmd.Conds[1].Has("builds") && cmd.Conds[2].Has("onUpgrade"));
            // The three warnings come in the order they were met.
            Assert.Equal(3, b.Warnings.Count);
            Assert.Contains("include cycle", b.Warnings[0]);
            Assert.Contains("missing.yml was not found", b.Warnings[1]);
            Assert.Contains("main.yml: an item is not a tagged map", b.Warnings[2]);
        }

        // What ApplyList.Build keeps: the steps SkipRules lets through, with their texts and weights.
        [Theory]
        [InlineData("", 22000, "X64", null, "writeStatus registryValue service", 5)]
        [InlineData("privacy", 22621, "X64", null, "writeStatus registryValue appx service", 8)]
        [InlineData("privacy", 22631, "Arm64", null, "writeStatus registryValue appx file", 6)]
        [InlineData("Privacy", 22631, "X64", "1.1", "writeStatus registryValue appx cmd file service", 11)]
        [InlineData("privacy", 22631, "X64", "1.2", "writeStatus registryValue appx file service", 10)]
        public void PlanKeepsTheStepsThatFit(string picked, int build, string arch, string old, string tags, int weight)
        {
            // Up gives null when old is null, so those rows are a fresh apply; only the row
            // upgrading from 1.1 to 1.2 keeps the cmd step, and from 1.2 to 1.2 it is dropped.
            var ctx = new RunContext { Build = build, Arch = arch, Upgrade = Up(old, "1.2"), Builtin = new[] { "defender-on" } };
            // The "Privacy" row keeps appx just as "privacy" does, so picked names match without
            // regard to case.
            foreach (string p in picked.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) ctx.Picked.Add(p);
            List<PlanStep> kept = Builder().Build().Where(s => SkipRules.Reason(s, ctx).Length == 0).ToList();
            Assert.Equal(tags, string.Join(" ", kept.Select(s => s.Tag)));
            // The weight is the sum of StepInfo.Weight over the kept steps, e.g. 5 for the three
            // steps of the first row.
            Assert.Equal(weight, kept.Sum(StepInfo.Weight));
        }

        [Fact]
        public void SkipReasonsAndTextsNameTheStep()
        {
            List<PlanStep> plan = Builder().Build();
            var ctx = new RunContext { Build = 22621, Arch = "Arm64" };
            ctx.Picked.Add("privacy");
            // Reason gives the key of the condition that failed with its specs; plan[3] is the cmd
            // step, whose builds include rules out 22621.
            Assert.Equal("builds: >=22000, !22621", SkipRules.Reason(plan[3], ctx));
            // plan[5] is the service step, ruled out on Arm64.
            Assert.Equal("cpuArch: !arm64", SkipRules.Reason(plan[5], ctx));
            Assert.Equal("Set service DiagTrack to Disabled", StepInfo.Text(plan[5]));
            Assert.Equal("Remove app Microsoft.BingNews (family)", StepInfo.Text(plan[2]));
            Assert.Equal("Set HKLM\\SOFTWARE\\T > A = 1 (REG_DWORD)", StepInfo.Text(plan[1]));
            ctx.Build = 22631;
            // Once the build fits, the same step falls to its onUpgrade condition, since the
            // context has no Upgrade.
            Assert.Equal("only when upgrading", SkipRules.Reason(plan[3], ctx));
        }

        [Theory]
        [InlineData("22621", 22621, 5, true)]
        [InlineData(">=22000", 21999, 0, false)]
        [InlineData("<22000", 19045, 0, true)]
        [InlineData("!22621", 22621, 0, false)]
        [InlineData(">22621.1000", 22621, 1500, true)]
        [InlineData("<=22621.1702", 22621, 1703, false)]
        [InlineData("!junk", 22621, 0, false)]
        public void BuildSpecs(string spec, int build, int ubr, bool fits)
        {
            // A part after the dot is compared with Ubr, so build 22621 with Ubr 1500 passes
            // >22621.1000, while !junk fits nothing.
            Assert.Equal(fits, SkipRules.BuildMatches(spec, new RunContext { Build = build, Ubr = ubr }));
        }

        [Theory]
        [InlineData("x,!y", "x", true)]
        [InlineData("x,!y", "x,y", false)]
        [InlineData("!y", "", false)]
        [InlineData("z,q", "q", true)]
        [InlineData("", "x", false)]
        public void OptionLists(string items, string picked, bool fits)
        {
            var set = new HashSet<string>(picked.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            var list = items.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // The picks form a case-insensitive set with no builtins; a negated item that fails,
            // as !y with y picked, rules the list out even though x fits.
            Assert.Equal(fits, SkipRules.AmeList(list, o => Conditions.Test(o, set, new string[0])));
        }

        [Theory]
        [InlineData("{onUpgrade: 'true'}", null, null, false)]
        [InlineData("{onUpgrade: 'false'}", null, null, true)]
        [InlineData("{option: 'x'}", "1.1", "1.2", true)]
        [InlineData("{onUpgrade: 'true', onUpgradeVersions: ['<1.2']}", "1.1", "1.2", true)]
        [InlineData("{onUpgrade: 'false', onUpgradeVersions: ['<1.2']}", "1.1", "1.2", false)]
        [InlineData("{onUpgrade: 'true', onUpgradeVersions: ['>=1.0', '!1.1']}", "1.1", "1.2", false)]
        [InlineData("{onUpgrade: 'true', previousOption: 'x'}", "1.1", "1.2", false)]
        [InlineData("{onUpgrade: 'true', option: 'z'}", "1.1", "1.2", true)]
        [InlineData("{onUpgrade: 'true', previousOption: 'ignore'}", "1.1", "1.2", true)]
        [InlineData("{onUpgrade: 'true'}", "1.2", "1.2", false)]
        [InlineData("{onUpgrade: 'false', option: 'x'}", "1.2", "1.2", true)]
        [InlineData("{onUpgrade: 'true', onUpgradeVersions: ['1.2']}", "1.2", "1.2", true)]
        public void UpgradeConditions(string cond, string old, string now, bool runs)
        {
            // With no upgrade, onUpgrade 'true' alone fails and 'false' passes; from 1.2 to 1.2,
            // onUpgrade 'true' fails unless onUpgradeVersions lists '1.2'.
            Assert.Equal(runs, Upgrades.IsApplicable(Up(old, now), new Condition((YamlMap)YamlReader.Parse(cond))));
        }
    }
}
