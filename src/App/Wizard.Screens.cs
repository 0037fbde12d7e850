using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using PlaybookWizard.Core.Apps;
using PlaybookWizard.Core.Plan;
using PlaybookWizard.Core.Playbooks;
using Xml = System.Xml;

namespace PlaybookWizard.App
{
    /// <summary>The options dialog's rules that need no window, so they can be checked on their own.</summary>
    internal static class OptionWalk
    {
        /// <summary>Every option Name on every page, hidden pages too, in playbook.conf order.</summary>
        internal static List<string> Names(Playbook pb)
        {
            var names = new List<string>();
            foreach (Xml.XmlElement page in pb.Pages())
                foreach (Xml.XmlElement o in Playbook.Options(page))
                {
                    string n = Playbook.ChildText(o, "Name");
                    if (n.Length > 0) names.Add(n);
                }
            return names;
        }

        /// <summary>
        /// The page Back returns to: the last one visited that still shows, or -1. A later page's
        /// option can hide a page walked through before it, and that page is passed over.
        /// </summary>
        internal static int Back(Stack<int> history, ICollection<int> visible)
        {
            while (history.Count > 0)
            {
                int page = history.Pop();
                if (visible.Contains(page)) return page;
            }
            return -1;
        }
    }

    public sealed partial class Wizard
    {
        private readonly Stack<int> _history = new Stack<int>();    // the pages the options dialog came through
        private int _pageIdx;                                        // the page the options dialog shows
        private List<string> _pickedApps = new List<string>();
        private List<AppEntry> _appCatalog;
        private List<AppResult> _appResults = new List<AppResult>(); // the bug report reads it before any install
        private string _appsNote = "";
        private DateTime _appsPopupClosedAt;

