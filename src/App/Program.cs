using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using PlaybookWizard.Core.Ui;

[assembly: AssemblyVersion(PlaybookWizard.App.Program.AppVersion)]
[assembly: InternalsVisibleTo("Tests")]

namespace PlaybookWizard.App
{
    internal static class Program
    {
        public const string AppVersion = "1.0.0";

        [STAThread]
        private static int Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash.Write(e.ExceptionObject as Exception, "program");
            var cli = new CliArgs();
            string path, theme;
            bool oobe;
            List<string> errors = ReadArgs(args, cli, out path, out theme, out oobe);
            // What can't even be read as arguments stops here, before anything opens or changes.
            if (errors.Count > 0)
            {
                MessageBox.Show(CommandLine.ErrorText(errors), "LORVITOR Wizard", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
            string dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            BundleFiles.Unpack(dir, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppVersion);
            var w = new Wizard(dir, theme, cli, path, oobe, 0);
            int code = w.Run();
            // A playbook with its own theme closes the window to build it again; the command
            // line was for the first playbook, so the new window starts without it.
            while (w.Reload)
            {
                w = new Wizard(dir, theme, new CliArgs(), null, false, w.ResumeStep);
                code = w.Run();
            }
            return code;
        }

        /// <summary>
        /// Splits the command line into the CliArgs, the playbook, a theme (.json) and -Oobe.
        /// Switches ignore case. Returns every problem found, so they are shown together.
        /// </summary>
        internal static List<string> ReadArgs(string[] args, CliArgs cli, out string path, out string theme, out bool oobe)
        {
            var errors = new List<string>();
            path = null; theme = null; oobe = false;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (!a.StartsWith("-", StringComparison.Ordinal))
                {
                    bool isTheme = a.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
                    if ((isTheme ? theme : path) != null) errors.Add(string.Format("Only one {0} can be given: {1}", isTheme ? "theme" : "playbook", a));
                    else if (isTheme) theme = a;
                    else path = a;
                    continue;
                }
                string key = a.Substring(1).ToLowerInvariant();
                switch (key)
                {
                    case "norestorepoint": cli.NoRestorePoint = true; break;
                    case "auto": cli.Auto = true; break;
                    case "norestart": cli.NoRestart = true; break;
                    case "oobe": oobe = true; break;
                    case "choices":
                    case "options":
                    case "apps":
                        // A value can't start with '-', so "-Options -Auto" is a missing value,
                        // not an option named "-Auto".
                        if (i + 1 >= args.Length || args[i + 1].StartsWith("-", StringComparison.Ordinal)) { errors.Add(a + " needs a value after it."); break; }
                        string v = args[++i];
                        if (key == "choices") cli.Choices = v;
                        else if (key == "apps") cli.Apps = v;
                        else cli.Options = v;
                        break;
                    default:
                        errors.Add("Unknown switch " + a + ". Known: -Choices, -Options, -Apps, -NoRestorePoint, -Auto, -NoRestart, -Oobe.");
                        break;
                }
            }
            return errors;
        }
    }

    /// <summary>The crash log the bug report attaches.</summary>
    internal static class Crash
    {
        internal static string LogFile { get { return Path.Combine(Path.GetTempPath(), "PlaybookWizard", "crash.log"); } }

        public static void Write(Exception ex, string where)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                File.AppendAllText(LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}, version {2}\r\n{3}\r\n\r\n",
                    DateTime.Now, where, Program.AppVersion, ex));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Nothing is left to tell it to: the crash itself is what was being reported.
            }
        }
    }
}
