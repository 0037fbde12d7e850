/*
 * Finds the registry hives of the machine's accounts and loads the ones that are not already
 * present. Signed-in accounts are found as SID keys under HKEY_USERS that carry a Volatile
 * Environment subkey. Every other profile folder under the system drive's Users directory has its
 * NTUSER.DAT, and UsrClass.dat if present, loaded through reg.exe under generated names. Loading
 * happens once, on the first OtherUserHives call, and every hive this instance loaded is recorded
 * in _loaded so that UnloadAll can release it later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace PlaybookWizard.Core.Engine
{
    /// <summary>The current account and the other accounts on the machine,
    /// reachable as HKEY_USERS\SID when the account is signed in and as a
    /// mounted hive when it isn't.</summary>
    public sealed class UserHives : IUserHives
    {
        private readonly IEngineLog _log;
        private readonly IProcessRunner _proc;
        /// <summary>
        /// Path of a UsrClass.dat to copy into the Default profile when that profile has none; null
        /// or empty turns the copy off.
        /// </summary>
        private readonly string _defaultUsrClass;
        /// <summary>
        /// Only hives this instance loaded itself go here, so UnloadAll never unloads a hive that
        /// was already under HKU.
        /// </summary>
        private readonly List<string> _loaded = new List<string>();
        /// <summary>
        /// Names of the NTUSER hives only; the matching "_Classes" mounts are not listed.
        /// </summary>
        private readonly List<string> _userHives = new List<string>();
        /// <summary>
        /// Set before any work is done, so MountAll runs at most once even if it fails partway
        /// through.
        /// </summary>
        private bool _mounted;

        public UserHives(IEngineLog log, IProcessRunner proc, string defaultUsrClass)
        { _log = log; _proc = proc; _defaultUsrClass = defaultUsrClass; }

        public string CurrentSid()
        {
            using (var id = WindowsIdentity.GetCurrent())
                return id.User.Value;
        }

        /// <summary>A signed-in account is one whose HKEY_USERS\&lt;SID&gt; carries
        /// a Volatile Environment subkey.</summary>
        public IList<string> SignedInSids()
        {
            var sids = new List<string>();
            foreach (string name in Registry.Users.GetSubKeyNames())
            {
                // Skips non-SID keys such as .DEFAULT.
                if (!name.StartsWith("S-", StringComparison.Ordinal)) continue;
                // The SID_Classes companions are the same account's classes hive, not separate
                // accounts.
                if (name.EndsWith("_Classes", StringComparison.Ordinal)) continue;

                try
                {
                    using (var k = Registry.Users.OpenSubKey(name + "\\Volatile Environment"))
                        if (k != null) sids.Add(name);
                }
                catch (System.Security.SecurityException e)
                { _log.Emit("  couldn't read HKU\\" + name + ": " + e.Message, "WARN"); }
            }
            return sids;
        }

        /// <summary>The mount names of the hives of every profile on the
        /// machine whose owner isn't signed in, the Default profile
        /// included. The hives are loaded once per run and stay loaded
        /// until UnloadAll.</summary>
        public IList<string> OtherUserHives()
        {
            // The first call does the loading; later calls return the same list.
            MountAll();
            return _userHives;
        }

        private bool Mount(string name, string file)
        {
            // A name that already exists under HKU counts as mounted but is not recorded, so it is
            // never unloaded here.
            if (_loaded.Contains(name)) return true;
            using (var existing = Registry.Users.OpenSubKey(name))
                if (existing != null) return true;

            var r = _proc.Run(1, "reg.exe", string.Format("load \"HKU\\{0}\" \"{1}\"", name, file), null, 30000);
            if (r.Code != 0)
            {
                _log.Emit("  could not load the user hive " + file, "WARN");
                return false;
            }
            _loaded.Add(name);
            return true;
        }

        private void MountAll()
        {
            if (_mounted) return;
            _mounted = true;

            // For a system directory of C:\Windows\system32 this gives C:\Users.
            string usersRoot = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Users");
            var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Default User", "Public", "All Users" };
            var profiles = new List<string>();
            try
            {
                foreach (string d in Directory.GetDirectories(usersRoot))
                {
                    var info = new DirectoryInfo(d);
                    if (skip.Contains(info.Name)) continue;
                    // Skips junctions, so a redirecting folder does not produce the same hive
                    // twice.
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    profiles.Add(d);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { _log.Emit("  couldn't list " + usersRoot + ": " + e.Message, "WARN"); }

            // Signed-in accounts already have their hives under HKU by SID, so their profile
            // folders are dropped from the list.
            foreach (string sid in SignedInSids())
            {
                using (var k = Registry.Users.OpenSubKey(sid + "\\Volatile Environment"))
                {
                    // Convert.ToString(null) gives an empty string, so a missing key or value
                    // removes nothing.
                    string up = Convert.ToString(k == null ? null : k.GetValue("USERPROFILE"));
                    if (!string.IsNullOrEmpty(up))
                        profiles.RemoveAll(d => string.Equals(d, up, StringComparison.OrdinalIgnoreCase));
                }
            }

            // Only profiles other than Default are numbered, in directory order; with Default plus
            // two other profiles the names are AME_UserHive_Default, AME_UserHive_1 and
            // AME_UserHive_2.
            int i = 0;
            foreach (string profile in profiles)
            {
                string ntuser = Path.Combine(profile, "NTUSER.DAT");
                if (!File.Exists(ntuser)) continue;

                string mount;
                if (profile.EndsWith("\\Default", StringComparison.OrdinalIgnoreCase))
                    mount = "AME_UserHive_Default";
                else
                {
                    i++; mount = "AME_UserHive_" + i;
                }

                // If the NTUSER hive cannot be loaded, its classes hive is not tried either.
                if (!Mount(mount, ntuser)) continue;
                _userHives.Add(mount);

                string usrclass = Path.Combine(profile, "AppData\\Local\\Microsoft\\Windows\\UsrClass.dat");
                // The copy is made only for the Default profile, and only when it has no classes
                // hive of its own.
                if (!File.Exists(usrclass) && mount == "AME_UserHive_Default" &&
                    !string.IsNullOrEmpty(_defaultUsrClass) && File.Exists(_defaultUsrClass))
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(usrclass));
                        File.Copy(_defaultUsrClass, usrclass, true);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    { _log.Emit("  couldn't give the Default profile a classes hive: " + e.Message, "WARN"); }
                }
                // A failure to load the classes hive is only logged; the NTUSER mount stays listed
                // in _userHives.
                if (File.Exists(usrclass)) Mount(mount + "_Classes", usrclass);
            }
        }

        public void UnloadAll()
        {
            foreach (string n in _loaded.ToArray())
            {
                // Collecting garbage and running finalizers first releases leftover registry
                // handles that would otherwise keep the hive busy and make the unload fail.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                var r = _proc.Run(1, "reg.exe", string.Format("unload \"HKU\\{0}\"", n), null, 15000);
                if (r.Code != 0) _log.Emit("  could not unload HKU\\" + n + " (reg.exe exit " + r.Code + ")", "WARN");
            }
            // Cleared even when an unload failed, so a failed hive is not tried again.
            _loaded.Clear();
        }
    }
}
