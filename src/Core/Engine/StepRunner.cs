/*
 * Turns one plan step into work by its tag, matched without regard to case. Registry steps go to
 * IRegistryActions, status steps set RunState.Status, and cmd, powershell and run steps go through
 * one shared path into IProcessRunner. Each failed result is logged as a warning and gets Halt
 * from its errorAction. A program started without waiting runs on a background thread, and its
 * outcome line is queued until NextAsyncResult takes it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PlaybookWizard.Core.Yaml;

namespace PlaybookWizard.Core.Engine
{
    /// <summary>Runs one step of the plan: one handler for each tag StepInfo describes.</summary>
    public sealed partial class StepRunner
    {
        private readonly RunState _state;
        private readonly IProcessRunner _proc;
        private readonly IRegistryActions _reg;
        private readonly IUserHives _hives;
        private readonly ITaskHost _tasks;
        private readonly IAppxHost _appx;
        private readonly string _root;
        // Results of programs started without waiting, read by ApplyRun between steps.
        private readonly ConcurrentQueue<string> _async = new ConcurrentQueue<string>();

        public StepRunner(RunState state, IProcessRunner proc, IRegistryActions reg, IUserHives hives, ITaskHost tasks, IAppxHost appx, string playbookRoot)
        {
            // A null playbook root becomes empty, and Program then starts programs with no working
            // folder when no Executables folder exists.
            _state = state; _proc = proc; _reg = reg; _hives = hives; _tasks = tasks; _appx = appx; _root = playbookRoot ?? "";
        }

        /// <summary>The next result of a program that ran without waiting, or null.</summary>
        public string NextAsyncResult()
        {
            string r;
            // Never blocks: an empty queue gives null at once.
            return _async.TryDequeue(out r) ? r : null;
        }

        public StepResult Run(string tag, object p)
        {
            StepResult r;
            // A null tag becomes empty and falls through to the unknown-step warning.
            switch ((tag ?? "").ToLowerInvariant())
            {
                // Registry steps report success here without any check, and they skip the
                // errorAction check below; an exception from ApplyValue or ApplyKey leaves Run
                // unhandled.
                case "registryvalue": _reg.ApplyValue(p); return new StepResult();
                case "registrykey": _reg.ApplyKey(p); return new StepResult();
                case "file": r = File(p); break;
                // /d skips cmd's AutoRun commands, and /c ends cmd when the command finishes.
                case "cmd": r = Program(p, "cmd.exe", "/d /c " + V(p, "command", "")); break;
                // Inner double quotes are escaped with backslashes, so the whole command stays one
                // quoted -Command argument.
                case "powershell": r = Program(p, @"WindowsPowerShell\v1.0\powershell.exe", "-NoP -ExecutionPolicy Bypass -NonInteractive -Command \"" + V(p, "command", "").Replace("\"", "\\\"") + "\""); break;
                case "run": r = Program(p, V(p, "exe", ""), V(p, "args", "")); break;
                case "taskkill": r = TaskKill(p); break;
                case "writestatus":
                case "status": _state.Status = V(p, "status", ""); return new StepResult();
                case "service": r = Service(p); break;
                case "scheduledtask": r = ScheduledTask(p); break;
                case "appx": r = Appx(p); break;
                case "systempackage": r = SystemPackage(p); break;
                case "download": r = Download(p); break;
                case "software": r = Software(p); break;
                default:
                    // The failed result returns before Halt is set, so an unknown step never stops
                    // the run, whatever its errorAction says.
                    _state.Emit("  this wizard does not know the step " + tag + ", so it was left out", "WARN");
                    return new StepResult { Ok = false, Note = "unknown step " + tag };
            }
            if (!r.Ok)
            {
                _state.Emit("  " + r.Note, "WARN");
                // A step that asks for it stops the whole run when it fails.
                r.Halt = string.Equals(V(p, "errorAction", ""), "halt", StringComparison.OrdinalIgnoreCase);
            }
            return r;
        }

        private static string V(object p, string key, string def) { return YamlValues.GetV(p, key, def); }

        private static bool Flag(object p, string key, bool def)
        {
            // A missing key reads as the default; only "true" in any case or "1" count as true, so
            // "yes" is false.
            string v = V(p, key, def ? "true" : "false");
            return string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) || v == "1";
        }

        /// <summary>%VAR% names expanded, so a step can name folders the way Windows does.</summary>
        private static string Expand(string s) { return Environment.ExpandEnvironmentVariables(s ?? ""); }

        private StepResult File(object p)
        {
            string path = Expand(V(p, "path", ""));
            if (path.Length == 0) return new StepResult { Ok = false, Note = "file step without a path" };
            // Only IO, access and argument errors become a failed step; any other exception leaves
            // the method.
            try { FileActions.Delete(path); return new StepResult(); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            { return new StepResult { Ok = false, Note = "couldn't delete " + path + ": " + e.Message }; }
        }

        // cmd, powerShell and run: as the runas account, from the playbook's Executables folder,
        // waiting unless wait is false; exit codes other than those listed in validExitCodes fail.
        private StepResult Program(object p, string exe, string args)
        {
            exe = Expand(exe);
            if (exe.Length == 0) return new StepResult { Ok = false, Note = "run step without an exe" };
            string exeDir = Path.Combine(_root, "Executables");
            // The working folder is Executables if it exists, else the root, else none; a relative
            // exe is made full only when it exists there, so "setup.exe" becomes
            // Executables\setup.exe when that file is present.
            string cwd = Directory.Exists(exeDir) ? exeDir : _root.Length > 0 ? _root : null;
            if (cwd != null && !Path.IsPathRooted(exe) && System.IO.File.Exists(Path.Combine(cwd, exe))) exe = Path.Combine(cwd, exe);
            int kind = ProcKind.FromRunAs(V(p, "runas", "trustedInstaller"));
            int timeout;
            // The timeout is in milliseconds; a missing, unparsable, zero or negative value gives
            // 30 minutes, which is 1,800,000.
            if (!int.TryParse(V(p, "timeout", ""), out timeout) || timeout <= 0) timeout = 30 * 60 * 1000;
            args = Expand(args);
            // wait defaults to true.
            if (!Flag(p, "wait", true))
            {
                string name = Path.GetFileName(exe);
                // The thread never captures output, and validExitCodes is not checked: only the
                // exit code, or the start failure, is queued.
                var t = new Thread(() =>
                {
                    try { _async.Enqueue(name + " finished with exit code " + _proc.Run(kind, exe, args, cwd, timeout, true, false).Code); }
                    catch (Exception e) when (!(e is OutOfMemoryException)) { _async.Enqueue(name + " failed to start: " + e.Message); }
                });
                // A background thread does not keep the process alive when the rest of the program
                // ends.
                t.IsBackground = true;
                t.Start();
                return new StepResult();
            }
            ProcessResult r = _proc.Run(kind, exe, args, cwd, timeout, true, true);
            // CRLF output is made LF, blank lines are dropped and each remaining line is logged
            // indented.
            foreach (string line in (r.Output ?? "").Replace("\r", "").Split('\n'))
                if (line.Trim().Length > 0) _state.Emit("    " + line.TrimEnd(), "INFO");
            var valid = YamlValues.GetList(p, "validExitCodes");
            // With no list only 0 passes; otherwise codes are compared as trimmed text, so [0,
            // 3010] accepts 3010, while [1] rejects 0.
            bool ok = valid.Count == 0 ? r.Code == 0 : valid.Exists(c => c.Trim() == r.Code.ToString());
            return ok ? new StepResult() : new StepResult { Ok = false, Note = Path.GetFileName(exe) + " exited with code " + r.Code };
        }

        private StepResult TaskKill(object p)
        {
            string name = V(p, "name", "");
            // ProcessName has no extension, so "notepad.exe" is matched as "notepad".
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            int killed = 0;
            foreach (Process pr in Process.GetProcesses())
            {
                // Every Process from GetProcesses is disposed, matched or not.
                using (pr)
                {
                    try
                    {
                        if (!Wildcard.Like(pr.ProcessName, name)) continue;
                        pr.Kill();
                        // The wait is capped at 10 seconds, and the process is counted as closed
                        // even when it has not exited by then.
                        pr.WaitForExit(10000);
                        killed++;
                    }
                    catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception)
                    { _state.Emit("  couldn't close " + pr.ProcessName + ": " + e.Message, "WARN"); }
                }
            }
            _state.Emit("  closed " + killed + " process(es) named " + name, "INFO");
            // The step succeeds even when no process matched or a kill failed.
            return new StepResult();
        }
    }
}
