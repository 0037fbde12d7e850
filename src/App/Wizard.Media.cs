/*
 * Builds Windows install media from the media dialog, either by adding files to a USB stick or by
 * copying a Windows ISO into a staging folder and rebuilding a new ISO from it with mkisofs. The
 * open step fills the form from the last saved choices, and the start step checks the choices,
 * builds a MediaJob and starts a 500 ms DispatcherTimer. On each tick, StepMediaJob moves the job
 * one stage along: mount, copy, export, payload, iso for an ISO, or export, payload for a USB
 * stick. Long work runs as outside processes that are polled until they exit. StopMediaJob ends
 * the timer, kills the process and removes temporary files on success, failure or cancel. A
 * separate driver backup uses the same polling pattern with its own job and timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.ServiceProcess;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using PlaybookWizard.Core;
using PlaybookWizard.Core.Engine;
using PlaybookWizard.Core.Plan;
using PlaybookWizard.Core.Playbooks;
using PlaybookWizard.Core.Setup;
using PlaybookWizard.Core.Yaml;

namespace PlaybookWizard.App
{
    public sealed partial class Wizard
    {
        // Build a ready install: a USB stick Windows installs from, or a Windows ISO with everything added.

        void SelectMediaDrivers(RadioButton radio)
        {
            // The card's Tag holds the driver kind; only "folder" needs more input before the
            // choice is kept.
            string kind = (string)radio.Tag;
            if (kind == "folder")
            {
                var folder = new Forms.FolderBrowserDialog();
                folder.Description = "Pick the folder with the drivers (.inf files, subfolders are included)";
                string picked;
                using (folder)
                {
                    // Cancelling the picker puts the selection back on the "none" card, so the
                    // form never shows "folder" without a folder behind it.
                    if (folder.ShowDialog() != Forms.DialogResult.OK) { CheckDriverCard("none"); return; }
                    picked = folder.SelectedPath;
                }
                // A folder with no .inf files anywhere inside is refused with a note and does not
                // become the chosen folder.
                int count = MediaPayload.DriverCount(picked);
                if (count == 0) { CheckDriverCard("none"); SetText("MediaNote", "No .inf files in that folder."); return; }
                _mediaDriversKind = "folder";
                _mediaDriversFolder = picked;
                // The card's content is a StackPanel whose second child is the description line;
                // it is replaced with the path and driver count, such as "D:\Drivers  (12
                // drivers)".
                var panel = radio.Content as StackPanel;
                if (panel != null && panel.Children.Count > 1)
                {
                    var note = panel.Children[1] as TextBlock;
                    if (note != null) note.Text = string.Format("{0}  ({1} drivers)", picked, count);
                }
                return;
            }
            // Any other kind ("none" or "this") drops a previously picked folder.
            _mediaDriversKind = kind;
            _mediaDriversFolder = "";
        }

        // The form as it stands, separate from the pick list and the status line.
        MediaChoices MediaFormState()
        {
            // Built on close and on Create and stored as the preset that the next opening
            // restores; the password is not part of it, so it is never kept.
            return new MediaChoices
            {
                DriversKind = _mediaDriversKind,
                DriversFolder = _mediaDriversFolder ?? "",
                NoWuDrivers = Ui<CheckBox>("ChkNoWuDrivers").IsChecked == true,
                Wifi = Ui<CheckBox>("ChkWifi").IsChecked == true,
                UnattendUse = Ui<CheckBox>("ChkUnattend").IsChecked == true,
                Account = Ui<TextBox>("TxtAccount").Text.Trim(),
                SkipScreens = Ui<CheckBox>("ChkSkipScreens").IsChecked == true,
                Locale = Ui<CheckBox>("ChkLocale").IsChecked == true,
                Bypass = Ui<CheckBox>("ChkBypass").IsChecked == true,
                Edition = _mediaEdition
            };
        }

        // The answer file the form asks for, or null. Sets error when the choices can't be used.
        UnattendOptions UnattendChoice(out string error)
        {
            error = "";
            // When the answer file is off, the result is null and error stays empty, so callers
            // tell "not wanted" from "invalid" by the error text alone.
            if (Ui<CheckBox>("ChkUnattend").IsChecked != true) return null;
            string account = Ui<TextBox>("TxtAccount").Text.Trim();
            // An empty error string means the name is acceptable; anything else is shown to the
            // user and no options are built.
            error = AnswerFile.AccountNameProblem(account);
            if (error.Length > 0) return null;
            var options = new UnattendOptions { Account = account };
            // The password box is read only when an account name was given; with no account the
            // password is always empty.
            options.Password = account.Length > 0 ? Ui<PasswordBox>("PwdAccount").Password : "";
            options.SkipScreens = Ui<CheckBox>("ChkSkipScreens").IsChecked == true;
            // Locale is taken from this PC at the moment of building, not from the checkbox label
            // shown earlier.
            options.Locale = Ui<CheckBox>("ChkLocale").IsChecked == true ? MediaSys.Locale() : null;
            options.Bypass = Ui<CheckBox>("ChkBypass").IsChecked == true;
            options.EditionKey = AnswerFile.EditionKey(_mediaEdition);
            return options;
        }

        /// <summary>
        /// Rebuilds every card group on each opening and restores the form from _mediaPreset; it
        /// does nothing until the wizard is configured.
        /// </summary>
        void OpenMediaModal()
        {
            if (!_configured) return;
            // Target and mode are reset so a drive from an earlier opening that has since been
            // removed cannot stay selected.
            _mediaTarget = null;
            _mediaAuto = false;
            Panel targets = Ui<Panel>("MediaTargets");
            targets.Children.Clear();
            bool first = true;
            // The first USB drive found is checked and becomes the target; with no drives, the ISO
            // card is checked instead.
            foreach (var drive in MediaSys.SetupDrives())
            {
                string title = drive.Root.TrimEnd('\\');
                if (drive.Label.Length > 0) title += "  " + drive.Label;
                var mt = new MediaTarget { Kind = "usb", Root = drive.Root };
                targets.Children.Add(NewMediaCard("mediaTarget", title,
                    string.Format("Windows USB stick, {0:N1} GB", drive.Size / 1.073741824e9), mt, first));
                if (first) { _mediaTarget = mt; first = false; }
            }
            var iso = new MediaTarget { Kind = "iso" };
            targets.Children.Add(NewMediaCard("mediaTarget", "Windows ISO file", "Pick a Windows ISO; a new ISO with everything inside is saved next to it. Needs about twice its size free.", iso, first));
            if (first) { _mediaTarget = iso; }
            Panel modes = Ui<Panel>("MediaModes");
            modes.Children.Clear();
            // Mode card tags are booleans; the first card (false) is checked by default, which
            // matches _mediaAuto being reset to false above.
            modes.Children.Add(NewMediaCard("mediaMode", "Open LORVITOR Wizard", "It opens with this playbook and your choices; you press Install.", false, true));
            modes.Children.Add(NewMediaCard("mediaMode", "Apply automatically", "Applies the playbook with your choices and restarts, without asking. If Defender has to be turned off, you still switch off the Windows Security switches yourself.", true, false));
            // Fill in the drivers card from the last form.
            MediaChoices last = _mediaPreset;
            string driversKind = "none";
            string driversFolder = "";
            string folderNote = "For another PC: a folder with the drivers from its maker (.inf files).";
            if (last != null)
            {
                // The kind is compared in lower case, so a preset "Folder" still restores as the
                // folder card.
                driversKind = (last.DriversKind ?? "none").ToLowerInvariant();
                if (driversKind == "folder")
                {
                    driversFolder = last.DriversFolder ?? "";
                    // A remembered folder counts only if it still exists and still holds .inf
                    // files; otherwise the card falls back to "none" and its default note.
                    int count = driversFolder.Length > 0 && Directory.Exists(driversFolder) ? MediaPayload.DriverCount(driversFolder) : 0;
                    if (count > 0) folderNote = string.Format("{0}  ({1} drivers)", driversFolder, count);
                    else { driversKind = "none"; driversFolder = ""; }
                }
                else if (driversKind != "none" && driversKind != "this") driversKind = "none";
            }
            _mediaDriversKind = driversKind;
            _mediaDriversFolder = driversFolder;

            Panel drivers = Ui<Panel>("MediaDrivers");
            drivers.Children.Clear();
            drivers.Children.Add(NewMediaCard("mediaDrivers", "No extra drivers", "Windows uses the drivers it comes with and Windows Update.", "none", driversKind == "none"));
            drivers.Children.Add(NewMediaCard("mediaDrivers", "This PC's drivers", "Copies the drivers this PC uses (Wi-Fi, chipset, storage, graphics and so on). Pick this when you reinstall this same PC.", "this", driversKind == "this"));
            drivers.Children.Add(NewMediaCard("mediaDrivers", "Drivers from a folder", folderNote, "folder", driversKind == "folder"));
            Ui<CheckBox>("ChkNoWuDrivers").IsChecked = last != null && last.NoWuDrivers;
            Ui<CheckBox>("ChkWifi").IsChecked = last != null && last.Wifi;
            // The backup note is left alone while a driver backup is still running, so its
            // progress text survives reopening.
            if (_backupJob == null) SetText("BackupNote", "");
            bool useSetup = last != null && last.UnattendUse;
            Ui<CheckBox>("ChkUnattend").IsChecked = useSetup;
            SetShown("MediaSetupOpts", useSetup);
            Ui<TextBox>("TxtAccount").Text = last == null ? "" : last.Account ?? "";
            Ui<PasswordBox>("PwdAccount").Password = "";
            // With no preset, skipping setup screens and using this PC's locale start checked,
            // while Wi-Fi, bypass and the Windows Update driver option start unchecked.
            Ui<CheckBox>("ChkSkipScreens").IsChecked = last == null || last.SkipScreens;
            Ui<CheckBox>("ChkLocale").IsChecked = last == null || last.Locale;
            Ui<CheckBox>("ChkBypass").IsChecked = last != null && last.Bypass;
            PcLocale here = MediaSys.Locale();
            SetText("ChkLocaleText", "Use this PC's language, region and keyboard (" + here.UI + ", " + here.Input + ")");
            // The edition defaults to "Ask in Setup" and takes the preset's value only when
            // AnswerFile accepts it, using the key's own spelling from EditionKeys.
            _mediaEdition = "Ask in Setup";
            if (last != null && AnswerFile.IsEdition(last.Edition))
                foreach (var pick in AnswerFile.EditionKeys)
                    if (string.Equals(pick.Key, last.Edition, StringComparison.OrdinalIgnoreCase)) _mediaEdition = pick.Key;
            Panel editions = Ui<Panel>("EditionPills");
            editions.Children.Clear();
            foreach (var pick in AnswerFile.EditionKeys)
            {
                string edition = pick.Key;
                var pill = new RadioButton { Style = (Style)_w.FindResource("EditionPill"), GroupName = "mediaEdition",
                    Content = edition, Tag = edition, IsChecked = edition == _mediaEdition };
                // Each pill writes its Tag into _mediaEdition when checked, so the field always
                // follows the visible pill.
                pill.Checked += delegate(object sender, RoutedEventArgs e) { _mediaEdition = (string)((RadioButton)sender).Tag; };
                editions.Children.Add(pill);
            }
            SetText("MediaNote", "");
            SetShown("MediaForm", true);
            SetShown("MediaWork", false);
            // The Create button may have been hidden by an earlier run, so it is shown and reset
            // on every opening.
            Button go = Ui<Button>("BtnMediaGo");
            go.Visibility = Visibility.Visible;
            go.IsEnabled = true;
            go.Content = "Create";
            Ui<Button>("BtnMediaCancel").Content = "Cancel";
            SetShown("Media", true);
            StartAnim(El("MediaCard"), 16);
        }

        void CloseMediaModal()
        {
            // While a job runs, closing needs confirmation; stopping removes the output because
            // the media would be incomplete.
            if (_mediaJob != null)
            {
                if (!ShowDialog("Stop making the media?", "The install media is still being made. Stop and remove the unfinished files?", "Stop", "Keep going", "warning", null, null))
                    return;
                StopMediaJob(true);
            }
            // The form is saved even when nothing was made, so the next opening shows the same
            // choices.
            _mediaPreset = MediaFormState();
            SetShown("Media", false);
        }

        void SetMediaProgress(string status, double pct, string detail)
        {
            SetText("MediaStatus", status);
            // A negative pct updates the text lines only and leaves the bar where it was; values
            // over 100 are capped.
            if (pct >= 0) Ui<System.Windows.Controls.Primitives.RangeBase>("MediaBar").Value = Math.Min(100, pct);
            SetText("MediaDetail", detail);
        }

        void StartMediaJob()
        {
            MediaTarget target = _mediaTarget;
            // Checks run in order: target, then answer-file choices, and the first problem is
            // shown in MediaNote and stops the start.
            if (target == null) { SetText("MediaNote", "Pick where to put it."); return; }
            string problem;
            UnattendOptions unattend = UnattendChoice(out problem);
            if (problem.Length > 0) { SetText("MediaNote", problem); return; }
            // Choices are saved before the ISO dialogs, so cancelling a dialog still keeps what
            // was filled in.
            _mediaPreset = MediaFormState();
            var job = new MediaJob
            {
                Kind = target.Kind, DriversKind = _mediaDriversKind, DriversFolder = _mediaDriversFolder, Unattend = unattend,
                AppCount = _pickedApps.Count, Wifi = Ui<CheckBox>("ChkWifi").IsChecked == true, NoWu = Ui<CheckBox>("ChkNoWuDrivers").IsChecked == true, Auto = _mediaAuto
            };
            if (target.Kind == "usb")
            {
                job.Root = target.Root;
                // USB jobs skip mount and copy because the stick already holds the Windows files;
                // the Err file receives pnputil's error output.
                job.Step = "export";                       // driver export first, then the copy
                job.Err = NewTempFile("media-");
                SetShown("MediaForm", false);
                SetShown("MediaWork", true);
                Ui<Button>("BtnMediaGo").Visibility = Visibility.Collapsed;
                SetMediaProgress("Getting ready", 2, "");
                _mediaJob = job;
                StartMediaTimer();
            }
            else
            {
                var openIso = new OpenFileDialog { Title = "Pick a Windows ISO", Filter = "ISO files (*.iso)|*.iso" };
                if (openIso.ShowDialog(_w) != true) return;
                var save = new SaveFileDialog { Title = "Save the new ISO as", Filter = "ISO files (*.iso)|*.iso",
                    InitialDirectory = Path.GetDirectoryName(openIso.FileName), FileName = MediaPayload.NewIsoName(openIso.FileName, PbTitle()) };
                if (save.ShowDialog(_w) != true) return;
                // The source and output names are compared case-insensitively, like Windows paths,
                // because the staging copy is built from the source ISO.
                if (string.Equals(save.FileName, openIso.FileName, StringComparison.OrdinalIgnoreCase))
                {
                    SetText("MediaNote", "Save the new ISO under a different name.");
                    return;
                }
                string why = null;
                // ToolsDir reports a reason through the callback; that reason, if any, is shown in
                // place of the generic missing-file message.
                string mkisofs = Path.Combine(BundleFiles.ToolsDir(_programDir, delegate(string m) { why = m; }), "mkisofs.exe");
                if (!File.Exists(mkisofs)) { SetText("MediaNote", why ?? "mkisofs.exe is missing."); return; }
                string outDir = Path.GetDirectoryName(save.FileName);
                long isoSize = new FileInfo(openIso.FileName).Length;
                long free = MediaSys.FreeSpace(outDir);
                // The output drive must hold the staging copy plus the new ISO, so 2.1 times the
                // source is required; a 5 GB ISO needs 10.5 GB. A negative free-space result skips
                // the check.
                if (free >= 0 && free < isoSize * 2.1)
                {
                    SetText("MediaNote", string.Format("Not enough free space: about {0:N1} GB is needed on {1}.", isoSize * 2.1 / 1.073741824e9, Path.GetPathRoot(outDir).TrimEnd('\\')));
                    return;
                }
                job.Step = "mount";
                job.Iso = openIso.FileName;
                job.Out = save.FileName;
                job.Size = isoSize;
                job.Mk = mkisofs;
                // The staging folder sits next to the output, on the same drive that was checked,
                // and gets 8 hex characters from a new GUID so parallel or leftover folders don't
                // collide.
                job.Stage = Path.Combine(outDir, "PlaybookWizard-iso-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                // mkisofs writes its progress here; the "iso" step reads it for the percentage and
                // for the error tail.
                job.Err = NewTempFile("mkisofs-");
                SetShown("MediaForm", false);
                SetShown("MediaWork", true);
                Ui<Button>("BtnMediaGo").Visibility = Visibility.Collapsed;
                SetMediaProgress("Opening the ISO", 2, "");
                _mediaJob = job;
                StartMediaTimer();
            }
        }

        void StartMediaTimer()
        {
            // The temp folder is created before the first tick, since later steps write and read
            // files there.
            Directory.CreateDirectory(TempDir);
            _mediaTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // Ticks run on the UI thread, so StepMediaJob can touch controls directly and never
            // runs twice at once.
            _mediaTimer.Tick += delegate { StepMediaJob(); };
            _mediaTimer.Start();
        }

        /// <summary>
        /// The folder that receives the added files: the stick's root for USB, the staging copy for
        /// ISO.
        /// </summary>
        static string MediaRoot(MediaJob j) { return j.Kind == "usb" ? j.Root : j.Stage; }

        // The picked drivers into $WinPEDriver$, run after the Windows files are in place.
        bool StartDriverCopy(MediaJob j)
        {
            // For "none" nothing starts and false tells the caller to move on without waiting.
            if (j.DriversKind != "this" && j.DriversKind != "folder") return false;
            j.DrvDest = Path.Combine(MediaRoot(j), "$WinPEDriver$", j.DriversKind == "this" ? "ThisPC" : "Drivers");
            // Any earlier driver folder at the destination is removed first, so drivers from a
            // previous run are not mixed in or counted.
            if (Directory.Exists(j.DrvDest)) Directory.Delete(j.DrvDest, true);
            Directory.CreateDirectory(j.DrvDest);
            if (j.DriversKind == "this")
            {
                // The export runs as a process polled by the "export" step; its error output goes
                // to the job's Err file for the failure message.
                j.Proc = MediaSys.StartDriverExport(j.DrvDest, j.Err);
                SetMediaProgress("Copying this PC's drivers", 5, "This can take a few minutes.");
            }
            else
            {
                j.Proc = MediaSys.StartRobocopy(j.DriversFolder, j.DrvDest);
                SetMediaProgress("Copying the drivers", 5, j.DriversFolder);
            }
            return true;
        }

        // Last lines of a tool's log, for a message.
        static string Tail(string file, int lines)
        {
            try
            {
                // A missing or unreadable log gives an empty string, so the tail can always be
                // appended to a message.
                if (!File.Exists(file)) return "";
                string[] all = File.ReadAllLines(file);
                int start = Math.Max(0, all.Length - lines);
                // Lines are joined with spaces to fit one message line; with 5 lines and lines =
                // 2, start is 3 and the last two are returned.
                return string.Join(" ", all, start, all.Length - start).Trim();
            }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        // The driver copy is over: take its result - a pnputil reply, or robocopy's code, with 8 the limit.
        void CompleteDriverCopy(MediaJob j)
        {
            // The exit code is read before Proc is cleared, so the export step knows the copy is
            // finished and won't poll it again.
            int code = j.Proc.ExitCode;
            j.Proc = null;
            if (j.DriversKind == "this")
            {
                if (code != 0) throw new IOException("Couldn't copy this PC's drivers (pnputil exit " + code + "). " + Tail(j.Err, 2));
            }
            else if (code >= 8) throw new IOException("Copying the drivers failed (robocopy " + code + ").");
            // The count comes from the destination, so it reflects what really arrived, not what
            // the source held.
            j.DriverCount = MediaPayload.DriverCount(j.DrvDest);
            // An empty result is a note, not an error, and the media is still made.
            if (j.DriverCount == 0) j.Notes.Add("No drivers were found to copy, so none were added.");
        }

        // The download actions of the plan; nothing is downloaded here.
        List<Prefetch> PlannedDownloads()
        {
            // The plan is built if needed, then expanded into the same apply steps this PC would
            // run with the current picks.
            EnsurePlan();
            var fetch = new List<Prefetch>();
            var steps = ApplyList.Build(_plan, RunContext.ForThisPc(_pb, _sel.Picked(_pb), _upgrade));
            foreach (ApplyStep step in steps)
                if (string.Equals(step.Tag, "download", StringComparison.OrdinalIgnoreCase))
                    fetch.Add(new Prefetch
                    {
                        Url = YamlValues.GetV(step.P, "url", ""),
                        Destination = Environment.ExpandEnvironmentVariables(YamlValues.GetV(step.P, "destination", ""))
                    });
            // An empty list means the playbook has no download steps.
            return fetch;
        }

        // The extra folder next to the Windows files: the playbook and the choices, minus what stays on this disk.
        void WriteMediaPayload(MediaJob j)
        {
            string root = MediaRoot(j);
            var config = new OobeConfig();
            config.Options = new List<string>(_sel.Picked(_pb));
            config.Apps = new List<string>(_pickedApps);
            config.Auto = j.Auto;
            config.Name = PbTitle();
            // The "s" format gives a sortable, culture-independent timestamp.
            config.Created = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
            string systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            // The users folder is the parent of PUBLIC, so C:\Users\Public becomes C:\Users; the
            // fallback is used when PUBLIC is not set.
            string usersDir = Path.GetDirectoryName((Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public").TrimEnd('\\'));
            List<Prefetch> preFetch;
            try { preFetch = PlannedDownloads(); }
            catch (Exception ex) when (!(ex is OutOfMemoryException)) { preFetch = new List<Prefetch>(); Trace.WriteLine("media downloads: " + ex.Message); }
            // WriteOobe returns the items it could not write; they are shown with the finished
            // message, not treated as a failure.
            j.Failed = MediaPayload.WriteOobe(Path.Combine(root, "sources"), _programDir, _pb.Root, config, preFetch, systemDrive, usersDir, MediaSys.Download);
            j.WifiCount = 0;
            if (j.Wifi)
            {
                string why;
                j.WifiCount = MediaSys.ExportWifi(Path.Combine(root, @"sources\$OEM$\$1\PlaybookWizard\wifi"), out why);
                // A Wi-Fi export problem becomes a note; the count stays whatever the export
                // returned.
                if (why.Length > 0) j.Notes.Add("No Wi-Fi networks were added. " + why);
            }
            // Extras use the driver and Wi-Fi counts found above, so the payload step must come
            // after the export step.
            j.Notes.AddRange(MediaPayload.AddExtras(root, j.Unattend, j.DriverCount, j.NoWu, j.WifiCount));
        }

        void StepMediaJob()
        {
            // A tick can still arrive after the job was cleared; it then does nothing.
            MediaJob j = _mediaJob;
            if (j == null) return;
            try
            {
                switch (j.Step)
                {
                    case "mount":
                    {
                        string label;
                        j.Drive = MediaSys.MountIso(j.Iso, out label);
                        // The mounted volume's label is kept only if one was read; it is later
                        // passed to mkisofs for the new ISO.
                        if (label.Length > 0) j.Label = label;
                        // A missing sources\boot.wim means the ISO is not Windows install media,
                        // and the job stops before anything is copied.
                        if (!File.Exists(Path.Combine(j.Drive, @"sources\boot.wim"))) throw new IOException("This doesn't look like a Windows install ISO.");
                        Directory.CreateDirectory(j.Stage);
                        j.Proc = MediaSys.StartRobocopy(j.Drive, j.Stage);
                        j.Step = "copy";
                        // Tick counts timer ticks within a step, used to update the progress only
                        // every fourth tick, about every 2 seconds.
                        j.Tick = 0;
                        SetMediaProgress("Copying Windows files", 5, "");
                        break;
                    }
                    case "copy":
                        j.Tick++;
                        if (j.Tick % 4 == 0)
                        {
                            long done = MediaSys.FolderSize(j.Stage);
                            // Copy progress maps to 5 to 50 percent; with 2 of 4 GB copied, the
                            // bar shows 5 + 45 * 0.5 = 27.5.
                            SetMediaProgress("Copying Windows files", 5 + 45.0 * done / Math.Max(1, j.Size), string.Format("{0:N1} of {1:N1} GB", done / 1.073741824e9, j.Size / 1.073741824e9));
                        }
                        if (!j.Proc.HasExited) break;
                        if (j.Proc.ExitCode >= 8) throw new IOException("Copying the ISO failed (robocopy " + j.Proc.ExitCode + ").");
                        // A dismount error is only logged, since the copy is already complete.
                        try { MediaSys.DismountIso(j.Iso); } catch (IOException ex) { Trace.WriteLine("dismount: " + ex.Message); }
                        j.Drive = null;
                        // Read-only flags carried over from the ISO are cleared so later steps can
                        // write into and delete the staging copy.
                        MediaSys.ClearReadOnly(j.Stage);
                        j.Proc = null;
                        j.Step = "export";                      // drivers into the copy, before the files are written
                        break;
                    case "export":
                        if (j.Proc != null)
                        {
                            if (!j.Proc.HasExited)
                            {
                                j.Tick++;
                                // The status text is kept and the bar climbs a quarter point every
                                // fourth tick, capped at 45.
                                if (j.Tick % 4 == 0) SetMediaProgress(Ui<TextBlock>("MediaStatus").Text, Math.Min(45, 5 + j.Tick / 4.0), string.Format("{0} drivers so far", MediaPayload.DriverCount(j.DrvDest)));
                                break;
                            }
                            // After a finished copy is checked, control falls through to the
                            // payload step on this same tick.
                            CompleteDriverCopy(j);
                        }
                        else if (!j.ExportStarted)
                        {
                            j.ExportStarted = true;
                            // When no copy was started, the branch falls through to the payload
                            // step at once; when one was started, the next ticks poll it.
                            if (StartDriverCopy(j))
                            {
                                break;
                            }
                        }
                        j.Step = "payload";
                        break;
                    case "payload":
                        SetMediaProgress("Adding the playbook", 50, "");
                        // Let the bar paint once before this part takes several seconds.
                        _w.Dispatcher.Invoke(new Action(delegate { }), System.Windows.Threading.DispatcherPriority.Background);
                        WriteMediaPayload(j);
                        bool iso = j.Kind != "usb";
                        if (iso)
                        {
                            // For ISO, mkisofs builds the output from the staging folder, and its
                            // log goes to Err for progress.
                            j.Proc = MediaSys.StartMkisofs(j.Mk, MediaPayload.MkisofsArgs(j.Label, j.Out, j.Stage), j.Err);
                            j.Step = "iso";
                            SetMediaProgress("Making the new ISO", 55, "");
                        }
                        else
                        {
                            string usbMsg = string.Format("The USB stick {0} is ready. {1} Install Windows from it as usual.", j.Root.TrimEnd('\\'), MediaPayload.Summary(j.DriverCount, j.AppCount, j.WifiCount, j.Unattend != null));
                            j.DrvDest = null;
                            // The USB job ends here without removing output; the stick keeps
                            // everything that was written.
                            StopMediaJob(false);
                            CompleteMedia(usbMsg, j.Failed, j.Notes);
                        }
                        break;
                    case "iso":
                    {
                        double pct = -1;
                        try
                        {
                            // The log is opened with ReadWrite sharing because mkisofs is still
                            // writing it; a read error just skips this tick's update.
                            if (File.Exists(j.Err)) using (var f = new StreamReader(new FileStream(j.Err, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                                pct = MediaPayload.MkisofsPercent(f.ReadToEnd());
                        }
                        catch (IOException) { }
                        // mkisofs progress maps to 55 to 98 percent; at 40 percent the bar shows
                        // 55 + 43 * 0.4 = 72.2.
                        if (pct >= 0) SetMediaProgress("Making the new ISO", 55 + 43 * pct / 100.0, string.Format("{0:N0}%", pct));
                        if (!j.Proc.HasExited) break;
                        int code = j.Proc.ExitCode;
                        // Success needs both exit code 0 and an output file, and the failure
                        // message ends with the last three log lines.
                        if (code != 0 || !File.Exists(j.Out)) throw new IOException("mkisofs failed (" + code + "). " + Tail(j.Err, 3));
                        string msg = string.Format("The new ISO is ready. {0}{1}{2}", MediaPayload.Summary(j.DriverCount, j.AppCount, j.WifiCount, j.Unattend != null), Environment.NewLine, j.Out);
                        StopMediaJob(false);
                        CompleteMedia(msg, j.Failed, j.Notes);
                        break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException || ex is ArgumentException || ex is NotSupportedException || ex is System.Security.SecurityException)
            {
                // Only the listed exception kinds end the job with cleanup and a dialog; any other
                // exception passes out of the timer tick.
                StopMediaJob(true);
                FailMedia(ex.Message);
            }
        }

        void StopMediaJob(bool removeOutput)
        {
            MediaJob j = _mediaJob;
            // The timer stops and the job is cleared first, so no further tick can work on a job
            // being torn down.
            if (_mediaTimer != null) { _mediaTimer.Stop(); _mediaTimer = null; }
            _mediaJob = null;
            if (j == null) return;
            // A process that exits between the check and Kill raises one of the caught exceptions,
            // which are ignored.
            try { if (j.Proc != null && !j.Proc.HasExited) j.Proc.Kill(); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException) { }
            // The ISO is dismounted if it may still be mounted: the drive is known or the job
            // stopped during mount or copy.
            if (j.Drive != null || j.Step == "mount" || j.Step == "copy")
                try { MediaSys.DismountIso(j.Iso); } catch (IOException ex) { Trace.WriteLine("dismount: " + ex.Message); }
            // The staging folder and log are always removed; the output ISO and USB driver folder
            // are removed only when removeOutput is set.
            TryDelete(j.Stage);
            TryDelete(j.Err);
            if (removeOutput) TryDelete(j.Out);
            if (removeOutput && j.Kind == "usb") TryDelete(j.DrvDest);
        }

        void CompleteMedia(string text, IList<string> failed, IList<string> notes)
        {
            // The detail line combines the summary with the items that failed and the notes.
            SetMediaProgress("Done", 100, MediaPayload.DoneText(text, failed, notes));
            // After completion, the button reads Close, and closing asks nothing because the job
            // is already cleared.
            Ui<Button>("BtnMediaCancel").Content = "Close";
        }

        void FailMedia(string msg)
        {
            // The form is shown again with Create visible, so the user can change choices and
            // retry.
            SetShown("MediaWork", false);
            SetShown("MediaForm", true);
            Ui<Button>("BtnMediaGo").Visibility = Visibility.Visible;
            ShowDialog("Couldn't make the media", msg, "OK", "", "error", null, null);
        }

        void StartDriverBackup()
        {
            // Only one driver backup runs at a time; _backupJob stays set while it runs.
            if (_backupJob != null) return;
            var folder = new Forms.FolderBrowserDialog();
            folder.Description = "Pick where to save this PC's drivers (a new folder is made inside it)";
            string picked;
            using (folder)
            {
                if (folder.ShowDialog() != Forms.DialogResult.OK) return;
                picked = folder.SelectedPath;
            }
            // The new folder's name holds the time in "yyyy-MM-dd HHmm" form, so backups into the
            // same place stay apart unless made in the same minute.
            string dest = Path.Combine(picked, "Drivers " + DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture));
            try { Directory.CreateDirectory(dest); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException)
                { SetText("BackupNote", "Couldn't make the folder: " + ex.Message); return; }
            string errFile = NewTempFile("backup-");
            IRunJob p;
            // If pnputil cannot start, the folder just made is left in place and the message is
            // shown in BackupNote.
            try { p = MediaSys.StartDriverExport(dest, errFile); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is IOException || ex is InvalidOperationException)
                { SetText("BackupNote", "pnputil could not be started: " + ex.Message); return; }
            _backupJob = new BackupJob { Proc = p, Dest = dest, Err = errFile };
            // The backup button stays disabled while the job exists, and the 500 ms timer polls it
            // through StepDriverBackup.
            Ui<Button>("BtnBackupDrivers").IsEnabled = false;
            SetText("BackupNote", "Saving drivers...");
            _backupTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _backupTimer.Tick += delegate { StepDriverBackup(); };
            _backupTimer.Start();
        }
    }
}
