/*
 * Filters a compiled plan down to the steps that will run, runs them on a background thread while
 * logging into shared state, and records the finished run. ApplyList.Build drops every step
 * SkipRules would skip and attaches each step's text and weight. ApplyRun.Start runs that list,
 * writing log lines and progress into a RunState that other threads read through Count, LinesFrom
 * and its volatile fields. Around the steps, WindowsShellGuard turns Explorer's AutoRestartShell
 * off and puts it back in the finally block. AppliedRecord.Save is a separate call made after the
 * run, storing the result in the registry or under ProgramData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using PlaybookWizard.Core.Plan;
using PlaybookWizard.Core.Playbooks;


namespace PlaybookWizard.Core.Engine
{
    /// <summary>One line of the compiled plan that survived the skips, with its Weight for the progress bar.</summary>
    public sealed class ApplyStep { public string Tag = "", Rel = "", Text = ""; public object P; public int Line, Weight; }
    public static class ApplyList
    {
        /// <summary>The compiled plan minus every line that would skip - so the weight the bar ticks against is the weight the run actually runs.</summary>
        public static List<ApplyStep> Build(IEnumerable<PlanStep> plan, RunContext ctx)
        {
            List<ApplyStep> list = new List<ApplyStep>();
            // A step is kept only when SkipRules returns an empty reason, so the weights summed
            // later cover only steps that run and Done can reach Total.
            foreach (PlanStep s in plan)
                if (SkipRules.Reason(s, ctx).Length <= 0) list.Add(new ApplyStep { Tag = s.Tag, P = s.P, Rel = s.Rel, Line = s.Line, Text = StepInfo.Text(s), Weight = StepInfo.Weight(s) });
            return list;
        }
    }
    /// <summary>The run's shared state: its log and its progress.</summary>
    public sealed class RunState : IEngineLog
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Each member below locks this list itself, since the run thread appends while other
        /// threads read counts and ranges.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// Replaceable so the time stamps in log lines can be fixed rather than read from the
        /// system clock.
        /// </summary>
        public Func<DateTime> Clock = delegate() { return DateTime.Now; };
        public string Time { get { return Clock().ToString("HH:mm:ss"); } }
        public void Add(string line) { lock (_log) _log.Add(line); }
        /// <summary>
        /// A null or empty level is written as INFO: Emit("x", null) at 14:03:05 gives "14:03:05
        /// [INFO] x". The bracketed level is what ApplyRun later counts as a warning.
        /// </summary>
        public void Emit(string line, string level) { Add(string.Format("{0} [{1}] {2}", Time, string.IsNullOrEmpty(level) ? "INFO" : level, line)); }
        public int Count { get { lock (_log) return _log.Count; } }
        /// <summary>
        /// Returns a copy of the lines from index onward, or an empty list when index is at or past
        /// the end, so a reader can keep its own offset and fetch only new lines.
        /// </summary>
        public List<string> LinesFrom(int index) { lock (_log) return index >= _log.Count ? new List<string>() : _log.GetRange(index, _log.Count - index); }
        /// <summary>
        /// Total starts at 1 and Run never sets it lower, so Done divided by Total is always
        /// defined.
        /// </summary>
        public volatile int Done = 0, Total = 1, Warnings = 0, Idx = 0;
        public volatile string Status = "", Current = "";
        public volatile bool Finished = false, Halted = false, Cancel = false;
        /// <summary>
        /// The AutoRestartShell value saved at the start of the run.
        /// </summary>
        public int OldShell = 1;
    }

    /// <summary>Keeps Explorer from restarting itself during the run, with a start-up task that puts the setting back should the machine restart first.</summary>
    public sealed class WindowsShellGuard : IShellGuard
    {
        private const string Winlogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        private readonly IEngineLog _log;
        private readonly IProcessRunner _proc;
        public WindowsShellGuard(IEngineLog log, IProcessRunner proc) { _log = log; _proc = proc; }
        public int KeepExplorerClosed()
        {
            // Used when the value is missing or the key can't be opened, so Restore then writes 1.
            int oldValue = 1;
            try {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Winlogon, true)) {
                    Object v = key.GetValue("AutoRestartShell", null);
                    if (v != null) oldValue = Convert.ToInt32(v);
                    // The start-up task writes the saved value back, then deletes itself, so after
                    // a restart it undoes the change once and is gone.
                    string cmd = string.Format("/d /c reg add \"HKLM\\{0}\" /v AutoRestartShell /t REG_DWORD /d {1} /f & schtasks /delete /tn PlaybookWizard-RestoreShell /f", Winlogon, oldValue);
                    // The task is requested before the value is set to 0. Inner quotes are
                    // backslash-escaped so the whole cmd.exe line stays one /tr argument.
                    _proc.Run(2, "schtasks.exe", "/create /tn PlaybookWizard-RestoreShell /sc onstart /ru SYSTEM /rl HIGHEST /f /tr \"cmd.exe " + cmd.Replace("\"", "\\\"") + "\"", null, 20000, true, false);
                    key.SetValue("AutoRestartShell", 0, Microsoft.Win32.RegistryValueKind.DWord);
                }
            } catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException || ex is NullReferenceException) { _log.Emit("  couldn't keep Explorer closed during the run: " + ex.Message, "WARN"); }
            // Returned even when the change failed, so Restore has a value to write back.
            return oldValue;
        }
        public void Restore(int oldValue)
        {
            try {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Winlogon, true))
                    key.SetValue("AutoRestartShell", oldValue, Microsoft.Win32.RegistryValueKind.DWord);
                // Removes the start-up task once the value is back, so it doesn't run on the next
                // boot. A failure here is logged as WARN, and Run counts it because Restore runs
                // before the count.
                _proc.Run(2, "schtasks.exe", "/delete /tn PlaybookWizard-RestoreShell /f", null, 20000, true, false);
            } catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException || ex is NullReferenceException) { _log.Emit("  couldn't put Explorer's restart setting back: " + ex.Message, "WARN"); }
        }
    }

    public sealed class ApplyRun
    {
        private readonly StepRunner _steps;
        private readonly RunState _state;
        private readonly IShellGuard _shell;
        private readonly Action _afterRun;
        /// <summary>
        /// Called repeatedly until it returns null; each result is logged as an indented INFO line.
        /// </summary>
        private readonly Func<string> _nextAsyncResult;
        public int EndPauseMs = 2000;
        public ApplyRun(StepRunner steps, RunState state, IShellGuard shell, Action afterRun, Func<string> nextAsyncResult) { _steps = steps; _state = state; _shell = shell; _afterRun = afterRun; _nextAsyncResult = nextAsyncResult; }
        /// <summary>Runs the list on a background STA thread.</summary>
        public Thread Start(IList<ApplyStep> list)
        {
            // STA, as the summary states. A background thread doesn't keep the process alive on
            // exit.
            Thread t = new Thread(delegate() { Run(list); });
            t.IsBackground = true; t.Name = "Playbook run"; t.SetApartmentState(ApartmentState.STA); t.Start();
            return t;
        }
        private void ReadAsyncResults()
        {
            if (_nextAsyncResult == null) return;
            string ar = _nextAsyncResult();
            while (ar != null) { _state.Add(_state.Time + " [INFO]   " + ar); ar = _nextAsyncResult(); }
        }
        /// <summary>Runs every step in turn, setting Current before each step so the window's current-step caption tracks it. Any throw marks the run halted rather than dying silently.</summary>
        public void Run(IList<ApplyStep> list)
        {
            // Set on this process before any step runs, so processes the steps start see them too.
            Environment.SetEnvironmentVariable("OOBE", "false");
            Environment.SetEnvironmentVariable("ISO", "false");
            // Saved before the try so the finally block can restore it even if the run throws.
            int oldShell = _shell.KeepExplorerClosed(); _state.OldShell = oldShell;
            // Declared outside the try so the summary can report how many steps were started after
            // a halt or error.
            int i = 0;
            try {
                // Weights 3, 0 and 2 give Total 5. An empty list or all-zero weights give 1.
                int sum = 0; foreach (ApplyStep s in list) sum += s.Weight;
                _state.Total = sum > 0 ? sum : 1;
                foreach (ApplyStep s in list)
                {
                    // Checked only between steps, so a step already running finishes before the
                    // run halts.
                    if (_state.Cancel) { _state.Add("[HALT] stopped by the user"); _state.Halted = true; break; }
                    i++; _state.Idx = i;
                    // Status steps leave the current-step caption on the last real step.
                    if (!string.Equals(s.Tag, "status", StringComparison.OrdinalIgnoreCase)) _state.Current = s.Rel + ":" + s.Line + "  " + s.Text;
                    // The location is left-aligned in a 30-character column.
                    _state.Add(string.Format("{0} RUN    {1,-30} {2}", _state.Time, s.Rel + ":" + s.Line, s.Text));
                    StepResult r;
                    try { r = _steps.Run(s.Tag, s.P); }
                    catch (Exception ex) when (!(ex is OutOfMemoryException)) { r = new StepResult { Ok = false, Note = ex.Message }; _state.Emit("  error: " + ex.Message, "WARN"); }
                    // Added whether the step succeeded or not, so progress still reaches Total.
                    _state.Done += s.Weight;
                    ReadAsyncResults();
                    // A null result is treated as carry on.
                    if (r != null && r.Halt) { _state.Add(string.Format("{0} [HALT] {1}:{2} {3}", _state.Time, s.Rel, s.Line, r.Note)); _state.Halted = true; break; }
                }
            } catch (Exception ex) when (!(ex is OutOfMemoryException)) { _state.Emit("the run stopped on an error: " + ex.Message, "ERROR"); _state.Halted = true; }
            finally {
                // Runs whether the loop completed, halted or threw. Its own failure is logged as
                // WARN instead of cutting the cleanup short.
                try { if (_afterRun != null) _afterRun(); } catch (Exception ex) when (!(ex is OutOfMemoryException)) { _state.Emit("  couldn't unload the user hives: " + ex.Message, "WARN"); }
                // Gives late asynchronous results time to arrive before the final read. Zero skips
                // the wait.
                if (EndPauseMs > 0) Thread.Sleep(EndPauseMs);
                ReadAsyncResults();
                _shell.Restore(oldShell);
                int warns = 0; Regex lvl = new Regex(@"\[(WARN|ERROR)\]");
                // Scans the whole log, so every line carrying [WARN] or [ERROR] anywhere counts
                // once, including lines from Restore and from the steps.
                foreach (string ln in _state.LinesFrom(0)) if (lvl.IsMatch(ln)) warns++;
                _state.Warnings = warns;
                _state.Add("");
                // i counts started steps: a halt on the third of ten gives "3 of 10".
                _state.Add(string.Format("Done. {0} of {1} steps run, {2} warning(s).", i, list.Count, warns));
                // Set last, after the summary line, so a reader that waits on it sees the complete
                // log.
                _state.Finished = true;
            }
        }
    }

    /// <summary>A finished run's record: under the playbook's GUID in the registry when it has one, else in a numbered folder under ProgramData (one dropped once there are 10) with its playbook.png, its playbook.conf, and errors.txt when the run hit one.</summary>
    public static class AppliedRecord
    {
        /// <summary>Called after a run finishes. Returns the error's message, or null.</summary>
        public static string Save(Playbook pb, IList<string> selected, IList<string> all, bool hadErrors, bool fatal, Microsoft.Win32.RegistryKey baseKey, string programData)
        {
            try {
                XmlRoot root = new XmlRoot(pb);
                Guid guid;
                // Braces around UniqueId are trimmed before parsing. Only a parseable, non-empty
                // GUID takes the registry path; anything else falls through to the folder record.
                if (Guid.TryParse(root.Text("UniqueId").Trim('{', '}'), out guid) && guid != Guid.Empty) {
                    // Doubled braces are literal, giving a key name such as {0A1B...} in upper
                    // case.
                    using (Microsoft.Win32.RegistryKey key = baseKey.CreateSubKey(string.Format(@"SOFTWARE\AME\Playbooks\Applied\{{{0}}}", guid.ToString().ToUpperInvariant()))) {
                        key.SetValue("Name", root.Text("Name"), Microsoft.Win32.RegistryValueKind.String);
                        key.SetValue("Username", root.Text("Username"), Microsoft.Win32.RegistryValueKind.String);
                        key.SetValue("Overhaul", string.Equals(root.Text("Overhaul"), "true", StringComparison.OrdinalIgnoreCase) ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                        key.SetValue("Version", root.Text("Version"), Microsoft.Win32.RegistryValueKind.String);
                        // 2 for a fatal run, else 1 when there were errors, else 0.
                        key.SetValue("ErrorLevel", fatal ? 2 : hadErrors ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                        key.SetValue("AvailableOptions", ToArray(all), Microsoft.Win32.RegistryValueKind.MultiString);
                        key.SetValue("SelectedOptions", ToArray(selected), Microsoft.Win32.RegistryValueKind.MultiString);
                        // Stored as the 64-bit value from DateTime.ToBinary.
                        key.SetValue("AppliedTimeUTC", DateTime.UtcNow.ToBinary(), Microsoft.Win32.RegistryValueKind.QWord);
                        string png = Image(pb.Root);
                        if (png != null) key.SetValue("Image", File.ReadAllBytes(png), Microsoft.Win32.RegistryValueKind.Binary);
                    }
                    return null;
                }
                // The folder record, used when the playbook has no usable GUID.
                string dir = Path.Combine(programData, "AME", "AppliedPlaybooks");
                Directory.CreateDirectory(dir);
                string[] subs = Directory.GetDirectories(dir);
                int highest = 0;
                // Only folders whose names are all digits count. With folders 1 to 10 this gives
                // highest 10.
                foreach (string s in subs) { int n; if (Regex.IsMatch(Path.GetFileName(s), @"^\d+$") && int.TryParse(Path.GetFileName(s), out n) && n > highest) highest = n; }
                // Once the highest reaches 10, the first folder GetDirectories returned is
                // deleted. IO and access errors there are ignored so the new record is still
                // written.
                if (highest >= 10 && subs.Length > 0) { try { FileActions.Delete(subs[0]); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { } }
                // Numbering keeps climbing from the highest, e.g. 11 after 10, and never reuses a
                // number.
                string d = Path.Combine(dir, (highest + 1).ToString());
                Directory.CreateDirectory(d);
                string png2 = Image(pb.Root);
                if (png2 != null) File.Copy(png2, Path.Combine(d, "playbook.png"), true);
                // Unlike the image, the conf copy is required: a missing file throws, and Save
                // returns that message.
                File.Copy(Path.Combine(pb.Root, "playbook.conf"), Path.Combine(d, "playbook.conf"), true);
                // An empty file whose presence alone marks that the run hit errors.
                if (hadErrors) File.WriteAllText(Path.Combine(d, "errors.txt"), "");
                return null;
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is ArgumentException) { return ex.Message; }
        }
        /// <summary>
        /// A null list gives an empty array, so the MultiString values are always written.
        /// </summary>
        private static string[] ToArray(IList<string> l) { string[] a = new string[l != null ? l.Count : 0]; if (l != null) l.CopyTo(a, 0); return a; }
        private static string Image(string root)
        {
            // The playbook's root folder is checked before its Images subfolder.
            foreach (string c in new string[] { Path.Combine(root, "playbook.png"), Path.Combine(root, "Images", "playbook.png") })
                if (File.Exists(c)) return c;
            return null;
        }
        /// <summary>
        /// Reads the text of named children of the conf's document element.
        /// </summary>
        private sealed class XmlRoot { private readonly System.Xml.XmlElement _r; public XmlRoot(Playbook pb) { _r = pb.Conf.DocumentElement; } public string Text(string name) { return Playbook.ChildText(_r, name); } }
    }
}
