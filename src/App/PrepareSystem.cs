using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using PlaybookWizard.Core.Requirements;

namespace PlaybookWizard.App
{
    // What the requirements page reads off the PC and what preparing it does; tests stand one in.
    internal interface IPrepareSystem
    {
        string DataDir { get; }
        string SafeLogFile { get; }
        IReqFacts Facts { get; }
        bool DefenderSwitchesOn();
        void OpenDefenderSettings();
        string Prepare(bool defender, string resumeCommand);
    }

    // Preparing is a restart: through safe mode when Defender has to go, because nothing can
    // turn its services off while they run. The files for it live in DataDir, which the run
    // removes once the playbook went through cleanly.
    internal sealed class WindowsPrepareSystem : IPrepareSystem
    {
        internal const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string ResumeName = "LORVITOR Wizard resume";
        // The asterisk makes Windows run the entry in safe mode too.
        private const string SafeName = "*LORVITOR Wizard safe mode";
        private static readonly string[] DefenderServices = { "WinDefend", "WdNisSvc", "WdFilter", "WdNisDrv", "WdBoot", "Sense" };
        private readonly IReqFacts _facts = new WindowsReqFacts();

        public string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LORVITORWizard", "prepare"); }
        }

        public string SafeLogFile { get { return Path.Combine(DataDir, "safe.log"); } }

        public IReqFacts Facts { get { return _facts; } }

        // Tamper Protection (bit 0 of its value) and Real-time protection are the switches only
        // a person can flip in Windows Security.
        public bool DefenderSwitchesOn()
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey features = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Features"))
                using (RegistryKey rtp = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Real-Time Protection"))
                {
                    object tamper = features == null ? null : features.GetValue("TamperProtection");
                    object rtOff = rtp == null ? null : rtp.GetValue("DisableRealtimeMonitoring");
                    return (tamper is int && ((int)tamper & 1) == 1) || !(rtOff is int && (int)rtOff == 1);
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException || ex is IOException)
            {
                // Unreadable is not a reason to hold the person back; safe mode tells in its log.
                return false;
            }
        }

        public void OpenDefenderSettings()
        {
            try { Process.Start(new ProcessStartInfo("windowsdefender://threatsettings") { UseShellExecute = true })?.Dispose(); }
            catch (Win32Exception ex) { Trace.WriteLine("Windows Security: " + ex.Message); }
        }

        // "" when the PC is ready to restart into the preparation, else why not.
        public string Prepare(bool defender, string resumeCommand)
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                // The last attempt's log stays readable for the bug report.
                string prev = Path.Combine(DataDir, "safe-previous.log");
                if (File.Exists(SafeLogFile)) { File.Copy(SafeLogFile, prev, true); File.Delete(SafeLogFile); }
                if (resumeCommand.Length > 0)
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunOnceKey)) k.SetValue(ResumeName, resumeCommand);
                if (!defender) return "";

                string script = Path.Combine(DataDir, "safe.cmd");
                File.WriteAllText(script, SafeScript(SafeLogFile), Encoding.ASCII);
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = hklm.CreateSubKey(RunOnceKey))
                {
                    k.SetValue(SafeName, "cmd.exe /c \"" + script + "\"");
                    string why = RunTool("bcdedit.exe", "/set {current} safeboot minimal");
                    if (why.Length == 0) return "";
                    // Without safe mode the script would run at a normal sign-in, where it can't do its work.
                    k.DeleteValue(SafeName, false);
                    return "Couldn't set the next start to safe mode: " + why;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                return ex.Message;
            }
        }

        // Runs at the safe-mode sign-in: Defender's services off (only those that exist),
        // normal start back on, and the restart out of safe mode.
        private static string SafeScript(string log)
        {
            var s = new StringBuilder();
            s.Append("@echo off\r\n");
            s.Append("set \"LOG=").Append(log).Append("\"\r\n");
            s.Append("echo %DATE% %TIME% safe mode: turning Microsoft Defender off>>\"%LOG%\"\r\n");
            s.Append("for %%s in (").Append(string.Join(" ", DefenderServices)).Append(") do (\r\n");
            s.Append("  reg query \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\%%s\" >nul 2>&1 && ");
            s.Append("reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\%%s\" /v Start /t REG_DWORD /d 4 /f >>\"%LOG%\" 2>&1\r\n");
            s.Append(")\r\n");
            s.Append("bcdedit /deletevalue {current} safeboot >>\"%LOG%\" 2>&1\r\n");
            s.Append("echo %DATE% %TIME% restarting>>\"%LOG%\"\r\n");
            s.Append("shutdown /r /t 0\r\n");
            return s.ToString();
        }

        // A Windows tool run hidden: "" when it exited with 0, else why not.
        internal static string RunTool(string exe, string args)
        {
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(WindowsRunSystem.SystemDir, exe), args)
                       { UseShellExecute = false, CreateNoWindow = true }))
                {
                    if (!p.WaitForExit(30000)) return exe + " didn't finish within 30 seconds.";
                    return p.ExitCode == 0 ? "" : exe + " exited with code " + p.ExitCode + ".";
                }
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException) { return ex.Message; }
        }
    }
}
