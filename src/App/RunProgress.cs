using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using PlaybookWizard.Core.Apps;

namespace PlaybookWizard.App
{
    // The texts and numbers the run page and its log show.
    internal static class RunProgress
    {
        // The characters Windows refuses in a file name, spelled out so the name is the same on every platform.
        const string BadNameChars = "\\/:*?\"<>|";

        // "My Playbook-20240102-030405.log": the playbook's name and when the run started.
        public static string LogFileName(string name, DateTime started)
        {
            var sb = new StringBuilder();
            foreach (char c in (name ?? "").Trim())
                sb.Append(c < ' ' || BadNameChars.IndexOf(c) >= 0 ? '_' : c);
            string safe = sb.ToString().TrimEnd('.', ' ');
            if (safe.Length == 0) safe = "playbook";
            return safe + "-" + started.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".log";
        }

        // The lines at the top of the log, before the engine's own lines.
        public static string LogHeader(string title, string version, DateTime started)
        {
            string what = string.IsNullOrEmpty(version) ? title : title + " " + version;
            return what + "\r\n"
                + "Applied with LORVITOR Wizard, started " + started.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\r\n"
                + "\r\n";
        }

        // Makes a restore point of the system drive, and on failure writes why into resultFile
        // and exits 1. Windows makes at most one restore point a day unless the creation
        // frequency is 0, and it skips the second one with only a warning, so the frequency is
        // set to 0 for this one and put back afterwards.
        public static string RestorePointScript(string description, string resultFile)
        {
            return "$ErrorActionPreference = 'Stop'\r\n"
                + "$key = 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SystemRestore'\r\n"
                + "$name = 'SystemRestorePointCreationFrequency'\r\n"
                + "$old = (Get-ItemProperty -Path $key -ErrorAction SilentlyContinue).$name\r\n"
                + "try {\r\n"
                + "    Enable-ComputerRestore -Drive \"$env:SystemDrive\\\"\r\n"
                + "    New-ItemProperty -Path $key -Name $name -Value 0 -PropertyType DWord -Force | Out-Null\r\n"
                + "    Checkpoint-Computer -Description '" + PsQuote(description) + "' -RestorePointType MODIFY_SETTINGS\r\n"
                + "} catch {\r\n"
                + "    Set-Content -LiteralPath '" + PsQuote(resultFile) + "' -Value $_.Exception.Message -Encoding UTF8\r\n"
                + "    exit 1\r\n"
                + "} finally {\r\n"
                + "    if ($null -eq $old) { Remove-ItemProperty -Path $key -Name $name -ErrorAction SilentlyContinue }\r\n"
                + "    else { Set-ItemProperty -Path $key -Name $name -Value $old -ErrorAction SilentlyContinue }\r\n"
                + "}\r\n"
                + "exit 0\r\n";
        }

        // What the status line shows; null while the playbook has set none, so "Starting" stays.
        public static string ShownStatus(string status)
        {
            return string.IsNullOrWhiteSpace(status) ? null : status.Trim();
        }

        // Whole percent, rounded down so 100 means every step ran, and never past 100.
        public static int Percent(int done, int total)
        {
            if (total <= 0 || done <= 0) return 0;
            return (int)Math.Min(100L, 100L * done / total);
        }

        static string PsQuote(string s) { return (s ?? "").Replace("'", "''"); }
    }

    // The restore-point script while it runs: its process, the file it writes its error to, the
    // script itself, and when it started (for the time limit).
    internal sealed class RestoreJob
    {
        public IRunJob Proc;
        public string Err;
        public string File;
        public DateTime Started;
    }

    // The app installs after the playbook: the ids in order, winget's path ("" when it is
    // missing), the file winget's output goes to, the install running now and its place.
    internal sealed class AppJob
    {
        public List<string> Ids = new List<string>();
        public string Winget = "";
        public string Out = "";
        public IRunJob Proc;
        public int Idx;
        public DateTime Started;
    }

    // An install that does more than one thing (download, check, install): what it is doing
    // now, and once it has exited, its result and what its installer printed.
    internal interface IAppJob : IRunJob
    {
        string Stage { get; }
        WingetResult Result { get; }
        string Detail { get; }
    }

    // GlobalMemoryStatusEx's MEMORYSTATUSEX; Length must be set to its size before the call.
    [StructLayout(LayoutKind.Sequential)]
    internal struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }
}
