#if LORVITOR_UTIL
#else
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml;
using Microsoft.Win32;
using PlaybookWizard.Core.Playbooks;

namespace PlaybookWizard.Core.Requirements
{
    /// <summary>Unknown is a check that couldn't run (or hasn't yet); it never holds the wizard back.</summary>
    public enum ReqState { Unknown, Passed, Failed }

    /// <summary>What the checks read off Windows. Any member may throw; that check then reads Unknown.</summary>
    public interface IReqFacts
    {
        bool Elevated();
        bool Online();
        bool OnBattery();
        bool RestartPending();
        bool DefenderOn();
        AccountInfo Account();
    }

    /// <summary>What the requirements page makes of the results.</summary>
    public sealed class ReqTally
    {
        public int Fails;          // failures preparing can't fix
        public bool Prepare;       // a failure preparing fixes
        public bool Defender;      // ... and Defender is among them
    }

    /// <summary>
    /// The checks playbook.conf can ask for, one name each inside its Requirements element:
    /// &lt;Requirements&gt;&lt;Requirement&gt;Internet&lt;/Requirement&gt;&lt;/Requirements&gt;.
    /// </summary>
    public static class ReqChecks
    {
        public const string Internet = "Internet";
        public const string Administrator = "Administrator";
        public const string PluggedIn = "PluggedIn";
        public const string NoPendingRestart = "NoPendingRestart";
        public const string DefenderOff = "DefenderOff";
        public const string LocalAccount = "LocalAccount";

        public static List<string> Listed(XmlElement conf)
        {
            var names = new List<string>();
            foreach (XmlElement e in Playbook.Elements(conf.SelectSingleNode("Requirements"), "Requirement"))
                if (e.InnerText.Trim().Length > 0) names.Add(e.InnerText.Trim());
            return names;
        }

        public static string TitleOf(string name)
        {
            if (Is(name, Internet)) return "Internet connection";
            if (Is(name, Administrator)) return "Administrator";
            if (Is(name, PluggedIn)) return "Power";
            if (Is(name, NoPendingRestart)) return "No restart waiting";
            if (Is(name, DefenderOff)) return "Microsoft Defender off";
            if (Is(name, LocalAccount)) return "Local account";
            return name;
        }

        /// <summary>Never throws: a fact that can't be read makes the result Unknown, with the reason in Detail.</summary>
        public static ReqResult Run(string name, IReqFacts facts)
        {
            var r = new ReqResult { Name = name, Title = TitleOf(name) };
            try
            {
                if (Is(name, Internet))
                    Set(r, facts.Online(), "Connected", "This PC can't reach the internet. The playbook downloads parts of itself while it runs.");
                else if (Is(name, Administrator))
                    Set(r, facts.Elevated(), "Running as administrator", "The wizard isn't running as an administrator. Close it and start it with \"Run as administrator\".");
                else if (Is(name, PluggedIn))
                    Set(r, !facts.OnBattery(), "Plugged in", "The PC runs on its battery. Plug it in, so it doesn't go off halfway through.");
                else if (Is(name, NoPendingRestart))
                    Set(r, !facts.RestartPending(), "Nothing waits for a restart", "Windows waits for a restart to finish an update. Preparing restarts the PC first.");
                else if (Is(name, DefenderOff))
                    Set(r, !facts.DefenderOn(), "Defender is off", "Microsoft Defender is on. Preparing turns it off in safe mode.");
                else if (Is(name, LocalAccount))
                {
                    AccountInfo a = facts.Account();
                    // Safe mode takes the account's password, never the PIN, and a Microsoft
                    // account's password is the one people forget; its age hints whether they will.
                    string age = a.PasswordLastSet.HasValue ? " Its password was last changed on " + a.PasswordLastSet.Value.ToString("yyyy-MM-dd") + "." : "";
                    Set(r, !a.MicrosoftAccount, "Signed in with a local account", "You sign in with a Microsoft account. Safe mode asks for its password, not your PIN." + age);
                }
                else r.Text = "The wizard doesn't know this check, so it was skipped.";
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                r.State = ReqState.Unknown;
                r.Text = "Couldn't be checked.";
                r.Detail = ex.Message;
            }
            return r;
        }

