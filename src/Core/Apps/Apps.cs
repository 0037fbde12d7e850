using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace PlaybookWizard.Core.Apps
{
    // Optional apps installed after the playbook, through winget or a signed direct download.
    public sealed class AppEntry
    {
        /// <summary>The section the checkbox sits in.</summary>
        public string Group = "";

        /// <summary>What the checkbox says, on its own line.</summary>
        public string Name = "";

        /// <summary>The winget package id.</summary>
        public string Id = "";

        /// <summary>The real installer, when it is https, signed, and verified before it runs. Empty means winget.</summary>
        public string Url = "";

        /// <summary>Silent-install switches for that installer.</summary>
        public string Args = "";

        /// <summary>The Authenticode publisher the download must be signed by, or it never runs.</summary>
        public string Signer = "";

        /// <summary>Run the installer as the user instead of SYSTEM, for the few that refuse to on another account's machine.</summary>
        public bool AsUser;

        /// <summary>A direct download instead of winget's copy.</summary>
        public bool Direct { get { return Url.Length > 0; } }
    }

    public static class AppCatalog
    {
        /// <summary>The list when you have no apps.json. The editor starts here the first time you open it.</summary>
        public static List<AppEntry> Defaults()
        {
            // Every entry with a Url here also has a Signer. Load demands the same of apps.json,
            // and SignerMatches never passes an empty one.
            var l = new List<AppEntry>();
            l.Add(new AppEntry { Group = "Browsers", Name = "Brave", Id = "Brave.Brave" });
            l.Add(new AppEntry {
                Group = "Browsers", Name = "Firefox", Id = "Mozilla.Firefox",
                Url = "https://download.mozilla.org/?product=firefox-latest-ssl&os=win64&lang=en-US", Args = "/S",
                Signer = "Mozilla Corporation" });
            l.Add(new AppEntry {
                Group = "Browsers", Name = "Google Chrome", Id = "Google.Chrome",
                Url = "https://dl.google.com/dl/chrome/install/googlechromestandaloneenterprise64.msi", Args = "",
                Signer = "Google LLC" });
            l.Add(new AppEntry { Group = "Browsers", Name = "LibreWolf", Id = "LibreWolf.LibreWolf" });
            l.Add(new AppEntry { Group = "Tools", Name = "7-Zip", Id = "7zip.7zip" });
            l.Add(new AppEntry { Group = "Tools", Name = "Notepad++", Id = "Notepad++.Notepad++" });
            l.Add(new AppEntry { Group = "Tools", Name = "VLC", Id = "VideoLAN.VLC" });
            l.Add(new AppEntry { Group = "Tools", Name = "Everything", Id = "voidtools.Everything" });
            l.Add(new AppEntry { Group = "Tools", Name = "ShareX", Id = "ShareX.ShareX" });
            l.Add(new AppEntry {
                Group = "Gaming", Name = "Steam", Id = "Valve.Steam",
                Url = "https://cdn.akamai.steamstatic.com/client/installer/SteamSetup.exe", Args = "/S",
                Signer = "Valve Corp." });
            l.Add(new AppEntry {
                Group = "Gaming", Name = "Discord", Id = "Discord.Discord",
                Url = "https://discord.com/api/downloads/distributions/app/installers/latest?channel=stable&platform=win&arch=x64",
                Args = "-s", Signer = "Discord Inc.", AsUser = true });
            l.Add(new AppEntry {
                Group = "Gaming", Name = "Spotify", Id = "Spotify.Spotify",
                Url = "https://download.scdn.co/SpotifySetup.exe", Args = "/silent",
                Signer = "Spotify AB", AsUser = true });
            l.Add(new AppEntry {
                Group = "Gaming", Name = "Epic Games", Id = "EpicGames.EpicGamesLauncher",
                Url = "https://launcher-public-service-prod06.ol.epicgames.com/launcher/api/installer/download/EpicGamesLauncherInstaller.msi",
                Args = "", Signer = "Epic Games Inc." });
            l.Add(new AppEntry {
                Group = "Runtimes", Name = "Visual C++ 2015-2022", Id = "Microsoft.VCRedist.2015+.x64",
                Url = "https://aka.ms/vs/17/release/vc_redist.x64.exe", Args = "/install /quiet /norestart",
                Signer = "Microsoft Corporation" });
            l.Add(new AppEntry {
                Group = "Runtimes", Name = ".NET Desktop Runtime 8", Id = "Microsoft.DotNet.DesktopRuntime.8",
                Url = "https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe", Args = "/install /quiet /norestart",
                Signer = ".NET" });
            l.Add(new AppEntry {
                Group = "Runtimes", Name = "DirectX", Id = "Microsoft.DirectX",
                Url = "https://download.microsoft.com/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe",
                Args = "/Q", Signer = "Microsoft Corporation" });
            return l;
        }

        /// <summary>
        /// IsWingetId requires a dot, a letter or digit first, and nothing but letters, digits and
        /// . - _ +. That keeps spaces and quotes out, which matters because ArgLine joins the
        /// arguments with spaces.
        /// </summary>
        public static bool IsWingetId(string id)
        {
            // a winget id has a publisher and a name, split by a dot
            if (string.IsNullOrEmpty(id) || id.Length > 128 || !id.Contains(".")) return false;
            return Regex.IsMatch(id, @"^[A-Za-z0-9][A-Za-z0-9\.\-_+]*$");
        }

        /// <summary>apps.json: one app, or a list of them. A missing file gets the built-in list; a file
        /// that cannot be read gets it too, with a line in the log.</summary>
        public static List<AppEntry> Load(string file, List<string> warnings)
        {
            // Only a missing file falls back silently. An empty or whitespace file yields a null
            // root, which gets skipped with a warning, so the result is an empty list rather than
            // the defaults.
            if (!File.Exists(file)) return Defaults();
            object root;
            try
            {
                string text = File.ReadAllText(file);
                root = string.IsNullOrWhiteSpace(text) ? null : new JavaScriptSerializer().DeserializeObject(text);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException)
            {
                if (warnings != null) warnings.Add("apps.json could not be read, so the built-in app list is used: " + e.Message);
                return Defaults();
            }
            var items = new List<object>();
            var arr = root as object[];
            // A single object is treated as a one-item list.
            if (arr != null) items.AddRange(arr); else items.Add(root);

            var catalog = new List<AppEntry>();
            foreach (var it in items)
            {
                // Items that are not objects give a null dictionary and an empty id, so they are
                // skipped with a warning.
                var d = it as System.Collections.Generic.IDictionary<string, object>;
                string id = Text(d, "id");
                if (!IsWingetId(id))
                {
                    if (warnings != null) warnings.Add("apps.json: \"" + id + "\" is not a winget package id, skipped.");
                    continue;
                }
                string name = Text(d, "name"); if (name.Length == 0) name = id;
                string group = Text(d, "group"); if (group.Length == 0) group = "Apps";
                var e = new AppEntry { Group = group, Name = name, Id = id };
                string url = Text(d, "url");
                // An entry whose url fails the check is still kept, but falls back to winget.
                if (url.Length > 0)
                {
                    string signer = Text(d, "signer");
                    // https only, and a signer to compare against, or there is nothing to check the download with
                    if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || signer.Length == 0)
                    {
                        if (warnings != null) warnings.Add("apps.json: \"" + id + "\" needs an https \"url\" and the \"signer\" on its code signature, so winget is used.");
                    }
                    else
                    {
                        e.Url = url;
                        e.Args = Text(d, "args");
                        e.Signer = signer;
                        // Only the text "true", in any case, turns AsUser on.
                        e.AsUser = string.Equals(Text(d, "user"), "true", StringComparison.OrdinalIgnoreCase);
                    }
                }
                catalog.Add(e);
            }
            return catalog;
        }

        /// <summary>
        /// Keys match ignoring case, and the first match wins.
        /// </summary>
        static string Text(System.Collections.Generic.IDictionary<string, object> d, string key)
        {
            if (d == null) return "";
            foreach (var kv in d) if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return Ui.Theme.ToText(kv.Value);
            return "";
        }

        public static string Name(List<AppEntry> catalog, string id)
        {
            var e = Find(catalog, id);
            // An id missing from the catalog shows as the id itself.
            return e != null && e.Name != null ? e.Name : id;
        }

        public static AppEntry Find(List<AppEntry> catalog, string id)
        {
            foreach (var e in catalog) if (string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }

        /// <summary>
        /// This returns a new list and leaves the input alone. It drops empty strings and every
        /// copy of item, ignoring case, and appends item when on. ["A","a","B"] with ("A", true)
        /// gives ["B","A"].
        /// </summary>
        public static List<string> SetItem(IEnumerable<string> list, string item, bool on)
        {
            var o = new List<string>();
            foreach (var s in list)
                if (!string.IsNullOrEmpty(s) && !string.Equals(s, item, StringComparison.OrdinalIgnoreCase)) o.Add(s);
            if (on) o.Add(item);
            return o;
        }

        public static string SummaryText(List<AppEntry> catalog, List<string> picked)
        {
            if (picked.Count == 0) return "None picked. Installed after the playbook, before the restart.";
            var names = new List<string>();
            foreach (var id in picked) names.Add(Name(catalog, id));
            return string.Join(", ", names);
        }
    }

    public static class DirectInstall
    {
        /// <summary>More than any installer here is, and a cap so a hostile redirect cannot eat the disk.</summary>
        public const int MaxBytes = 1024 * 1024 * 1024;

        /// <summary>The longest RunOnce line that is written.</summary>
        public const int RunOnceMax = 260;

        public static bool IsMsi(string finalUrl)
        {
            // This uses the path of the final URL after redirects, so a query string does not hide
            // ".msi", and a link without it counts as an exe.
            if (string.IsNullOrEmpty(finalUrl)) return false;
            Uri u;
            string path = Uri.TryCreate(finalUrl, UriKind.Absolute, out u) ? u.AbsolutePath : finalUrl;
            return path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Where the download goes.</summary>
        public static string FileFor(string workDir, string id, bool msi)
        {
            // Anything but letters, digits, '.' and '-' becomes '_'.
            // "Microsoft.VCRedist.2015+.x64" becomes "Microsoft.VCRedist.2015_.x64.exe".
            var sb = new StringBuilder();
            foreach (char c in id) sb.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_');
            return Path.Combine(workDir, sb + (msi ? ".msi" : ".exe"));
        }

        /// <summary>The program and its arguments. An MSI is msiexec's job, not the installer's, and /qn is silence.</summary>
        public static System.ValueTuple<string, string> CommandLine(string file, string args, bool msi, string system32)
        {
            // msiexec comes from the given system32 folder, not a PATH search. The Trim drops the
            // trailing space when there are no args.
            args = (args ?? "").Trim();
            if (msi)
                return new System.ValueTuple<string, string>(
                    Path.Combine(system32, "msiexec.exe"),
                    ("/i \"" + file + "\" /qn /norestart " + args).Trim());
            return new System.ValueTuple<string, string>(file, args);
        }

        /// <summary>What gets run at the next sign-in, or null when it is too long for the one value that holds it.</summary>
        public static string RunOnceCommand(string installer, string args)
        {
            // quoted, inside cmd's own quotes, and deleting the installer after
            var sb = new StringBuilder("cmd.exe /c \"\"");
            // cmd /c strips the first and last quote, leaving the installer path quoted. Installer
            // C:\w\a.exe with args /S gives cmd.exe /c ""C:\w\a.exe" /S & del "C:\w\a.exe"".
            // Because of "&", del runs whatever the installer returns.
            sb.Append(installer).Append('"');
            if (!string.IsNullOrWhiteSpace(args)) sb.Append(' ').Append(args.Trim());
            sb.Append(" & del \"").Append(installer).Append("\"\"");
            string cmd = sb.ToString();
            // A null here means nothing should be written, since the line would pass RunOnceMax.
            return cmd.Length <= RunOnceMax ? cmd : null;
        }

        /// <summary>The RunOnce value's name.</summary>
        public static string RunOnceName(string id)
        {
            // A value name is unique per id, so writing again for the same app replaces the
            // earlier entry.
            return "LORVITOR Wizard install " + id;
        }

        public static WingetResult Result(int code)
        {
            // Only 0, 3010, 1641 and 1638 count as success. Every other code is a failure that
            // reports its number.
            switch (code)
            {
                case 0:
                    return new WingetResult { Ok = true, Text = "installed" };
                case 3010:
                case 1641: // rebooting, so the same answer as winget's
                    return new WingetResult { Ok = true, Text = "installed; it finishes after the restart" };
                case 1638:
                    return new WingetResult { Ok = true, Text = "a newer version is already installed" };
                case 1602:
                    return new WingetResult { Ok = false, Text = "the installer was cancelled" };
                case 1618:
                    return new WingetResult { Ok = false, Text = "another installer was running" };
                default:
                    return new WingetResult { Ok = false, Text = "the installer stopped with code " + code.ToString(CultureInfo.InvariantCulture) };
            }
        }

        /// <summary>The publisher has to be on the download's code signature, or it does not run.</summary>
        public static bool SignerMatches(string signer, string expected)
        {
            // An empty expected signer never matches. Otherwise the comparison is exact after
            // trimming and ignores case; a partial match does not count.
            return !string.IsNullOrEmpty(expected)
                && string.Equals((signer ?? "").Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class WingetResult
    {
        public bool Ok;
        public bool Later; // installed, but finishes after the restart
        public string Text = "";
    }

    public sealed class AppResult
    {
        public bool Ok;
        public bool Later; // installed, but finishes after the restart
        public string Id = "";
        public string Name = "";
        public string Text = "";
    }

    public static class Winget
    {
        /// <summary>The App Installer package that owns winget.exe.</summary>
        public const string AppInstallerFamily = "Microsoft.DesktopAppInstaller_8wekyb3d8bbwe";

        public static WingetResult Result(int code)
        {
            // Formatting as unsigned 8-digit hex makes negative exit codes comparable with the
            // listed values; -1 becomes "0xFFFFFFFF".
            string h = "0x" + ((uint)code).ToString("X8");
            switch (h)
            {
                case "0x00000000":
                    return new WingetResult { Ok = true, Text = "installed" };
                case "0x8A150061":
                    return new WingetResult { Ok = true, Text = "already installed" };
                case "0x8A15002B":
                    return new WingetResult { Ok = true, Text = "already up to date" };
                case "0x8A150109":
                    return new WingetResult { Ok = true, Text = "installed; it finishes after the restart" };
                case "0x8A150014":
                    return new WingetResult { Ok = false, Text = "not found in winget" };
                default:
                    return new WingetResult { Ok = false, Text = "winget stopped with code " + h };
            }
        }

        /// <summary>
        /// --exact keeps winget from installing a package whose id only contains this one.
        /// </summary>
        public static string[] Args(string id)
        {
            // the winget source only, silent, with the agreements accepted
            return new string[] { "install", "--id", id, "--exact", "--source", "winget",
                "--silent", "--accept-package-agreements", "--accept-source-agreements" };
        }

        public static string ArgLine(string id)
        {
            return string.Join(" ", Args(id));
        }

        /// <summary>PATH first, then the folder App Installer lands in.</summary>
        public static string FindPath(string pathVar, string localAppData)
        {
            // Entries lose surrounding spaces and quotes and have variables expanded, and the
            // first folder holding winget.exe wins. The result is "" rather than null when nothing
            // is found.
            foreach (string raw in (pathVar ?? "").Split(';'))
            {
                string p = raw.Trim().Trim('"'); if (p.Length == 0) continue;
                try
                {
                    string c = Path.Combine(Environment.ExpandEnvironmentVariables(p), "winget.exe");
                    if (File.Exists(c)) return c;
                }
                catch (ArgumentException) { continue; } // a bad PATH entry is not a reason to give up
            }
            if (!string.IsNullOrEmpty(localAppData))
            {
                string c = Path.Combine(localAppData, @"Microsoft\WindowsApps\winget.exe");
                if (File.Exists(c)) return c;
            }
            return "";
        }

        public static string MissingText(string why)
        {
            string t = "winget (App Installer) is not on this PC, so no apps were installed. The playbook may"
                + " have removed it.";
            if (!string.IsNullOrEmpty(why)) t += " (" + why.Trim() + ")";
            return t;
        }

        /// <summary>
        /// NotPrintable removes everything outside ASCII 0x20-0x7E. Spinner matches lines made only
        /// of - \ | / and spaces, and Bytes matches progress text such as "12.5 MB / ".
        /// </summary>
        static readonly Regex NotPrintable = new Regex(@"[^\x20-\x7E]", RegexOptions.IgnoreCase);
        static readonly Regex Spinner = new Regex(@"^[\-\\\|/ ]+$", RegexOptions.IgnoreCase);
        static readonly Regex Bytes = new Regex(@"\d+(\.\d+)? ?[KMG]?B / ", RegexOptions.IgnoreCase);

        /// <summary>The last lines of install output, with winget's spinners pulled out so the log says something.</summary>
        public static string Tail(IEnumerable<string> lines)
        {
            var keep = new List<string>();
            foreach (string l in lines)
            {
                string t = NotPrintable.Replace(l ?? "", "").Trim();   // spinners and block characters
                if (t.Length == 0 || Spinner.IsMatch(t) || Bytes.IsMatch(t)) continue;
                keep.Add(t);
            }
            if (keep.Count == 0) return "";
            // With five kept lines, the last three are returned, joined by " | ".
            int start = Math.Max(0, keep.Count - 3);
            return string.Join(" | ", keep.GetRange(start, keep.Count - start));
        }

        /// <summary>The sentence above the finished box, written once, not once per app.</summary>
        public static string DoneText(IList<AppResult> results, string note)
        {
            // Priority runs: note, then failures, then nothing installed, then a single app, then
            // all installed, then a count. One Ok app plus one Later app gives "1 app is
            // installed. X installs when you sign in after the restart."
            if (results == null || results.Count == 0) return "";

            var bad = new List<string>();
            var later = new List<string>();
            int good = 0;
            foreach (var r in results)
            {
                string name = string.IsNullOrEmpty(r.Name) ? r.Id : r.Name;
                if (!r.Ok) { bad.Add(name); continue; }
                if (r.Later) { later.Add(name); continue; }
                good++;
            }

            string lateSentence = later.Count == 0 ? ""
                : string.Join(", ", later) + " " + (later.Count == 1 ? "installs" : "install") + " when you sign in after the restart.";

            // a note takes the place of the count
            string appsSentence;
            if (!string.IsNullOrEmpty(note)) appsSentence = note;
            else if (bad.Count > 0) appsSentence = "Couldn't install: " + string.Join(", ", bad) + ". The log says why.";
            else if (good == 0) appsSentence = "";
            else if (results.Count == 1)
                appsSentence = (string.IsNullOrEmpty(results[0].Name) ? results[0].Id : results[0].Name) + " is installed.";
            else if (later.Count == 0)
                appsSentence = "All " + good + " apps are installed.";
            else
                appsSentence = good + " " + (good == 1 ? "app is" : "apps are") + " installed.";

            if (appsSentence.Length == 0) return lateSentence;
            if (lateSentence.Length == 0) return appsSentence;
            return appsSentence + " " + lateSentence;
        }
    }
}
