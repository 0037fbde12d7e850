/*
 * Holds the About panel, the licence and text viewer, the bug-report zip, command-line setup and
 * the configure step with its options modal, all for the code-only WPF wizard. AboutDetails and
 * ReadWindowsInfo both read the Windows version from the registry. WriteBugReport collects logs,
 * the playbook file and a facts summary, then zips them with personal values swapped out.
 * RunCliSetup runs once, checks the arguments and any choices file, then applies them and sets the
 * flags that FillConfig and AutoAfterChecks read later. The options modal keeps a copy of the
 * selection so that Cancel can put it back before FillConfig redraws the configure step.
 */
using Microsoft.Win32;
using PlaybookWizard.Core.Apps;
using PlaybookWizard.Core.Chrome;
using PlaybookWizard.Core.Engine;
using PlaybookWizard.Core.Plan;
using PlaybookWizard.Core.Playbooks;
using PlaybookWizard.Core.Ui;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Xml = System.Xml;

namespace PlaybookWizard.App
{
    /// <summary>The whole wizard. Code-only WPF: no .xaml file anywhere.</summary>
    public sealed partial class Wizard
    {
        /// <summary>
        /// Sets a desktop window manager attribute on a window handle; the int result is an
        /// HRESULT.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Fills a MemoryStatusEx struct with memory figures; SetLastError lets a failed call's
        /// error code be read through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx m);

        /// <summary>
        /// Milliseconds since boot as a 64-bit count, so it does not wrap the way the 32-bit
        /// GetTickCount does after about 49.7 days.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Tells the shell that an item changed; it is used with the SHCNE_UPDATEITEM and
        /// SHCNF_PATHW constants below.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// RunCliSetup sets this before doing anything else, so a second call returns at once and
        /// cannot overwrite choices made later in the UI.
        /// </summary>
        private bool _cliDone;                          // the -args settings were applied once
        /// <summary>
        /// RunCliSetup sets this for -Auto, and AutoAfterChecks will only move on by itself when it
        /// is true.
        /// </summary>
        private bool _oobeAuto;                         // a -Auto OOBE run goes straight to install
        /// <summary>
        /// Makes AutoAfterChecks start the automatic install at most once, even if the requirement
        /// checks finish again.
        /// </summary>
        private bool _autoStarted;
        private Selection _selBackup;                   // options as they were when the dialog opened
        private MediaChoices _mediaPreset;              // durable media choices from -Choices

        private readonly string _programDir;
        private readonly string _themeArg;
        private readonly Library _library;

        // run state
        private Theme _theme;
        private Playbook _pb;
        private Selection _sel;
        private UpgradeInfo _upgrade;
        private List<PlanStep> _plan;
        private Window _w;
        /// <summary>
        /// The current wizard screen; AutoAfterChecks acts only on screen 2 and the bug report
        /// records it.
        /// </summary>
        private int _step;
        private bool _busy;
        /// <summary>
        /// Gates the Install and Save choices buttons; an options-modal OK, any command-line
        /// choice, or a playbook with no options sets it.
        /// </summary>
        private bool _configured;
        private DispatcherFrame _dlgFrame;     // runs while a blocking dialog is open
        private bool _dlgResult;
        internal IRunSystem RunSys;     // cleanup counts and clears free disk space; tests stand one in
        internal bool NoShine;          // animation tests need the shine gone before their screenshot
        private RunState _run;
        private DispatcherTimer _pumpTimer;
        private DispatcherTimer _restoreTimer;
        private DispatcherTimer _appTimer;
        private DispatcherTimer _restartTimer;
        private DispatcherTimer _doneTimer;     // counts down from -Countdown then finishes
        private RestoreJob _restoreJob;
        private AppJob _appJob;
        private bool _running;
        private bool _applyDone;
        private bool _applyHalted;
        private bool _restarting;
        private bool _forceClose;
        private string _logPath;
        private int _logSeen;
        private int _lastPct;
        private int _restartLeft;
        private const string ApplyQuestionText = "The playbook is about to change how Windows is set up on this PC.";
        internal bool FreezeCountdown;  // a test that keeps the run window open must not also restart the PC
        private MediaTarget _mediaTarget;
        private bool _mediaAuto;                                // a -Auto OOBE run fetches the media without asking
        private MediaJob _mediaJob;
        private DispatcherTimer _mediaTimer;
        private DispatcherTimer _backupTimer;
        private BackupJob _backupJob;
        internal IWebFetch Web;                                 // the online catalogue and drivers come through here
        internal string CatalogFile;                            // overrides the per-user cache for tests
        private IWebJob _onlineJob;
        private OnlineState _online;
        /// <summary>
        /// Static, so every Wizard in the process shares it along with _webCatalog below.
        /// </summary>
        private static bool _webCatalogChecked;                 // once per run, not once per open playbook
        private static List<IDictionary<string, object>> _webCatalog;

