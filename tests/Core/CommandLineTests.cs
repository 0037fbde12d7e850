/*
 * Tests CommandLine.Errors, which checks command-line values against the opened playbook and
 * collects every problem, and CommandLine.ExitCode, which tells an unfinished run apart from a
 * finished one.
 */
using System.Collections.Generic;
using PlaybookWizard.Core.Ui;
using Xunit;

namespace PlaybookWizard.Tests.Core
{
    public class CommandLineTests
    {
        [Fact]
        public void ErrorsCollectEveryProblem()
        {
            var cli = new CliArgs { Choices = "missing.json", Apps = "Good.App, bad id", Options = "tweak,nope" };
            // "tweak" passes against "Tweak", so option names match whatever their case; errors
            // come in the order choices file, app id, then option.
            List<string> errs = CommandLine.Errors(cli, "pb.apbx", true, new[] { "Tweak" }, f => false, a => !a.Contains(" "));
            Assert.Equal(3, errs.Count);
            Assert.Contains("missing.json", errs[0]);
            Assert.Contains("\"bad id\"", errs[1]);
            Assert.Contains("\"nope\"", errs[2]);
            // When the playbook could not be opened, the first error says so.
            Assert.Contains("could not be opened", CommandLine.Errors(new CliArgs(), "x", false, new string[0], f => true, a => true)[0]);
        }

        [Theory]
        [InlineData(0, true, false, 0)]
        [InlineData(0, true, true, 2)]
        [InlineData(0, false, false, 2)]
        [InlineData(5, false, false, 5)]
        public void ExitCodeTellsAnUnfinishedRunApart(int code, bool done, bool halted, int expected)
        {
            // A nonzero code is kept; a zero code becomes 2 when the run did not finish or was
            // halted.
            Assert.Equal(expected, CommandLine.ExitCode(code, done, halted));
        }
    }
}
