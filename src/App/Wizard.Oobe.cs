using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows.Threading;
using Microsoft.Win32;
using PlaybookWizard.Core.Setup;

namespace PlaybookWizard.App
{
    // The files an OOBE run reads and leaves behind, under paths a test can point elsewhere.
    internal static class OobeFiles
    {
        /// <summary>oobe.json beside the program and the playbook folder it names; null when there is no readable one.</summary>
        public static OobeConfig Read(string programDir, out string playbookDir)
        {
            playbookDir = null;
            string file = Path.Combine(programDir, "oobe.json");
            OobeConfig c;
            try { c = File.Exists(file) ? OobeConfig.FromJson(File.ReadAllText(file)) : null; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return null; }
            if (c == null || c.Playbook.Length == 0) return null;
            playbookDir = Path.Combine(programDir, c.Playbook);
            return c;
        }

        /// <summary>Where the media's copy of the wizard lands on the installed PC.</summary>
        public static string Dir(string systemDrive) { return Path.Combine(Root(systemDrive), "PlaybookWizard"); }

        /// <summary>Marks the run done and takes the Startup-folder launcher away: "" or what failed.</summary>
        public static string Complete(string systemDrive)
        {
            try
            {
                Directory.CreateDirectory(Dir(systemDrive));
                File.WriteAllText(Path.Combine(Dir(systemDrive), "done"), DateTime.Now.ToString("s"));
                File.Delete(Path.Combine(Root(systemDrive), "ProgramData", "Microsoft", "Windows", "Start Menu", "Programs", "StartUp", "PlaybookWizard-OOBE.cmd"));
                return "";
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return ex.Message; }
        }

        // "C:" alone names the drive's current folder, not its root.
        private static string Root(string systemDrive) { return systemDrive.EndsWith(":") ? systemDrive + "\\" : systemDrive; }
    }

    // The before snapshot that waits for the next sign-in.
    internal static class PendingReport
    {
        public static void Write(string file, PcSnapshot s)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, s.ToText());
        }

        /// <summary>The snapshot that waits, or null. One that can't be read back is removed, so it doesn't wait forever.</summary>
        public static PcSnapshot Read(string file)
        {
            if (!File.Exists(file)) return null;
            PcSnapshot s;
            try { s = PcSnapshot.Parse(File.ReadAllText(file)); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return null; }
            if (s == null) Remove(file);
            return s;
        }

        public static void Remove(string file)
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Trace.WriteLine("report: " + ex.Message); }
        }
    }

    public sealed partial class Wizard
    {
        private DispatcherTimer _reportTimer;

        private static string ReportFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PlaybookWizard", "report", "before.txt"); }
        }

        /// <summary>
        /// The -Oobe start, in place of opening a playbook: the one the media put beside the
        /// program, with the options and apps picked when the media was made. False when no OOBE
        /// run waits here; the wizard then opens as usual.
        /// </summary>
        internal bool StartOobe()
        {
            string dir;
            OobeConfig cfg = OobeFiles.Read(_programDir, out dir);
            // Preparing turns Defender off in safe mode, where the Startup launcher fires too; no run belongs there.
            if (cfg == null || System.Windows.Forms.SystemInformation.BootMode != System.Windows.Forms.BootMode.Normal
                || !OpenPlaybook(dir, true)) return false;
            _oobeMode = true;
            foreach (string n in AllOptionNames()) _sel[n] = cfg.Options.Exists(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
            _pickedApps = new List<string>(cfg.Apps);
            _configured = true;
            if (cfg.Auto) { _oobeAuto = true; ResumeStep = 2; }
            return true;
        }

        // After a clean OOBE apply: the run is marked done for the Startup launcher, the task
        // that opened the wizard at every sign-in goes, and the folder goes at the next start,
        // since the wizard still runs from it now.
        private void CompleteOobeRun()
        {
            string drive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            string error = OobeFiles.Complete(drive);
            if (error.Length > 0) WriteRunLog("[OOBE] " + error);
            foreach (string args in new[] { "/delete /tn \"" + SetupScripts.TaskName + "\" /f", SetupScripts.CleanupTaskArgs(OobeFiles.Dir(drive)) })
            {
                string why = WindowsPrepareSystem.RunTool("schtasks.exe", args);
                if (why.Length > 0) WriteRunLog("[OOBE] schtasks " + args + ": " + why);
            }
        }

        // Before the first change, and a RunOnce entry so the wizard opens at the next sign-in
        // to compare.
        private void TakeBeforeSnapshot()
        {
            try
            {
                PendingReport.Write(ReportFile, ThisPcSnapshot());
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(WindowsPrepareSystem.RunOnceKey))
                    k.SetValue(ReportRunOnce, "\"" + Assembly.GetEntryAssembly().Location + "\"");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException
                || ex is Win32Exception || ex is InvalidOperationException)
            {
                // Only the report is lost; the run goes on.
                Trace.WriteLine("before snapshot: " + ex.Message);
            }
        }

        // After the first frame. The numbers mean something only once the PC restarted into the
        // changes and settled, so until then the snapshot waits.
        private void CheckPendingReport()
        {
            PcSnapshot before = PendingReport.Read(ReportFile);
            if (before == null) return;
            DateTime boot = DateTime.UtcNow - TimeSpan.FromMilliseconds(GetTickCount64());
            if (!PcReport.Restarted(before, boot)) return;
            TimeSpan left = PcReport.SettleTime - (DateTime.UtcNow - boot);
            if (left > TimeSpan.Zero)
            {
                if (_reportTimer != null) return;
                _reportTimer = new DispatcherTimer { Interval = left };
                _reportTimer.Tick += delegate { _reportTimer.Stop(); _reportTimer = null; CheckPendingReport(); };
                _reportTimer.Start();
                return;
            }
            PcSnapshot after;
            try { after = ThisPcSnapshot(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception || ex is InvalidOperationException)
            {
                Trace.WriteLine("after snapshot: " + ex.Message);
                return;
            }
            PendingReport.Remove(ReportFile);
            // The wizard may have been opened by hand before the entry's sign-in came.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(WindowsPrepareSystem.RunOnceKey, true))
                if (k != null) k.DeleteValue(ReportRunOnce, false);
            // One paragraph per line: the viewer joins the lines of a paragraph.
            ShowText("Before and after", string.Join("\n\n", PcReport.FullText(before, after).Replace("\r", "").Split('\n')));
            SetText("ViewerSub", before.Playbook);
        }

        private PcSnapshot ThisPcSnapshot()
        {
            var s = new PcSnapshot { Playbook = PbTitle(), TakenUtc = DateTime.UtcNow };
            s.BootUtc = s.TakenUtc - TimeSpan.FromMilliseconds(GetTickCount64());
            Process[] procs = Process.GetProcesses();
            s.Processes = procs.Length;
            foreach (Process p in procs) p.Dispose();
            foreach (ServiceController c in ServiceController.GetServices())
                using (c) if (c.Status == ServiceControllerStatus.Running) s.Services++;
            var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
            if (GlobalMemoryStatusEx(ref m)) { s.RamTotal = (long)m.TotalPhys; s.RamUsed = (long)(m.TotalPhys - m.AvailPhys); }
            s.DiskFree = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)).AvailableFreeSpace;
            return s;
        }
    }
}