        // OOBE
        public bool Oobe;
        private bool _oobeMode;
        internal IPrepareSystem PrepSys;
        internal int AutoYesForTest;
        private const string ReportRunOnce = "LORVITOR Wizard report";
        private int _reqFailCount;
        private bool _prepNeeded;
        private bool _prepDefender;
        private int _reqRun;

        // application update
        private static bool _updateChecked;             // once per program run, not once per launch elsewhere
        private UpdateCheck _pendingUpdate;
        private System.Threading.CancellationTokenSource _updateStop;
        private DispatcherFrame _updFrame;              // runs while the update prompt is up
        private string _updChoice;
        private bool _updDownloading;
        internal bool NoRestartForTest;
        /// <summary>
        /// Shell change event for one item that was updated.
        /// </summary>
        private const int SHCNE_UPDATEITEM = 0x2000;
        /// <summary>
        /// Tells SHChangeNotify that the item arguments are wide-character path strings.
        /// </summary>
        private const uint SHCNF_PATHW = 5;

        private const string RemoveTip = "Remove from the list";
        private bool _catalogWarned;                    // the catalogue error is raised once per open

        /// <summary>
        /// WPF path-markup geometries for the dialog icons, drawn within a 20 by 20 box. The arc
        /// from 10,1.5 to 9.99,1.5 with the large-arc flag closes a near-full circle, because an
        /// arc cannot start and end at the same point.
        /// </summary>
        private const string IconWarning = "M 10,2.5 L 18.5,17.5 H 1.5 Z M 10,8 V 11.5 M 10,14.4 V 14.5";
        private const string IconError = "M 10,1.5 A 8.5,8.5 0 1 1 9.99,1.5 Z M 7,7 L 13,13 M 13,7 L 7,13";
        private const string IconInfo = "M 10,1.5 A 8.5,8.5 0 1 1 9.99,1.5 Z M 10,9 V 14 M 10,5.9 V 6";

        /// <summary>
        /// Builds the plain-text About details, one fact per line, joined with CRLF. The Windows
        /// line falls back to "unknown" when the registry cannot be read.
        /// </summary>
        private string AboutDetails()
        {
            var lines = new List<string> { string.Format("{0} {1}", "LORVITOR Wizard", Program.AppVersion) };

            try
            {
                // A missing key is turned into an IOException, so it lands in the same catch as
                // access errors and gives "Windows: unknown".
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (k == null) throw new IOException("no CurrentVersion key");
                    string product = Convert.ToString(k.GetValue("ProductName"));
                    string build = Convert.ToString(k.GetValue("CurrentBuildNumber"));
                    int b;
                    // A ProductName that still says Windows 10 on build 22000 or later is
                    // rewritten. For example, "Windows 10 Pro" on build 22631 becomes "Windows 11
                    // Pro". A build that does not parse leaves the name unchanged.
                    if (int.TryParse(build, out b) && b >= 22000) product = Regex.Replace(product, "Windows 10", "Windows 11", RegexOptions.IgnoreCase);
                    // Convert.ToString turns a missing value into an empty string, so an absent
                    // DisplayVersion or UBR leaves a gap instead of throwing. An example result is
                    // "Windows: Windows 11 Pro 23H2 (build 22631.1234)".
                    lines.Add(string.Format("Windows: {0} {1} (build {2}.{3})",
                        product, Convert.ToString(k.GetValue("DisplayVersion")), build, Convert.ToString(k.GetValue("UBR"))));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                lines.Add("Windows: unknown");
            }
            lines.Add(string.Format(".NET Framework: {0}", Environment.Version));
            lines.Add(string.Format("Running as administrator: {0}", IsElevated() ? "yes" : "no"));
            lines.Add(_pb != null ? string.Format("Playbook: {0} {1}", PbTitle(), _pb.ConfText("Version")) : "Playbook: none open");
            if (!string.IsNullOrEmpty(_logPath)) lines.Add(string.Format("Last log: {0}", _logPath));
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Refills the details on every open so they show the playbook and log as they are now. It
        /// also clears any note left by an earlier copy.
        /// </summary>
        internal void ShowAbout()
        {
            Ui<TextBlock>("AboutVersion").Text = "Version " + Program.AppVersion;
            Ui<TextBlock>("AboutDetails").Text = AboutDetails();
            SetText("AboutNote", "");
            SetShown("About", true);
            StartAnim(El("AboutCard"), 16);
        }

        /// <summary>
        /// Clipboard.SetText throws ExternalException when another process holds the clipboard, and
        /// the note then reports the failure instead of the error escaping.
        /// </summary>
        private void CopyToClipboard(string text, string what)
        {
            try { Clipboard.SetText(text); SetText("AboutNote", "Copied " + what + "."); }
            catch (System.Runtime.InteropServices.ExternalException) { SetText("AboutNote", "Couldn't copy."); }
        }

        /// <summary>
        /// Builds one wrapped paragraph with a 10-unit gap below it. Muted paragraphs are smaller
        /// and drawn in the theme's textMuted colour.
        /// </summary>
        TextBlock NewViewerPara(string text, bool muted)
        {
            TextBlock t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 19, Margin = new Thickness(0, 0, 0, 10) };
            if (muted) { t.Foreground = GetBrush(Color("textMuted")); t.FontSize = 12.5; }
            return t;
        }

