using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Globalization;
using Microsoft.Win32;
using System.Security.Principal;
using System.Xml;
using System.Windows.Interop;
using System.Security.Cryptography;
using Microsoft.CSharp.RuntimeBinder;

namespace PlaybookWizard.Core.Ui
{
    // The wizard's look: colours, font, shape, layout and branding, read from a JSON theme.
    // Whatever a theme doesn't say falls back to the shipped look, so a theme that only changes
    // the colours is complete. Font names are XML-escaped before they go into the markup.
    public sealed class Theme
    {
        public Dictionary<string,object> Values { get; }
        public string Dir { get; private set; }         // folder of the theme, for backgrounds and logos
        public string File { get; private set; } = "";  // the theme.json file itself, when there was one

        Theme(Dictionary<string,object> v, string dir) { Values = v; Dir = dir; }

        // The shipped look, and what a theme doesn't mention.
        public static Dictionary<string,object> Defaults()
        {
            // This builds new dictionaries on every call, so one caller's changes never reach
            // another's.
            return Map(
                "name", "LORVITOR Wizard Dark",
                "colors", Map(
                    "background","#0A0A0B", "sidebar","#070708", "surface","#121214", "surfaceAlt","#1A1A1D",
                    "border","#27272B", "text","#E4E4E7", "textMuted","#9B9BA1",
                    "accent","#D4D4D8", "accentText","#0A0A0B",
                    "success","#5FD08A", "warning","#F2B33D", "error","#FF7A70"),
                "font", Map("family","Segoe UI Variable Text, Segoe UI", "displayFamily","Segoe UI Variable Display, Segoe UI",
                            "size",13, "titleSize",28),
                "shape", Map("radius",12, "buttonRadius",8),
                "layout", Map("sidebar","left", "sidebarWidth",230, "contentWidth",640, "width",940, "height",580, "showSteps", true),
                "branding", Map("title","", "logo","", "welcomeTitle","Open a playbook",
                                "welcomeText","Pick an AME playbook to see what it does, choose your options and run it.",
                                "finishTitle","All set", "finishText","The playbook has been applied. Restart to finish setting up your PC."),
                "background", Map("image","", "opacity",0.12m));
        }

        static Dictionary<string,object> Map(params object[] kv)
        {
            var d = new Dictionary<string,object>(StringComparer.Ordinal);
            // Arguments alternate key, value. Keys must be strings, and a repeated key overwrites
            // the earlier one.
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i+1];
            return d;
        }

        // Take a parsed theme and fill in anything it doesn't set. JavaScriptSerializer hands back
        // Dictionary<string,object> and object[], in any capitalisation the theme used.
        public static Dictionary<string,object> Merge(Dictionary<string,object> defaults, object over)
        {
            var o = over as IDictionary<string,object>;
            var r = new Dictionary<string,object>(StringComparer.Ordinal);
            foreach (var kv in defaults)
            {
                // An exact key match wins. Otherwise the first key that differs only in case is
                // used, in the dictionary's own order.
                object v = o == null ? null : Lookup(o, kv.Key);
                var sub = kv.Value as Dictionary<string,object>;
                if (sub != null)
                {
                    // A non-object value (a string, say) for a section falls back whole.
                    r[kv.Key] = Merge(sub, v);
                }
                else r[kv.Key] = v != null ? v : kv.Value;
            }
            return r;
        }

        static object Lookup(IDictionary<string,object> d, string key)
        {
            object v;
            if (d.TryGetValue(key, out v)) return v;
            foreach (var kv in d) if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        // No file: the shipped look.
        public static Theme FromDefaults(string programDir) { return new Theme(Merge(Defaults(), null), programDir); }

