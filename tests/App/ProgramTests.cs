/*
 * Tests Program.ReadArgs, which fills a CliArgs from the command line, returns the playbook path,
 * the theme and the OOBE flag through out arguments, and collects every error in a list instead of
 * stopping at the first.
 */
using System.Collections.Generic;
using PlaybookWizard.App;
using PlaybookWizard.Core.Ui;
using Xunit;

namespace PlaybookWizard.Tests.App
{
    public class ProgramTests
    {
        [Fact]
        public void ReadArgsSplitsTheCommandLine()
        {
            var cli = new CliArgs();
            string path, theme;
            bool oobe;
            // Switches match whatever their case, a value follows its switch, and the bare
            // arguments give the playbook and the .json theme.
            List<string> errors = Program.ReadArgs(new[] { @"D:\Vain.apbx", "-options", "a,b", "-Apps", "x.y", "-Auto", "-NoRestart", "dark.json", "-Oobe" },
                cli, out path, out theme, out oobe);
            Assert.Empty(errors);
            Assert.Equal(@"D:\Vain.apbx", path);
            Assert.Equal("dark.json", theme);
            // NoRestorePoint stays false because its switch is not given.
            Assert.True(oobe && cli.Auto && cli.NoRestart && !cli.NoRestorePoint);
            Assert.Equal("a,b", cli.Options);
            Assert.Equal("x.y", cli.Apps);
        }

        [Fact]
        public void EveryBadArgumentIsReportedTogether()
        {
            string path, theme;
            bool oobe;
            // A second playbook, -Choices without its file, and a switch nobody knows.
            List<string> errors = Program.ReadArgs(new[] { "a.apbx", "b.apbx", "-Choices", "-Auto", "-Fast" }, new CliArgs(), out path, out theme, out oobe);
            // -Choices counts as missing its file because the next argument is itself a switch;
            // errors come in the order of the arguments.
            Assert.Equal(3, errors.Count);
            Assert.Contains("b.apbx", errors[0]);
            Assert.Contains("-Choices", errors[1]);
            Assert.Contains("-Fast", errors[2]);
        }
    }
}