        // Welcome: the open playbook, and the other saved copies in the "other playbooks" popup.
        private void FillWelcome()
        {
            SetShown("PbCard", _pb != null);
            if (_pb != null)
            {
                SetText("PbCardTitle", PbTitle());
                SetText("PbCardSub", VersionLine(_pb.ConfText("Version"), _pb.ConfText("Username")));
            }

            List<LibraryEntry> others = Library.ApbxEntries(_library.Load()).FindAll(delegate(LibraryEntry e)
                { return _pb == null || !string.Equals((e.Open ?? "").TrimEnd('\\'), _pb.Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); });
            Panel list = Ui<Panel>("OtherList");
            list.Children.Clear();
            var hover = SoftBrush(Color("text"), 0.07);
            foreach (LibraryEntry e in others)
            {
                LibraryEntry entry = e;
                var row = new DockPanel { Background = Brushes.Transparent, Width = 320, Cursor = Cursors.Hand };
                // The tooltip is what IsInsideRemoveButton knows the button by.
                var remove = new Button
                {
                    Style = (Style)_w.FindResource("Small"), ToolTip = RemoveTip, Margin = T(4, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                    Content = new System.Windows.Shapes.Path { Data = Geometry.Parse("M 0,0 L 8,8 M 8,0 L 0,8"), Stroke = GetBrush(Color("textMuted")), StrokeThickness = 1.5 }
                };
                remove.Click += delegate
                {
                    try { _library.Remove(entry.Open); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { ShowError("Couldn't remove it from the list.\n\n" + ex.Message); }
                    FillWelcome();
                };
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                var text = new StackPanel { Margin = T(12, 8, 4, 8) };
                text.Children.Add(new TextBlock { Text = entry.Title.Length > 0 ? entry.Title : Path.GetFileNameWithoutExtension(entry.Source),
                    FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                text.Children.Add(new TextBlock { Text = JoinDot(VersionLine(entry.Version, ""), Path.GetFileName(entry.Source)),
                    FontSize = 11.5, Foreground = GetBrush(Color("textMuted")), TextTrimming = TextTrimming.CharacterEllipsis, Margin = T(0, 1, 0, 0) });
                row.Children.Add(text);
                row.MouseEnter += delegate { row.Background = hover; };
                row.MouseLeave += delegate { row.Background = Brushes.Transparent; };
                // The list's own handler has closed the popup by now. A copy that is gone is
                // unpacked again from the .apbx it came from.
                row.MouseLeftButtonUp += delegate { OpenAndShow(Directory.Exists(entry.Open) ? entry.Open : entry.Source, true); };
                list.Children.Add(row);
            }
            SetShown("BtnOtherPb", others.Count > 0);
            if (others.Count == 0) Ui<Popup>("OtherPopup").IsOpen = false;
            UpdateOnlineButton();
            UpdateUpdateRow();
        }

        private static string JoinDot(params string[] parts)
        {
            return string.Join("  ·  ", parts.Where(delegate(string p) { return !string.IsNullOrEmpty(p); }));
        }

        // "Version 1.2  ·  by someone", leaving out what playbook.conf doesn't say.
        private static string VersionLine(string version, string user)
        {
            return JoinDot(version.Length > 0 ? "Version " + version : "", user.Length > 0 ? "by " + user : "");
        }

        /// <summary>Whether a click landed on an entry's remove button or on something inside it.</summary>
        private static bool IsInsideRemoveButton(DependencyObject d)
        {
            // A Run in a TextBlock is no Visual, so its way up is the logical tree.
            for (; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                Button b = d as Button;
                if (b != null) return Equals(b.ToolTip, RemoveTip);
            }
            return false;
        }

        // Overview: what the playbook is, and what this run is on a PC that has it already.
        private void FillOverview()
        {
            SetText("OvTitle", PbTitle());
            string desc = _pb.ConfText("Description");
            SetText("OvVersion", VersionLine(_pb.ConfText("Version"), _pb.ConfText("Username")));
            SetText("OvDesc", desc.Length > 0 ? desc : "This playbook has no description.");

            TextBlock site = Ui<TextBlock>("OvSite");
            site.Inlines.Clear();
            string url = _pb.ConfText("Website");
            Uri u = null;
            // Only an absolute http or https address becomes a link, as on the sidebar button.
            if (Regex.IsMatch(url, @"^https?://", RegexOptions.IgnoreCase) && Uri.TryCreate(url, UriKind.Absolute, out u))
            {
                Hyperlink h = new Hyperlink { NavigateUri = u, Foreground = GetBrush(Color("accent")), TextDecorations = null, Cursor = Cursors.Hand };
                h.Inlines.Add(url);
                h.RequestNavigate += delegate(object s, System.Windows.Navigation.RequestNavigateEventArgs e) { StartUrl(e.Uri.AbsoluteUri); e.Handled = true; };
                site.Inlines.Add(h);
            }
            SetShown("OvSite", u != null);

            string upgrade = UpgradeText(_upgrade);
            SetText("OvUpgradeText", upgrade);
            SetShown("OvUpgrade", upgrade.Length > 0);
        }

        /// <summary>What an earlier install found on this PC means for the run, or "" for a clean install.</summary>
        private static string UpgradeText(UpgradeInfo up)
        {
            if (up == null) return "";
            string was = up.From.Name.Length > 0 ? up.From.Name + " " + up.From.Version : "Version " + up.From.Version;
            // The three cases follow Upgrades.IsApplicable: a rerun skips the steps written for an
            // upgrade, an upgrade skips the ones written for a first install.
            int c = Upgrades.Compare(up.Old, up.New);
            if (c == 0)
                return was + " is already applied on this PC. Applying it again repeats it; steps meant only for a first install or an upgrade are skipped.";
            string how = "so this runs as an upgrade to " + up.NewText + ": steps meant only for a first install are skipped, and steps tied to your earlier options follow what you picked then.";
            if (c < 0) return was + " is applied on this PC, " + how;
            return was + " is applied on this PC. It is newer, but this playbook can update it, " + how;
        }

        // Options dialog: one page of the playbook at a time.
        private void FillOptionPage()
        {
            Xml.XmlElement page = Pages()[_pageIdx];
            ValueTuple<string, string> head = PageHeading(page);
            SetText("OptTitle", head.Item1);
            SetText("OptSub", head.Item2);
            SetShown("OptSub", head.Item2.Length > 0);
            string bottom = LineText(page, "BottomLine");
            SetText("OptBottom", bottom);
            SetShown("OptBottom", bottom.Length > 0);

            bool radio = page.LocalName != "CheckboxPage";
            // The page shows, so Picked holds exactly what counts on it: a radio page with none on
            // shows its default ticked, as the run would take it.
            HashSet<string> picked = _sel.Picked(_pb);
            Panel list = Ui<Panel>("OptList");
            list.Children.Clear();
            foreach (Xml.XmlElement o in Playbook.Options(page))
            {
                string name = Playbook.ChildText(o, "Name");
                if (name.Length == 0) continue;
                ToggleButton card = radio
                    ? (ToggleButton)new RadioButton { Style = (Style)_w.FindResource("OptRadio"), GroupName = "opt" + _pageIdx }
                    : new CheckBox { Style = (Style)_w.FindResource("OptCheck") };
                card.MinHeight = 50;
                card.Margin = T(0, 0, 0, 8);
                card.Content = new TextBlock { Text = Playbook.OptionText(o), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
                // Set before the handlers, so filling the page changes nothing.
                card.IsChecked = picked.Contains(name);
                card.Checked += delegate { _sel[name] = true; UpdateOptNext(); };
                card.Unchecked += delegate { _sel[name] = false; UpdateOptNext(); };
                list.Children.Add(card);
            }
            SetShown("BtnOptBack", _history.Count > 0);
            UpdateOptNext();
        }

        // An option can show or hide the pages after it, so the page count and whether this is
        // the last page can change with every click.
        private void UpdateOptNext()
        {
            List<int> shown = _sel.VisiblePages(_pb);
            SetText("OptEyebrow", string.Format("PAGE {0} OF {1}", shown.IndexOf(_pageIdx) + 1, shown.Count));
            Ui<Button>("BtnOptNext").Content = NextPageIdx(_pageIdx) < 0 ? "Done" : "Next";
        }

        private void OptNext()
        {
            int next = NextPageIdx(_pageIdx);
            // Past the last page that shows, the picks are kept and the dialog closes.
            if (next < 0) { CloseOptionsModal(true); return; }
            _history.Push(_pageIdx);
            _pageIdx = next;
            FillOptionPage();
            StartAnim(El("OptList"), 8);
        }

        private void OptBack()
        {
            int back = OptionWalk.Back(_history, _sel.VisiblePages(_pb));
            if (back < 0) return;
            _pageIdx = back;
            FillOptionPage();
            StartAnim(El("OptList"), 8);
        }

        private List<string> AllOptionNames() { return OptionWalk.Names(_pb); }

        private FrameworkElement NewChip(string text)
        {
            return new Border
            {
                Background = SoftBrush(Color("accent"), 0.14), CornerRadius = new CornerRadius(14),
                Padding = T(12, 5, 12, 5), Margin = T(0, 0, 8, 8),
                Child = new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = GetBrush(Color("accent")) }
            };
        }

        // Apps: a tick box per catalogue entry, grouped, in the popup under BtnApps.
        private void FillAppPicker()
        {
            // Loaded once: each load adds apps.json's problems to the warnings again.
            if (_appCatalog == null) _appCatalog = AppCatalog.Load(Path.Combine(_programDir, "apps.json"), _loadWarnings);
            Panel list = Ui<Panel>("AppsList");
            list.Children.Clear();
            // GroupBy keeps the order in which the groups first appear.
            foreach (IGrouping<string, AppEntry> g in _appCatalog.GroupBy(delegate(AppEntry e) { return e.Group; }, StringComparer.OrdinalIgnoreCase))
            {
                list.Children.Add(new TextBlock { Text = g.Key, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = GetBrush(Color("textMuted")), Margin = T(0, list.Children.Count == 0 ? 0 : 10, 0, 4) });
                foreach (AppEntry e in g)
                {
                    string id = e.Id;
                    var box = new CheckBox { Content = e.Name, Margin = T(0, 2, 0, 2),
                        IsChecked = _pickedApps.Exists(delegate(string x) { return string.Equals(x, id, StringComparison.OrdinalIgnoreCase); }) };
                    box.Checked += delegate { _pickedApps = AppCatalog.SetItem(_pickedApps, id, true); ShowAppsSummary(); };
                    box.Unchecked += delegate { _pickedApps = AppCatalog.SetItem(_pickedApps, id, false); ShowAppsSummary(); };
                    list.Children.Add(box);
                }
            }
            ShowAppsSummary();
        }

        private void ShowAppsSummary()
        {
            SetText("AppsSummary", AppCatalog.SummaryText(_appCatalog, _pickedApps));
            Ui<Button>("BtnAppsClear").IsEnabled = _pickedApps.Count > 0;
        }

        private void SwitchAppsPopup()
        {
            Popup pop = Ui<Popup>("AppsPopup");
            // A click on BtnApps while the popup is open closes it on the press, before the
            // button's click arrives; that click must not open it again.
            if (pop.IsOpen || (DateTime.Now - _appsPopupClosedAt).TotalMilliseconds < 400) { pop.IsOpen = false; return; }
            pop.IsOpen = true;
        }

        private void ClearPickedApps()
        {
            _pickedApps = new List<string>();
            FillAppPicker();
        }

        // Choices files: the picks, the apps and the media form, to use again here or on another PC.
        private void SaveChoicesFile()
        {
            var sd = new SaveFileDialog { Title = "Save your choices", Filter = "Choices file (*.json)|*.json", FileName = "choices.json" };
            if (sd.ShowDialog(_w) != true) return;
            // The picks that count, so a radio page's default is written out as picked.
            var c = new Choices { Options = new List<string>(_sel.Picked(_pb)), Apps = new List<string>(_pickedApps), Media = _mediaPreset };
            try { File.WriteAllText(sd.FileName, ChoicesFile.Write(c)); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ShowError("Couldn't save the choices.\n\n" + ex.Message);
                return;
            }
            ShowChoicesNote("Saved to " + Path.GetFileName(sd.FileName) + ".");
        }

        private void ImportChoicesFile()
        {
            var od = new OpenFileDialog { Title = "Load choices", Filter = "Choices file (*.json)|*.json|All files (*.*)|*.*" };
            if (od.ShowDialog(_w) != true) return;
            string why;
            Choices c;
            try { c = ChoicesFile.Read(File.ReadAllText(od.FileName), out why); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { c = null; why = ex.Message; }
            if (c == null) { ShowError("Couldn't load " + Path.GetFileName(od.FileName) + ".\n\n" + why); return; }
            SetChoices(c, false);
        }

        /// <summary>Takes a choices file's picks. A part the file doesn't hold is left as it is.</summary>
        private void SetChoices(Choices c, bool fromCommandLine)
        {
            var unknown = new List<string>();
            if (c.Options != null)
            {
                List<string> known = AllOptionNames();
                // The file's list is the whole pick, as with -Options: everything else goes off,
                // and a radio page it names nothing of falls back to its default.
                foreach (string n in known) _sel[n] = false;
                foreach (string n in c.Options)
                {
                    _sel[n] = true;
                    if (!known.Exists(delegate(string k) { return string.Equals(k, n, StringComparison.OrdinalIgnoreCase); })) unknown.Add(n);
                }
            }
            if (c.Apps != null) _pickedApps = new List<string>(c.Apps);
            if (c.Media != null) _mediaPreset = c.Media;
            // RunCliSetup marks the playbook configured itself, and -Options may still change the
            // picks; the configuration page shows them once it is reached.
            if (fromCommandLine) return;
            _configured = true;
            FillConfig();
            ShowChoicesNote(unknown.Count == 0 ? "Loaded your choices."
                : "Loaded your choices. This playbook has no option " + string.Join(", ", unknown) + ".");
        }

        private void ShowChoicesNote(string text)
        {
            SetText("ChoicesNote", text);
            SetShown("ChoicesNote", text.Length > 0);
        }
    }
}