        /// <summary>A failed restart or Defender check is the prepare flow's to fix; an ignored failure counts for nothing.</summary>
        public static ReqTally Tally(IEnumerable<ReqResult> results, ICollection<string> ignored)
        {
            var t = new ReqTally();
            foreach (ReqResult r in results)
            {
                if (r.State != ReqState.Failed || ignored.Contains(r.Name)) continue;
                if (Is(r.Name, DefenderOff)) { t.Prepare = true; t.Defender = true; }
                else if (Is(r.Name, NoPendingRestart)) t.Prepare = true;
                else t.Fails++;
            }
            return t;
        }

        static void Set(ReqResult r, bool ok, string pass, string fail)
        {
            r.State = ok ? ReqState.Passed : ReqState.Failed;
            r.Text = ok ? pass : fail;
        }

        static bool Is(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>The facts as Windows tells them.</summary>
    public sealed class WindowsReqFacts : IReqFacts
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct SystemPowerStatus
        {
            public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
            public int BatteryLifeTime, BatteryFullLifeTime;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemPowerStatus(out SystemPowerStatus s);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserGetInfo(string server, string user, int level, out IntPtr buf);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buf);

        // Windows' own connectivity probe: a host name, answered with a fixed text.
        private const string ProbeUrl = "http://www.msftconnecttest.com/connecttest.txt";

        public bool Elevated()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public bool Online()
        {
            var req = (HttpWebRequest)WebRequest.Create(ProbeUrl);
            req.Timeout = 8000;
            req.ReadWriteTimeout = 8000;
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var rd = new StreamReader(resp.GetResponseStream()))
                    // A sign-in page on hotel Wi-Fi answers too, but not with this text.
                    return rd.ReadToEnd().StartsWith("Microsoft Connect Test", StringComparison.Ordinal);
            }
            catch (WebException) { return false; }
        }

        public bool OnBattery()
        {
            SystemPowerStatus s;
            if (!GetSystemPowerStatus(out s)) throw new Win32Exception();
            return s.ACLineStatus == 0;
        }

        public bool RestartPending()
        {
            using (RegistryKey hklm = Hklm())
            {
                foreach (string k in new[] {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired" })
                    using (RegistryKey key = hklm.OpenSubKey(k)) if (key != null) return true;
                using (RegistryKey sm = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
                {
                    string[] renames = sm == null ? null : sm.GetValue("PendingFileRenameOperations") as string[];
                    return renames != null && Array.Exists(renames, delegate(string s) { return s.Length > 0; });
                }
            }
        }

        // The service's start type, not whether it runs right now: what safe mode sets is what counts.
        public bool DefenderOn()
        {
            using (RegistryKey hklm = Hklm())
            using (RegistryKey svc = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WinDefend"))
            {
                if (svc == null) return false;
                object start = svc.GetValue("Start");
                return !(start is int) || (int)start != 4;
            }
        }

        public AccountInfo Account()
        {
            var a = new AccountInfo();
            IntPtr buf;
            // Level 24 says whether the local account is tied to an internet (Microsoft) identity.
            if (NetUserGetInfo(null, Environment.UserName, 24, out buf) == 0)
            {
                try { a.MicrosoftAccount = Marshal.ReadInt32(buf) != 0; }
                finally { NetApiBufferFree(buf); }
            }
            // Level 1: name, password, then the password's age in seconds.
            int code = NetUserGetInfo(null, Environment.UserName, 1, out buf);
            if (code != 0) throw new Win32Exception(code);
            try { a.PasswordLastSet = DateTime.Now.AddSeconds(-(uint)Marshal.ReadInt32(buf, IntPtr.Size * 2)); }
            finally { NetApiBufferFree(buf); }
            return a;
        }

        // The 64-bit view, so a 32-bit process reads the same keys Windows does.
        private static RegistryKey Hklm()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }
    }
}
#endif
