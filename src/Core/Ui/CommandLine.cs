/*
 * Validates the wizard's command-line arguments and maps a run's result to a process exit code.
 * Errors checks the playbook path, the choices file, app ids and option names, using callbacks
 * from the caller for file lookup and id checks. ErrorText then joins the errors into one message.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PlaybookWizard.Core.Ui
{
    public sealed class CliArgs
    {
        public string Choices = "", Options = "", Apps = "";
        public bool NoRestorePoint, Auto, NoRestart;
        /// <summary>
        /// True when any list is non-empty or any switch is set.
        /// </summary>
        public bool Used { get { return Choices.Length > 0 || Options.Length > 0 || Apps.Length > 0 || NoRestorePoint || Auto || NoRestart; } }
    }

    // Checked before the window opens and before anything changes, so a mistyped option
    // cannot run and then be reported afterwards.
    public static class CommandLine
    {
        public static List<string> SplitList(string s)
        {
            var o = new List<string>();
            if (string.IsNullOrEmpty(s)) return o;
            // Commas and semicolons both separate items. Parts are trimmed and empty ones dropped,
            // so "a, ;b," gives a and b.
            foreach (string part in Regex.Split(s, "[,;]"))
            {
                string t = part.Trim();
                if (t.Length > 0) o.Add(t);
            }
            return o;
        }

        static bool Has(IEnumerable<string> l, string x)
        {
            foreach (string c in l) if (string.Equals(c, x, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first, so one message can list them
        /// all. Option names are checked, ignoring case, only when the playbook opened, because
        /// known holds that playbook's options.
        /// </summary>
        public static List<string> Errors(CliArgs cli, string path, bool opened, IList<string> known, Func<string, bool> fileExists, Func<string, bool> isWingetId)
        {
            var errs = new List<string>();
            if (string.IsNullOrEmpty(path)) errs.Add("Give the playbook first, for example: PlaybookWizard.exe \"D:\\Vain.apbx\" -Auto");
            else if (!opened) errs.Add("The playbook could not be opened: " + path);
            if (cli.Choices.Length > 0 && !fileExists(cli.Choices)) errs.Add("The choices file was not found: " + cli.Choices);
            foreach (string a in SplitList(cli.Apps)) if (!isWingetId(a)) errs.Add("-Apps: \"" + a + "\" is not a winget package id.");
            if (opened) foreach (string o in SplitList(cli.Options)) if (!Has(known, o)) errs.Add("-Options: this playbook has no option \"" + o + "\". It has: " + string.Join(", ", known));
            return errs;
        }

        public static string ErrorText(IList<string> errs)
        {
            return "The command line has a problem, so nothing was started:" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, errs);
        }

        // A run that did not finish, or finished but stopped, returns 2, so an unattended caller
        // can tell it apart from success.
        public static int ExitCode(int code, bool applyDone, bool applyHalted)
        {
            // Code 0 with applyDone true and applyHalted false returns 0. Code 0 with applyDone
            // false or applyHalted true returns 2. Any nonzero code is returned unchanged.
            return code != 0 || (applyDone && !applyHalted) ? code : 2;
        }
    }
}
