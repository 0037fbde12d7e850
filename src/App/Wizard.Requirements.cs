/*
 * Runs the checks the open playbook lists, shows each result as a row on the requirements page,
 * and drives the prepare-and-restart flow the results can call for. StartReqChecks shows
 * placeholder rows and then runs the checks on a pool thread, posting the results back to the
 * window thread, where only the newest run is kept. FillReqPage works out the tally again from
 * _reqChecked and _reqIgnored on every call. It rebuilds the rows and sets the fail count and
 * prepare flags that InvokePrepareFlow reads. InvokePrepareFlow gets Defender's switches turned
 * off if needed, confirms, hands ResumeCommand to PrepSys.Prepare and restarts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PlaybookWizard.Core.Requirements;
using PlaybookWizard.Core.Ui;

namespace PlaybookWizard.App
{
    /// <summary>One requirement as the page showed it; the bug report lists them.</summary>
    internal sealed class ReqRow
    {
        public string State = "", Title = "", Text = "";
    }

    public sealed partial class Wizard
    {
        /// <summary>
        /// Rebuilt by every FillReqPage in step with _reqChecked; a failed check that was ignored
        /// is listed with the state "Ignored".
        /// </summary>
        private List<ReqRow> _reqResults = new List<ReqRow>();
        /// <summary>
        /// Names compare without case; only opening another playbook empties it, so Recheck keeps
        /// it.
        /// </summary>
        private readonly HashSet<string> _reqIgnored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<ReqResult> _reqChecked = new List<ReqResult>();    // the last run's results, kept for Ignore
        /// <summary>
        /// True from the start of a run with at least one check until its results arrive; while
        /// set, Recheck, Next and the prepare row stay off.
        /// </summary>
        private bool _reqChecking;

        // The checks run off the window thread, since the internet probe can take seconds. A
        // result from an older run, one that Recheck or a new visit replaced, is dropped.
        private void StartReqChecks()
        {
            if (_pb == null) return;
            // Each start takes a new number, and the callback compares it with _reqRun: if Recheck
            // started run 4 while run 3 was still working, run 3's results are dropped.
            int run = ++_reqRun;
            List<string> names = ReqChecks.Listed(_pb.Conf.DocumentElement);
            // Read here on the window thread; the worker uses only this captured value and the
            // captured names.
            IReqFacts facts = PrepSys.Facts;
            _reqChecking = names.Count > 0;
            // Every listed check shows at once as "Checking...", with a muted dot because
            // _reqChecking is set.
            _reqChecked = names.ConvertAll(n => new ReqResult { Name = n, Title = ReqChecks.TitleOf(n), Text = "Checking..." });
            FillReqPage();
            // With nothing listed no thread starts, and the page moves on straight away.
            if (!_reqChecking) { AutoAfterChecks(); return; }
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<ReqResult> results = names.ConvertAll(n => ReqChecks.Run(n, facts));
                // Results are applied on the window thread, which owns the controls and the fields
                // FillReqPage writes.
                _w.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (run != _reqRun) return;
                    _reqChecking = false;
                    _reqChecked = results;
                    FillReqPage();
                    AutoAfterChecks();
                }));
            });
        }

        private void FillReqPage()
        {
            // The tally's counts set the summary, the prepare row and Next; its flags are kept for
            // InvokePrepareFlow.
            ReqTally t = ReqChecks.Tally(_reqChecked, _reqIgnored);
            _reqFailCount = t.Fails;
            _prepNeeded = t.Prepare;
            _prepDefender = t.Defender;
            _reqResults = _reqChecked.ConvertAll(r => new ReqRow
            {
                State = r.State == ReqState.Failed && _reqIgnored.Contains(r.Name) ? "Ignored" : r.State.ToString(),
                Title = r.Title, Text = r.Text
            });

            Panel list = Ui<Panel>("ReqList");
            // The rows are rebuilt from scratch each time, so an Ignore click or late result never
            // leaves stale rows.
            list.Children.Clear();
            foreach (ReqResult r in _reqChecked) list.Children.Add(NewReqRow(r));

            if (_reqChecking) SetText("ReqSummary", "Checking this PC...");
            else if (_reqChecked.Count == 0) SetText("ReqSummary", "This playbook asks for nothing beforehand.");
            else if (t.Fails > 0) SetText("ReqSummary", (t.Fails == 1 ? "1 check failed." : t.Fails + " checks failed.")
                + " Fix it and check again, or ignore it if you know better.");
            else if (t.Prepare) SetText("ReqSummary", "This PC has to be prepared first.");
            else SetText("ReqSummary", "This PC is ready.");
            // The prepare row waits until checking is over, so placeholder results never offer a
            // restart.
            SetShown("PrepareRow", !_reqChecking && t.Prepare);
            SetText("PrepareText", t.Defender
                ? "Microsoft Defender has to be off. Preparing asks you to switch off Windows Security's protection, then restarts the PC into safe mode to turn Defender off, and back. The wizard opens again after."
                : "Windows waits for a restart. Preparing restarts the PC, and the wizard opens again after.");
            Ui<Button>("BtnRecheck").IsEnabled = !_reqChecking;
            // The footer belongs to whichever page shows; a late result must not unlock another page's Next.
            if (_step == 2) Ui<Button>("BtnNext").IsEnabled = !_reqChecking && t.Fails == 0 && !t.Prepare;
        }

        private FrameworkElement NewReqRow(ReqResult r)
        {
            bool ignored = r.State == ReqState.Failed && _reqIgnored.Contains(r.Name);
            // Muted while checking, for an ignored failure or an unknown result; otherwise success
            // for a pass and error for anything else.
            string token = _reqChecking || ignored || r.State == ReqState.Unknown ? "textMuted" : r.State == ReqState.Passed ? "success" : "error";
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 10, Height = 10, Fill = GetBrush(Color(token)),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(2, 5, 12, 0)
            };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            if (r.State == ReqState.Failed && !ignored)
            {
                // Copied so each button's handler captures its own row's name.
                string name = r.Name;
                var ignore = new Button { Style = (Style)_w.FindResource("Small"), Content = "Ignore", ToolTip = "Go on without it",
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12, 0, 0, 0) };
                // An ignored check stays ignored through Recheck, until another playbook opens.
                ignore.Click += delegate { _reqIgnored.Add(name); FillReqPage(); AutoAfterChecks(); };
                DockPanel.SetDock(ignore, Dock.Right);
                row.Children.Add(ignore);
            }
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = r.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock
            {
                Text = ignored ? "Ignored. " + r.Text : r.Text, TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
                Foreground = GetBrush(Color("textMuted")), Margin = new Thickness(0, 2, 0, 0),
                ToolTip = r.Detail.Length > 0 ? r.Detail : null
            });
            row.Children.Add(text);
            return row;
        }

        // Preparing restarts the PC and the wizard opens again after. Tamper Protection keeps
        // every program from turning Defender off, so those switches are the person's to flip,
        // even with -Auto; nothing else is asked then.
        private void InvokePrepareFlow()
        {
            if (!_prepNeeded || _step != 2 || _reqChecking) return;
            if (_prepDefender)
            {
                // Settings open again until both switches read off; Cancel leaves without
                // preparing anything.
                while (PrepSys.DefenderSwitchesOn())
                {
                    PrepSys.OpenDefenderSettings();
                    if (!ShowDialog("Switch off Windows Security's protection",
                            "Windows Security opens at the virus and threat protection settings. Switch these off there, then come back:",
                            "They're off", "Cancel", "warning", null, new[] { "Real-time protection", "Tamper Protection" }))
                        return;
                }
            }
            // An automatic OOBE run skips this question, but not the Defender one above, which no
            // program can answer.
            if (!_oobeAuto && !ShowDialog("Restart to prepare?", _prepDefender
                        ? "The PC restarts into safe mode, turns Microsoft Defender off there and restarts again. In safe mode, sign in with your password: a PIN doesn't work there."
                        : "The PC restarts so Windows can finish what it waits for.",
                    "Restart now", "Cancel", "warning", PbTitle(), new[] { "Save your work first.", "The wizard opens again after the restart." }))
                return;
            // Prepare returns "" when all went well; any text is the reason, and then no restart
            // happens.
            string error = PrepSys.Prepare(_prepDefender, ResumeCommand());
            if (error.Length > 0) { ShowError("Couldn't prepare this PC, so it doesn't restart.\n\n" + error); return; }
            try { RunSys.Restart(); }
            catch (Win32Exception ex) { ShowError("Couldn't restart the PC. Restart it from the Start menu to go on.\n\n" + ex.Message); }
        }

        // The same start again, so a -Auto run goes on by itself. A playbook opened in the window
        // is added, or the library would decide which one opens. The OOBE task reopens an OOBE
        // run at every sign-in already.
        private string ResumeCommand()
        {
            // "" here; the OOBE task reopens such a run at every sign-in.
            if (_oobeMode) return "";
            string[] all = Environment.GetCommandLineArgs();
            // The arguments without the program path at index 0; a start with no arguments gives
            // an empty array.
            string[] args = new string[all.Length - 1];
            Array.Copy(all, 1, args, 0, args.Length);
            string path, theme;
            bool oobe;
            // Parsed only to learn whether the command line already names a playbook.
            Program.ReadArgs(args, new CliArgs(), out path, out theme, out oobe);
            var parts = new List<string> { Assembly.GetEntryAssembly().Location };
            // Started as "-Auto" with a playbook opened in the window, the command is the exe
            // path, then the playbook's source, then "-Auto".
            if (path == null && File.Exists(_pb.Source)) parts.Add(_pb.Source);
            parts.AddRange(args);
            // Every part is wrapped in quotes, so paths with spaces stay one argument.
            return string.Join(" ", parts.ConvertAll(p => "\"" + p + "\""));
        }
    }
}
