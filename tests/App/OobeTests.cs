/*
 * Tests the first-run (OOBE) handoff. MediaPayload.WriteOobe writes the program, the playbook and
 * an OobeConfig under sources\$OEM$\$1, the tree Windows Setup copies to the system drive.
 * OobeFiles.Read reads it back, and OobeFiles.Complete marks the run done. PendingReport stores a
 * PcSnapshot, and PcReport later turns it and a newer snapshot into report lines. Each instance
 * works in its own temporary folder, created in the constructor and deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PlaybookWizard.App;
using PlaybookWizard.Core.Setup;
using Xunit;

namespace PlaybookWizard.Tests.App
{
    public class OobeTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "pw-oobe-" + Guid.NewGuid().ToString("N"));

        public OobeTests() { Directory.CreateDirectory(_dir); }

        public void Dispose() { Directory.Delete(_dir, true); }

        string Touch(params string[] parts)
        {
            string p = Path.Combine(_dir, Path.Combine(parts));
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, "x");
            return p;
        }

        [Fact]
        public void OobeStartReadsWhatTheMediaWrote()
        {
            // Touch returns the file's path, so its folder is the program folder holding the exe.
            string program = Path.GetDirectoryName(Touch("program", "LORVITOR Wizard.exe"));
            string pb = Path.GetDirectoryName(Touch("pb", "playbook.conf"));
            var cfg = new OobeConfig { Auto = true, Name = "Vain", Options = { "a", "b" }, Apps = { "Mozilla.Firefox" } };
            string sources = Path.Combine(_dir, "media", "sources");
            // The download callback does nothing, and the config asks for one app.
            MediaPayload.WriteOobe(sources, program, pb, cfg, null, "C:", null, (u, f) => { });

            string dir;
            // The out argument is the folder where the copied playbook ended up, checked below.
            OobeConfig back = OobeFiles.Read(Path.Combine(sources, "$OEM$", "$1", "PlaybookWizard"), out dir);
            Assert.True(back.Auto);
            Assert.Equal(new[] { "a", "b" }, back.Options);
            Assert.Equal(new[] { "Mozilla.Firefox" }, back.Apps);
            Assert.True(File.Exists(Path.Combine(dir, "playbook.conf")));
            // No oobe.json beside the program: no OOBE run, the wizard opens as usual.
            Assert.Null(OobeFiles.Read(program, out dir));
        }

        [Fact]
        public void CompletingMarksDoneAndRemovesTheLauncher()
        {
            // The launcher goes in the all-users Startup folder, under the root that Complete is
            // given.
            string launcher = Touch("ProgramData", "Microsoft", "Windows", "Start Menu", "Programs", "StartUp", "PlaybookWizard-OOBE.cmd");
            // With the launcher present and removable, Complete returns an empty string.
            Assert.Equal("", OobeFiles.Complete(_dir));
            // The "done" marker goes in the folder OobeFiles.Dir gives for the same root.
            Assert.True(File.Exists(Path.Combine(OobeFiles.Dir(_dir), "done")));
            Assert.False(File.Exists(launcher));
        }

        [Fact]
        public void WaitingSnapshotGivesTheReportLines()
        {
            string file = Path.Combine(_dir, "report", "before.txt");
            var boot = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
            // 4L << 30 is 4 × 2^30 bytes, which the report shows as "4.0 GB", so GB here means
            // 2^30 bytes.
            PendingReport.Write(file, new PcSnapshot { Playbook = "Vain", Processes = 120, Services = 90, RamUsed = 4L << 30, DiskFree = 50L << 30, BootUtc = boot });
            PcSnapshot before = PendingReport.Read(file);
            var after = new PcSnapshot { Processes = 80, Services = 90, RamUsed = 3L << 30, DiskFree = 52L << 30 };
            // A changed value shows its signed difference in parentheses, and an unchanged one,
            // such as services at 90, shows none.
            Assert.Equal(new List<string> {
                "Running programs: 120 → 80 (−40)",
                "Running services: 90 → 90",
                "Memory in use: 4.0 GB → 3.0 GB (−1.0 GB)",
                "Free space on the Windows drive: 50.0 GB → 52.0 GB (+2.0 GB)" }, PcReport.Lines(before, after));
            // Given a boot time one hour after the recorded BootUtc, Restarted reports true.
            Assert.True(PcReport.Restarted(before, boot.AddHours(1)));

            // A file that can't be read back doesn't wait forever.
            File.WriteAllText(file, "garbage");
            Assert.Null(PendingReport.Read(file));
            // Read also deletes the unreadable file.
            Assert.False(File.Exists(file));
        }
    }
}