        // The first candidate that exists wins. Anything that can't be read or parsed is skipped
        // with a warning; then the built-in JSON, then the shipped look.
        public static Theme Load(IEnumerable<string> candidates, string programDir, List<string> warnings, string builtIn = null)
        {
            foreach (var c in candidates)
            {
                // A folder passes this test too. Reading it then fails, which lands in the warning
                // below, and the next candidate is tried.
                if (string.IsNullOrEmpty(c) || !(System.IO.File.Exists(c) || Directory.Exists(c))) continue;
                try
                {
                    // A blank file parses to null and yields the shipped look. It still wins over
                    // later candidates, and File still names it.
                    var parsed = ParseJson(System.IO.File.ReadAllText(c, System.Text.Encoding.UTF8));
                    // Dir is the theme file's own folder, so a relative logo or background is
                    // found next to it.
                    return new Theme(Merge(Defaults(), parsed), Path.GetDirectoryName(Path.GetFullPath(c))) { File = Path.GetFullPath(c) };
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException)
                {
                    warnings?.Add($"Couldn't read theme {c}: {ex.Message}");
                }
            }
            if (!string.IsNullOrEmpty(builtIn))
            {
                // The built-in theme has no file, so its images resolve from the program folder.
                try { return new Theme(Merge(Defaults(), ParseJson(builtIn)), programDir); }
                catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { warnings?.Add("Couldn't read the built-in theme: " + ex.Message); }
            }
            return FromDefaults(programDir);
        }

        // Where to look, best first: a theme file on the command line, the playbook's
        // wizard-theme.json, then a theme.json next to the program.
        public static List<string> Candidates(string themeArg, string playbookRoot, string programDir)
        {
            var c = new List<string>();
            if (!string.IsNullOrEmpty(themeArg)) c.Add(themeArg);
            if (!string.IsNullOrEmpty(playbookRoot)) c.Add(Path.Combine(playbookRoot, "wizard-theme.json"));
            c.Add(Path.Combine(programDir, "theme.json"));
            return c;
        }

        public static object ParseJson(string text)
        {
            // Blank text gives null, which Merge treats as a theme that sets nothing.
            if (string.IsNullOrWhiteSpace(text)) return null;
            // JSON objects come back as Dictionary<string,object>, arrays as object[], and numbers
            // as int, long or decimal.
            return new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(text);
        }

        // ---- reading values ----

        public object Get(string section, string key)
        {
            object s;
            // Values always has the defaults' keys in their own spelling, so an exact lookup is
            // enough here. The theme's capitalisation was already resolved in Merge.
            if (!Values.TryGetValue(section, out s)) return null;
            var d = s as IDictionary<string,object>;
            if (d == null) return null;
            object v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        public string Str(string section, string key) { return ToText(Get(section, key)); }

        public static string ToText(object v)
        {
            if (v == null) return "";
            var s = v as string; if (s != null) return s;
            if (v is bool) return (bool)v ? "True" : "False";
            // Invariant culture keeps the decimal point, so 0.12m gives "0.12" even where the
            // culture writes "0,12".
            var f = v as IFormattable; if (f != null) return f.ToString(null, CultureInfo.InvariantCulture);
            // Strings are handled above, before this branch. Otherwise "abc" would come out as "a
            // b c". Arrays flatten recursively, so [1,[2,3]] gives "1 2 3".
            var e = v as System.Collections.IEnumerable;
            if (e != null)
            {
                var parts = new List<string>();
                foreach (var x in e) parts.Add(ToText(x));
                return string.Join(" ", parts);
            }
            return v.ToString();
        }

