/*
 * Runs the wizard window's shell. It provides an in-window modal dialog, applies the sidebar and
 * branding from the theme, draws the step rail and page header, and moves between pages 0 to 5. It
 * also opens playbooks from a file picker, a drop or the saved library, and hooks up every button,
 * key and drag event. Event handlers from Wire call InvokeNext, InvokeBack or OpenAndShow, and
 * these end in ShowStep, which rebuilds the footer, rail and header from the shared _step and _pb
 * fields. ShowDialog blocks its caller until CloseDialog ends its nested dispatcher frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using PlaybookWizard.Core.Plan;
using PlaybookWizard.Core.Playbooks;
using Path = System.Windows.Shapes.Path;

namespace PlaybookWizard.App
{
    public sealed partial class Wizard
    {
        /// <summary>
        /// The styled dialog lives in the window's own element tree, so it is used only while the
        /// window is loaded; before that, or once it has unloaded, a system message box shows the
        /// same text.
        /// </summary>
        private void ShowError(string msg)
        {
            if (_w != null && _w.IsLoaded)
            {
                ShowDialog("Something went wrong", msg, "OK", "", "error");
                return;
            }
            MessageBox.Show(msg, "LORVITOR Wizard", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// A positive AutoYesForTest answers that many calls with true without showing anything,
        /// one per call: a count of 2 answers the next two dialogs and then normal dialogs resume.
        /// </summary>
        private bool ShowDialog(string title, string text, string yes, string no, string kind,
            string sub = null, IList<string> points = null)
        {
            if (AutoYesForTest > 0) { AutoYesForTest--; return true; }
            // Without a loaded window the fallback box has Yes/No buttons when a no label is given
            // and only OK otherwise; both Yes and OK count as true, so an OK-only fallback always
            // returns true.
            if (_w == null || !_w.IsLoaded)
            {
                var none = string.IsNullOrEmpty(no);
                var r = MessageBox.Show(text, title, none ? MessageBoxButton.OK : MessageBoxButton.YesNo, MessageBoxImage.Warning);
                return r == MessageBoxResult.Yes || r == MessageBoxResult.OK;
            }
            FillDialog(title, text, yes, no, kind, sub, points);
            // Reset before showing so that a frame ended without a button press (anything but
            // CloseDialog(true)) reads as a "no".
            _dlgResult = false;
            SetShown("Dialog", true);
            StartAnim(El("DialogCard"), 12);
            Ui<Button>("BtnDlgYes").Focus();
            // PushFrame runs a nested message loop: this call does not return, but the window
            // keeps handling input until CloseDialog sets Continue to false on this stored frame.
            _dlgFrame = new DispatcherFrame();
            Dispatcher.PushFrame(_dlgFrame);
            // Hidden only after PushFrame returns, that is after a button or Escape has ended the
            // frame.
            SetShown("Dialog", false);
            return _dlgResult;
        }

        /// <summary>
        /// Any kind other than "error" or "info", including null, gets the warning colour and icon.
        /// The same elements are reused for every dialog, so each one is fully overwritten here.
        /// </summary>
        internal void FillDialog(string title, string text, string yes, string no,
            string kind, string sub, IList<string> points)
        {
            var color = Color("warning");
            var icon = IconWarning;
            if (kind == "error") { color = Color("error"); icon = IconError; }
            else if (kind == "info") { color = Color("accent"); icon = IconInfo; }
            Ui<Border>("DlgIconBox").Background = SoftBrush(color, 0.14);
            var p = Ui<Path>("DlgIconPath");
            p.Data = Geometry.Parse(icon);
            p.Stroke = GetBrush(color);
            SetText("DlgTitle", title);
            SetText("DlgSub", sub ?? "");
            // The subtitle line collapses when sub is null or empty, so no empty gap is left above
            // the text.
            SetShown("DlgSub", !string.IsNullOrEmpty(sub));
            SetText("DlgText", text);

            // Cleared first because the panel keeps the previous dialog's points; without this,
            // rows would pile up across dialogs.
            var box = Ui<Panel>("DlgPoints");
            box.Children.Clear();
            // A null list yields no rows, and the points box is then hidden below. Each point
            // becomes an 18-pixel dot column beside a wrapping text column.
            foreach (var point in points ?? new string[0])
            {
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.Children.Add(new Ellipse
                {
                    Width = 6, Height = 6, Fill = GetBrush(color),
                    VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(1, 7, 0, 0)
                });
                var tb = new TextBlock
                {
                    Text = point, TextWrapping = TextWrapping.Wrap, LineHeight = 19,
                    FontSize = 12.5, Foreground = GetBrush(Color("text"))
                };
                Grid.SetColumn(tb, 1);
                grid.Children.Add(tb);
                box.Children.Add(grid);
            }
            SetShown("DlgPointsBox", box.Children.Count > 0);

            var yesBtn = Ui<Button>("BtnDlgYes");
            yesBtn.Content = yes;
            var noBtn = Ui<Button>("BtnDlgNo");
            // With no "no" label the second button collapses, giving a single-button dialog.
            if (!string.IsNullOrEmpty(no)) { noBtn.Content = no; noBtn.Visibility = Visibility.Visible; }
            else noBtn.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Called by the dialog buttons and by Escape in OnKey. Ending the stored frame lets the
        /// blocked ShowDialog call resume and return the stored result.
        /// </summary>
        private void CloseDialog(bool result)
        {
            _dlgResult = result;
            if (_dlgFrame != null) _dlgFrame.Continue = false;
        }

        private void ApplyLayout()
        {
            // Lowercased so "Right" or "NONE" in the theme match. Any value other than "right" or
            // "none", including the default "sidebar", puts the sidebar on the left.
            var side = _theme.Str("layout", "sidebar").ToLowerInvariant();
            var sidebar = El("Sidebar");
            double width = 240;
            // A themed width is raised to at least 190: 150 becomes 190 and 300 stays 300. Without
            // a number the width is 240.
            if (_theme.TryNumber("layout", "sidebarWidth", out var requested)) width = Math.Max(190, requested);
            // Kept in fields because UpdateSteps collapses and restores the sidebar column on
            // every page change.
            _sidebarWidth = width;
            _sidebarSide = side;
            if (side == "right")
            {
                Ui<ColumnDefinition>("ColLeft").Width = new GridLength(0);
                Ui<ColumnDefinition>("ColRight").Width = new GridLength(width);
                Grid.SetColumn(sidebar, 2);
                sidebar.Margin = new Thickness(0, 0, 12, 22);
            }
            else if (side == "none")
            {
                Ui<ColumnDefinition>("ColLeft").Width = new GridLength(0);
                sidebar.Visibility = Visibility.Collapsed;
            }
            else Ui<ColumnDefinition>("ColLeft").Width = new GridLength(width);

            SetText("WelcomeTitle", _theme.Str("branding", "welcomeTitle"));
            SetText("WelcomeText", _theme.Str("branding", "welcomeText"));
            SetText("WelcomeVersion", "LORVITOR Wizard " + Program.AppVersion);
            SetText("SidebarVersion", "Version " + Program.AppVersion);
            // The background path is resolved against the playbook root when one is open; _pb may
            // be null here.
            SetImageFile(Ui<Image>("BgImage"), _theme.ResolveFile(_theme.Str("background", "image"), _pb?.Root, _programDir));
            UpdateBranding();
        }

        private void UpdateBranding()
        {
            // The title falls back in order: the theme's branding title, then the playbook title,
            // then the fixed app name.
            var title = _theme.Str("branding", "title");
            if (title.Length == 0) title = PbTitle();
            if (title.Length == 0) title = "LORVITOR Wizard";
            _w.Title = title;
            SetText("TitleText", title);

            SetShown("SidebarPb", _pb != null);
            SetText("SidebarPbName", PbTitle());
            var ver = _pb == null ? "" : _pb.ConfText("Version");
            SetText("SidebarPbVersion", ver.Length > 0 ? "Version " + ver : "");
            // The version line appears only when an open playbook has a non-empty Version value.
            SetShown("SidebarPbVersion", ver.Length > 0);

            var logo = LogoFile();
            SetImageFile(Ui<Image>("TitleIcon"), logo);
            SetImageFile(Ui<Image>("WelcomeLogo"), logo);

            var site = _pb == null ? "" : _pb.ConfText("Website");
            var btn = Ui<Button>("BtnSite");
            if (_pb != null && Regex.IsMatch(site, @"^https?://", RegexOptions.IgnoreCase)
                && Uri.TryCreate(site, UriKind.Absolute, out var u))
            {
                btn.Content = Regex.Replace(u.Host, @"^www\.", "", RegexOptions.IgnoreCase);
                btn.ToolTip = site;
                btn.Tag = site;
                btn.Visibility = Visibility.Visible;
            }
            else btn.Visibility = Visibility.Collapsed;
        }

        private void UpdateSteps()
        {
            // On the welcome page the sidebar is invisible:
            // no transparent rail is left holding the space rim-to-rim.
            bool onWelcome = _step == 0;
            var sidebar = El("Sidebar");
            // With side "none" the columns are left as ApplyLayout set them. Otherwise the active
            // column is set to 0 on the welcome page and back to _sidebarWidth on every other
            // page.
            if (_sidebarSide != "none")
            {
                Ui<ColumnDefinition>(_sidebarSide == "right" ? "ColRight" : "ColLeft")
                    .Width = new GridLength(onWelcome ? 0 : _sidebarWidth);
                sidebar.Visibility = onWelcome ? Visibility.Collapsed : Visibility.Visible;
            }
            if (onWelcome)
            {
                return;
            }
            // Rows are rebuilt even when showSteps hides the panel.
            bool show = _theme.Truthy("layout", "showSteps");
            SetShown("StepsPanel", show);
            var panel = Ui<Panel>("StepsPanel");
            panel.Children.Clear();
            int count = Steps.Length;
            // Page indices are one ahead of Steps indices: page 1 is step 0. A cur at or past the
            // last index therefore marks every row as done.
            int cur = _step - 1;
            for (int i = 0; i < count; i++)
                panel.Children.Add(StepRow(i, cur, count));
        }

        /// <summary>
        /// Builds one 58-pixel rail row. For 4 steps with cur 1, row 0 is done (check mark, accent
        /// lines), row 1 is current (accent ring with inner dot, accent line above and border line
        /// below), and rows 2 and 3 are muted.
        /// </summary>
        private FrameworkElement StepRow(int i, int cur, int count)
        {
            var accent = GetBrush(Color("accent"));
            var muted = GetBrush(Color("textMuted"));
            var border = GetBrush(Color("border"));
            bool done = i < cur, current = i == cur;

            var grid = new Grid { Height = 58 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // The upper connector runs from the top to 23 pixels on every row but the first. It
            // turns accent up to and including the current row, so the line leading into the
            // current step is already highlighted.
            if (i > 0)
                grid.Children.Add(new Rectangle
                {
                    Width = 2, Height = 23, VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Fill = i <= cur ? accent : border, SnapsToDevicePixels = true
                });
            // The lower connector runs from 23 pixels to the bottom on every row but the last. It
            // is accent only below completed rows.
            if (i < count - 1)
                grid.Children.Add(new Rectangle
                {
                    Width = 2, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 23, 0, 0),
                    Fill = done ? accent : border, SnapsToDevicePixels = true
                });

            var dot = new Grid { Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 12, 0, 0) };
            // The dot spans 12 to 34 pixels and is added after the connectors, so it is drawn over
            // them. The sidebar-coloured fill hides the line segments behind the dot.
            var ring = new Ellipse { Fill = GetBrush(Color("sidebar")) };
            dot.Children.Add(ring);
            if (done)
            {
                ring.Fill = accent;
                dot.Children.Add(new Path
                {
                    Data = Geometry.Parse("M 6.5,11 L 9.5,14 L 15.5,8"),
                    Stroke = GetBrush(Color("accentText")), StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                });
            }
            else if (current)
            {
                ring.Stroke = accent;
                ring.StrokeThickness = 2;
                dot.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = accent });
            }
            else
            {
                ring.Stroke = border;
                ring.StrokeThickness = 1.5;
            }

            var text = new StackPanel();
            var title = new TextBlock { Text = Steps[i].Item1, TextTrimming = TextTrimming.CharacterEllipsis };
            if (current) title.FontWeight = FontWeights.SemiBold;
            else if (!done) title.Foreground = muted;
            text.Children.Add(title);
            text.Children.Add(new TextBlock
            {
                Text = Steps[i].Item2, FontSize = 11.5, Foreground = muted,
                Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis
            });

            var box = new Border
            {
                Child = text, CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 6, 10, 7), Margin = new Thickness(8, 4, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Background = current ? SoftBrush(Color("text"), 0.07) : Brushes.Transparent
            };
            Grid.SetColumn(box, 1);

            grid.Children.Add(dot);
            grid.Children.Add(box);
            return grid;
        }

        private void UpdatePageHeader()
        {
            // Only pages 1 to 4 have a header. Page 3, for example, shows "STEP 3 OF n" with
            // Steps[2]'s title, subtitle and icon.
            bool show = _step >= 1 && _step <= 4;
            SetShown("PageHeader", show);
            if (!show) return;
            var s = Steps[_step - 1];
            SetText("PageEyebrow", string.Format("STEP {0} OF {1}", _step, Steps.Length));
            SetText("PageTitle", s.Item1);
            SetText("PageSub", s.Item3);
            SetShown("PageSub", s.Item3.Length > 0);
            // Item4 is parsed as path markup, so an invalid string throws here.
            Ui<Path>("PageIcon").Data = Geometry.Parse(s.Item4);
        }

        /// <summary>
        /// Fades the element in and slides it from dy pixels below to its place over 240 ms, easing
        /// out. Each call replaces the element's RenderTransform.
        /// </summary>
        private static void StartAnim(UIElement el, double dy)
        {
            el.Opacity = 0;
            var tr = new TranslateTransform(0, dy);
            el.RenderTransform = tr;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var dur = new Duration(TimeSpan.FromMilliseconds(240));
            el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, dur) { EasingFunction = ease });
            tr.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(dy, 0, dur) { EasingFunction = ease });
        }

        public void ShowStep(int i)
        {
            _step = i;
            // Six pages, Pg0 to Pg5, exist; exactly the one matching i is shown.
            for (int n = 0; n < 6; n++)
                SetShown("Pg" + n, n == i);

            var back = Ui<Button>("BtnBack");
            var next = Ui<Button>("BtnNext");
            var cancel = Ui<Button>("BtnCancel");
            // The footer is reset to its defaults before the switch, so each case only states how
            // its page differs.
            SetShown("Footer", true);
            back.Visibility = Visibility.Visible; back.IsEnabled = true;
            next.Visibility = Visibility.Visible; next.IsEnabled = true; next.Content = "Next";
            cancel.Visibility = Visibility.Visible;
            SetText("FooterText", "");

            switch (i)
            {
                case 0:
                    back.Visibility = Visibility.Collapsed;
                    // With no playbook open, the welcome page offers nothing to continue to or
                    // cancel, so Next and Cancel are hidden.
                    if (_pb == null) { next.Visibility = Visibility.Collapsed; cancel.Visibility = Visibility.Collapsed; }
                    FillWelcome();
                    if (_pendingUpdate != null)
                        _w.Dispatcher.BeginInvoke(new Action(OfferUpdate));
                    break;
                case 1:
                    FillOverview();
                    break;
                case 2:
                    StartReqChecks();
                    break;
                case 3:
                    FillConfig();
                    break;
                case 4:
                    SetShown("Footer", false);
                    break;
                case 5:
                    back.Visibility = Visibility.Collapsed;
                    cancel.Visibility = Visibility.Collapsed;
                    // InvokeNext routes page 5 to InvokeRestart, matching this label.
                    next.Content = "Restart";
                    break;
            }
            // The rail and header run after the switch because they read the new _step.
            UpdateSteps();
            UpdatePageHeader();
            StartAnim(El("Pg" + i), 12);
        }

        private void InvokeNext()
        {
            // Pages 0 to 2 advance directly. Page 3 goes through ConfirmAndApply. Page 4 has no
            // case, so Next does nothing there; its footer is hidden anyway.
            switch (_step)
            {
                case 0:
                    if (_pb != null) ShowStep(1);
                    break;
                case 1:
                    ShowStep(2);
                    break;
                case 2:
                    ShowStep(3);
                    break;
                case 3:
                    ConfirmAndApply();
                    break;
                case 5:
                    InvokeRestart();
                    break;
            }
        }

        private void InvokeBack()
        {
            if (_step == 0 && _pb != null)
            {
                ClosePlaybook();
                return;
            }
            // Only pages 1 to 3 step back; Back does nothing on pages 4 and 5.
            if (_step >= 1 && _step <= 3) ShowStep(_step - 1);
        }

        private void ClosePlaybook()
        {
            // The plan and configured flag are derived from the playbook, so they are cleared with
            // it.
            _pb = null;
            _plan = null;
            _configured = false;
            // Branding is refreshed before ShowStep so the welcome page shows the fallback title
            // and hides the site button.
            UpdateBranding();
            ShowStep(0);
        }

        private void RemoveSelectedPlaybook()
        {
            // The root is read before ClosePlaybook sets _pb to null.
            string root = _pb?.Root;
            ClosePlaybook();
            if (!string.IsNullOrEmpty(root)) _library.Remove(root);
            var saved = PlaybookWizard.Core.Playbooks.Library.ApbxEntries(_library.Load());
            // Opens the first remaining saved entry as an internal copy. Otherwise the welcome
            // page is refilled, because ShowStep(0) inside ClosePlaybook filled it before the
            // entry was removed.
            if (saved.Count > 0) OpenAndShow(saved[0].Open, true);
            else FillWelcome();
        }

        private bool OpenPlaybook(string path, bool internalCopy)
        {
            try
            {
                // An internal copy whose path is an existing folder is opened in place. Anything
                // else is treated as an archive and opened with the library's store folder.
                var pb = internalCopy && Directory.Exists(path)
                    ? Playbook.OpenFolder(path)
                    : Playbook.OpenApbx(path, _library.StoreDir, "PLAYBOOK_ARCHIVE_PASSWORD");
                _pb = pb;
                // A newly opened playbook starts from its default selection, with no ignored
                // requirements and no upgrade until one is found.
                _sel = Selection.Defaults(pb);
                _reqIgnored.Clear();
                _upgrade = null;
                try
                {
                    // Failures of the listed kinds while looking for an upgrade leave _upgrade
                    // null instead of failing the open.
                    _upgrade = Upgrades.FindFrom(pb.Conf.DocumentElement, Upgrades.ReadApplied());
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                    || e is System.Security.SecurityException || e is FormatException)
                {
                }
                // An empty original marks a folder source; for an archive, its path is recorded
                // with the library entry.
                var original = Directory.Exists(pb.Source) ? "" : pb.Source;
                try
                {
                    // A library that cannot be written does not stop the playbook from opening.
                    _library.Add(pb.Root, original, pb.Title, pb.ConfText("Version"), DateTime.Now);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
                return true;
            }
            catch (Exception e)
                when (e is PlaybookException || e is IOException || e is UnauthorizedAccessException
                    || e is InvalidDataException || e is NotSupportedException || e is ArgumentException)
            {
                // The listed failure kinds show an error and return false. If the failure happens
                // before _pb is assigned, the previous playbook stays open. Other exception types
                // propagate to the caller.
                ShowError("Couldn't open the playbook." + Environment.NewLine + Environment.NewLine + e.Message);
                return false;
            }
        }

        private bool SelectLastPlaybook()
        {
            var entries = PlaybookWizard.Core.Playbooks.Library.ApbxEntries(_library.Load());
            // The && means the first entry is opened only when LastIsUsable accepts the list.
            return PlaybookWizard.Core.Playbooks.Library.LastIsUsable(entries) && OpenPlaybook(entries[0].Open, true);
        }

        private void OpenAndShow(string path, bool savedCopy)
        {
            // _busy drops calls that arrive while an open is in progress, such as a drop during a
            // slow archive open.
            if (_busy) return;
            _busy = true;
            _w.Cursor = Cursors.Wait;
            Ui<Button>("BtnOpenFile").IsEnabled = false;
            _loadWarnings.Clear(); // start fresh with each playbook
            bool opened;
            try
            {
                opened = OpenPlaybook(path, savedCopy);
            }
            finally
            {
                _busy = false;
                _w.Cursor = null;
                Ui<Button>("BtnOpenFile").IsEnabled = true;
            }
            if (!opened) return;
            _plan = null;
            _configured = false;
            var old = _theme.File;
            // The newly opened playbook can change which theme file loads. When it does, Reload is
            // set with ResumeStep 0 and the window closes instead of redrawing in place.
            LoadTheme();
            if (_theme.File != old)
            {
                Reload = true;
                ResumeStep = 0;
                _w.Close();
                return;
            }
            UpdateBranding();
            ShowStep(0);
        }

        internal void OpenForTest(string path) { OpenAndShow(path, false); }

        private void Click(string name, Action a)
        {
            var b = Ui<Button>(name);
            // A name with no matching button is skipped, so a missing element gets no handler and
            // does not throw.
            if (b != null) b.Click += (s, e) => a();
        }

        private void Wire()
        {
            var w = _w;
            // Dispatcher exceptions are written to the crash log and marked handled, so the window
            // keeps running after a failing handler.
            w.Dispatcher.UnhandledException += (s, e) => { Crash.Write(e.Exception, "window"); e.Handled = true; };
            Click("BtnClose", () => _w.Close());
            Click("BtnCancel", () => _w.Close());
            // The native window handle exists only from SourceInitialized on, so the
            // DwmSetWindowAttribute call is made from this event.
            w.SourceInitialized += (s, e) =>
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(_w).Handle;
                int round = 2;
                DwmSetWindowAttribute(hwnd, 33, ref round, sizeof(int));
            };
            Click("BtnNext", InvokeNext);
            Click("BtnDlgYes", () => CloseDialog(true));
            Click("BtnDlgNo", () => CloseDialog(false));
            Click("BtnBack", InvokeBack);
            Click("BtnRecheck", StartReqChecks);
            Click("BtnSelectOptions", OpenOptionsModal);
            Click("BtnOptNext", OptNext);
            Click("BtnOptBack", OptBack);
            Click("BtnOptCancel", () => CloseOptionsModal(false));
            Click("BtnApps", SwitchAppsPopup);
            // Stores the time the apps popup closed.
            Ui<Popup>("AppsPopup").Closed += (s, e) => _appsPopupClosedAt = DateTime.Now;
            Click("BtnAppsClear", ClearPickedApps);
            Click("BtnSaveChoices", SaveChoicesFile);
            Click("BtnLoadChoices", ImportChoicesFile);
            Click("BtnMedia", OpenMediaModal);
            Click("BtnBackupDrivers", StartDriverBackup);
            Click("BtnMediaCancel", CloseMediaModal);
            Click("BtnMediaGo", StartMediaJob);
            Ui<CheckBox>("ChkUnattend").Checked += (s, e) => SetShown("MediaSetupOpts", true);
            Ui<CheckBox>("ChkUnattend").Unchecked += (s, e) => SetShown("MediaSetupOpts", false);
            Click("BtnPrepare", InvokePrepareFlow);
            Click("BtnAbout", ShowAbout);
            Click("BtnOpenLog", OpenLog);
            Click("BtnBugReport", SaveBugReport);
            w.Closing += OnClosing;
            w.ContentRendered += (s, e) => { StartWebCatalogRefresh(); StartUpdateCheck(); if (RunSys is WindowsRunSystem) CheckPendingReport(); };
            Click("BtnUpdNow", () => UpdChoose("now"));
            Click("BtnUpdLater", UpdLaterOrCancel);
            Click("BtnLicenses", ShowLicenses);
            Click("BtnViewerClose", () => SetShown("Viewer", false));
            Click("BtnAboutClose", () => SetShown("About", false));
            // A click on the dimmed area around an overlay's card closes it, same as Escape.
            foreach (var ov in new[] { "About", "Viewer" })
            {
                string name = ov;
                // OriginalSource equals the overlay only when the click lands on the dimmed
                // backdrop itself, not on the card or its children.
                El(name).MouseLeftButtonDown += (s, e) => { if (ReferenceEquals(e.OriginalSource, s)) { SetShown(name, false); e.Handled = true; } };
            }
            Click("BtnCopyDiscord", () => CopyToClipboard("Fenbevio", "the Discord name"));
            Click("BtnCopyDetails", () => CopyToClipboard(AboutDetails(), "the details"));
            Click("BtnAboutBugReport", SaveBugReport);
            Click("BtnUpdatePb", () =>
            {
                // The update button carries its download description in Tag, and nothing starts
                // when Tag is not a dictionary.
                var probe = Ui<Button>("BtnUpdatePb")?.Tag as IDictionary<string, object>;
                if (probe != null) StartOnlineDownload(probe);
            });
            Click("BtnOnline", OpenOnlineMenu);
            Click("BtnClearPb", RemoveSelectedPlaybook);
            Click("BtnOtherPb", () => { var pop = Ui<Popup>("OtherPopup"); pop.IsOpen = !pop.IsOpen; });
            Ui<UIElement>("OtherList").PreviewMouseLeftButtonUp += (s, e) =>
            {
                // A click in the list closes the popup, except on a remove button, so entries can
                // be removed while the list stays open.
                if (!IsInsideRemoveButton(e.OriginalSource as DependencyObject))
                    Ui<Popup>("OtherPopup").IsOpen = false;
            };
            Click("BtnOpenFile", ShowOpenDialog);
            Click("BtnSite", () =>
            {
                var url = Ui<Button>("BtnSite")?.Tag as string;
                if (url != null) StartUrl(url);
            });
            w.PreviewKeyDown += OnKey;
            w.DragOver += (s, e) =>
            {
                bool ok = false;
                // Drops are accepted only on pages 0 and 1, and only when the first dropped file
                // is a playbook path. Dropping several files uses just the first.
                if (e.Data.GetDataPresent(DataFormats.FileDrop) && _step <= 1)
                {
                    var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                    ok = files != null && files.Length > 0 && Playbook.IsApbxPath(files[0]);
                }
                e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
                SetDropHighlight(ok);
                e.Handled = true;
            };
            w.DragLeave += (s, e) => SetDropHighlight(false);
            w.Drop += (s, e) =>
            {
                SetDropHighlight(false);
                // The page is checked again at drop time because the handler runs whatever
                // DragOver allowed.
                if (_step > 1) return;
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0) OpenAndShow(files[0], false);
            };
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Keys are handled in priority order: the dialog, the update box, the options modal,
            // the About and Viewer overlays, the media panel, and finally Enter-to-continue. The
            // first open layer consumes the key.
            bool dialog = IsShown(El("Dialog"));
            bool modal = IsShown(El("Modal"));
            if (e.Key == Key.Escape && dialog) { CloseDialog(false); e.Handled = true; return; }
            if (IsShown(El("UpdateBox")) && !dialog)
            {
                if (e.Key == Key.Escape) UpdLaterOrCancel();
                // Enter must not fall through to the Enter-to-continue handler below.
                e.Handled = e.Key == Key.Escape || (e.Key == Key.Return && !(e.OriginalSource is Button));
                return;
            }
            if (e.Key == Key.Escape && modal) { CloseOptionsModal(false); e.Handled = true; return; }
            foreach (var name in new[] { "About", "Viewer" })
                if (IsShown(El(name)))
                {
                    if (e.Key == Key.Escape) { SetShown(name, false); e.Handled = true; }
                    // While an overlay is open, no other key reaches the pages, even though only
                    // Escape is marked handled.
                    return;
                }
            if (IsShown(El("Media")))
            {
                if (e.Key == Key.Escape) CloseMediaModal();
                // The media panel swallows Enter as well as Escape.
                e.Handled = e.Key == Key.Escape || e.Key == Key.Return;
                return;
            }
            // Enter advances only on pages 0 to 3, with no dialog or modal open, and never from a
            // focused button, so that button handles Enter itself.
            if (e.Key == Key.Return && !dialog && !modal && _step <= 3 && !(e.OriginalSource is Button))
            {
                var next = Ui<Button>("BtnNext");
                if (next.IsEnabled && next.Visibility == Visibility.Visible)
                {
                    InvokeNext();
                    e.Handled = true;
                }
            }
        }

        private static void StartUrl(string url)
        {
            // Only http and https addresses are started; any other string is ignored.
            if (!Regex.IsMatch(url, @"^https?://", RegexOptions.IgnoreCase)) return;
            // A Win32Exception from the shell launch is swallowed, so a failed launch does
            // nothing.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { }
        }

        private void ShowOpenDialog()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Open a playbook", Filter = "AME playbooks (*.apbx)|*.apbx" };
            // ShowDialog returns a nullable bool; only true opens the file, and a cancelled or
            // closed picker does nothing.
            if (dlg.ShowDialog(_w) == true) OpenAndShow(dlg.FileName, false);
        }

        private void SetDropHighlight(bool on)
        {
            var bg = Ui<Shape>("DropDash");
            // Without a DropDash element the highlight is a no-op.
            if (bg == null) return;
            if (on)
            {
                bg.Stroke = GetBrush(Color("accent"));
                bg.Fill = SoftBrush(Color("accent"), 0.08);
            }
            else
            {
                bg.Stroke = GetBrush(Color("border"));
                bg.Fill = GetBrush(Color("surface"));
            }
        }

        // True while a run is going or any of its follow-up timers is still active.
        internal bool RunBusy => _running || _restoreTimer != null || _appTimer != null || _doneTimer != null;
        /// <summary>
        /// A PlaybookWizard folder inside the user's temp path.
        /// </summary>
        private static string TempDir => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PlaybookWizard");
        /// <summary>
        /// An apps folder under the machine-wide application data folder.
        /// </summary>
        private static string AppsWorkDir => System.IO.Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "LORVITORWizard", "apps");
        private string PrepareDir => PrepSys.DataDir;
    }
}
