/*
 * Tests for the requirement checks run before a playbook is applied. Facts implements IReqFacts
 * with every answer fixed the good way or the bad way, or made to throw. That lets ReqChecks.Run
 * be driven by name through passed, failed and unknown states. Listed reads requirement names from
 * the Playbook XML, and Tally folds results and an ignore set into whether to prepare, whether
 * Defender is involved and how many failures count.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PlaybookWizard.Core.Requirements;
using Xunit;

namespace PlaybookWizard.Tests.Core
{
    public class RequirementsTests
    {
        // Every fact set the good way, or every one the bad way; each check reads only its own.
        sealed class Facts : IReqFacts
        {
            public bool Good = true;
            public bool Throw;
            /// <summary>
            /// Throw is checked before Good, so that one flag turns every fact into a read failure.
            /// </summary>
            T Read<T>(T good, T bad) { if (Throw) throw new InvalidOperationException("no WMI"); return Good ? good : bad; }
            public bool Elevated() { return Read(true, false); }
            public bool Online() { return Read(true, false); }
            public bool OnBattery() { return Read(false, true); }
            public bool RestartPending() { return Read(false, true); }
            public bool DefenderOn() { return Read(false, true); }
            /// <summary>
            /// The bad account is a Microsoft account with a fixed password date, which shows up in
            /// the LocalAccount failure text.
            /// </summary>
            public AccountInfo Account() { return Read(new AccountInfo(), new AccountInfo { MicrosoftAccount = true, PasswordLastSet = new DateTime(2021, 3, 4) }); }
        }

        [Theory]
        [InlineData("Internet")]
        [InlineData("administrator")]
        [InlineData("PluggedIn")]
        [InlineData("NoPendingRestart")]
        [InlineData("DefenderOff")]
        [InlineData("LocalAccount")]
        public void EachCheckPassesAndFailsOnItsFact(string name)
        {
            ReqResult pass = ReqChecks.Run(name, new Facts());
            // Run reports the name it was asked for, and a pass and a fail must read differently.
            ReqResult fail = ReqChecks.Run(name, new Facts { Good = false });
            Assert.Equal(ReqState.Passed, pass.State);
            Assert.Equal(ReqState.Failed, fail.State);
            Assert.NotEqual(pass.Text, fail.Text);
            Assert.Equal(name, fail.Name);
        }

        [Fact]
        public void UnreadableFactsAndUnknownNamesAreUnknown()
        {
            ReqResult r = ReqChecks.Run("Internet", new Facts { Throw = true });
            Assert.Equal(ReqState.Unknown, r.State);
            // An exception while reading a fact becomes an Unknown result with the message in
            // Detail; an unknown check name is Unknown as well.
            Assert.Equal("no WMI", r.Detail);
            Assert.Equal(ReqState.Unknown, ReqChecks.Run("Moon", new Facts()).State);
            Assert.Contains("2021-03-04", ReqChecks.Run("LocalAccount", new Facts { Good = false }).Text);
        }

        [Fact]
        public void ConfListsTheRequirements()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<Playbook><Requirements><Requirement>Internet</Requirement><Requirement> </Requirement><Requirement>DefenderOff</Requirement></Requirements></Playbook>");
            // A Requirement holding only whitespace is left out, and the order of the rest is
            // kept.
            Assert.Equal(new[] { "Internet", "DefenderOff" }, ReqChecks.Listed(doc.DocumentElement));
        }

        static ReqTally TallyOf(string ignored, params string[] failed)
        {
            // Every tally starts with a passed Internet and a PluggedIn left at its default State,
            // then adds the named failures.
            var results = new List<ReqResult> { new ReqResult { Name = "Internet", State = ReqState.Passed }, new ReqResult { Name = "PluggedIn" } };
            foreach (string f in failed) results.Add(new ReqResult { Name = f, State = ReqState.Failed });
            // The ignore list is split on commas and matched without regard to case; an empty
            // string gives one empty name.
            return ReqChecks.Tally(results, new HashSet<string>(ignored.Split(','), StringComparer.OrdinalIgnoreCase));
        }

        [Fact]
        public void FailedDefenderLeadsToPreparingNotToAFailure()
        {
            ReqTally defender = TallyOf("", "DefenderOff");
            // A failed DefenderOff asks for preparing and sets Defender, but counts as no failure.
            Assert.True(defender.Prepare && defender.Defender);
            Assert.Equal(0, defender.Fails);

            ReqTally restart = TallyOf("", "NoPendingRestart", "Administrator");
            Assert.True(restart.Prepare);
            Assert.False(restart.Defender);
            // Of NoPendingRestart and Administrator, one failure is counted and preparing is still
            // asked for, without the Defender flag.
            Assert.Equal(1, restart.Fails);

            // Ignored failures, Unknown and passed checks hold nothing back.
            ReqTally ignored = TallyOf("defenderoff,Administrator", "DefenderOff", "Administrator");
            Assert.False(ignored.Prepare || ignored.Defender);
            Assert.Equal(0, ignored.Fails);
        }
    }
}
