using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PlaybookWizard.Core.Chrome;
using PlaybookWizard.Core.Playbooks;
using PlaybookWizard.Core.Ui;

namespace PlaybookWizard.App
{
    public sealed partial class Wizard
    {
        internal CliArgs Cli = new CliArgs();
        public bool Reload;                 // the window closed to be built again under a new theme
        public int ResumeStep;              // the page the next window opens on
        private readonly List<string> _loadWarnings = new List<string>();   // the bug report lists them
        private double _sidebarWidth;
        private string _sidebarSide;

        // Pages 1 to 5: the step title, the sidebar line, the page subtitle and the header icon (20×20).
        private static readonly ValueTuple<string, string, string, string>[] Steps =
        {
            ValueTuple.Create("Overview", "What the playbook is", "What this playbook is and what it does",
                "M 5,2.5 H 12 L 15.5,6 V 17.5 H 5 Z M 8,9 H 12.5 M 8,12 H 12.5 M 8,15 H 11"),
            ValueTuple.Create("Requirements", "Checks before it runs", "This PC has to pass these checks first",
                "M 10,2 L 16.5,4.5 V 10 C 16.5,14 13.5,16.5 10,18 C 6.5,16.5 3.5,14 3.5,10 V 4.5 Z M 7,10 L 9.2,12.2 L 13,8.4"),
            ValueTuple.Create("Configure", "Options and apps", "Pick what the playbook sets up",
                "M 3,6 H 17 M 3,14 H 17 M 7,3.5 V 8.5 M 13,11.5 V 16.5"),
            ValueTuple.Create("Install", "Applying the playbook", "The playbook is being applied",
                "M 10,3 V 13 M 6,9.5 L 10,13.5 L 14,9.5 M 4,17 H 16"),
            ValueTuple.Create("Done", "Restart to finish", "",
                "M 10,1.5 A 8.5,8.5 0 1 1 9.99,1.5 Z M 6.5,10 L 9,12.5 L 13.5,8"),
        };

        /// <summary>
        /// Opens the playbook first (the one given, else the last one used), because its
        /// wizard-theme.json decides the look the window is built with.
        /// </summary>
        public Wizard(string programDir, string themeArg, CliArgs cli, string startPath, bool oobe, int resumeStep)
        {
            _programDir = programDir;
            _themeArg = themeArg;
            Cli = cli ?? new CliArgs();
            Oobe = oobe;
            ResumeStep = resumeStep;
            _library = new Library();
            RunSys = new WindowsRunSystem();
            PrepSys = new WindowsPrepareSystem();
            CatalogFile = DefaultCatalogFile;

            // An -Oobe run takes the playbook the media put beside the program; without one the
            // wizard opens as usual.
            if (!(Oobe && StartOobe()))
            {
                if (!string.IsNullOrEmpty(startPath)) OpenPlaybook(startPath, false);
                else SelectLastPlaybook();
            }
            LoadTheme();
            try { _w = (Window)XamlReader.Parse(_theme.Fill(Markup.Window)); }
            catch (XamlParseException ex)
            {
                // A colour or size the window can't take breaks the theme, and like a theme that
                // can't be read it gives way to the shipped look.
                _loadWarnings.Add("Couldn't use the theme " + _theme.File + ": " + ex.Message);
                _theme = Theme.FromDefaults(_programDir);
                _w = (Window)XamlReader.Parse(_theme.Fill(Markup.Window));
            }
            Web = new RealWeb(_w.Dispatcher);
            Wire();
            ApplyLayout();
            RunCliSetup(startPath);
            // Only the welcome page goes without a playbook.
            ShowStep(_pb != null ? ResumeStep : 0);
        }

        /// <summary>Shows the window until it closes, and gives the exit code for the command line.</summary>
        internal int Run()
        {
            _w.ShowDialog();
            return CommandLine.ExitCode(ExitCode, _applyDone, _applyHalted);
        }

        private void LoadTheme()
        {
            _theme = Theme.Load(Theme.Candidates(_themeArg, _pb?.Root, _programDir), _programDir, _loadWarnings);
        }

        /// <summary>The named element, or null when the markup has none of that name and type.</summary>
        private T Ui<T>(string name) where T : class { return _w.FindName(name) as T; }

        private FrameworkElement El(string name) { return Ui<FrameworkElement>(name); }

        private void SetText(string name, string text) { Ui<TextBlock>(name).Text = text; }

        private void SetShown(string name, bool shown) { El(name).Visibility = shown ? Visibility.Visible : Visibility.Collapsed; }

        private static bool IsShown(UIElement e) { return e.Visibility == Visibility.Visible; }

        /// <summary>A colour of the theme by its key under "colors", such as "accent" or "textMuted".</summary>
        private Color Color(string token) { return (Color)ColorConverter.ConvertFromString(_theme.Str("colors", token)); }

        private static SolidColorBrush GetBrush(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>The colour made see-through: 0.14 keeps 14% of its own opacity.</summary>
        private static SolidColorBrush SoftBrush(Color c, double alpha)
        {
            return GetBrush(System.Windows.Media.Color.FromArgb((byte)Math.Round(c.A * alpha), c.R, c.G, c.B));
        }

        /// <summary>Shows the picture, or hides the element when there is none or it can't be read.</summary>
        private void SetImageFile(Image img, string file)
        {
            img.Source = null;
            img.Visibility = Visibility.Collapsed;
            if (string.IsNullOrEmpty(file)) return;
            try
            {
                // Loaded whole, so the file isn't held open while the wizard runs.
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(Path.GetFullPath(file));
                bmp.EndInit();
                bmp.Freeze();
                img.Source = bmp;
                img.Visibility = Visibility.Visible;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException
                || ex is FormatException || ex is ArgumentException)
            {
                _loadWarnings.Add("Couldn't show the picture " + file + ": " + ex.Message);
            }
        }

        /// <summary>The theme's logo, found beside the theme, in the playbook or beside the program.</summary>
        private string LogoFile() { return _theme.ResolveFile(_theme.Str("branding", "logo"), _pb?.Root, _programDir); }

        private string PbTitle() { return _pb == null ? "" : _pb.Title; }

        /// <summary>The title, with the playbook's Name after it when that differs, so reports tell look-alikes apart.</summary>
        private string PbIdName()
        {
            string name = _pb.ConfText("Name");
            return name.Length == 0 || string.Equals(name, PbTitle(), StringComparison.OrdinalIgnoreCase) ? PbTitle() : PbTitle() + " (" + name + ")";
        }
    }
}
