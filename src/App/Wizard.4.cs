/*
 * Drives the wizard's online playbook features: the catalog menu, the two download paths, the
 * per-entry Windows support check, the update row for the open playbook, and the polling of a
 * running driver backup. The catalog comes from a fetched web copy when one exists, otherwise from
 * a local catalog file or the built-in text. Clicking a menu row starts either a direct URL
 * download or a Releases lookup; both write to a .part file, confirm its hash, move it into the
 * downloads folder and open it. _onlineJob allows one download at a time and _online holds that
 * download's state for the callbacks. _supportCache and _updateCache are keyed by entry name and
 * outlive a single opening of the menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PlaybookWizard.Core.Online;
using PlaybookWizard.Core.Playbooks;
using PlaybookWizard.Core.Setup;
using PlaybookWizard.Core.Ui;
using PlaybookWizard.Core.Update;

namespace PlaybookWizard.App {
    public sealed partial class Wizard {

        // pnputil runs for a couple of seconds, so it runs off the window thread and ticks read the file count off the folder
        void StepDriverBackup() {
            // The job is copied to a local so the fields can be cleared below while its process,
            // error file and destination are still read from it; a tick that arrives with no job
            // does nothing.
            var job = _backupJob;
            if (job == null) return;
            if (job.Proc.HasExited) {
                // Both the timer and the job are cleared so no later tick, and no close of the
                // window, acts on a finished job.
                _backupTimer.Stop(); _backupTimer = null; _backupJob = null;
                Ui<Button>("BtnBackupDrivers").IsEnabled = true;
                var code = job.Proc.ExitCode;
                // The error text is taken through Tail before the error file is deleted, since it
                // cannot be read afterwards.
                var error = Tail(job.Err, 2);
                TryDelete(job.Err);
                if (code != 0) SetText("BackupNote", "Couldn't save the drivers (pnputil exit " + code + "). " + error);
                else SetText("BackupNote", "Saved " + MediaPayload.DriverCount(job.Dest) + " drivers to " + job.Dest);
                return;
            }
            // The tick count goes up before the test, so the first progress note appears on the
            // fourth tick and then on every fourth after that (4, 8, 12...). The folder is not
            // counted on the ticks in between.
            job.Tick++;
            if (job.Tick % 4 == 0) SetText("BackupNote", "Saving drivers... " + MediaPayload.DriverCount(job.Dest) + " so far");
        }

        /// <summary>
        /// When the window closes, a running media job is stopped and the backup timer is cleared,
        /// so no tick runs against a closed window.
        /// </summary>
        void StopMediaOnClose() {
            if (_mediaJob != null) StopMediaJob(true);
            if (_backupTimer != null) { _backupTimer.Stop(); _backupTimer = null; }
        }

        /// <summary>
        /// True while a download or release lookup is in flight, or while any update check is still
        /// pending.
        /// </summary>
        internal bool OnlineBusy { get { return _onlineJob != null || _updateJobs.Count > 0; } }
        /// <summary>
        /// Both download paths write here, and FindDownloaded looks here for a playbook's local
        /// copy.
        /// </summary>
        string DownloadsDir { get { return Path.Combine(_library.StoreDir, "downloads"); } }

        /// <summary>
        /// Precedence: the web list wins when present. Otherwise the catalog file is loaded if it
        /// exists; it is also loaded when there is no built-in text, in which case Load's error for
        /// the missing file is what gets reported. Only when the file is absent and built-in text
        /// exists is that text parsed.
        /// </summary>
        List<IDictionary<string, object>> OnlineCatalog() {
            string error;
            var fromWeb = WebCatalog();
            if (fromWeb != null) return fromWeb;
            var entries = File.Exists(CatalogFile) || BuiltInCatalog == null
                ? Catalog.Load(CatalogFile, out error)
                : Catalog.Parse(BuiltInCatalog, out error);
            // A catalog error is shown at most once per window. It is posted through the
            // dispatcher so the dialog opens after the current caller finishes. With no window (_w
            // null) nothing is shown, but the flag is still set.
            if (error != null && !_catalogWarned) {
                _catalogWarned = true;
                if (_w != null) _w.Dispatcher.BeginInvoke(new Action(delegate { ShowError(error); }));
            }
            return entries;
        }

        /// <summary>
        /// Stays null until StartWebCatalogRefresh stores a list that parsed without error and has
        /// at least one entry.
        /// </summary>
        List<IDictionary<string, object>> WebCatalog() {
            return _webCatalog;
        }

        // a parse failure must never throw the window away, the list the build shipped is the fallback
        void StartWebCatalogRefresh() {
            // No request is made in command-line or OOBE runs, or without update settings. The
            // checked flag is set only once a URL is found, so at most one request goes out per
            // window.
            if (_webCatalogChecked || UpdateCfg == null || Cli.Used || Oobe || _oobeMode) return;
            var url = Catalog.RemoteUrl(UpdateCfg.Url);
            if (url == null) return;
            _webCatalogChecked = true;
            // A network failure is only traced, with no dialog. A parse error or an empty list
            // shows a dialog and leaves _webCatalog null, so OnlineCatalog keeps falling back to
            // the shipped list.
            Web.GetString(Updates.FreshUrl(UpdateCfg, "playbooks.json", DateTime.Now), true, delegate(string text, Exception err) {
                if (err != null) { System.Diagnostics.Trace.WriteLine("Web playbook list: " + err.Message); return; }
                string why;
                var entries = Catalog.Parse(text, out why);
                if (why != null || entries.Count == 0) {
                    ShowError("The playbook list on the website (" + url + ") could not be read, so the list that came with the wizard is used."
                        + (why != null ? Environment.NewLine + Environment.NewLine + why : ""));
                    return;
                }
                _webCatalog = entries;
                // On the first step the Online button is refreshed to reflect the new list. On
                // other steps the list is picked up the next time it is read.
                if (_step == 0) UpdateOnlineButton();
            });
        }

        /// <summary>
        /// Shorthand for Thickness in left, top, right, bottom order.
        /// </summary>
        static System.Windows.Thickness T(double l, double t, double r, double b) { return new System.Windows.Thickness(l, t, r, b); }

        /// <summary>
        /// The rows are rebuilt from scratch each time the popup opens. The library is loaded once
        /// and shared by every row's download lookup.
        /// </summary>
        void OpenOnlineMenu() {
            var list = Ui<Panel>("OnlineList");
            list.Children.Clear();
            var hover = SoftBrush(Color("text"), 0.07);
            var library = _library.Load();
            double radius;
            _theme.TryNumber("shape", "buttonRadius", out radius);
            foreach (var e in OnlineCatalog()) {
                var name = Catalog.Text(e, "name");
                // The entry is stored in Tag so the click handler can read it back from the row.
                var row = new Border { Background = System.Windows.Media.Brushes.Transparent, CornerRadius = new System.Windows.CornerRadius(radius),
                    Padding = T(12, 8, 12, 8), Width = 320, Cursor = System.Windows.Input.Cursors.Hand, Tag = e };
                var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                var title = new TextBlock { Text = name, FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = GetBrush(Color("text")), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, TextWrapping = System.Windows.TextWrapping.NoWrap };
                var local = Releases.FindDownloaded(name, library, DownloadsDir);
                if (local != null) {
                    var titleRow = new System.Windows.Controls.DockPanel();
                    var tag = new Border {
                        Background = SoftBrush(Color("success"), 0.14), CornerRadius = new System.Windows.CornerRadius(9),
                        Padding = T(7, 1, 7, 1), Margin = T(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
                    var tagText = new TextBlock { FontSize = 10.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = GetBrush(Color("success")) };
                    // The tag text is chosen in rising priority, each test overwriting the last:
                    // "Downloaded" plus the version when one is known, then "Selected" when the
                    // copy is the open playbook, then "Update available".
                    tagText.Text = string.IsNullOrEmpty(local.Version) ? "Downloaded" : "Downloaded " + local.Version;
                    // The paths are compared ignoring case and trailing backslashes, so an Open of
                    // "c:\X" matches a Root of "C:\x\".
                    if (_pb != null && string.Equals((local.Open ?? "").TrimEnd('\\'), _pb.Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        tagText.Text = "Selected";
                    UpdateInfo upd;
                    _updateCache.TryGetValue(name, out upd);
                    var have = Releases.DownloadedTag(Path.GetFileName(local.Source ?? ""), name);
                    // An update is flagged only when a cached check found a latest release and the
                    // downloaded file name yields a tag that differs from it. A copy whose name
                    // gives no tag never shows an update.
                    if (upd != null && !string.IsNullOrEmpty(upd.Latest) && have.Length > 0 && !string.Equals(upd.Tag, have, StringComparison.OrdinalIgnoreCase)) {
                        tagText.Text = "Update available";
                        tagText.Foreground = GetBrush(Color("warning"));
                        tag.Background = SoftBrush(Color("warning"), 0.14);
                    }
                    tag.Child = tagText;
                    // The tag is docked right and added first, so the title, added last, fills the
                    // remaining width and its ellipsis trims the title rather than the tag. The
                    // stack is stretched so the dock panel gets the full row width.
                    System.Windows.Controls.DockPanel.SetDock(tag, System.Windows.Controls.Dock.Right);
                    titleRow.Children.Add(tag);
                    titleRow.Children.Add(title);
                    stack.Children.Add(titleRow);
                    stack.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                } else stack.Children.Add(title);
                stack.Children.Add(new TextBlock { Text = EntryLine(e), FontSize = 11.5,
                    Foreground = GetBrush(Color("textMuted")), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, TextWrapping = System.Windows.TextWrapping.NoWrap,
                    Margin = T(0, 1, 0, 0) });
                // SetSupportIndicator finds its parts by position: child 0 must be the dot and
                // child 1 the label.
                var support = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = T(0, 4, 0, 0) };
                support.Children.Add(new System.Windows.Shapes.Ellipse { Width = 7, Height = 7,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = T(0, 0, 6, 0) });
                support.Children.Add(new TextBlock { FontSize = 11 });
                stack.Children.Add(support);
                // The cached state is painted now. RequestSupportCheck may repaint the same
                // indicator later, when its web probe answers.
                SetSupportIndicator(support, CachedSupport(e));
                RequestSupportCheck(e, support);
                row.Child = stack;
                row.MouseEnter += delegate { row.Background = hover; };
                row.MouseLeave += delegate { row.Background = System.Windows.Media.Brushes.Transparent; };
                // The popup is closed before the download starts, and the entry is read from the
                // row's Tag.
                row.MouseLeftButtonUp += delegate {
                    Ui<System.Windows.Controls.Primitives.Popup>("OnlinePopup").IsOpen = false;
                    StartOnlineDownload((IDictionary<string, object>)row.Tag);
                };
                list.Children.Add(row);
            }
            Ui<System.Windows.Controls.Primitives.Popup>("OnlinePopup").IsOpen = true;
        }

        /// <summary>
        /// Falls back in order: the description; then "host: repo" from the git field, or the raw
        /// git text when it cannot be parsed; then the host of the url field; otherwise an empty
        /// string.
        /// </summary>
        static string EntryLine(IDictionary<string, object> e) {
            var desc = Catalog.Text(e, "description");
            var git = Catalog.Text(e, "git");
            var baseUrl = Catalog.Text(e, "url");
            if (desc.Length == 0 && git.Length > 0) {
                try { var g = Releases.Git(git); desc = g.Host + ": " + g.Repo; }
                catch (Exception ex) when (ex is UriFormatException || ex is ArgumentException) { desc = git; }
            }
            if (desc.Length == 0 && baseUrl.Length > 0) {
                try { desc = new Uri(baseUrl).Host; } catch (UriFormatException) { }
            }
            return desc;
        }

        /// <summary>
        /// CurrentBuildNumber is converted to text with the invariant culture before parsing, and
        /// UBR is taken only when stored as an int. A missing key or value leaves that number at 0.
        /// The registry is read again on every call.
        /// </summary>
        static System.ValueTuple<int, int> ThisPcBuild() {
            int build = 0, ubr = 0;
            using (var reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion")) {
                if (reg != null) {
                    int.TryParse(Convert.ToString(reg.GetValue("CurrentBuildNumber"),
                        System.Globalization.CultureInfo.InvariantCulture), out build);
                    object u = reg.GetValue("UBR");
                    if (u is int) ubr = (int)u;
                }
            }
            return new System.ValueTuple<int, int>(build, ubr);
        }

        static bool BuildsHere(List<string> builds) {
            var pc = ThisPcBuild(); return Releases.BuildsOnThisPc(builds, pc.Item1, pc.Item2);
        }

        /// <summary>
        /// Builds listed in the entry decide the answer straight away. Otherwise a cached probe
        /// result is used. Without one, an entry with a git field shows "checking" because a probe
        /// will follow, and any other entry shows "unknown".
        /// </summary>
        SupportInfo CachedSupport(IDictionary<string, object> e) {
            var name = Catalog.Text(e, "name");
            var listed = Releases.BuildList(e);
            if (Releases.Truthy(Releases.Prop(e, "builds")))
                return new SupportInfo { State = BuildsHere(listed) ? "yes" : "no", Builds = listed };
            SupportInfo hit;
            if (_supportCache.TryGetValue(name, out hit)) return hit;
            if (Catalog.Text(e, "git").Length > 0) return new SupportInfo { State = "checking" };
            return new SupportInfo { State = "unknown" };
        }

        /// <summary>
        /// Any state other than the four named ones, including "unknown", falls to the "not listed"
        /// label.
        /// </summary>
        void SetSupportIndicator(StackPanel ind, SupportInfo info) {
            var dot = (System.Windows.Shapes.Ellipse)ind.Children[0];
            var text = (TextBlock)ind.Children[1];
            string colorToken, label;
            switch (info.State) {
                case "yes":
                    colorToken = "success"; label = "Supports this Windows"; break;
                case "no":
                    colorToken = "error"; label = "Not for this Windows (build " + ThisPcBuild().Item1 + ")";
                    // Only a "no" result reads Builds, and every "no" built in this code carries a
                    // list. The tooltip is set only when that list is non-empty.
                    var builds = string.Join(", ", info.Builds.ToArray());
                    if (builds.Length > 0) ind.ToolTip = "Made for builds " + builds;
                    break;
                case "checking":
                    colorToken = "textMuted"; label = "Checking Windows support..."; break;
                case "offline":
                    colorToken = "warning"; label = "Couldn't check Windows support (no connection)"; break;
                default:
                    colorToken = "textMuted"; label = "Windows support not listed"; break;
            }
            dot.Fill = GetBrush(Color(colorToken));
            text.Text = label;
            // Only "yes" and "no" color the label. "checking", "offline" and "unknown" keep it
            // muted, even though the offline dot uses the warning color.
            text.Foreground = GetBrush(info.State == "no" ? Color("error") : info.State == "yes" ? Color("success") : Color("textMuted"));
        }

        /// <summary>
        /// Nothing is probed for entries with their own builds list, entries without a git field,
        /// or entries already in the cache. A git field that cannot be parsed is cached as
        /// "unknown" at once.
        /// </summary>
        void RequestSupportCheck(IDictionary<string, object> e, StackPanel ind) {
            if (Releases.Truthy(Releases.Prop(e, "builds"))) return;
            var name = Catalog.Text(e, "name");
            var url = Catalog.Text(e, "git");
            if (url.Length == 0 || _supportCache.ContainsKey(name)) return;
            string rawBase;
            try { rawBase = Releases.RawBase(Releases.Git(url)); }
            catch (Exception ex) when (ex is UriFormatException || ex is ArgumentException) { rawBase = null; }
            if (rawBase == null) { _supportCache[name] = new SupportInfo { State = "unknown" }; SetSupportIndicator(ind, _supportCache[name]); return; }
            SupportProbe(name, rawBase, 0, ind);
        }

        /// <summary>
        /// Tries each path in ConfPaths in turn, and each callback moves to the next index. When
        /// every path has been tried, "unknown" is cached and painted.
        /// </summary>
        void SupportProbe(string key, string rawBase, int index, StackPanel ind) {
            if (index >= Releases.ConfPaths.Length) { _supportCache[key] = new SupportInfo { State = "unknown" }; SetSupportIndicator(ind, _supportCache[key]); return; }
            Web.GetString(rawBase + Releases.ConfPaths[index], true, delegate(string text, Exception err) {
                var web = err as System.Net.WebException;
                // A failure at the connection level shows "offline" without caching it, so the
                // next opening of the menu probes again. An HTTP error status, such as a missing
                // file, moves on to the next path instead.
                if (web != null && web.Status != System.Net.WebExceptionStatus.ProtocolError) { SetSupportIndicator(ind, new SupportInfo { State = "offline" }); return; }
                if (err != null || string.IsNullOrEmpty(text)) { SupportProbe(key, rawBase, index + 1, ind); return; }
                var builds = new List<string>();
                try {
                    // A leading byte order mark is stripped first, since LoadXml rejects text that
                    // starts with one.
                    var doc = new System.Xml.XmlDocument(); doc.LoadXml(text.TrimStart('\uFEFF'));
                    var node = doc.DocumentElement.SelectSingleNode("SupportedBuilds");
                    // Each non-empty, trimmed child text of SupportedBuilds counts as one build. A
                    // file that parses but lists no builds caches "unknown" and ends the probe
                    // without trying further paths.
                    if (node != null) foreach (System.Xml.XmlNode b in node.ChildNodes) { var v = b.InnerText.Trim(); if (v.Length > 0) builds.Add(v); }
                } catch (Exception ex) when (ex is System.Xml.XmlException || ex is NullReferenceException || ex is System.Xml.XPath.XPathException) {
                    SupportProbe(key, rawBase, index + 1, ind); return;
                }
                var info = builds.Count > 0 ? new SupportInfo { State = BuildsHere(builds) ? "yes" : "no", Builds = builds } : new SupportInfo { State = "unknown" };
                _supportCache[key] = info; SetSupportIndicator(ind, info);
            });
        }

        /// <summary>
        /// Both ways of opening a playbook are disabled while a download is running, and the footer
        /// shows the given text.
        /// </summary>
        void SetOnlineBusy(bool busy, string text) {
            foreach (var name in new[] { "BtnOnline", "BtnOpenFile" }) Ui<Button>(name).IsEnabled = !busy;
            SetText("FooterText", text);
        }

        /// <summary>
        /// A second click is ignored while a download or lookup is running. An entry with a url
        /// field always downloads directly, even if it also has a git field.
        /// </summary>
        void StartOnlineDownload(IDictionary<string, object> entry) {
            if (_onlineJob != null) return;
            if (Catalog.Text(entry, "url").Length > 0) { StartDirectDownload(entry); return; }
            var name = Catalog.Text(entry, "name");
            GitInfo g;
            try { g = Releases.Git(Catalog.Text(entry, "git")); }
            catch (Exception ex) when (ex is UriFormatException || ex is ArgumentException) { ShowError(ex.Message); return; }
            SetOnlineBusy(true, "Looking for the latest " + name + "...");
            _online = new OnlineState { Name = name, Git = g };
            // The callback reads _online and clears _onlineJob before GotReleaseList runs, so
            // GotReleaseList can set _onlineJob again for the file download.
            _onlineJob = Web.GetString(g.Api, false, delegate(string json, Exception err) {
                var st = _online;
                _onlineJob = null;
                if (err != null) {
                    SetOnlineBusy(false, "");
                    ShowError("Couldn't reach " + st.Git.Host + " for " + st.Name + ".\n\n" + err.Message);
                    return;
                }
                // Only the listed exception types become an error dialog; any other exception
                // propagates out of the callback.
                try { GotReleaseList(st, json); }
                catch (Exception ex) when (ex is FormatException || ex is System.IO.IOException || ex is UnauthorizedAccessException
                    || ex is UriFormatException || ex is ArgumentException || ex is InvalidOperationException) {
                    SetOnlineBusy(false, "");
                    ShowError(ex.Message);
                }
            });
        }

        void GotReleaseList(OnlineState st, string json) {
            var list = Releases.List(json);
            // An empty release list is thrown here and reaches the user as a dialog through the
            // caller's catch.
            if (list.Count == 0) throw new InvalidOperationException(st.Name + " has no releases yet.");
            var pick = Releases.SelectApbx(list, st.Git);
            if (pick == null) {
                SetOnlineBusy(false, "");
                // When no release has an .apbx asset, the user is offered the newest release's
                // page: html_url first, then the self link under _links. With neither, no dialog
                // is shown.
                var page = Releases.Str(list[0], "html_url");
                if (page.Length == 0) page = Releases.Str(Releases.Prop(list[0], "_links"), "self");
                var msg = st.Name + "'s releases don't include the playbook file, so it can't be downloaded here."
                    + " Open its latest release page to download it there, then drop the .apbx on the wizard.";
                if (page.Length > 0 && ShowDialog("Download it from the release page", msg,
                        "Open release page", "Cancel", "info"))
                    StartUrl(page);
                return;
            }
            Directory.CreateDirectory(DownloadsDir);
            // The release tag is part of the file name, and DownloadedTag later reads it back from
            // that name. An existing non-empty file for the same tag is opened without downloading
            // or hashing it again.
            var file = Path.Combine(DownloadsDir, Releases.SafeName(st.Name) + "-" + pick.Tag + ".apbx");
            if (File.Exists(file) && new FileInfo(file).Length > 0) {
                SetOnlineBusy(false, "");
                OpenAndShow(file, false);
                return;
            }
            st.File = file;
            st.Part = file + ".part";
            // The hash source and asset name are worked out now so the completion callback can
            // confirm the file. With no asset name, the last segment of the download URL's path is
            // used.
            st.HashSrc = Releases.AssetHashSource(pick.Release, pick.Asset, st.Git);
            st.AssetName = Releases.Str(pick.Asset, "name");
            if (st.AssetName.Length == 0) st.AssetName = Path.GetFileName(new Uri(pick.Url).AbsolutePath);
            SetOnlineBusy(true, "Downloading " + st.Name + " " + Releases.Str(pick.Release, "tag_name") + "...");
            _onlineJob = Web.GetFile(pick.Url, st.Part, delegate(int pct) {
                SetText("FooterText", "Downloading " + _online.Name + "... " + pct + "%");
            }, delegate(Exception err, bool cancelled) {
                var st2 = _online;
                _onlineJob = null;
                SetOnlineBusy(false, "");
                // A cancel or an error deletes the partial file; only an error shows a message.
                if (err != null || cancelled) {
                    DeleteQuietly(st2.Part);
                    if (err != null) ShowError("Couldn't download " + st2.Name + ".\n\n" + err.Message);
                    return;
                }
                SetText("FooterText", "Checking the download...");
                // Ok can be true with Checked false, when there was no hash to compare. The footer
                // then stays empty instead of claiming a match.
                var hash = Releases.Confirm(st2.Part, st2.HashSrc, st2.AssetName, st2.Name, Web.GetSmallText);
                if (!hash.Ok) {
                    DeleteQuietly(st2.Part);
                    SetText("FooterText", "");
                    ShowError(hash.Error);
                    return;
                }
                // The file is moved into place only after the hash passes, so a rejected download
                // never replaces the named file.
                MovePart(st2);
                OpenAndShow(st2.File, false);
                SetText("FooterText", hash.Checked ? "Download checked: SHA-256 matches" : "");
            });
        }

        // one fixed .apbx per playbook, a note next to it keeps the SHA-256 the listing gave
        void StartDirectDownload(IDictionary<string, object> entry) {
            var name = Catalog.Text(entry, "name");
            Directory.CreateDirectory(DownloadsDir);
            var file = Path.Combine(DownloadsDir, Releases.SafeName(name) + ".apbx");
            var sourceFile = file + ".source";
            if (File.Exists(file) && new FileInfo(file).Length > 0) {
                var was = File.Exists(sourceFile) ? File.ReadAllText(sourceFile) : null;
                // CanReuse gets the entry, the saved note (null when there is none) and the
                // existing file's hash. When it accepts them, the file opens with no download.
                if (Catalog.CanReuse(entry, was, Updates.Sha256File(file))) { OpenAndShow(file, false); return; }
                System.Diagnostics.Trace.WriteLine("Online: " + name + " changed in the list, downloading it again");
            }
            HashSource hs = null;
            // A listed hash is used only when it is exactly 64 hex digits. Anything else leaves
            // the hash source null for Confirm.
            var listedHash = Catalog.Text(entry, "sha256").Trim().ToLowerInvariant();
            if (System.Text.RegularExpressions.Regex.IsMatch(listedHash, "^[0-9a-f]{64}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                hs = new HashSource { Hash = listedHash };
            _online = new OnlineState { Name = name, File = file, Part = file + ".part", HashSrc = hs };
            SetOnlineBusy(true, "Downloading " + name + "...");
            _onlineJob = Web.GetFile(Catalog.Text(entry, "url"), _online.Part, delegate(int pct) {
                SetText("FooterText", "Downloading " + _online.Name + "... " + pct + "%");
            }, delegate(Exception err, bool cancelled) {
                var st = _online;
                _onlineJob = null;
                SetOnlineBusy(false, "");
                if (err != null || cancelled) {
                    DeleteQuietly(st.Part);
                    if (err != null) ShowError("Couldn't download " + st.Name + ".\n\n" + err.Message);
                    return;
                }
                // The final file name stands in for the asset name here, because direct entries
                // have no release asset.
                var hash = Releases.Confirm(st.Part, st.HashSrc, Path.GetFileName(st.File), st.Name, Web.GetSmallText);
                if (!hash.Ok) { DeleteQuietly(st.Part); ShowError(hash.Error); return; }
                MovePart(st);
                // The note is written after the move. If writing it fails, the failure is only
                // traced; the file stays, and the next reuse check sees no note.
                try { File.WriteAllText(sourceFile, Catalog.SourceText(Catalog.Text(entry, "url").Trim(), Catalog.Text(entry, "sha256").Trim(), Catalog.Text(entry, "version").Trim())); }
                catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { System.Diagnostics.Trace.WriteLine("Online: couldn't note where " + st.Name + " came from: " + ex.Message); }
                OpenAndShow(st.File, false);
                if (hash.Checked) SetText("FooterText", "Download checked: SHA-256 matches");
            });
        }

        // the fixed name can hold an older version, and System.IO.File.Move can't replace one
        static void MovePart(OnlineState st) {
            // The old file is deleted first because the move would fail if the destination already
            // existed.
            if (File.Exists(st.File)) File.Delete(st.File);
            File.Move(st.Part, st.File);
        }

        /// <summary>
        /// Only I/O and access errors are swallowed; any other exception still propagates.
        /// </summary>
        static void DeleteQuietly(string file) {
            try { File.Delete(file); } catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) { }
        }

        // the catalog entry for the selected playbook, or null when it didn't come from the list
        System.ValueTuple<IDictionary<string, object>, string>? SelectedCatalogOrigin() {
            // Only git entries are considered, and the first one whose downloaded copy is the open
            // playbook's root and yields a tag is returned with that tag.
            if (_pb == null) return null;
            var library = _library.Load();
            foreach (var e in OnlineCatalog()) {
                if (Catalog.Text(e, "git").Length == 0) continue;   // not a Releases entry, no version to check against
                var local = Releases.FindDownloaded(Catalog.Text(e, "name"), library, DownloadsDir);
                if (local == null || !string.Equals((local.Open ?? "").TrimEnd('\\'), _pb.Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;
                var tag = Releases.DownloadedTag(Path.GetFileName(local.Source ?? ""), Catalog.Text(e, "name"));
                if (tag.Length > 0) return new System.ValueTuple<IDictionary<string, object>, string>(e, tag);
            }
            return null;
        }

        /// <summary>
        /// The row is hidden first and stays hidden on I/O or access errors, when the open playbook
        /// is not from the list, or when no newer release is known. On a cache miss, a check is
        /// started whose callback calls this method again while on the first step.
        /// </summary>
        void UpdateUpdateRow() {
            SetShown("UpdateRow", false);
            System.ValueTuple<IDictionary<string, object>, string>? origin;
            try { origin = SelectedCatalogOrigin(); }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) { return; }
            if (origin == null) return;
            var name = Catalog.Text(origin.Value.Item1, "name");
            UpdateInfo info;
            if (!_updateCache.TryGetValue(name, out info)) { RequestUpdateCheck(origin.Value.Item1); return; }
            if (!string.IsNullOrEmpty(info.Latest) && !string.Equals(info.Tag, origin.Value.Item2, StringComparison.OrdinalIgnoreCase)) {
                SetText("UpdateText", "Version " + info.Latest + " is out. You have " + origin.Value.Item2 + ".");
                // The button's Tag carries the catalog entry for its click handler.
                Ui<Button>("BtnUpdatePb").Tag = origin.Value.Item1;
                SetShown("UpdateRow", true);
            }
        }

        void RequestUpdateCheck(IDictionary<string, object> entry) {
            var name = Catalog.Text(entry, "name");
            // Checks that failed are cached with an Error and an empty Latest, so they never show
            // an update and are not retried while cached.
            if (_updateJobs.ContainsKey(name)) return; // one Releases call per entry, if the popup is opened twice
            GitInfo g;
            try { g = Releases.Git(Catalog.Text(entry, "git")); }
            catch (Exception ex) when (ex is UriFormatException || ex is ArgumentException) {
                _updateCache[name] = new UpdateInfo { Error = ex.Message }; return;
            }
            _updateJobs[name] = null; // reserved before the call can come back
            _updateJobs[name] = Web.GetString(g.Api, false, delegate(string json, Exception err) {
                _updateJobs.Remove(name);
                // The job entry is removed before the outcome is recorded, so OnlineBusy clears as
                // soon as the answer arrives.
                if (err != null) { _updateCache[name] = new UpdateInfo { Error = err.Message }; return; }
                try {
                    var pick = Releases.SelectApbx(Releases.List(json), g);
                    _updateCache[name] = pick == null ? new UpdateInfo { Error = "no .apbx release" }
                                                      : new UpdateInfo { Latest = pick.TagText, Tag = pick.Tag };
                } catch (FormatException fe) { _updateCache[name] = new UpdateInfo { Error = fe.Message }; }
                // Refreshes the update row only on the first step. On other steps the cached
                // result is used the next time the row is updated.
                if (_step == 0) UpdateUpdateRow();
            });
        }

        /// <summary>
        /// Starts a download for the catalog entry at the given position, without the menu. An
        /// index past the end of the list does nothing.
        /// </summary>
        internal void OnlineForTest(int index) {
            var list = OnlineCatalog();
            if (index < list.Count) StartOnlineDownload(list[index]);
        }

        /// <summary>
        /// Opens the media dialog directly, without a click.
        /// </summary>
        internal void MediaForTest() { OpenMediaModal(); }
    }
}