        /// <summary>
        /// A missing file shows nothing and raises no error.
        /// </summary>
        internal void ShowTextFile(string title, string file)
        {
            if (File.Exists(file)) ShowText(title, File.ReadAllText(file));
        }

        // The licences live inside the exe, so there is no file for them.
        // ShowTextFile would quietly show nothing, for the people who never see any other error.
        internal void ShowLicenses()
        {
            // A null result means there are no notices, and no viewer opens.
            string text = BundleFiles.Notices(_programDir);
            if (text != null) ShowText("Licenses", text);
        }

        // Laid out as sections, so a licence name is never stuck inside a sentence.
        internal void ShowText(string title, string text)
        {
            SetText("ViewerTitle", title);
            Panel body = Ui<Panel>("ViewerBody");
            // The viewer is reused, so the old content is cleared first; otherwise the cards would
            // pile up on each open.
            body.Children.Clear();
            // Splits the text into intro paragraphs and sections, each with head lines, an
            // optional licence name and paragraphs.
            NoticesDoc d = Notices.Parse(text);

            foreach (string p in d.Intro) body.Children.Add(NewViewerPara(p, false));

            // The bool result is ignored, so the cards use whatever TryNumber writes to radius,
            // whether or not the theme defines it.
            double radius; _theme.TryNumber("shape", "radius", out radius);
            foreach (NoticeSection s in d.Sections)
            {
                Border card = new Border
                {
                    Background = GetBrush(Color("surfaceAlt")),
                    BorderBrush = GetBrush(Color("border")),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(radius),
                    Padding = new Thickness(18, 14, 18, 12),
                    Margin = new Thickness(0, 0, 0, 10)
                };
                StackPanel sp = new StackPanel();

                DockPanel head = new DockPanel();
                // The badge is docked right and added before the name, because a DockPanel fills
                // its remaining space with the last child. That lets the name wrap beside the
                // badge.
                if (s.License.Length > 0)
                {
                    Border badge = new Border
                    {
                        Background = SoftBrush(Color("accent"), 0.14), CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(9, 2, 9, 2), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top
                    };
                    badge.Child = new TextBlock { Text = s.License, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = GetBrush(Color("accent")) };
                    DockPanel.SetDock(badge, Dock.Right);
                    head.Children.Add(badge);
                }
                TextBlock name = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap };
                // The first head line is the project name; a section with no head lines gets an
                // empty name.
                if (s.Head.Count > 0) name.Text = s.Head[0].Trim();
                head.Children.Add(name);
                sp.Children.Add(head);

                // Every further head line becomes a link if it is an http or https address, and
                // muted text otherwise.
                for (int i = 1; i < s.Head.Count; i++)
                {
                    string line = s.Head[i].Trim();
                    TextBlock t = new TextBlock { Margin = new Thickness(0, 3, 0, 0), FontSize = 12.5 };
                    Uri u;
                    // The regex limits links to http and https, so other schemes stay plain text.
                    // TryCreate then rejects a malformed address, which also stays plain text.
                    if (Regex.IsMatch(line, @"^https?://", RegexOptions.IgnoreCase) && Uri.TryCreate(line, UriKind.Absolute, out u))
                    {
                        Hyperlink h = new Hyperlink { NavigateUri = u, Foreground = GetBrush(Color("accent")), TextDecorations = null, Cursor = Cursors.Hand };
                        h.Inlines.Add(line);
                        // A Hyperlink in a plain window does not navigate by itself, so the
                        // handler opens the address through StartUrl and marks the event handled.
                        h.RequestNavigate += delegate(object snd, System.Windows.Navigation.RequestNavigateEventArgs e)
                        { StartUrl(e.Uri.AbsoluteUri); e.Handled = true; };
                        t.Inlines.Add(h);
                    }
                    else { t.Text = line; t.Foreground = GetBrush(Color("textMuted")); }
                    sp.Children.Add(t);
                }

                // Only the first paragraph shows as the description; any others go into the
                // collapsed panel below.
                if (s.Paras.Count > 0)
                {
                    TextBlock desc = NewViewerPara(s.Paras[0], true);
                    desc.Margin = new Thickness(0, 10, 0, 0);
                    sp.Children.Add(desc);
                }
                if (s.Paras.Count > 1)
                {
                    // Easy to run into, long and the same for every project, so it starts collapsed.
                    Border hold = new Border
                    {
                        Background = GetBrush(Color("background")), CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(14, 12, 14, 4), Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed
                    };
                    StackPanel inner = new StackPanel();
                    for (int i = 1; i < s.Paras.Count; i++)
                    {
                        TextBlock t = NewViewerPara(s.Paras[i], true);
                        // Licence text is set in a monospace font; the family string lists a
                        // fallback if the first font is not installed.
                        t.FontFamily = new FontFamily("Cascadia Mono, Consolas"); t.FontSize = 11.5; t.LineHeight = 17;
                        inner.Children.Add(t);
                    }
                    hold.Child = inner;
                    // The button keeps its own panel in Tag, so the click handler finds the right
                    // panel to toggle and swaps the label to match.
                    Button show = new Button { Style = (Style)_w.FindResource("Small"), Content = "Show licence text",
                        HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0), Tag = hold };
                    show.Click += delegate(object snd, RoutedEventArgs e)
                    {
                        Button b = (Button)snd; Border h = (Border)b.Tag;
                        if (h.Visibility == Visibility.Visible) { h.Visibility = Visibility.Collapsed; b.Content = "Show licence text"; }
                        else { h.Visibility = Visibility.Visible; b.Content = "Hide licence text"; }
                    };
                    sp.Children.Add(show);
                    sp.Children.Add(hold);
                }
                card.Child = sp;
                body.Children.Add(card);
            }