        // A number from the theme: JSON numbers, booleans as 1 or 0, or text that parses as one.
        public bool TryNumber(string section, string key, out double value)
        {
            object v = Get(section, key);
            value = 0;
            if (v == null) return false;
            if (v is bool) { value = (bool)v ? 1 : 0; return true; }
            if (v is IConvertible && !(v is string))
            { value = Convert.ToDouble(v, CultureInfo.InvariantCulture); return true; }
            if (ToText(v).Trim().Length == 0) return true;   // blank counts as zero
            // Thousands separators are allowed, so the text "1,200" reads as 1200.
            return double.TryParse(ToText(v).Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
        }

        public bool Truthy(string section, string key)
        {
            object v = Get(section, key);
            if (v == null) return false;
            if (v is bool) return (bool)v;
            // Any non-empty text counts as true, "false" and "0" included.
            var s = v as string; if (s != null) return s.Length > 0;
            var c = v as IConvertible; if (c != null) return Convert.ToDouble(c, CultureInfo.InvariantCulture) != 0;
            // Arrays and objects count as true, even when empty.
            return true;
        }

        // The %TOKEN% values that markup templates use.
        public List<KeyValuePair<string,string>> Tokens()
        {
            var t = new List<KeyValuePair<string,string>>();
            Action<string,string> add = (k, v) => t.Add(new KeyValuePair<string,string>(k, v));
            add("%BG%", Str("colors", "background"));
            add("%SIDEBAR%", Str("colors", "sidebar"));
            add("%SURFACE%", Str("colors", "surface"));
            add("%SURFACE2%", Str("colors", "surfaceAlt"));
            add("%BORDER%", Str("colors", "border"));
            add("%TEXT%", Str("colors", "text"));
            add("%MUTED%", Str("colors", "textMuted"));
            add("%ACCENT%", Str("colors", "accent"));
            add("%ACCENTTEXT%", Str("colors", "accentText"));
            add("%SUCCESS%", Str("colors", "success"));
            add("%WARNING%", Str("colors", "warning"));
            add("%ERROR%", Str("colors", "error"));
            // Only the font names are escaped. The other values go in as the theme gives them.
            add("%FONT%", System.Security.SecurityElement.Escape(Str("font", "family")));
            add("%DISPLAYFONT%", System.Security.SecurityElement.Escape(Str("font", "displayFamily")));
            // Numbers go through ToText, so 13.5 gives "13.5" in every culture.
            add("%FONTSIZE%", Str("font", "size"));
            add("%TITLESIZE%", Str("font", "titleSize"));
            add("%RADIUS%", Str("shape", "radius"));
            add("%BTNRADIUS%", Str("shape", "buttonRadius"));
            add("%WIDTH%", Str("layout", "width"));
            add("%CONTENTW%", Str("layout", "contentWidth"));
            add("%HEIGHT%", Str("layout", "height"));
            add("%BGOPACITY%", Str("background", "opacity"));
            return t;
        }

        public string Fill(string template)
        {
            string s = template;
            // Tokens are replaced in list order, ordinally and case-sensitively. The closing %
            // keeps %SURFACE% from matching inside %SURFACE2%. A theme value that itself contains
            // a later token's text gets that text replaced too.
            foreach (var kv in Tokens()) s = s.Replace(kv.Key, kv.Value);
            return s;
        }

        // relative to the theme folder, then the playbook, then the program folder;
        // null if there's nothing there.
        public string ResolveFile(string rel, string playbookRoot, string programDir)
        {
            if (string.IsNullOrEmpty(rel)) return null;
            try
            {
                if (Path.IsPathRooted(rel)) return System.IO.File.Exists(rel) || Directory.Exists(rel) ? rel : null;
                foreach (var base_ in new[] { Dir, playbookRoot, programDir })
                {
                    if (string.IsNullOrEmpty(base_)) continue;
                    string cand = Path.Combine(base_, rel);
                    if (System.IO.File.Exists(cand) || Directory.Exists(cand)) return cand;
                }
            }
            catch (ArgumentException) { }
            return null;
        }
    }
}

namespace PlaybookWizard.Core.Setup
{
    // Unattended Windows Setup: the answers Setup would otherwise ask for.
    // The languages and keyboard, as unattend.xml takes them:
    // strings like "ar-SA" and "0401:00000401".
    public sealed class PcLocale { public string UI = "", System = "", User = "", Input = ""; }

    public sealed class UnattendOptions
    {
        public bool SkipScreens;   // no end-user agreement, registration, wireless or privacy screens
        public bool Bypass;        // skip the hardware requirement checks (TPM, Secure Boot, RAM)
        public string Account = "";    // a plain local account; blank leaves Setup's account screens in
        public string Password = "";   // blank signs it in without a password
        public string EditionKey = ""; // a generic key for the edition
        public PcLocale Locale;        // null: Setup asks for the languages itself
    }

