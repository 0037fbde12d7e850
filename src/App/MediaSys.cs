using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using PlaybookWizard.Core.Setup;

namespace PlaybookWizard.App
{
    // The Windows side of making install media: drives, the ISO mount, and the tools that copy,
    // export and build. The long-running tools come back as IRunJob for the media timer to poll.
    internal static class MediaSys
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetDiskFreeSpaceEx(string directory, out ulong freeToCaller, out ulong total, out ulong totalFree);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetSystemDefaultLocaleName(StringBuilder name, int size);

        [DllImport("user32.dll")]
        static extern IntPtr GetKeyboardLayout(uint threadId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool GetKeyboardLayoutName(StringBuilder klid);

        // Removable drives that already hold Windows Setup, the ones a playbook can be added to.
        public static List<SetupDrive> SetupDrives()
        {
            var r = new List<SetupDrive>();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType != DriveType.Removable || !d.IsReady) continue;
                    // The same test the ISO path uses: Setup boots from sources\boot.wim.
                    string root = d.RootDirectory.FullName;
                    if (!File.Exists(Path.Combine(root, @"sources\boot.wim"))) continue;
                    r.Add(new SetupDrive { Root = root, Label = d.VolumeLabel ?? "", Size = d.TotalSize });
                }
                // A stick pulled out while the list is made is left out.
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return r;
        }

        // This PC's languages and keyboard in the answer file's spelling, e.g. "en-US" and "0409:00000409".
        public static PcLocale Locale()
        {
            var l = new PcLocale { UI = CultureInfo.CurrentUICulture.Name, User = CultureInfo.CurrentCulture.Name };
            var name = new StringBuilder(85);
            l.System = GetSystemDefaultLocaleName(name, name.Capacity) > 0 ? name.ToString() : CultureInfo.InstalledUICulture.Name;
            // The low word of the active layout handle is its language; the layout name is the
            // keyboard's eight-digit id.
            int lang = (int)((long)GetKeyboardLayout(0) & 0xFFFF);
            var klid = new StringBuilder(9);
            l.Input = lang.ToString("X4", CultureInfo.InvariantCulture) + ":" + (GetKeyboardLayoutName(klid) ? klid.ToString() : lang.ToString("X8", CultureInfo.InvariantCulture));
            return l;
        }

        // Bytes free to this user on the drive of dir; -1 when Windows can't say (the caller then skips its check).
        public static long FreeSpace(string dir)
        {
            ulong free, total, totalFree;
            // GetDiskFreeSpaceEx takes any folder, network shares included, which DriveInfo doesn't.
            if (string.IsNullOrEmpty(dir) || !GetDiskFreeSpaceEx(dir, out free, out total, out totalFree)) return -1;
            return (long)Math.Min(free, long.MaxValue);
        }

        // Mounts the ISO and returns its drive root ("E:\"); label gets its volume label.
        public static string MountIso(string iso, out string label)
        {
            // An ISO the person already opened in Explorer is used where it is mounted. A new
            // mount can take a moment to get its drive letter, so the volume is asked again.
            string output = PowerShell(
                "$i = Get-DiskImage -ImagePath '" + PsQuote(iso) + "'\n" +
                "if (-not $i.Attached) { $i = Mount-DiskImage -ImagePath '" + PsQuote(iso) + "' -PassThru }\n" +
                "$v = $i | Get-Volume\n" +
                "for ($n = 0; $n -lt 40 -and -not $v.DriveLetter; $n++) { Start-Sleep -Milliseconds 250; $v = $i | Get-Volume }\n" +
                "'' + $v.DriveLetter\n'' + $v.FileSystemLabel", "Couldn't open the ISO");
            string[] lines = output.Replace("\r", "").Split('\n');
            string letter = lines[0].Trim();
            if (letter.Length != 1) throw new IOException("The ISO was opened but got no drive letter.");
            label = lines.Length > 1 ? lines[1].Trim() : "";
            return letter + @":\";
        }

        public static void DismountIso(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return;
            PowerShell("Dismount-DiskImage -ImagePath '" + PsQuote(iso) + "' | Out-Null", "Couldn't close the ISO");
        }

        // Copies a whole tree; the exit code is robocopy's (8 and above is a failure).
        public static IRunJob StartRobocopy(string from, string to)
        {
            return new ProcJob(SystemTool("robocopy.exe"), Quote(from) + " " + Quote(to) + " /E /R:1 /W:1 /NP /NFL /NDL /NJH /NJS", null);
        }

        // Every third-party driver this PC uses, as .inf folders; pnputil's reply goes to errFile.
        public static IRunJob StartDriverExport(string dest, string errFile)
        {
            return new ProcJob(SystemTool("pnputil.exe"), "/export-driver * " + Quote(dest), errFile);
        }

        // mkisofs prints its "xx.xx% done" lines to stderr; they go to logFile as they come.
        public static IRunJob StartMkisofs(string exe, string args, string logFile)
        {
            return new ProcJob(exe, args, logFile);
        }

        // One prefetch download. A failure throws, and no half file is left under the real name.
        public static void Download(string url, string file)
        {
            string part = file + ".part";
            try
            {
                using (var web = new WebClient())
                {
                    // GitHub rejects requests without a User-Agent.
                    web.Headers[HttpRequestHeader.UserAgent] = "curl/7.55.1";
                    web.DownloadFile(new Uri(url), part);
                }
                if (File.Exists(file)) File.Delete(file);
                File.Move(part, file);
            }
            catch
            {
                try { File.Delete(part); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                throw;
            }
        }

        // Saves this PC's Wi-Fi profiles, passwords included, into dir; returns how many. why says
        // why there are none, and is "" when there are some.
        public static int ExportWifi(string dir, out string why)
        {
            Directory.CreateDirectory(dir);
            string output;
            int code;
            // Wi-Fi is an extra, so a netsh that can't run gives a note and the media is still made.
            try { code = Run(SystemTool("netsh.exe"), "wlan export profile folder=" + Quote(dir) + " key=clear", out output); }
            catch (Win32Exception ex) { why = "netsh could not be started: " + ex.Message; return 0; }
            int count = Directory.GetFiles(dir, "*.xml").Length;
            if (count > 0) { why = ""; return count; }
            // netsh says why on its first line, e.g. that the WLAN service isn't running.
            string first = output.Replace("\r", "").Split('\n').Select(s => s.Trim()).FirstOrDefault(s => s.Length > 0);
            why = code != 0 && first != null ? first : "This PC has no saved Wi-Fi networks.";
            return 0;
        }

        // The bytes under dir, for the copy's progress; files that vanish while it is walked are skipped.
        public static long FolderSize(string dir)
        {
            long sum = 0;
            if (!Directory.Exists(dir)) return 0;
            try
            {
                // The enumeration carries each file's length, so a file that goes away afterwards
                // doesn't throw.
                foreach (FileInfo f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories)) sum += f.Length;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return sum;
        }

        // Clears the read-only bit on everything under dir (files copied off an ISO keep it).
        public static void ClearReadOnly(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (string p in Directory.EnumerateFileSystemEntries(dir, "*", SearchOption.AllDirectories))
            {
                FileAttributes a = File.GetAttributes(p);
                if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(p, a & ~FileAttributes.ReadOnly);
            }
        }

        // ---- helpers ----

        // A 32-bit process on 64-bit Windows sees SysWOW64 as System32, which has no pnputil; Sysnative is the real one.
        static string SystemTool(string exe)
        {
            string dir = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative") : Environment.SystemDirectory;
            return Path.Combine(dir, exe);
        }

        // A path as one quoted argument. A trailing backslash would escape the closing quote, so a
        // drive root "E:\" goes as "E:\.".
        static string Quote(string path)
        {
            return "\"" + (path.EndsWith("\\", StringComparison.Ordinal) ? path + "." : path) + "\"";
        }

        static string PsQuote(string s) { return s.Replace("'", "''"); }

        // Runs a PowerShell script and returns what it printed; a failed script throws an IOException with its error.
        static string PowerShell(string script, string what)
        {
            string output;
            // An encoded command needs no quoting whatever the paths hold.
            string args = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
                + Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference = 'Stop'\n" + script));
            int code;
            try { code = Run(SystemTool(@"WindowsPowerShell\v1.0\powershell.exe"), args, out output); }
            catch (Win32Exception ex) { throw new IOException(what + ": PowerShell could not be started (" + ex.Message + ")."); }
            if (code != 0)
            {
                string last = output.Replace("\r", "").Split('\n').Select(s => s.Trim()).LastOrDefault(s => s.Length > 0);
                throw new IOException(what + (last != null ? ": " + last : " (PowerShell exit " + code + ")."));
            }
            return output;
        }

        // Runs a short tool hidden and waits; output gets stdout, then stderr.
        static int Run(string exe, string args, out string output)
        {
            var si = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(si))
            {
                // stderr is read alongside, so a tool that fills one pipe never blocks on it.
                var err = p.StandardError.ReadToEndAsync();
                string std = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                output = std + err.Result;
                return p.ExitCode;
            }
        }
    }
}
