/*
 * Tests WindowsRunSystem with only its Windows-bound parts replaced. Progress arithmetic, log
 * names and PowerShell quoting are checked. The tests also run a real registry playbook, save the
 * applied-playbook record, and gate a direct app install on its signer. Each instance owns a
 * temporary folder, a scratch HKCU key and a fake user SID under HKU, and Dispose deletes all
 * three. Sys opens the scratch key once and passes it to TestRunSystem as the machine key, so
 * machine-wide records land under HKCU.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using PlaybookWizard.App;
using PlaybookWizard.Core.Apps;
using PlaybookWizard.Core.Engine;
using PlaybookWizard.Core.Plan;
using PlaybookWizard.Core.Playbooks;
using Xunit;

namespace PlaybookWizard.Tests.App
{
    public class RunSystemTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "pw-run-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Unique for each instance, so tests running at the same time never touch each other's
        /// keys.
        /// </summary>
        readonly string _key = @"Software\PlaybookWizardTests\run-" + Guid.NewGuid().ToString("N");
        readonly FakeHives _hives = new FakeHives();
        /// <summary>
        /// Opened by Sys on first use, and disposed before its tree is deleted.
        /// </summary>
        RegistryKey _machine;

        public void Dispose()
        {
            if (_machine != null) _machine.Dispose();
            // The false argument lets the delete pass quietly when no test created the key.
            Registry.CurrentUser.DeleteSubKeyTree(_key, false);
            Registry.Users.DeleteSubKeyTree(_hives.Sid, false);
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Percent is done × 100 / total with integer division, kept between 0 and 100: 1 of 3
        /// gives 33, 12 of 10 gives 100, and a total of 0 gives 0.
        /// </summary>
        [Theory]
        [InlineData(0, 1, 0)]
        [InlineData(1, 3, 33)]
        [InlineData(10, 10, 100)]
        [InlineData(12, 10, 100)]
        [InlineData(5, 0, 0)]
        public void PercentRoundsDownAndStaysInRange(int done, int total, int percent)
        {
            Assert.Equal(percent, RunProgress.Percent(done, total));
        }

        [Fact]
        public void RunTextsAreSafeForFilesAndPowerShell()
        {
            var t = new DateTime(2024, 1, 2, 3, 4, 5);
            // The name is trimmed, ':' and '/' become '_', inner spaces stay, and
            // -yyyyMMdd-HHmmss.log is appended.
            Assert.Equal("My_ Play_book-20240102-030405.log", RunProgress.LogFileName(" My: Play/book ", t));
            // An empty name falls back to "playbook".
            Assert.Equal("playbook-20240102-030405.log", RunProgress.LogFileName("", t));
            Assert.StartsWith("Tools 1.2\r\n", RunProgress.LogHeader("Tools", "1.2", t));
            // A status of only spaces gives null; any other status is trimmed.
            Assert.Null(RunProgress.ShownStatus("  "));
            Assert.Equal("Tweaking", RunProgress.ShownStatus(" Tweaking "));
            // Each single quote is doubled, as PowerShell requires inside single-quoted strings.
            string ps = RunProgress.RestorePointScript("Before Bob's", @"C:\t\it's.txt");
            Assert.Contains("-Description 'Before Bob''s'", ps);
            Assert.Contains(@"-LiteralPath 'C:\t\it''s.txt'", ps);
        }

        [Fact]
        public void StartRunAppliesARegistryPlaybookAndUnloadsTheHives()
        {
            string sub = @"Software\PlaybookWizardTests\" + Path.GetFileName(_dir);
            // HKCU paths with currentUser scope are expected to land in the signed-in user's hive,
            // which FakeHives puts at HKU\<Sid>, as checked below.
            string root = Pb("pb", "",
                "  - !registryValue: {path: 'HKCU\\" + sub + "', value: 'A', data: '5', type: REG_DWORD, scope: currentUser}\n" +
                "  - !registryKey: {path: 'HKCU\\" + sub + "\\Gone', scope: currentUser}\n" +
                "  - !writeStatus: {status: 'Tweaking'}\n");
            // Gone exists beforehand, so its removal by the registryKey action can be seen.
            Registry.Users.CreateSubKey(_hives.Sid + "\\" + sub + "\\Gone").Dispose();
            Playbook pb = Playbook.OpenFolder(root);
            var state = new RunState();

            // StartRun runs in the background; the apply list comes from the full plan with a
            // default RunContext.
            Sys().StartRun(pb, ApplyList.Build(new PlanBuilder(pb).Build(), new RunContext()), state);
            // Polls for up to 300 × 100 ms, which is 30 seconds.
            for (int i = 0; i < 300 && !state.Finished; i++) Thread.Sleep(100);

            // On failure, the run's log lines become the assertion message.
            Assert.True(state.Finished && !state.Halted, string.Join("\n", state.LinesFrom(0)));
            using (RegistryKey k = Registry.Users.OpenSubKey(_hives.Sid + "\\" + sub))
            {
                Assert.Equal(5, k.GetValue("A"));
                Assert.Null(k.OpenSubKey("Gone"));
            }
            Assert.Equal("Tweaking", state.Status);
            // The run unloads the user hives when it finishes.
            Assert.True(_hives.Unloaded);
        }

        [Fact]
        public void SaveAppliedWritesTheKeyOrTheFolder()
        {
            // With a UniqueId the record is a key under the machine key; without one, a numbered folder.
            const string id = "5B8E0C21-0D5A-4C55-9F06-2E6B2D9C1A11";
            var sys = Sys();
            // SaveApplied returns null on success; with these flags the record below gets an
            // ErrorLevel of 2.
            Assert.Null(sys.SaveApplied(Playbook.OpenFolder(Pb("id", "<UniqueId>{" + id + "}</UniqueId>", "")),
                new List<string> { "a" }, new List<string> { "a", "b" }, false, true));
            Assert.Null(sys.SaveApplied(Playbook.OpenFolder(Pb("plain", "", "")), new List<string>(), new List<string>(), true, false));

            // The record goes under the machine key at SOFTWARE\AME\Playbooks\Applied, named with
            // the braced UniqueId.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(_key + @"\SOFTWARE\AME\Playbooks\Applied\{" + id + "}"))
            {
                Assert.Equal(new[] { "a" }, (string[])k.GetValue("SelectedOptions"));
                Assert.Equal(2, k.GetValue("ErrorLevel"));
            }
            // The playbook without an id gets folder "1" under AME\AppliedPlaybooks in the data
            // root, which is the third base argument.
            Assert.True(File.Exists(Path.Combine(_dir, "AME", "AppliedPlaybooks", "1", "errors.txt")));
        }

        /// <summary>
        /// The app starts only when VerifiedSigner equals the entry's Signer; an empty signer never
        /// matches.
        /// </summary>
        [Theory]
        [InlineData("Test Corp", true)]
        [InlineData("Someone Else", false)]
        [InlineData("", false)]
        public void ADirectAppRunsOnlyWhenItsSignerMatches(string signer, bool runs)
        {
            Directory.CreateDirectory(_dir);
            string src = Path.Combine(_dir, "setup.exe");
            File.WriteAllText(src, "an installer");
            var sys = Sys();
            sys.Signer = signer;
            var entry = new AppEntry { Id = "Test.App", Name = "Test", Url = new Uri(src).AbsoluteUri, Signer = "Test Corp" };

            // StartDirectApp fetches the installer from the file URI into the apps folder and
            // checks its signer before starting it.
            var job = (IAppJob)sys.StartDirectApp(entry, Path.Combine(_dir, "apps"));
            for (int i = 0; i < 200 && !job.HasExited; i++) Thread.Sleep(50);

            Assert.True(job.HasExited);
            Assert.Equal(runs, job.Result.Ok);
            // StartProcess is reached once on a match and never on a mismatch.
            Assert.Equal(runs ? 1 : 0, sys.Started.Count);
            // The downloaded installer is not left behind in either case.
            Assert.False(File.Exists(DirectInstall.FileFor(Path.Combine(_dir, "apps"), entry.Id, false)));
        }

        /// <summary>
        /// Writes playbook.conf with extra conf XML and Configuration/main.yml holding the given
        /// action lines.
        /// </summary>
        string Pb(string name, string conf, string actions)
        {
            string root = Path.Combine(_dir, name);
            Directory.CreateDirectory(Path.Combine(root, "Configuration"));
            File.WriteAllText(Path.Combine(root, "playbook.conf"), "<Playbook><Name>Run test</Name><Version>1</Version>" + conf + "</Playbook>");
            File.WriteAllText(Path.Combine(root, "Configuration", "main.yml"), "actions:\n" + actions);
            return root;
        }

        TestRunSystem Sys()
        {
            if (_machine == null) _machine = Registry.CurrentUser.CreateSubKey(_key);
            return new TestRunSystem(_dir, _machine, _hives);
        }

        // Only what Mono lacks is replaced: starting programs, the user hives, the Store, the signature check.
        sealed class TestRunSystem : WindowsRunSystem
        {
            /// <summary>
            /// Each exe passed to StartProcess, in order.
            /// </summary>
            public readonly List<string> Started = new List<string>();
            /// <summary>
            /// What VerifiedSigner reports for any file; empty unless a test sets it.
            /// </summary>
            public string Signer = "";
            readonly IUserHives _hives;

            /// <summary>
            /// The base gets a prepare folder under dir, the scratch key as the machine key, and
            /// dir as the data root.
            /// </summary>
            public TestRunSystem(string dir, RegistryKey machine, IUserHives hives)
                : base(Path.Combine(dir, "prepare"), machine, dir) { _hives = hives; }

            internal override IProcessRunner NewProcessRunner(IEngineLog log) { return new FakeProc(); }
            internal override IUserHives NewUserHives(IEngineLog log, IProcessRunner proc, string usrClass) { return _hives; }
            internal override IAppxHost NewAppxHost(IProcessRunner proc) { return null; }   // a registry-only run never asks the Store
            internal override string VerifiedSigner(string file) { return Signer; }
            /// <summary>
            /// The job returned has already exited with code 0, so an app run completes at once.
            /// </summary>
            internal override IRunJob StartProcess(string exe, string args, string outFile) { Started.Add(exe); return new DoneJob(); }
        }

        sealed class FakeProc : IProcessRunner
        {
            /// <summary>
            /// Every command succeeds with code 0 and no output.
            /// </summary>
            public ProcessResult Run(int kind, string exe, string args, string cwd, int timeoutMs, bool hidden = true, bool capture = false)
            {
                return new ProcessResult { Code = 0, Output = "" };
            }
        }

        // The signed-in user is a scratch key under HKU.
        sealed class FakeHives : IUserHives
        {
            /// <summary>
            /// Unique for each instance, so parallel tests use separate keys under HKU.
            /// </summary>
            public readonly string Sid = "PlaybookWizardTests-" + Guid.NewGuid().ToString("N");
            public bool Unloaded;
            public string CurrentSid() { return Sid; }
            public IList<string> SignedInSids() { return new List<string> { Sid }; }
            public IList<string> OtherUserHives() { return new List<string>(); }
            /// <summary>
            /// Only records the call, which the registry run test checks.
            /// </summary>
            public void UnloadAll() { Unloaded = true; }
        }

        sealed class DoneJob : IRunJob
        {
            public bool HasExited { get { return true; } }
            public int ExitCode { get { return 0; } }
            public void Kill() { }
        }
    }
}
