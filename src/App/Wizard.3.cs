/*
 * Runs the apply phase of the wizard. A confirmation dialog leads to the progress step; an
 * optional restore point is made by a PowerShell script; the engine then runs the playbook. The
 * picked apps are installed one at a time, and the done page ends with a restart countdown. Each
 * phase is polled by its own DispatcherTimer and starts the next phase from its last tick, so
 * every step runs on the UI thread. The phases share fields: _run, _logPath and _logSeen for the
 * log, _applyHalted for the outcome, and a job plus timer pair per phase. OnClosing reads _running
 * and _appJob to decide whether closing must be confirmed, and it stops whatever is still ticking.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml;
using PlaybookWizard.Core.Apps;
using PlaybookWizard.Core.Engine;
using PlaybookWizard.Core.Playbooks;
using PlaybookWizard.Core.Plan;
using PlaybookWizard.Core.Ui;

namespace PlaybookWizard.App
{
    public sealed partial class Wizard
    {
        // The confirmation before anything touches the PC. A step shows
        // its confirmation as a dialog over itself, so the step stays put.
        private void ConfirmAndApply()
        {
            // Nothing is offered until configuration is complete; no dialog appears before that.
            if (!_configured) return;
            // Only a true answer, which the Apply button gives, goes on; anything else leaves the
            // current step showing.
            if (!ShowDialog("Apply this playbook?", ApplyQuestionText,
                    "Apply", "Cancel", "warning", PbTitle(), ApplyQuestionPoints()))
                return;
            // The progress page is shown first, so the resets in StartApply land on a visible
            // screen.
            ShowStep(4);
            StartApply();
        }

        /// <summary>
        /// Builds the bullet points for the confirmation. The restore line reads the same checkbox
        /// StartApply reads.
        /// </summary>
        private List<string> ApplyQuestionPoints()
        {
            // IsChecked is a nullable bool, so comparing with true treats an indeterminate box as
            // unchecked.
            bool restore = Ui<CheckBox>("ChkRestore").IsChecked == true;
            return new List<string> {
                "Many of these changes can't be undone.",
                "Your PC restarts when it's done.",
                restore ? "A restore point is made first."
                        : "No restore point will be made (you can tick it under Configuration).",
                "Save your work and keep a backup before you go on."
            };
        }

        // Test hook: the apply path behind "Apply this playbook?".
        internal void ConfirmForTest()
        {
            // FillDialog and SetShown put the dialog on screen without waiting for an answer, so a
            // test can inspect it while nothing is applied.
            FillDialog("Apply this playbook?", ApplyQuestionText, "Apply", "Cancel",
                "warning", PbTitle(), ApplyQuestionPoints());
            SetShown("Dialog", true);
        }

        internal void ApplyForTest()
        {
            // Unlike ConfirmAndApply, this skips both the _configured check and the dialog.
            ShowStep(4);
            StartApply();
        }

        // Applying is two phases: an optional restore point first, then the
        // engine running the playbook's steps.
        private void StartApply()
        {
            // The plan must exist before StartApplyEngine hands _plan to ApplyList.Build.
            EnsurePlan();

            // Before the first change, so the snapshot is the machine as
            // it was.
            if (RunSys is WindowsRunSystem && !Cli.Used)
                TakeBeforeSnapshot();

            // Logs go under TempDir\logs; CreateDirectory does nothing when the folder already
            // exists.
            string logDir = Path.Combine(TempDir, "logs");
            Directory.CreateDirectory(logDir);
            // Stale step scripts from earlier runs are cleared before this run writes new ones
            // into the same folder.
            RemoveOldRunScripts(Path.Combine(TempDir, "run"));
            // One timestamp feeds both the log file name and its header, so the two agree.
            DateTime started = DateTime.Now;
            _logPath = Path.Combine(logDir, RunProgress.LogFileName(_pb.ConfText("Name"), started));
            try
            {
                // WriteAllText replaces any file of the same name and writes a UTF-8 BOM; later
                // appends add to this file.
                File.WriteAllText(_logPath,
                    RunProgress.LogHeader(PbTitle(), _pb.ConfText("Version"), started),
                    new UTF8Encoding(true));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A null path turns AppendLog into a no-op and keeps the Open log button hidden on
                // the done page.
                _logPath = null;   // keep running without a log
            }
            // Per-run counters go back to zero. _logSeen indexes the engine's line list, and
            // _lastPct matches the bar's 0, so the first pump animates only when the percentage
            // moves.
            _logSeen = 0;
            _applyHalted = false;
            _lastPct = 0;
            Ui<ProgressBar>("RunBar").Value = 0;
            SetText("RunPct", "0%");
            SetText("RunStatus", "Starting");
            SetText("RunHint", "Applying the playbook. Please don't turn off your PC.");
            SetText("ProgressTextBox", _pb.ConfText("ProgressText"));

            // Phase 1: the restore point. OOBE runs take none.
            if (!_oobeMode && Ui<CheckBox>("ChkRestore").IsChecked == true)
            {
                // The engine is not started here; StepRestorePoint or ConfirmWithoutRestorePoint
                // starts it once the restore point is settled.
                StartRestorePoint();
                return;
            }
            // With no restore point to make, the engine starts at once.
            StartApplyEngine();
        }

        // Only files, and only the ones older than a day, so a second copy
        // still running cannot lose its script.
        private static void RemoveOldRunScripts(string dir)
        {
            // A missing folder means there is nothing to clean.
            if (!Directory.Exists(dir))
                return;
            // A file last written 25 hours ago falls before the cutoff and is deleted; one written
            // 23 hours ago is kept.
            DateTime cutoff = DateTime.Now.AddDays(-1);
            // GetFiles lists only the top level, so subfolders are left alone.
            foreach (string file in Directory.GetFiles(dir))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < cutoff)
                        File.Delete(file);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // still in use, or not removable: leave it behind.
                }
            }
        }

        // A fresh .ps1 in the run folder, named by a GUID.
        private static string NewTempScript(string content)
        {
            string dir = Path.Combine(TempDir, "run");
            Directory.CreateDirectory(dir);
            // The "N" format gives 32 hex digits with no hyphens, so each step script gets its own
            // name even across parallel runs.
            string path = Path.Combine(dir, "step-" + Guid.NewGuid().ToString("N") + ".ps1");
            // Windows PowerShell reads a script without a BOM in the ANSI code page, so the BOM
            // keeps non-ASCII text such as the title intact.
            File.WriteAllText(path, content, new UTF8Encoding(true));
            return path;
        }

        private void StartRestorePoint()
        {
            SetText("RunStatus", "Creating a restore point");
            SetText("RunHint", "Creating a restore point before anything changes. This takes about a minute.");

            // Only a path is made here. It goes into the script, and StepRestorePoint reads it as
            // the error text after a non-zero exit.
            string result = NewTempFile("restore-");
            string script = NewTempScript(
                RunProgress.RestorePointScript("Before " + PbTitle(), result));
            IRunJob process;
            try
            {
                // A start failure of the three listed kinds goes to the "install anyway" question
                // instead of ending the apply; other exceptions propagate.
                process = RunSys.StartPowerShellFile(script);
            }
            catch (Exception ex) when (ex is Win32Exception || ex is IOException || ex is InvalidOperationException)
            {
                ConfirmWithoutRestorePoint("PowerShell could not be started: " + ex.Message);
                return;
            }

            // The job keeps the process, the error file, the script and the start time, so the
            // timer can judge the outcome and remove both files afterwards.
            _restoreJob = new RestoreJob { Proc = process, Err = result, File = script, Started = DateTime.Now };
            // Polls every 500 ms on the dispatcher, so StepRestorePoint can touch the UI and show
            // dialogs directly.
            _restoreTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _restoreTimer.Tick += (sender, e) => StepRestorePoint();
            _restoreTimer.Start();
        }

        private void StepRestorePoint()
        {
            // Once the job is cleared, any further tick returns here.
            RestoreJob job = _restoreJob;
            if (job == null) return;
            // The 10-minute limit runs from when the process started, not from the first tick.
            bool timedOut = (DateTime.Now - job.Started).TotalMinutes > 10;
            if (!job.Proc.HasExited && !timedOut)
                return;

            // Timer and job are cleared before the outcome is handled, so a later tick finds no
            // job and does nothing.
            _restoreTimer.Stop();
            _restoreTimer = null;
            _restoreJob = null;

            // An empty failure text means success; anything non-empty sends the user to the
            // confirmation.
            string failure = "";
            // A process that exits just after the limit counts as exited and falls through to the
            // exit-code check.
            if (timedOut && !job.Proc.HasExited)
            {
                try { job.Proc.Kill(); }
                catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException) { /* gone already */ }
                failure = "It took more than 10 minutes, so it was stopped.";
            }
            else if (job.Proc.ExitCode != 0)
            {
                // The exit code is the fallback message; if the script left its error file, that
                // file's text replaces it.
                failure = "PowerShell exited with code " + job.Proc.ExitCode + ".";
                try
                {
                    if (File.Exists(job.Err))
                        failure = File.ReadAllText(job.Err).Trim();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // the PowerShell side is still writing it: keep the exit code
                }
            }
            // Both temporary files are removed whatever the outcome.
            foreach (string file in new[] { job.Err, job.File })
            {
                try { File.Delete(file); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    /* still in use: leave it behind */
                }
            }

            if (failure.Length > 0)
                ConfirmWithoutRestorePoint(failure);
            else
                StartApplyEngine();
        }

        // A failed restore point is not a reason to refuse: ask once.
        private void ConfirmWithoutRestorePoint(string why)
        {
            // Blank lines set the reason apart from the surrounding question.
            string message = "Couldn't create a restore point, so there is no way back " +
                "through System Restore." + Environment.NewLine + Environment.NewLine + why +
                Environment.NewLine + Environment.NewLine + "Install anyway?";
            // At this point no playbook step has run. Install anyway hands over to the engine;
            // Cancel returns to step 3.
            if (ShowDialog("No restore point", message, "Install anyway", "Cancel",
                           "warning", null, null))
                StartApplyEngine();
            else
                ShowStep(3);
        }

        private void StartApplyEngine()
        {
            // The restore phase changed these texts, so they are set back for the engine phase.
            SetText("RunStatus", "Starting");
            SetText("RunHint", "Applying the playbook. Please don't turn off your PC.");

            // Make sure the engine is ready before a run starts.
            try { RunSys.PrepareEngine(); }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                // Any failure except out-of-memory stops before the run starts and returns to step
                // 3.
                ShowError("The apply engine could not start, so nothing was changed.\n\n" + ex.Message);
                ShowStep(3);
                return;
            }

            try
            {
                // A fresh RunState is shared with the engine. PumpApply reads its Status, Done,
                // Total, Finished and lines, and OnClosing sets its Cancel.
                _run = new RunState();
                // The run context carries the picked options and the _upgrade flag;
                // ApplyList.Build combines it with the plan into what the engine runs.
                RunContext context = RunContext.ForThisPc(_pb, _sel.Picked(_pb), _upgrade);
                RunSys.StartRun(_pb, ApplyList.Build(_plan, context), _run);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                ShowError("Couldn't start applying the playbook.\n\n" + ex.Message);
                ShowStep(3);
                return;
            }
            // The highlight starts only once the run has actually started.
            StartRunShine();

            // While _running is set, OnClosing asks before the window may close.
            _running = true;
            // A 150 ms pump carries engine progress to the bar, the status text and the log.
            _pumpTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _pumpTimer.Tick += (sender, e) => PumpApply();
            _pumpTimer.Start();
        }

        // Scroll a highlight along the run bar while it works. NoShine
        // (test runs) skips it. The bar's template holds the highlight as
        // a named Shine element.
        private void StartRunShine()
        {
            // NoShine skips the highlight entirely.
            if (NoShine) return;
            ProgressBar bar = Ui<ProgressBar>("RunBar");
            // Template parts exist only once the template is applied, and FindName needs the bar
            // as the templated parent.
            bar.ApplyTemplate();
            object part = bar.Template == null ? null
                : bar.Template.FindName("Shine", bar);
            UIElement slider = part as UIElement;
            // If the template has no Shine element, the bar works as a plain bar.
            if (slider == null) return;
            // The highlight starts 140 units left of the bar's origin and sweeps to 760 every 2.2
            // seconds, forever.
            var slide = new System.Windows.Media.TranslateTransform(-140, 0);
            slider.RenderTransform = slide;
            var sweep = new DoubleAnimation(-140, 760, new Duration(TimeSpan.FromSeconds(2.2)))
            { RepeatBehavior = RepeatBehavior.Forever };
            slide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, sweep);
        }

        // Append any log lines produced since the last pump.
        private void WriteNewLogLines()
        {
            if (_run == null) return;
            // Only lines after the ones already written come back. With 12 seen and 5 new, the 5
            // are written and _logSeen becomes 17.
            List<string> lines = _run.LinesFrom(_logSeen);
            if (lines.Count == 0) return;
            _logSeen += lines.Count;
            // All new lines go out in one append per pump, each ending in CRLF.
            StringBuilder text = new StringBuilder();
            foreach (string line in lines)
                text.Append(line).Append("\r\n");
            AppendLog(text.ToString());
        }

        // Append text to the run log, if there is one.
        private void AppendLog(string text)
        {
            // A null or empty path means this run has no log.
            if (string.IsNullOrEmpty(_logPath)) return;
            // AppendAllText opens and closes the file on each call, so no handle stays open
            // between pumps.
            try { File.AppendAllText(_logPath, text); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A locked log must not abort the provisioning itself.
            }
        }

        private void WriteRunLog(string line)
        {
            // 24-hour time prefix, such as "14:05:09 message".
            AppendLog(DateTime.Now.ToString("HH:mm:ss") + " " + line + "\r\n");
        }

        private void PumpApply()
        {
            if (_run == null) return;
            WriteNewLogLines();

            // A null status leaves the previous text on screen.
            string status = RunProgress.ShownStatus(_run.Status);
            if (status != null)
                SetText("RunStatus", status);

            int percent = RunProgress.Percent(_run.Done, _run.Total);
            // A new 350 ms animation starts only when the percentage changes; otherwise each 150
            // ms tick would restart it.
            if (percent != _lastPct)
            {
                _lastPct = percent;
                var target = percent;
                var bar = Ui<ProgressBar>("RunBar");
                bar.BeginAnimation(RangeBase.ValueProperty,
                    new DoubleAnimation(target, new Duration(TimeSpan.FromMilliseconds(350))));
                SetText("RunPct", target + "%");
            }

            // FinishApply runs after this tick has shown the latest lines and status.
            if (_run.Finished)
                FinishApply();
        }

        private void FinishApply()
        {
            // The pump stops first, so no later tick can call FinishApply a second time.
            if (_pumpTimer != null) { _pumpTimer.Stop(); _pumpTimer = null; }
            _running = false;
            // _applyHalted decides the log cleanup, the OOBE step, the app phase and the look of
            // the done page.
            _applyHalted = _run.Halted;
            _applyDone = true;
            // Flushes lines the engine wrote after the last pump.
            WriteNewLogLines();

            // Record what was applied here: the picks, the option Names of
            // every page, and whether the run had warnings or a halt.
            List<string> appliedNames = new List<string>();
            // Every option's Name on every page is collected, picked or not; the picks go in
            // separately.
            foreach (XmlElement page in _pb.Pages())
                foreach (XmlElement opt in Playbook.Options(page))
                {
                    string n = Playbook.ChildText(opt, "Name");
                    if (n.Length > 0)
                        appliedNames.Add(n);
                }
            // SaveApplied returns null on success and error text otherwise; a failure is only
            // logged.
            string appliedError = RunSys.SaveApplied(_pb, new List<string>(_sel.Picked(_pb)), appliedNames,
                _run.Warnings > 0, _applyHalted);
            if (appliedError != null)
                WriteRunLog("Couldn't record the playbook as applied: " + appliedError);

            // Remove the prepared files after a clean run; a halted run
            // leaves them.
            if (!_applyHalted)
            {
                // An empty string from RemovePrepareFiles means the folder was removed.
                string removeError = RunSys.RemovePrepareFiles();
                WriteRunLog(removeError.Length > 0
                    ? "Couldn't remove " + PrepareDir + ": " + removeError
                    : "Removed " + PrepareDir);
            }

            // OOBE runs finish their own part once the playbook is done.
            if (_oobeMode && !_applyHalted)
            {
                CompleteOobeRun();
            }

            // The bar goes to 100% even after a halt; the status text tells the two cases apart.
            Ui<ProgressBar>("RunBar").BeginAnimation(RangeBase.ValueProperty,
                new DoubleAnimation(100, new Duration(TimeSpan.FromMilliseconds(300))));
            SetText("RunPct", "100%");
            SetText("RunStatus", _applyHalted ? "Stopped" : "Finishing");

            // The app phase runs only after a clean finish: a halted
            // playbook leaves the PC half-set-up, and installing apps on
            // top would bury the halt behind a fresh progress bar.
            if (!_applyHalted && _pickedApps.Count > 0)
            {
                // The app phase takes over the bar and status and shows the done page itself, so
                // this return skips the call below.
                StartAppInstalls();
                return;
            }

            // 700 ms gives the 300 ms fill to 100% time to be seen.
            ShowDoneAfter(700);
        }

        // Put the run bar at a fixed percentage without the animation the
        // playbook phase uses.
        private void SetRunBar(double pct)
        {
            var bar = Ui<ProgressBar>("RunBar");
            // Clearing the animation is needed because an animated value overrides a plain
            // assignment to Value.
            bar.BeginAnimation(RangeBase.ValueProperty, null);
            bar.Value = pct;
            // Rounds for the label: 66.67 shows as "67%".
            SetText("RunPct", ((int)Math.Round(pct)).ToString() + "%");
        }

        // Show the done page after a short pause, unless this window is
        // being closed (the timer is cancelled in OnClosing).
        private void ShowDoneAfter(int ms)
        {
            // Kept in _doneTimer so OnClosing can stop it before it fires.
            _doneTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            _doneTimer.Tick += (sender, e) =>
            {
                ((DispatcherTimer)sender).Stop();
                _doneTimer = null;
                FillDonePage();
                ShowStep(5);
            };
            _doneTimer.Start();
        }

        // The step after the playbook: install the picked apps, one at a
        // time, using the same ticking pattern as the restore-point job.
        private void StartAppInstalls()
        {
            // The catalog comes from apps.json next to the program; load warnings go to
            // _loadWarnings.
            _appCatalog = AppCatalog.Load(Path.Combine(_programDir, "apps.json"), _loadWarnings);
            // Only ids that pass IsWingetId are installed; their count is the basis for the bar
            // and the "x of n" text.
            List<string> wingetIds = _pickedApps.FindAll(AppCatalog.IsWingetId);
            _appResults = new List<AppResult>();
            _appsNote = "";
            SetText("RunHint", "Installing your apps. Please keep the PC on.");
            SetText("RunStatus", "Getting winget ready");
            // SetRunBar(0) also cancels the 100% animation left by FinishApply.
            SetRunBar(0);
            // One paint pass so the page is not stale while winget is looked for.
            _w.Dispatcher.Invoke(new Action(() => { }), System.Windows.Threading.DispatcherPriority.Background);
            WriteRunLog("[APPS] Installing " + wingetIds.Count + " app(s): " + string.Join(", ", wingetIds));

            string winget = "";
            // winget is looked for only if some app is not a direct download from the catalog; an
            // all-direct list leaves winget empty.
            if (wingetIds.Exists(id => { AppEntry e = AppCatalog.Find(_appCatalog, id);
                                         return e == null || !e.Direct; }))
            {
                string note;
                winget = RunSys.FindWinget(out note);
                if (winget.Length == 0)
                {
                    WriteRunLog("[APPS] " + note);
                    // The note reaches the done page through Winget.DoneText.
                    _appsNote = note;
                }
                else
                    WriteRunLog("[APPS] winget: " + winget);
            }

            Directory.CreateDirectory(TempDir);
            // One output file serves every winget install in turn; it is deleted after each app.
            _appJob = new AppJob { Ids = wingetIds, Winget = winget,
                Out = Path.Combine(TempDir, "winget-" + Guid.NewGuid().ToString("N") + ".txt") };
            // Same 500 ms polling as the restore point; each tick finishes at most one app and
            // starts at most one more.
            _appTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _appTimer.Tick += (sender, e) => StepAppInstall();
            _appTimer.Start();
        }

        private void StepAppInstall()
        {
            AppJob job = _appJob;
            if (job == null) return;
            int count = job.Ids.Count;

            // A non-null Proc means an install is running or has just ended; null means the next
            // app should start.
            if (job.Proc != null)
            {
                // Each app gets 20 minutes from its own start time.
                bool timedOut = (DateTime.Now - job.Started).TotalMinutes > 20;
                if (!job.Proc.HasExited && !timedOut)
                {
                    // Only jobs that implement IAppJob report a Stage; a winget process shows no
                    // running stage.
                    IAppJob progress = job.Proc as IAppJob;
                    if (progress != null)
                        SetText("RunStatus", progress.Stage + " " + AppCatalog.Name(_appCatalog, job.Ids[job.Idx])
                            + "  (" + (job.Idx + 1) + " of " + count + ")");
                    return;
                }

                // The result belongs to the app at Idx, which is not advanced until the bottom of
                // this block.
                string id = job.Ids[job.Idx];
                WingetResult result;
                if (!job.Proc.HasExited)
                {
                    try { job.Proc.Kill(); }
                    catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
                    { WriteRunLog("[APPS] could not stop winget: " + ex.Message); }
                    // A timed-out install counts as failed, whether or not the kill succeeded.
                    result = new WingetResult { Ok = false, Text = "took more than 20 minutes, so it was stopped" };
                }
                else
                    result = job.Proc is IAppJob directJob ? directJob.Result : Winget.Result(job.Proc.ExitCode);
                // A direct job supplies its own Result, while winget's exit code goes through
                // Winget.Result. Later is stored alongside Ok for the done page text.
                _appResults.Add(new AppResult { Id = id, Name = AppCatalog.Name(_appCatalog, id),
                    Ok = result.Ok, Later = result.Later, Text = result.Text });
                WriteRunLog("[APPS] " + id + ": " + result.Text);
                // A direct job's printed output is logged when it has any; otherwise a failed
                // winget install logs the tail of its output file.
                if (job.Proc is IAppJob p && p.Detail.Length > 0)
                    WriteRunLog("[APPS]   " + p.Detail);   // what the installer printed, for the log
                else if (!result.Ok)
                {
                    string tail = "";
                    try
                    {
                        if (File.Exists(job.Out))
                            tail = Winget.Tail(File.ReadAllLines(job.Out));
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // keep the bare result
                    }
                    if (tail.Length > 0)
                        WriteRunLog("[APPS]   winget said: " + tail);   // full detail, in the log
                }
                // File.Delete does not throw when the file is absent, so a direct install that
                // never wrote it is fine.
                try { File.Delete(job.Out); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                { /* still in use: leave it behind */ }
                // Clearing Proc and advancing lets this same tick update the bar and start the
                // next app.
                job.Proc = null;
                job.Idx++;
            }

            // The bar tracks apps: each finished one is an equal share.
            SetRunBar(100.0 * job.Idx / Math.Max(1, count));

            // With 3 apps the bar reads 33% after the first. An empty list ends on the first tick,
            // and Math.Max keeps the division above from being by zero.
            if (job.Idx >= count)
            {
                _appTimer.Stop();
                _appTimer = null;
                // With the job cleared, OnClosing no longer asks about app installs.
                _appJob = null;
                SetText("RunStatus", "Finishing");
                ShowDoneAfter(500);
                return;
            }

            string nextId = job.Ids[job.Idx];
            AppEntry entry = AppCatalog.Find(_appCatalog, nextId);
            // An app counts as direct only when the catalog has an entry that says so; unknown ids
            // go through winget.
            bool direct = entry != null && entry.Direct;
            // Without winget, a non-direct app is recorded as failed and skipped; the following
            // app waits for the next tick.
            if (!direct && job.Winget.Length == 0)
            {
                _appResults.Add(new AppResult { Id = nextId, Name = AppCatalog.Name(_appCatalog, nextId),
                    Ok = false, Text = "winget is missing" });
                WriteRunLog("[APPS] " + nextId + ": winget is missing");
                job.Idx++;
                return;
            }

            SetText("RunStatus", (direct ? "Downloading" : "Installing") + " "
                + AppCatalog.Name(_appCatalog, nextId) + "  (" + (job.Idx + 1) + " of " + count + ")");
            try
            {
                // A direct app downloads into AppsWorkDir; winget writes its output to job.Out.
                job.Proc = direct
                    ? RunSys.StartDirectApp(entry, AppsWorkDir)
                    : RunSys.StartWinget(job.Winget, nextId, job.Out);
                // Started is set only after a successful start, so the timeout counts from here.
                job.Started = DateTime.Now;
            }
            catch (Exception ex) when (ex is Win32Exception || ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                // A start failure counts as a failed app, and the next tick moves on.
                _appResults.Add(new AppResult { Id = nextId, Name = AppCatalog.Name(_appCatalog, nextId),
                    Ok = false, Text = "winget could not be started" });
                WriteRunLog("[APPS] " + nextId + ": winget could not be started: " + ex.Message);
                job.Proc = null;
                job.Idx++;
            }
        }

        // Window-closing cleanup for an app install still going.
        private void StopAppInstalls()
        {
            if (_appTimer != null) { _appTimer.Stop(); _appTimer = null; }
            AppJob job = _appJob;
            // The job is cleared before the kill, so a repeated close finds nothing left to stop.
            _appJob = null;
            if (job != null && job.Proc != null && !job.Proc.HasExited)
            {
                try { job.Proc.Kill(); }
                catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
                { WriteRunLog("[APPS] could not stop the install: " + ex.Message); }
                // Idx still points at the app that was running.
                WriteRunLog("[APPS] stopped by the user during " + job.Ids[job.Idx]);
            }
        }

        private void SetDoneIcon(bool ok)
        {
            // The icon box is green-toned "success" or "warning" from the theme, and the path
            // below draws one of two fixed shapes.
            Ui<Border>("DoneIconBox").Background = GetBrush(Color(ok ? "success" : "warning"));
            Ui<System.Windows.Shapes.Path>("DoneIcon").Data = Geometry.Parse(ok
                ? "M 22,37 L 32,47 L 51,27"
                : "M 36,20 V 41 M 36,51 V 52");
        }

        private void FillDonePage()
        {
            // Open log shows after a halt if a log exists; failed apps can turn it on further
            // down.
            SetShown("BtnOpenLog", _applyHalted && !string.IsNullOrEmpty(_logPath));
            // The restart bar stays hidden until a countdown starts.
            SetShown("RestartBar", false);
            SetDoneIcon(!_applyHalted);

            if (_applyHalted)
            {
                SetText("DoneTitle", "Stopped early");
                SetText("DoneText",
                    "A step told the playbook to stop, so it did not finish. " +
                    "Open the log to see which step it was.");
                SetText("RestartTitle", "Restart when you are ready");
                SetText("RestartText", "The playbook did not finish, so your PC will not restart on its own.");
                // After a halt nothing restarts, and RunSys is asked to start Explorer if it is
                // missing.
                RunSys.StartExplorerIfMissing();
                return;
            }

            SetText("DoneTitle", _theme.Str("branding", "finishTitle"));
            string finish = _theme.Str("branding", "finishText");
            // Winget.DoneText sums up the app results and any winget note, and it is empty when
            // there is nothing to add.
            string appsNote = Winget.DoneText(_appResults, _appsNote);
            if (appsNote.Length > 0)
                finish = finish + Environment.NewLine + Environment.NewLine + appsNote;
            SetText("DoneText", finish);
            if (_appResults.Exists(r => !r.Ok) && !string.IsNullOrEmpty(_logPath))
                SetShown("BtnOpenLog", true);

            // When DoneWithoutRestart is true, the page ends without a countdown.
            if (DoneWithoutRestart())
                return;

            // A fixed 30-second countdown.
            StartRestartCountdown(30);
        }

        private void StartRestartCountdown(int seconds)
        {
            _restartLeft = seconds;
            SetText("RestartTitle", "Restarting in " + seconds + " seconds");
            SetText("RestartText", "Save anything you have open. Close this window to restart later.");
            var bar = Ui<ProgressBar>("RestartBar");
            // The bar drains from 100 to 0 over the countdown; the timer below is what actually
            // restarts.
            bar.Value = 100;
            bar.Visibility = Visibility.Visible;
            bar.BeginAnimation(RangeBase.ValueProperty,
                new DoubleAnimation(100, 0, new Duration(TimeSpan.FromSeconds(seconds))));

            // A countdown already running is stopped, so two timers never tick at once.
            if (_restartTimer != null) _restartTimer.Stop();
            _restartTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _restartTimer.Tick += (sender, e) =>
            {
                // From 30, the 29th tick shows "1 second" and the 30th reaches 0 and restarts.
                _restartLeft--;
                if (_restartLeft <= 0)
                {
                    _restartTimer.Stop();
                    InvokeRestart();
                    return;
                }
                SetText("RestartTitle", _restartLeft == 1
                    ? "Restarting in 1 second"
                    : "Restarting in " + _restartLeft + " seconds");
            };
            _restartTimer.Start();

            // Unattended test runs stop the countdown right after it starts.
            if (FreezeCountdown) FreezeCountdownForTest();
        }

        // Test hook: close without going through the in-progress prompt.
        internal void ForceCloseForTest()
        {
            // OnClosing skips both "stop?" prompts when _forceClose is set.
            _forceClose = true;
        }

        // Test hook: what the apps screen would send.
        internal void SetAppsForTest(IEnumerable<string> ids)
        {
            // Copies the ids so the caller's collection can change afterwards.
            _pickedApps = new List<string>(ids);
        }

        // Test hook (unattended UI passes): keep the done-page state.
        private void FreezeCountdownForTest()
        {
            if (_restartTimer != null) _restartTimer.Stop();
            var bar = Ui<ProgressBar>("RestartBar");
            // Removing the animation lets the bar stay at a fixed 100.
            bar.BeginAnimation(RangeBase.ValueProperty, null);
            bar.Value = 100;
        }

        // Test hook: which screen is showing.
        internal int Step { get { return _step; } }

        private void InvokeRestart()
        {
            if (_restartTimer != null) _restartTimer.Stop();
            // While _restarting is true, OnClosing does not start Explorer.
            _restarting = true;
            SetText("RestartTitle", "Restarting");
            try
            {
                RunSys.Restart();
            }
            catch (Win32Exception ex)
            {
                // After a failed restart, closing the window goes back to starting Explorer.
                _restarting = false;
                ShowError("Couldn't restart the PC. Restart it from the Start menu." +
                    Environment.NewLine + Environment.NewLine + ex.Message);
            }
        }

        private void OpenLog()
        {
            // No log, or a log file that is gone, means nothing opens.
            if (string.IsNullOrEmpty(_logPath) || !File.Exists(_logPath)) return;
            try
            {
                // The path is quoted so spaces survive. Start can return null, hence ?., and
                // Dispose releases the process handle.
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + _logPath + "\"")
                {
                    UseShellExecute = true
                })?.Dispose();
            }
            catch (Win32Exception ex)
            {
                ShowError("Couldn't open the log." + Environment.NewLine + Environment.NewLine + ex.Message);
            }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (_running && !_forceClose)
            {
                // The close is cancelled first and the question is asked after this handler
                // returns; Stop and close sets _forceClose and closes again, which then passes.
                e.Cancel = true;
                _w.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ShowDialog("Stop applying?",
                            "The playbook is still being applied. Stopping now can leave Windows half set up.",
                            "Stop and close", "Keep going", "warning", null, null))
                    {
                        _forceClose = true;
                        _w.Close();
                    }
                }));
                return;
            }
            // Same two-step close for the app phase, after the playbook itself has finished.
            if (_appJob != null && !_forceClose)
            {
                e.Cancel = true;
                _w.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ShowDialog("Stop installing apps?",
                            "The playbook is done, but an app is still being installed. Stopping now can leave that app half installed.",
                            "Stop and close", "Keep going", "warning", null, null))
                    {
                        _forceClose = true;
                        _w.Close();
                    }
                }));
                return;
            }
            // A forced close with an install still running kills the installer.
            if (_appJob != null) StopAppInstalls();   // a second close attempt: really stop the installer
            StopMediaOnClose();
            // Cancels the update and online jobs if they exist.
            _updateStop?.Cancel();
            _onlineJob?.Cancel();
            if (_pumpTimer != null) _pumpTimer.Stop();
            if (_restoreTimer != null) _restoreTimer.Stop();
            if (_doneTimer != null) _doneTimer.Stop();
            if (_running)
            {
                // Only a forced close reaches here with _running set: the engine is told to
                // cancel, the log gets a halt line and the old shell is put back.
                _run.Cancel = true;
                WriteNewLogLines();
                AppendLog(DateTime.Now.ToString("HH:mm:ss") + " [HALT] closed by the user\r\n");
                RunSys.RestoreShellNow(_run.OldShell);
            }
            _running = false;
            if (_restartTimer != null) _restartTimer.Stop();
            // After a finished apply with no restart under way, Explorer is started if it is
            // missing.
            if (_applyDone && !_restarting)
                RunSys.StartExplorerIfMissing();
        }

        /// <summary>
        /// True while a media job or a backup job exists.
        /// </summary>
        internal bool MediaBusy { get { return _mediaJob != null || _backupJob != null; } }

        private static string NewTempFile(string prefix)
        {
            // Builds a unique path only; the file itself is not created here.
            return Path.Combine(TempDir, prefix + Guid.NewGuid().ToString("N") + ".txt");
        }

        // Best effort: the file or folder may still be in use.
        private static void TryDelete(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // A folder is deleted with everything in it; a file is deleted on its own.
                if (System.IO.Directory.Exists(path))
                    System.IO.Directory.Delete(path, true);
                else if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A failure is only traced, and the caller carries on.
                Trace.WriteLine("media cleanup " + path + ": " + ex.Message);
            }
        }

        private RadioButton NewMediaCard(string group, string title, string sub, object tag, bool isChecked)
        {
            // Tag holds the value this card stands for, and its group name decides how the Checked
            // handler reads it.
            var card = new RadioButton
            {
                Style = (Style)_w.FindResource("OptRadio"),
                MinHeight = 50,
                Margin = new Thickness(0, 0, 0, 8),
                GroupName = group,
                Tag = tag
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
            // The muted second line appears only when sub has text.
            if (!string.IsNullOrEmpty(sub))
                stack.Children.Add(new TextBlock
                {
                    Text = sub,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = GetBrush(Color("textMuted")),
                    Margin = new Thickness(0, 2, 0, 0)
                });
            card.Content = stack;
            // IsChecked is set before the handler is attached, so the starting state does not run
            // the handler.
            card.IsChecked = isChecked;
            card.Checked += (sender, e) =>
            {
                var c = (RadioButton)sender;
                // mediaTarget cards carry a MediaTarget, mediaMode cards a bool, and driver cards
                // are handed to SelectMediaDrivers whole.
                switch (c.GroupName)
                {
                    case "mediaTarget":
                        _mediaTarget = (MediaTarget)c.Tag;
                        break;
                    case "mediaMode":
                        _mediaAuto = (bool)c.Tag;
                        break;
                    case "mediaDrivers":
                        SelectMediaDrivers(c);
                        break;
                }
                // Any change of choice clears the media note.
                SetText("MediaNote", "");
            };
            return card;
        }

        // Checks the driver card whose tag is the given kind.
        private void CheckDriverCard(string kind)
        {
            foreach (object child in Ui<Panel>("MediaDrivers").Children)
            {
                var card = child as RadioButton;
                // Compares Tag as a string and stops at the first match; when no card matches,
                // nothing changes.
                if (card != null && (string)card.Tag == kind)
                {
                    // Checking a card that was not checked fires its Checked handler, which goes
                    // on to SelectMediaDrivers.
                    card.IsChecked = true;
                    return;
                }
            }
        }
    }
}