            // Gives "1 project" for one section and "N projects" for any other count, including "0
            // projects".
            int n = d.Sections.Count;
            SetText("ViewerSub", n == 1 ? "1 project" : string.Format("{0} projects", n));
            // The scroll position is kept between opens, so it is reset to the top for the new
            // content.
            Ui<System.Windows.Controls.ScrollViewer>("ViewerScroll").ScrollToTop();
            SetShown("Viewer", true);
            StartAnim(El("ViewerCard"), 16);
        }

        /// <summary>
        /// Checks whether the current process token is in the Administrators role. Under UAC, an
        /// admin running without elevation has a filtered token and gets false.
        /// </summary>
        private static bool IsElevated()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        // The bug report replaces these with a neutral word before it leaves the machine.
        // A user name could itself be a personal detail, so these are replaced before the zip is made.
        private static List<KeyValuePair<string, string>> ReportPairs()
        {
            // Each pair is the text to find and the text to put in its place. A variable that is
            // not set gives an empty string as the text to find.
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(Environment.GetEnvironmentVariable("USERPROFILE") ?? "", "%USERPROFILE%"),
                new KeyValuePair<string, string>(Environment.GetEnvironmentVariable("USERNAME") ?? "", "<user>"),
                new KeyValuePair<string, string>(Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "", "<pc>"),
            };
        }

        /// <summary>
        /// Unlike AboutDetails, this has no catch, so registry errors go up to SaveBugReportTo. A
        /// missing key leaves the WindowsInfo defaults in place. It reads CurrentBuild and lets
        /// BugReport.ProductName settle the product name.
        /// </summary>
        private static WindowsInfo ReadWindowsInfo()
        {
            WindowsInfo w = new WindowsInfo();
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (k != null)
                {
                    w.Product = Convert.ToString(k.GetValue("ProductName"));
                    w.Display = Convert.ToString(k.GetValue("DisplayVersion"));
                    w.Build = Convert.ToString(k.GetValue("CurrentBuild"));
                    w.Ubr = Convert.ToString(k.GetValue("UBR"));
                    w.Edition = Convert.ToString(k.GetValue("EditionID"));
                }
            }
            w.Arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
            w.Product = BugReport.ProductName(w.Product, w.Build);
            return w;
        }

        /// <summary>The newest run log: the one this run wrote, and failing that the newest on disk.</summary>
        private string NewestLog()
        {
            // This run's log wins if it still exists. Otherwise the newest *.log by write time in
            // the temp logs folder is used. An empty string means no log, which WriteBugReport
            // skips.
            if (!String.IsNullOrEmpty(_logPath) && File.Exists(_logPath)) return _logPath;
            DirectoryInfo d = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "PlaybookWizard\\logs"));
            if (!d.Exists) return "";
            return d.GetFiles("*.log").OrderByDescending(delegate(FileInfo x) { return x.LastWriteTime; }).FirstOrDefault()?.FullName ?? "";
        }

        /// <summary>
        /// Collects the files, builds report.txt from the facts, and writes the zip with the
        /// ReportPairs replacements. It returns the file names in zip order. Read errors are left
        /// to the caller.
        /// </summary>
        private List<string> WriteBugReport(string zipPath)
        {
            string log = NewestLog();
            List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();
            if (log.Length > 0) files.Add(new KeyValuePair<string, string>("run.log", File.ReadAllText(log)));
            string crash = Path.Combine(Path.GetTempPath(), "PlaybookWizard\\crash.log");
            if (File.Exists(crash)) files.Add(new KeyValuePair<string, string>("crash.log", File.ReadAllText(crash)));
            // An empty SafeLogFile means there is no safe log to add.
            if (PrepSys.SafeLogFile.Length > 0 && File.Exists(PrepSys.SafeLogFile))
                files.Add(new KeyValuePair<string, string>("safe.log", File.ReadAllText(PrepSys.SafeLogFile)));
            string safePrev = Path.Combine(PrepSys.DataDir, "safe-previous.log");
            if (File.Exists(safePrev)) files.Add(new KeyValuePair<string, string>("safe-previous.log", File.ReadAllText(safePrev)));
            if (_pb != null && File.Exists(Path.Combine(_pb.Root, "playbook.conf")))
                files.Add(new KeyValuePair<string, string>("playbook.conf", File.ReadAllText(Path.Combine(_pb.Root, "playbook.conf"))));

            List<string> apps = new List<string>();
            // Each picked app is listed with its result text, or as "picked" when it has no result
            // yet.
            foreach (string id in _pickedApps)
            {
                AppResult r = _appResults.Find(delegate(AppResult x) { return x.Id == id; });
                apps.Add(r != null ? string.Format("{0}: {1}", id, r.Text) : string.Format("{0}: picked", id));
            }

            ReportFacts facts = new ReportFacts
            {
                Version = Program.AppVersion,
                Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                Win = ReadWindowsInfo(),
                Admin = IsElevated(),
                Oobe = _oobeMode,
                Playbook = _pb != null ? PbIdName() : "",
                PbVersion = _pb != null ? _pb.ConfText("Version") : "",
                Options = _pb != null ? new List<string>(_sel.Picked(_pb)) : new List<string>(),
                Step = _step,
                Applied = _applyDone ? (_applyHalted ? "stopped early" : "yes") : "no",
                Reqs = _reqResults.ConvertAll(delegate(ReqRow r) { return new ReportReq { State = r.State, Title = r.Title, Text = r.Text }; }),
                Apps = apps,
                Warnings = new List<string>(_loadWarnings),
            };
            // Names are listed with report.txt first, to match its insertion at index 0 below.
            facts.Files.Add("report.txt");
            foreach (KeyValuePair<string, string> f in files) facts.Files.Add(f.Key);
            // The report text is built after Files is filled so it can name every file in the zip.
            files.Insert(0, new KeyValuePair<string, string>("report.txt", BugReport.Text(facts)));
            BugReport.WriteZip(zipPath, files, ReportPairs());
            return facts.Files;
        }

        /// <summary>Ask where to save it, then write it.</summary>
        private void SaveBugReport()
        {
            SaveFileDialog sd = new SaveFileDialog
            {
                Filter = "Zip file (*.zip)|*.zip",
                FileName = "PlaybookWizard-bugreport-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".zip",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            };
            // A null result, such as the dialog being closed, counts as Cancel.
            if (!sd.ShowDialog(_w).GetValueOrDefault()) return;
            SaveBugReportTo(sd.FileName);
        }

        /// <summary>
        /// Only file, access, zip-data and security errors are caught and shown; any other
        /// exception keeps going up.
        /// </summary>
        private void SaveBugReportTo(string zipPath)
        {
            List<string> files;
            try { files = WriteBugReport(zipPath); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is System.Security.SecurityException)
            {
                ShowError("The bug report could not be saved.\n\n" + ex.Message); return;
            }
            string msg = string.Concat(
                string.Format("Saved {0} with {1}.", Path.GetFileName(zipPath), string.Join(", ", files)),
                "\r\n\r\n",
                "Your user name and PC name were replaced with <user> and <pc>. Look through it before you send it.");
            // When the dialog returns true, Explorer opens with the new zip selected.
            if (ShowDialog("Bug report saved", msg, "Show in folder", "Close", "info", null, null))
            {
                // The /select, switch opens the folder with the file highlighted; the returned
                // Process is disposed only to release its handle.
                Process p = Process.Start(new ProcessStartInfo("explorer.exe", string.Format("/select,\"{0}\"", zipPath)) { UseShellExecute = true });
                if (p != null) p.Dispose();
            }
        }

        internal void ReportForTest(string zipPath) { SaveBugReportTo(zipPath); }

        public int ExitCode { get; private set; }
        /// <summary>
        /// True only when the apply finished and was not halted.
        /// </summary>
        internal bool AppliedFully { get { return _applyDone && !_applyHalted; } }

        public void RunCliSetup(string startPath)
        {
            // Does nothing when no arguments were given, and does nothing on any call after the
            // first.
            if (!Cli.Used || _cliDone) return;
            _cliDone = true;

            List<string> names = _pb != null ? AllOptionNames() : new List<string>();
            // With no playbook open, the option-name list is empty. File existence and winget-id
            // checks are passed in as delegates.
            List<string> errors = CommandLine.Errors(Cli, startPath, _pb != null, names, delegate(string f) { return File.Exists(f); }, delegate(string id) { return AppCatalog.IsWingetId(id); });

            // The choices file: read it now, so a bad one is reported with the rest.
            Choices cf = null;
            // The choices file is read only when everything else is valid. Its error reason comes
            // either from the reader or from the exception message.
            if (errors.Count == 0 && Cli.Choices.Length > 0)
            {
                string why;
                try { cf = ChoicesFile.Read(File.ReadAllText(Cli.Choices), out why); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { why = ex.Message; }
                if (cf == null) errors.Add("-Choices: " + why);
            }

            if (errors.Count > 0)
            {
                // Show the problems only once the window is up, and end with a failure code. A
                // "required" window cannot be dismissed, so a bad -Args never leaves the wizard stuck.
                ExitCode = 1; string msg = CommandLine.ErrorText(errors);
                // BeginInvoke defers the error until the dispatcher runs, after the current work.
                // No setting is applied on this path.
                _w.Dispatcher.BeginInvoke((Action)(() => { ShowError(msg); }));
                return;
            }

            // Media choices outrank the playbook's own fields because the user made them explicitly.
            if (cf != null) SetChoices(cf, true);

            List<string> opts = CommandLine.SplitList(Cli.Options);
            // When -Options is given, every playbook option is set from it, matched
            // case-insensitively; options not listed are turned off. For example, options A, B and
            // C with -Options b give A off, B on and C off.
            if (opts.Count > 0) foreach (string n in names) _sel[n] = opts.Exists(delegate(string x) { return string.Equals(x, n, StringComparison.OrdinalIgnoreCase); });
            List<string> apps = CommandLine.SplitList(Cli.Apps);
            // A non-empty -Apps list replaces the picked apps; it does not add to them.
            if (apps.Count > 0) _pickedApps = apps;
            if (Cli.NoRestorePoint) Ui<CheckBox>("ChkRestore").IsChecked = false;
            // Any of these counts as configured, so Install is enabled without opening the options
            // modal.
            if (cf != null || opts.Count > 0 || apps.Count > 0 || Cli.Auto) _configured = true;
            if (Cli.Auto) { _oobeAuto = true; ResumeStep = 2; }
        }

        /// <summary>
        /// Moves on by itself only on an -Auto run, on screen 2, with no failed requirements, and
        /// only once. It runs the prepare flow first if needed, and otherwise goes to screen 4 and
        /// starts the apply. Both are queued through BeginInvoke so they run after the current
        /// handler.
        /// </summary>
        private void AutoAfterChecks()
        {
            if (!_oobeAuto || _step != 2 || _reqFailCount != 0 || _autoStarted) return;
            _autoStarted = true;
            if (_prepNeeded) { _w.Dispatcher.BeginInvoke((Action)InvokePrepareFlow); return; }
            _w.Dispatcher.BeginInvoke((Action)(() => { ShowStep(4); StartApply(); }));
        }

        // -NoRestart still gets to the Done screen (the operator wants to see that the
        // install finished), but the PC isn't restarted and, with -Auto, the run finishes
        // on its own instead of waiting on Done forever. Never called on a run that
        // didn't apply the playbook through; that one says so and waits for Close.
        private bool DoneWithoutRestart()
        {
            // Without -NoRestart it changes nothing and returns false.
            if (!Cli.NoRestart) return false;
            SetText("RestartTitle", "Restart when you are ready");
            SetText("RestartText", "Started with -NoRestart, so the PC does not restart on its own. Restart it to finish.");
            RunSys.StartExplorerIfMissing();      // done with restarts for now; the taskbar comes back without one
            // On an -Auto run, a one-shot timer closes the window after 5 seconds; stopping it
            // inside Tick keeps it from firing again.
            if (Cli.Auto) { DispatcherTimer close = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                close.Tick += delegate(object s, EventArgs e) { ((DispatcherTimer)s).Stop(); _w.Close(); }; close.Start(); }
            return true;
        }

        // The plan. Built once per playbook, not on every screen visit: screenshotting an OOBE
        // page walks eight screens, and each of them used to reload and re-validate the playbook.
        private void EnsurePlan()
        {
            // Returns at once once a plan exists, so the build warnings are added to _loadWarnings
            // only on the first build.
            if (_plan != null) return;
            PlanBuilder b = new PlanBuilder(_pb);
            _plan = b.Build();
            _loadWarnings.AddRange(b.Warnings);
        }

        /// <summary>
        /// A fresh list, so callers can index pages by number.
        /// </summary>
        private List<Xml.XmlElement> Pages() { return new List<Xml.XmlElement>(_pb.Pages()); }

        /// <summary>The first page after `after` that shows, or -1. Pages whose option is off are skipped.</summary>
        private int NextPageIdx(int after)
        {
            // Returns the first index in VisiblePages that is above after. Passing -1 gives the
            // first visible page, which is how OpenOptionsModal starts.
            foreach (int i in _sel.VisiblePages(_pb)) if (i > after) return i;
            return -1;
        }

        private static string LineText(Xml.XmlElement page, string name)
        {
            // A missing child element gives an empty string.
            Xml.XmlElement e = page.SelectSingleNode(name) as Xml.XmlElement;
            return e == null ? "" : e.GetAttribute("Text");
        }

        /// <summary>
        /// Picks the title and subtitle. Description is the title with TopLine under it; with no
        /// Description, TopLine is the title. With neither, a CheckboxPage says "Pick what you
        /// want" and any other page says "Pick one".
        /// </summary>
        private static ValueTuple<string, string> PageHeading(Xml.XmlElement p)
        {
            string desc = p.GetAttribute("Description");
            string top = LineText(p, "TopLine");
            if (desc.Length > 0) return ValueTuple.Create(desc, top);
            if (top.Length > 0) return ValueTuple.Create(top, "");
            return ValueTuple.Create(p.LocalName == "CheckboxPage" ? "Pick what you want" : "Pick one", "");
        }

        // Configure step: a summary of what will run, never the playbook behind it.
        private void FillConfig()
        {
            // Redraws the configure step from _configured and the current selection. The app
            // picker and chips are built only once the options are settled.
            EnsurePlan();
            string mins = _pb.ConfText("EstimatedMinutes");
            bool hasOptions = _sel.VisiblePages(_pb).Count > 0;
            // A playbook with nothing to pick counts as configured at once, so Install is not held
            // back.
            if (!hasOptions) _configured = true;   // nothing to ask, so nothing gates Install

            Button change = Ui<Button>("BtnSelectOptions");
            change.Visibility = hasOptions ? Visibility.Visible : Visibility.Collapsed;

            HashSet<string> picked = _sel.Picked(_pb);
            // For example, EstimatedMinutes "15" adds "  ·  about 15 min"; an empty value adds
            // nothing.
            string time = mins.Length > 0 ? "  ·  about " + mins + " min" : "";
            if (!hasOptions) SetText("CfgSub", "This playbook has no options to pick." + time);
            else if (_configured) SetText("CfgSub", (picked.Count == 1 ? "1 option picked" : picked.Count + " options picked") + time);
            else SetText("CfgSub", "Pick what the playbook sets up");

            if (_configured) { change.Content = "Change"; change.Style = (Style)_w.FindResource("Outline"); }
            else { change.Content = "Select options"; change.Style = (Style)_w.FindResource("Primary"); }

            SetShown("CfgNotice", !_configured);
            SetShown("CfgSummary", _configured);
            SetShown("MediaRow", !_oobeMode);

            Button install = Ui<Button>("BtnNext");
            install.IsEnabled = _configured;
            install.Content = "Install";
            Ui<Button>("BtnSaveChoices").IsEnabled = _configured;
            ShowChoicesNote("");

            // Unconfigured, the screen shows only the notice and the primary Select options
            // button.
            if (!_configured) return;
            FillAppPicker();
            Panel chips = Ui<Panel>("ChoiceChips"); chips.Children.Clear();
            List<Xml.XmlElement> pages = Pages();
            // Chips come only from visible pages and only for picked names, so a picked option on
            // a hidden page gets no chip. An option with no text shows its name.
            foreach (int pi in _sel.VisiblePages(_pb))
            {
                foreach (Xml.XmlElement o in Playbook.Options(pages[pi]))
                {
                    string name = Playbook.ChildText(o, "Name");
                    if (name.Length > 0 && picked.Contains(name))
                    {
                        string t = Playbook.OptionText(o);
                        if (t.Length == 0) t = name;
                        chips.Children.Add(NewChip(t));
                    }
                }
            }
            if (chips.Children.Count == 0)
                chips.Children.Add(new TextBlock { Text = "Nothing picked. Only the parts of the playbook that always run will run.", Foreground = GetBrush(Color("textMuted")) });
        }

        private void OpenOptionsModal()
        {
            // With no visible page there is nothing to ask, and the modal stays closed.
            int start = NextPageIdx(-1);
            if (start < 0) return;
            // Edits in the modal change _sel directly; this clone is what Cancel puts back.
            _selBackup = _sel.Clone();
            // Clears Back history so Back cannot go to pages from an earlier opening.
            _history.Clear();
            _pageIdx = start;
            FillOptionPage();
            SetShown("Modal", true);
            // The backdrop fades in over 180 ms while the card animates.
            El("Modal").BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(180))));
            StartAnim(El("ModalCard"), 16);
        }

        private void CloseOptionsModal(bool keep)
        {
            // Cancel restores the selection from when the modal opened; OK keeps the edits and
            // marks the step configured. FillConfig redraws in both cases.
            if (!keep && _selBackup != null) _sel = _selBackup;
            _selBackup = null;
            SetShown("Modal", false);
            if (keep) _configured = true;
            FillConfig();
        }
    }
}
