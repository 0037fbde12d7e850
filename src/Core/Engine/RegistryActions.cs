/*
 * Applies registry value and key operations described by YAML-style parameter objects. Targets
 * turns one path into one or more concrete targets, sending HKCU paths to per-user hives under HKU
 * according to a scope. ApplyValue and ApplyKey try each target at most twice. On the first access
 * denial they call GrantOwnership; on the second they pass the equivalent reg.exe command to
 * RegAsTrustedInstaller. The static helpers KindOf, ParseNumber, ToRegData and RegExeValueArgs
 * turn text data into typed values or reg.exe arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PlaybookWizard.Core.Yaml;

namespace PlaybookWizard.Core.Engine
{
    public sealed class RegistryActions : IRegistryActions
    {
        /// <summary>
        /// Maps short and long hive names, ignoring case, to the hive names that Base switches on.
        /// </summary>
        static readonly Dictionary<string, string> Hives =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"HKLM","LocalMachine"}, {"HKEY_LOCAL_MACHINE","LocalMachine"},
                {"HKCU","CurrentUser"},  {"HKEY_CURRENT_USER","CurrentUser"},
                {"HKCR","ClassesRoot"},  {"HKEY_CLASSES_ROOT","ClassesRoot"},
                {"HKU","Users"},         {"HKEY_USERS","Users"},
                {"HKCC","CurrentConfig"},{"HKEY_CURRENT_CONFIG","CurrentConfig"},
            };
        /// <summary>
        /// KindOf falls back to String for any name missing from this table.
        /// </summary>
        static readonly Dictionary<string, RegistryValueKind> Types =
            new Dictionary<string, RegistryValueKind>(System.StringComparer.OrdinalIgnoreCase)
            {
                {"REG_SZ", RegistryValueKind.String},
                {"REG_EXPAND_SZ", RegistryValueKind.ExpandString},
                {"REG_MULTI_SZ", RegistryValueKind.MultiString},
                {"REG_DWORD", RegistryValueKind.DWord},
                {"REG_QWORD", RegistryValueKind.QWord},
                {"REG_BINARY", RegistryValueKind.Binary},
                {"REG_NONE", RegistryValueKind.None},
            };
        /// <summary>
        /// Matches a subkey that is SOFTWARE\Classes itself or lies below it, allowing repeated
        /// backslashes.
        /// </summary>
        static readonly Regex ClassesRx = new Regex(@"^SOFTWARE\\+Classes(\\+|$)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Strips that prefix and any backslashes after it, e.g. "SOFTWARE\Classes\.txt" becomes
        /// ".txt".
        /// </summary>
        static readonly Regex ClassesPrefixRx = new Regex(@"^SOFTWARE\\+Classes\\*", RegexOptions.IgnoreCase);

        /// <summary>
        /// Injected services: the log for warnings, the runner for reg.exe and the source of user
        /// hive names for Targets.
        /// </summary>
        readonly IEngineLog _log;
        readonly IProcessRunner _proc;
        readonly IUserHives _hives;

        public RegistryActions(IEngineLog log, IProcessRunner proc, IUserHives hives)
        {
            _log = log; _proc = proc; _hives = hives;
        }

        // PURE: "REG_SZ" → RegistryValueKind; unknown → String.
        public static RegistryValueKind KindOf(string regType)
        {
            RegistryValueKind k;
            // A null type becomes "", which is not in the table, so it yields String.
            return Types.TryGetValue(regType ?? "", out k) ? k : RegistryValueKind.String;
        }

        // PURE: "0x…" hex (throws on bad hex) or a plain decimal (0 when unparsable).
        public static long ParseNumber(string data)
        {
            data = data ?? "";
            // Convert.ToInt64 in base 16 accepts the 0x prefix but throws on non-hex digits.
            if (data.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return Convert.ToInt64(data, 16);
            long n;
            // Decimal parsing uses the current culture; unparsable or out-of-range text gives 0
            // instead of throwing.
            return long.TryParse(data, NumberStyles.Integer, CultureInfo.CurrentCulture, out n) ? n : 0;
        }

        // PURE: typed registry data for a kind & raw text.
        public static object ToRegData(RegistryValueKind kind, string data)
        {
            data = data ?? "";
            switch (kind)
            {
                // Keeps the low 32 bits and reinterprets them as a signed int for SetValue, e.g.
                // "0xFFFFFFFF" becomes -1, stored as FFFFFFFF, and "4294967296" becomes 0.
                case RegistryValueKind.DWord:   return unchecked((int)(uint)(ParseNumber(data) & 0xFFFFFFFFL));
                case RegistryValueKind.QWord:   return ParseNumber(data);
                case RegistryValueKind.Binary:  return HexBytes(data);
                case RegistryValueKind.MultiString:
                    // The separator is the literal two characters backslash and zero, not a NUL,
                    // so "a\0b" gives ["a","b"]; empty data gives an empty array rather than [""].
                    return data.Length == 0 ? new string[0] : data.Split(new[] { "\\0" }, StringSplitOptions.None);
                default: return data;                 // REG_SZ / EXPAND_SZ / NONE
            }
        }

        static byte[] HexBytes(string data)
        {
            // Every non-hex character is removed first, so "01 ab,FF" becomes "01abFF", which
            // gives bytes 0x01, 0xAB and 0xFF.
            string h = Regex.Replace(data, "[^0-9A-Fa-f]", "");
            var b = new List<byte>();
            // The loop condition drops a trailing odd digit.
            for (int i = 0; i + 1 < h.Length; i += 2) b.Add(Convert.ToByte(h.Substring(i, 2), 16));
            return b.ToArray();
        }

        // PURE: arguments for reg.exe ADD/DELETE of one value.
        public static string RegExeValueArgs(string label, string valName, RegistryValueKind kind,
                                             string data, bool delete)
        {
            data = data ?? "";
            // An empty name targets the default value through /ve; quotes in the name are escaped
            // with a backslash for the command line.
            string valArg = string.IsNullOrEmpty(valName) ? "/ve" : "/v \"" + valName.Replace("\"", "\\\"") + "\"";
            if (delete)
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "delete \"{0}\" {1} /f", label, valArg);
            string t, d = data;
            switch (kind)
            {
                case RegistryValueKind.ExpandString: t = "REG_EXPAND_SZ"; break;
                case RegistryValueKind.MultiString:  t = "REG_MULTI_SZ";  break;
                // Passes the low 32 bits as eight hex digits, e.g. data "10" becomes "0x0000000A".
                case RegistryValueKind.DWord:        t = "REG_DWORD";  d = "0x" + (ParseNumber(data) & 0xFFFFFFFFL).ToString("X8"); break;
                // A negative number appears as its 16-digit two's-complement form.
                case RegistryValueKind.QWord:        t = "REG_QWORD";  d = "0x" + ParseNumber(data).ToString("X16"); break;
                // Binary data is cleaned the same way as in HexBytes and passed as one run of hex
                // digits.
                case RegistryValueKind.Binary:       t = "REG_BINARY"; d = Regex.Replace(data, "[^0-9A-Fa-f]", ""); break;
                case RegistryValueKind.None:         t = "REG_NONE"; break;
                default:                             t = "REG_SZ"; break;
            }
            // Multi-string data is passed through unchanged, so reg.exe reads its literal \0
            // separators, which is reg.exe's default separator.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "add \"{0}\" {1} /t {2} /d \"{3}\" /f", label, valArg, t, d.Replace("\"", "\\\""));
        }

        // PURE-with-IO: fan-out → every concrete .NET registry target a YAML path names.
        public static List<RegTarget> Targets(string path, string scope, IUserHives hives,
                                              Func<string, bool> usersKeyExists)
        {
            // Collapses doubled backslashes, then splits at the first one: "HKLM\SOFTWARE\X" gives
            // hive "HKLM" and sub "SOFTWARE\X"; with no backslash the whole path is the hive and
            // sub is "".
            string p = (path ?? "").Replace(@"\\", @"\");
            int bs = p.IndexOf('\\');
            string hive = bs < 0 ? p : p.Substring(0, bs);
            string sub  = bs < 0 ? "" : p.Substring(bs + 1);
            var list = new List<RegTarget>();

            // HKCU paths never touch Registry.CurrentUser; each selected hive under HKU gets its
            // own target.
            if (string.Equals(hive, "HKCU", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(hive, "HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase))
            {
                string sc = (scope ?? "").ToLowerInvariant();
                // A null or empty scope means allusers, and any unrecognised scope also falls
                // through to that final branch.
                if (sc.Length == 0) sc = "allusers";
                var sids = new List<string>();
                if (sc == "currentuser")            sids.Add(hives.CurrentSid());
                else if (sc == "activeusers")       sids.AddRange(hives.SignedInSids());
                else if (sc == "defaultuser" || sc == "defaultusers")
                {
                    // Picks at most one entry, the hive named AME_UserHive_Default, from the other
                    // loaded hives.
                    foreach (string s in hives.OtherUserHives())
                        if (string.Equals(s, "AME_UserHive_Default", StringComparison.OrdinalIgnoreCase)) { sids.Add(s); break; }
                }
                else
                {
                    // Signed-in SIDs followed by the other loaded hives; duplicates are not
                    // removed.
                    sids.AddRange(hives.SignedInSids());
                    sids.AddRange(hives.OtherUserHives());
                }
                foreach (string raw in sids)
                {
                    string s = raw, sb = sub;
                    // The prefix check is case-sensitive, unlike the Classes match; such hives
                    // keep classes in a separate "<name>_Classes" hive.
                    if (raw.StartsWith("AME_UserHive_", StringComparison.Ordinal) && ClassesRx.IsMatch(sub))
                    {
                        // Example: "AME_UserHive_Default" with "SOFTWARE\Classes\.txt" becomes
                        // "AME_UserHive_Default_Classes" with ".txt".
                        s = raw + "_Classes"; sb = ClassesPrefixRx.Replace(sub, "", 1);
                        if (!usersKeyExists(s)) continue;                               // no Classes hive — skip
                    }
                    // The HKU-prefixed label is the form used for reg.exe arguments and log
                    // messages.
                    string full = sb.Length == 0 ? (s) : (s + "\\" + sb);
                    list.Add(new RegTarget { Hive = "Users", Sub = full, Label = "HKU\\" + full });
                }
                return list;
            }
            string dotNet;
            // An unknown hive throws here; because callers invoke Targets outside their try
            // blocks, the exception reaches the caller.
            if (!Hives.TryGetValue(hive, out dotNet))
                throw new ArgumentException("Key " + path + " does not name a valid registry hive.");
            // For non-HKCU paths the label is the caller's original path, not the normalised one.
            list.Add(new RegTarget { Hive = dotNet, Sub = sub, Label = path });
            return list;
        }

        // Concrete RegistryKey for a hive name.
        public static RegistryKey Base(string hive)
        {
            // The match is case-sensitive on the .NET hive names that Targets produces.
            switch (hive)
            {
                case "LocalMachine":   return Registry.LocalMachine;
                case "CurrentUser":    return Registry.CurrentUser;
                case "ClassesRoot":    return Registry.ClassesRoot;
                case "Users":          return Registry.Users;
                case "CurrentConfig":  return Registry.CurrentConfig;
                default: throw new ArgumentException("Unknown registry hive " + hive);
            }
        }

        // IMPURE
        static bool UsersKeyExists(string name)
        {
            // Opens the key read-only; OpenSubKey gives null when it is absent.
            using (RegistryKey k = Registry.Users.OpenSubKey(name)) return k != null;
        }

        static bool IsAccessDenied(Exception ex)
        {
            // Only these two exception types lead to the ownership and TrustedInstaller path.
            return ex is UnauthorizedAccessException || ex is System.Security.SecurityException;
        }

        // IMPURE: engine registry.add — Users-aware, scope-resolved, with TrustedInstaller fallback.
        public void ApplyValue(object p)
        {
            // Defaults: operation "add", type REG_SZ, scope allUsers; the operation is lower-cased
            // before comparison.
            string path = YamlValues.GetV(p, "path", "");
            string op   = YamlValues.GetV(p, "operation", "add").ToLowerInvariant();
            string val  = YamlValues.GetV(p, "value", "");
            RegistryValueKind kind = KindOf(YamlValues.GetV(p, "type", "REG_SZ"));
            string data = YamlValues.GetV(p, "data", "");
            var targets = Targets(path, YamlValues.GetV(p, "scope", "allUsers"), _hives, UsersKeyExists);
            foreach (RegTarget t in targets)
            {
                RegistryKey b = Base(t.Hive);
                bool done = false;
                // The loop runs at most two attempts and stops early once done is set.
                for (int attempt = 0; attempt < 2 && !done; attempt++)
                {
                    try
                    {
                        if (op == "delete")
                        {
                            // A missing key or missing value counts as success without any change.
                            using (RegistryKey k = b.OpenSubKey(t.Sub, true))
                                if (k != null && k.GetValue(val) != null) k.DeleteValue(val, false);
                        }
                        else
                        {
                            // "set" changes existing keys only; if the key is absent the target is
                            // marked done, and the continue ends the loop before CreateSubKey
                            // runs.
                            if (op == "set")
                                using (RegistryKey k = b.OpenSubKey(t.Sub))
                                    if (k == null) { done = true; continue; }
                            // "add" and any other operation create the key if needed and write the
                            // typed value.
                            using (RegistryKey k = b.CreateSubKey(t.Sub)) k.SetValue(val, ToRegData(kind, data), kind);
                        }
                        done = true;
                    }
                    catch (Exception ex)
                    {
                        if (IsAccessDenied(ex))
                        {
                            // The second denial runs the equivalent reg.exe command, and the
                            // target is marked done whatever reg.exe returns.
                            if (attempt == 0) GrantOwnership(b, t.Sub);       // take ownership, then retry
                            else { RegAsTrustedInstaller(RegExeValueArgs(t.Label, val, kind, data, op == "delete"), t.Label); done = true; }
                        }
                        else if (!(ex is OutOfMemoryException))
                        {
                            // Other errors are logged as a warning and the target is abandoned;
                            // OutOfMemoryException is rethrown.
                            _log.Emit("  registry error (" + t.Label + "): " + ex.Message, "WARN");
                            done = true;
                        }
                        else throw;
                    }
                }
            }
        }

        // IMPURE: recursive key delete/create with ownership step + fallback.
        public void ApplyKey(object p)
        {
            string path = YamlValues.GetV(p, "path", "");
            // Any operation other than "add", including the default, deletes the whole key tree,
            // and a missing key is not an error.
            string op   = YamlValues.GetV(p, "operation", "delete").ToLowerInvariant();
            var targets = Targets(path, YamlValues.GetV(p, "scope", "allUsers"), _hives, UsersKeyExists);
            foreach (RegTarget t in targets)
            {
                RegistryKey b = Base(t.Hive);
                bool done = false;
                for (int attempt = 0; attempt < 2 && !done; attempt++)
                {
                    try
                    {
                        // The empty using block only creates the key and closes it again.
                        if (op == "add")
                            using (RegistryKey k = b.CreateSubKey(t.Sub)) { }
                        else
                            b.DeleteSubKeyTree(t.Sub, false);
                        done = true;
                    }
                    catch (Exception ex)
                    {
                        // On denial the retry logic matches ApplyValue; the fallback is a plain
                        // reg.exe add or delete of the key with /f. An ArgumentException ends the
                        // target without a log entry.
                        if (IsAccessDenied(ex))
                        {
                            if (attempt == 0) GrantOwnership(b, t.Sub);        // take ownership, then retry
                            else { done = true; RegAsTrustedInstaller((op == "add" ? "add" : "delete") + " \"" + t.Label + "\" /f", t.Label); }
                        }
                        else if (ex is ArgumentException) done = true;
                        else if (!(ex is OutOfMemoryException))
                        {
                            _log.Emit("  registry error (" + t.Label + "): " + ex.Message, "WARN");
                            done = true;
                        }
                        else throw;
                    }
                }
            }
        }

        // TrustedInstaller redirect. true only on a reg.exe exit 0.
        bool RegAsTrustedInstaller(string regArgs, string label)
        {
            // Runs reg.exe under the TrustedInstaller identity and logs the outcome either way.
            ProcessResult rr = _proc.Run(EngineRun.TrustedInstaller, "reg.exe", regArgs, null, 20000, true, false);
            if (rr.Code == 0) { _log.Emit("  written as TrustedInstaller: " + label, "INFO"); return true; }
            _log.Emit("  could not change " + label + " (reg.exe exit " + rr.Code + ")", "WARN"); return false;
        }

        static void GrantOwnership(RegistryKey b, string sub)
        {
            // Both steps give the built-in Administrators group control of the key.
            var admin = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            try
            {
                // Opens the key with only TakeOwnership and sets the owner without reading other
                // sections; a missing key or failure is swallowed.
                using (RegistryKey k = b.OpenSubKey(sub, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.TakeOwnership))
                    if (k != null) { var s = k.GetAccessControl(AccessControlSections.None); s.SetOwner(admin); k.SetAccessControl(s); }
            }
            catch (Exception ex) when (IsAccessDenied(ex) || ex is System.IO.IOException || ex is System.InvalidOperationException)
            {
            }
            // As owner, the key can then be opened with ChangePermissions to add an
            // allow-full-control rule that subkeys inherit. Failures are swallowed here as well,
            // so the caller's retry shows whether it worked.
            try
            {
                using (RegistryKey k = b.OpenSubKey(sub, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ChangePermissions))
                    if (k != null)
                    {
                        var s = k.GetAccessControl();
                        s.AddAccessRule(new RegistryAccessRule(admin, RegistryRights.FullControl,
                            InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                        k.SetAccessControl(s);
                    }
            }
            catch (Exception ex) when (IsAccessDenied(ex) || ex is System.IO.IOException || ex is System.InvalidOperationException)
            {
            }
        }
    }
}