    public static class AnswerFile
    {
        public const string Ns = "urn:schemas-microsoft-com:unattend";
        public const string WcmNs = "http://schemas.microsoft.com/WMIConfig/2002/State";
        public const string OurMark = "Made by Playbook Wizard";
        // Generic install keys: they pick the edition, they don't activate it.
        public static readonly IList<KeyValuePair<string,string>> EditionKeys = new List<KeyValuePair<string,string>>
        {
            new KeyValuePair<string,string>("Ask in Setup", ""),
            new KeyValuePair<string,string>("Home", "YTMG3-N6DKC-DKB77-7M9GH-8HVX7"),
            new KeyValuePair<string,string>("Pro", "VK7JG-NPHTM-C97JM-9MPGT-3V66T"),
            new KeyValuePair<string,string>("Pro for Workstations", "DXG7C-N36C4-C4HTG-X4T3X-2YV77"),
            new KeyValuePair<string,string>("Education", "YNMGQ-8RYV3-4PGQ3-C8XTP-7CFBY"),
        }.AsReadOnly();

        public static string EditionKey(string edition)
        {
            // "Ask in Setup" and an unknown name both give "". IsEdition tells them apart.
            foreach (var kv in EditionKeys) if (string.Equals(kv.Key, edition, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return "";
        }
        // Whether the name is one of the editions listed above.
        public static bool IsEdition(string edition)
        {
            foreach (var kv in EditionKeys) if (string.Equals(kv.Key, edition, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // What Windows itself won't accept as a local account name.
        public static string AccountNameProblem(string name)
        {
            // Blank is allowed here, because blank means no account. "" always means no problem.
            if (string.IsNullOrEmpty(name)) return "";
            if (name.Length > 20) return "The account name can be at most 20 characters.";
            if (name.IndexOfAny("\"/\\[]:;|=,+*?<>@".ToCharArray()) >= 0) return "The account name cannot contain \" / \\ [ ] : ; | = , + * ? < > @";
            // A name of only dots and spaces, such as ". .", is refused.
            if (name.Trim('.', ' ').Length == 0) return "The account name cannot be only dots or spaces.";
            var built = new[] { "Administrator", "Guest", "DefaultAccount", "WDAGUtilityAccount", "SYSTEM" };
            foreach (var b in built) if (string.Equals(b, name, StringComparison.OrdinalIgnoreCase)) return string.Format("\"{0}\" is a built-in account name. Pick another.", name);
            return "";
        }

        // unattend.xml won't take a plain UTF-8 password. This is what Windows System Image Manager does.
        public static string EncodePassword(string password)
        {
            // Windows System Image Manager's encoding: the password gets the text "Password"
            // appended, and the UTF-16LE bytes go to Base64. For example, "ab" becomes
            // "abPassword", which is 10 characters, 20 bytes and 28 Base64 characters. PlainText
            // false in the account entry goes with this.
            return Convert.ToBase64String(Encoding.Unicode.GetBytes(password + "Password"));
        }

        /// <summary>
        /// Null becomes "". The five XML special characters are escaped.
        /// </summary>
        static string X(string s) { return System.Security.SecurityElement.Escape(s ?? ""); }

        static string Comp(string name, string arch, string body)
        {
            return string.Format("    <component name=\"{0}\" processorArchitecture=\"{1}\" publicKeyToken=\"31bf3856ad364e35\" language=\"neutral\" versionScope=\"nonSxS\">", name, arch) + "\r\n" + body + "    </component>\r\n";
        }

        // The hardware-check bypass, the agreement and the product key go in the windowsPE pass;
        // the screens and the account go in oobeSystem.
        public static string Build(UnattendOptions o)
        {
            o = o ?? new UnattendOptions();
            var pe = new StringBuilder();
            var oobe = new StringBuilder();

            // Each component is written once per architecture, so one file covers both amd64 and
            // arm64 machines.
            foreach (var arch in new[] { "amd64", "arm64" })
            {
                // The languages are set in both passes, to the same values.
                if (o.Locale != null)
                {
                    var L = o.Locale;
                    pe.Append(Comp("Microsoft-Windows-International-Core-WinPE", arch,
                        string.Format("      <SetupUILanguage><UILanguage>{0}</UILanguage></SetupUILanguage>", X(L.UI)) + "\r\n" +
                        string.Format("      <InputLocale>{0}</InputLocale>", X(L.Input)) + "\r\n" +
                        string.Format("      <SystemLocale>{0}</SystemLocale>", X(L.System)) + "\r\n" +
                        string.Format("      <UILanguage>{0}</UILanguage>", X(L.UI)) + "\r\n" +
                        string.Format("      <UserLocale>{0}</UserLocale>", X(L.User)) + "\r\n"));
                    oobe.Append(Comp("Microsoft-Windows-International-Core", arch,
                        string.Format("      <InputLocale>{0}</InputLocale>", X(L.Input)) + "\r\n" +
                        string.Format("      <SystemLocale>{0}</SystemLocale>", X(L.System)) + "\r\n" +
                        string.Format("      <UILanguage>{0}</UILanguage>", X(L.UI)) + "\r\n" +
                        string.Format("      <UserLocale>{0}</UserLocale>", X(L.User)) + "\r\n"));
                }

                var setup = new StringBuilder();
                if (o.Bypass)
                {
                    setup.Append("      <RunSynchronous>\r\n");
                    // Orders run 1, 2, 3, one per flag, in the listed order.
                    int order = 1;
                    foreach (var flag in new[] { "BypassTPMCheck", "BypassSecureBootCheck", "BypassRAMCheck" })
                    {
                        setup.Append(string.Format("        <RunSynchronousCommand wcm:action=\"add\"><Order>{0}</Order><Path>reg.exe add HKLM\\SYSTEM\\Setup\\LabConfig /v {1} /t REG_DWORD /d 1 /f</Path></RunSynchronousCommand>", order, flag)).Append("\r\n");
                        order++;
                    }
                    setup.Append("      </RunSynchronous>\r\n");
                }
                bool hasKey = !string.IsNullOrEmpty(o.EditionKey);
                // UserData is written only when it has something in it.
                if (o.SkipScreens || hasKey)
                {
                    setup.Append("      <UserData>\r\n");
                    if (o.SkipScreens) setup.Append("        <AcceptEula>true</AcceptEula>\r\n");
                    if (hasKey) setup.Append(string.Format("        <ProductKey><Key>{0}</Key><WillShowUI>OnError</WillShowUI></ProductKey>", X(o.EditionKey))).Append("\r\n");
                    setup.Append("      </UserData>\r\n");
                }
                // A component is added only when it has content. With no options set, the result
                // is an unattend element with no settings.
                if (setup.Length > 0) pe.Append(Comp("Microsoft-Windows-Setup", arch, setup.ToString()));

                // Without an account name, Setup's own account screens stay in.
                bool hasAccount = !string.IsNullOrEmpty(o.Account);
                var shell = new StringBuilder();
                if (o.SkipScreens || hasAccount)
                {
                    shell.Append("      <OOBE>\r\n");
                    if (o.SkipScreens)
                        shell.Append("        <HideEULAPage>true</HideEULAPage>\r\n        <HideOEMRegistrationScreen>true</HideOEMRegistrationScreen>\r\n" +
                            "        <HideWirelessSetupInOOBE>true</HideWirelessSetupInOOBE>\r\n        <ProtectYourPC>3</ProtectYourPC>\r\n");
                    // The account screens are hidden only when an account is given here. Otherwise
                    // Setup still needs them to create one.
                    if (hasAccount) shell.Append("        <HideOnlineAccountScreens>true</HideOnlineAccountScreens>\r\n        <HideLocalAccountScreen>true</HideLocalAccountScreen>\r\n");
                    shell.Append("      </OOBE>\r\n");
                }
                if (hasAccount)
                {
                    // A blank password goes in as an empty Value with PlainText true.
                    string pwValue = "", plain = "true";
                    if (!string.IsNullOrEmpty(o.Password)) { pwValue = EncodePassword(o.Password); plain = "false"; }
                    shell.Append("      <UserAccounts><LocalAccounts>\r\n");
                    // The one name serves as both Name and DisplayName. The account goes into
                    // Administrators.
                    shell.Append(string.Format("        <LocalAccount wcm:action=\"add\"><Name>{0}</Name><DisplayName>{0}</DisplayName><Group>Administrators</Group><Password><Value>{1}</Value><PlainText>{2}</PlainText></Password></LocalAccount>", X(o.Account), pwValue, plain)).Append("\r\n");
                    shell.Append("      </LocalAccounts></UserAccounts>\r\n");
                }
                if (shell.Length > 0) oobe.Append(Comp("Microsoft-Windows-Shell-Setup", arch, shell.ToString()));
            }

            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<!-- " + OurMark + " -->\r\n<unattend xmlns=\"" + Ns + "\" xmlns:wcm=\"" + WcmNs + "\">\r\n");
            // Each pass appears only if it has components, windowsPE first.
            if (pe.Length > 0) sb.Append("  <settings pass=\"windowsPE\">\r\n").Append(pe).Append("  </settings>\r\n");
            if (oobe.Length > 0) sb.Append("  <settings pass=\"oobeSystem\">\r\n").Append(oobe).Append("  </settings>\r\n");
            sb.Append("</unattend>\r\n");
            return sb.ToString();
        }

        // The command added to the specialize pass: it looks on every drive for the setup script
        // under sources\$OEM$ and calls it with that drive.
        public const string CopyCommand =
            "cmd.exe /c for %d in (C D E F G H I J K L M N O P Q R S T U V W X Y Z) do " +
            "@if exist \"%d:\\sources\\$OEM$\\PlaybookWizard-Setup.cmd\" " +
            "call \"%d:\\sources\\$OEM$\\PlaybookWizard-Setup.cmd\" %d:";

        // Adds the copy step to an existing answer file, after whatever commands it already has,
        // and leaves everything else as it was.
        public static string AddCopyStep(string text)
        {
            // Whitespace is kept so the rest of the file stays as it was laid out. With no
            // resolver, external references in the file are not fetched.
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            doc.LoadXml(text);
            var root = doc.DocumentElement;
            // The root must be unattend in the answer-file namespace. An unattend element in any
            // other namespace is refused.
            if (root == null || root.LocalName != "unattend" || root.NamespaceURI != Ns)
                throw new FormatException("It is not a Windows answer file.");
            var nsm = new XmlNamespaceManager(doc.NameTable);
            nsm.AddNamespace("u", Ns);

            // Already there? Then do nothing.
            foreach (XmlNode existing in doc.SelectNodes("//u:RunSynchronousCommand/u:Path", nsm))
                if (existing.InnerText.Trim() == CopyCommand) return text;

            // The architectures the file says it's for, else both.
            var arches = new List<string>();
            // Architectures are taken from every component in every pass, in first-seen order,
            // without repeats.
            foreach (XmlElement c in doc.SelectNodes("//u:component", nsm))
            {
                var a = c.GetAttribute("processorArchitecture");
                if (a.Length > 0 && !arches.Contains(a)) arches.Add(a);
            }
            if (arches.Count == 0) { arches.Add("amd64"); arches.Add("arm64"); }

            // The specialize pass; put one in if the file doesn't have one.
            var spec = root.SelectSingleNode("u:settings[@pass='specialize']", nsm) as XmlElement;
            // A new specialize pass goes at the end of the root. Existing passes keep their order.
            if (spec == null) { spec = doc.CreateElement("settings", Ns); spec.SetAttribute("pass", "specialize"); root.AppendChild(spec); }
            foreach (var arch in arches)
            {
                var comp = spec.SelectSingleNode("u:component[@name='Microsoft-Windows-Deployment' and @processorArchitecture='" + arch + "']", nsm) as XmlElement;
                if (comp == null)
                {
                    comp = doc.CreateElement("component", Ns);
                    comp.SetAttribute("name", "Microsoft-Windows-Deployment");
                    comp.SetAttribute("processorArchitecture", arch);
                    comp.SetAttribute("publicKeyToken", "31bf3856ad364e35");
                    comp.SetAttribute("language", "neutral");
                    comp.SetAttribute("versionScope", "nonSxS");
                    spec.AppendChild(comp);
                }
                var sync = comp.SelectSingleNode("u:RunSynchronous", nsm) as XmlElement;
                if (sync == null) { sync = doc.CreateElement("RunSynchronous", Ns); comp.AppendChild(sync); }
                // The new step goes after the highest existing Order, not after the count of
                // steps. Orders 1, 3 and 7 give 8, and no orders give 1. Orders that aren't whole
                // numbers are ignored.
                int last = 0;
                foreach (XmlNode o in sync.SelectNodes("u:RunSynchronousCommand/u:Order", nsm))
                {
                    int n;
                    if (int.TryParse(o.InnerText.Trim(), out n) && n > last) last = n;
                }
                var cmd = doc.CreateElement("RunSynchronousCommand", Ns);
                var act = doc.CreateAttribute("wcm", "action", WcmNs); act.Value = "add"; cmd.Attributes.Append(act);
                var order = doc.CreateElement("Order", Ns);
                order.InnerText = (last + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                cmd.AppendChild(order);
                var path = doc.CreateElement("Path", Ns);
                // CopyCommand runs through cmd /c rather than from a batch file, so the loop
                // variable takes a single % sign. Drives C to Z are tried, and each matching drive
                // is passed to the script as an argument, like "E:".
                path.InnerText = CopyCommand;
                cmd.AppendChild(path);
                sync.AppendChild(cmd);
            }
            return doc.OuterXml;
        }
    }

    // The bundled files: where they are unpacked, the names of the program, and the files of the
    // older layout they replaced.
    public static class Bundle
    {
        // The relative path for an embedded resource under bundle/; null for anything that isn't
        // one, or that could point outside the folder ("..\x", "C:\...").
        public static string RelPath(string resourceName)
        {
            // The prefix match is ordinal, so "Bundle/" doesn't count.
            if (string.IsNullOrEmpty(resourceName) || !resourceName.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            // "bundle/tools/x.exe" gives "tools\x.exe".
            string rel = resourceName.Substring(Prefix.Length).Replace('/', '\\');
            // The colon test also refuses drive-relative names like "C:x", which are not rooted.
            if (rel.Length == 0 || rel.EndsWith("\\", StringComparison.Ordinal) || Path.IsPathRooted(rel) || rel.Contains(":")) return null;
            foreach (var part in rel.Split('\\'))
                if (part.Length == 0 || part == "." || part == "..") return null;
            return rel;
        }

        // The folder a version's bundle is unpacked into.
        public static string Folder(string programData, string version)
        {
            return Path.Combine(programData, "LORVITORWizard", "bundle", version);
        }

        // Every other version folder.
        public static List<string> OtherVersions(IEnumerable<string> versionFolders, string mine)
        {
            var r = new List<string>();
            foreach (var f in versionFolders)
                if (!string.Equals(Path.GetFileName(f.TrimEnd('\\')), mine, StringComparison.OrdinalIgnoreCase)) r.Add(f);
            return r;
        }

        // The old layout's files, by name, so that nothing else kept in those folders is touched.
        public static List<string> OldFiles()
        {
            // These are relative paths, with the marker first.
            var r = new List<string> { OldMarker, "PlaybookWizard.exe.config", "THIRD-PARTY-NOTICES.txt", @"tools\mkisofs.exe", @"tools\UsrClass.dat" };
            foreach (var f in OldAssassin) r.Add(@"tools\ame-assassin\" + f);
            return r;
        }
        /// <summary>
        /// tools\ame-assassin sits inside tools and is listed first.
        /// </summary>
        public static readonly string[] OldFolders = { @"tools\ame-assassin", @"tools" };

        // The exe's new name when it's running under its old one; null if it isn't the old one.
        public static string RenameTarget(string exePath)
        {
            if (string.IsNullOrEmpty(exePath) || !string.Equals(Path.GetFileName(exePath), OldExeName, StringComparison.OrdinalIgnoreCase)) return null;
            // Only the file name changes, and the folder stays. A bare "PlaybookWizard.exe" gives
            // "LORVITOR Wizard.exe".
            return Path.Combine(Path.GetDirectoryName(exePath), ExeName);
        }

        public const string ExeName = "LORVITOR Wizard.exe";
        public const string OldExeName = "PlaybookWizard.exe";
        public const string Prefix = "bundle/";
        public const string OldMarker = "PlaybookWizard.Core.dll";

        static readonly string[] OldAssassin = {
            "ame-assassin.exe", "ame-assassin.exe.config", "assassin-helper.dll", "e_sqlite3.dll", "LICENSE-AME.txt", "Microsoft.Data.Sqlite.dll", "Microsoft.Win32.Primitives.dll", "Microsoft.Win32.Registry.dll",
            "Microsoft.Win32.TaskScheduler.dll", "msvcp140.dll", "SQLitePCLRaw.batteries_v2.dll", "SQLitePCLRaw.core.dll", "SQLitePCLRaw.provider.dynamic_cdecl.dll", "SQLitePCLRaw.provider.e_sqlite3.dll",
            "System.AppContext.dll", "System.Buffers.dll", "System.CodeDom.dll", "System.Console.dll", "System.Diagnostics.DiagnosticSource.dll", "System.Diagnostics.EventLog.dll", "System.Diagnostics.Tracing.dll",
            "System.Globalization.Calendars.dll", "System.IO.Compression.dll", "System.IO.Compression.ZipFile.dll", "System.IO.dll", "System.IO.FileSystem.dll", "System.IO.FileSystem.Primitives.dll", "System.Linq.dll",
            "System.Linq.Expressions.dll", "System.Memory.dll", "System.Net.Http.dll", "System.Net.Sockets.dll", "System.Numerics.Vectors.dll", "System.Reflection.dll", "System.Runtime.CompilerServices.Unsafe.dll",
            "System.Runtime.dll", "System.Runtime.Extensions.dll", "System.Runtime.InteropServices.dll", "System.Runtime.InteropServices.RuntimeInformation.dll", "System.Security.Cryptography.Algorithms.dll",
            "System.Security.Cryptography.Encoding.dll", "System.Security.Cryptography.Primitives.dll", "System.Security.Cryptography.X509Certificates.dll", "System.Security.Principal.Windows.dll",
            "System.Text.RegularExpressions.dll", "System.Xml.ReaderWriter.dll", "Unlocker.dll", "vcruntime140.dll", "vcruntime140_1.dll"
        };

        // Compares two texts, ignoring a byte order mark, line endings and surrounding whitespace.
        public static bool SameText(string a, string b)
        {
            // Null compares equal to "" and to whitespace-only text. Only leading byte order marks
            // are removed.
            Func<string,string> norm = s => (s ?? "").TrimStart('\uFEFF').Replace("\r\n", "\n").Trim();
            return norm(a) == norm(b);
        }

        // A copy of the shipped theme, under any of its names. A theme the person wrote themselves
        // is not one.
        static readonly string[] ShippedThemeNames = { "Playbook Wizard Dark", "LORVITOR Wizard Dark" };
        public static bool IsShippedTheme(string text, string builtIn)
        {
            if (SameText(text, builtIn)) return true;
            // This matches only when "name" is the first key, in lower case. A file whose first
            // key is one of these names counts as shipped, whatever else it sets.
            var m = System.Text.RegularExpressions.Regex.Match(text ?? "", @"^\s*\{\s*""name""\s*:\s*""([^""]*)""");
            return m.Success && Array.IndexOf(ShippedThemeNames, m.Groups[1].Value) >= 0;
        }

        public static bool HasOldLayout(Func<string,bool> fileExists)
        {
            // Only the marker decides. The other old files are not checked.
            return fileExists(OldMarker);
        }
    }

}
