using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Threading;
using PlaybookWizard.Core.Online;
using PlaybookWizard.Core.Update;

namespace PlaybookWizard.App {
    public sealed partial class Wizard {
        // Per program run, like the web list: a window rebuilt for a new theme doesn't ask again.
        private static readonly Dictionary<string, SupportInfo> _supportCache = new Dictionary<string, SupportInfo>();
        private static readonly Dictionary<string, UpdateInfo> _updateCache = new Dictionary<string, UpdateInfo>();
        // The release lookups this window is waiting on, by catalogue name.
        private readonly Dictionary<string, IWebJob> _updateJobs = new Dictionary<string, IWebJob>();

        /// <summary>The playbook list the build ships (playbooks.json inside the exe); null when it has none.</summary>
        private static readonly string BuiltInCatalog = ReadResource("playbooks.json");

        /// <summary>The per-user list that, when present, wins over the shipped one.</summary>
        internal static string DefaultCatalogFile {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PlaybookWizard", Catalog.RemoteName); }
        }

        private UpdateConfig _updateCfg;
        private bool _updateCfgRead;
        /// <summary>The update settings beside the program, read once; null means no update check and no web list.</summary>
        internal UpdateConfig UpdateCfg {
            get {
                if (!_updateCfgRead) { _updateCfg = UpdateCheck.ReadConfig(_programDir); _updateCfgRead = true; }
                return _updateCfg;
            }
        }

        private static string ReadResource(string name) {
            using (var s = typeof(Wizard).Assembly.GetManifestResourceStream(name)) {
                if (s == null) return null;
                using (var r = new StreamReader(s, System.Text.Encoding.UTF8)) return r.ReadToEnd();
            }
        }

        // A list with nothing in it would open an empty popup, so the button goes instead.
        void UpdateOnlineButton() {
            List<IDictionary<string, object>> list;
            try { list = OnlineCatalog(); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { list = new List<IDictionary<string, object>>(); }
            SetShown("BtnOnline", list.Count > 0);
        }

        /// <summary>
        /// Once per program run, after the first frame, so the window is up before the network is
        /// asked. A scripted or OOBE run is never interrupted by an offer.
        /// </summary>
        void StartUpdateCheck() {
            if (_updateChecked) return;
            _updateChecked = true;
            if (UpdateCfg == null) return;
            // The spares the last update set aside were the running program then; this run no
            // longer needs them. Only a build with update settings ever makes them.
            foreach (var left in Updates.CleanUp(_programDir)) Trace.WriteLine("Update: couldn't remove " + left);
            if (Cli.Used || Oobe || _oobeMode) return;
            Version current;
            Version.TryParse(Program.AppVersion, out current);
            // The manifest names the program by either of its names; the one on disk is what gets replaced.
            var exe = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            var check = new UpdateCheck(UpdateCfg, Web, _programDir, exe, current);
            _updateStop = new CancellationTokenSource();
            var stop = _updateStop.Token;
            check.Run(stop, delegate(bool offer) {
                if (stop.IsCancellationRequested) return;
                if (!offer) { if (check.Error != null) Trace.WriteLine("Update check: " + check.Error); return; }
                _pendingUpdate = check;
                // Offered over the welcome page only; ShowStep(0) offers it when that page comes.
                // Queued, as there, so the prompt's frame doesn't run inside the web callback.
                if (_step == 0) _w.Dispatcher.BeginInvoke(new Action(OfferUpdate));
            });
        }

        /// <summary>
        /// The update box over the welcome page. It holds the window in its own frame until the
        /// user says later, or until "now" has put the new files in place or failed to.
        /// </summary>
        void OfferUpdate() {
            var u = _pendingUpdate;
            if (u == null || _updFrame != null || _step != 0 || _w == null) return;
            SetText("UpdTitle", "LORVITOR Wizard " + u.Manifest.Version + " is available");
            SetText("UpdSize", "You have " + Program.AppVersion + ". The update is " + Updates.SizeText(u.Manifest.Bytes(u.Needed)) + ".");
            SetText("UpdNotes", u.Manifest.Notes.Length > 0 ? u.Manifest.Notes : "No notes came with this version.");
            SetText("UpdStatus", "");
            SetShown("UpdBar", false);
            Ui<Button>("BtnUpdNow").IsEnabled = true;
            Ui<Button>("BtnUpdLater").Content = "Later";
            SetShown("UpdateBox", true);
            StartAnim(El("UpdateCard"), 12);
            Ui<Button>("BtnUpdNow").Focus();
            _updChoice = null;
            _updFrame = new DispatcherFrame();
            // Closing the window cancels the update, and that ends the frame too.
            using (_updateStop.Token.Register(delegate { _updFrame.Continue = false; }))
                Dispatcher.PushFrame(_updFrame);
            _updFrame = null;
            // Asked once per run: "later" means not again until the next start.
            _pendingUpdate = null;
            SetShown("UpdateBox", false);
            if (_updateStop.IsCancellationRequested) return;
            if (_updChoice == "restart") RestartAfterUpdate();
            else if (_updChoice == "failed") ShowError("The update couldn't be put in place, so this version stays.\n\n" + u.Error);
        }

        void UpdChoose(string choice) {
            var u = _pendingUpdate;
            if (_updFrame == null || u == null || _updDownloading) return;
            _updChoice = choice;
            if (choice != "now") { _updFrame.Continue = false; return; }
            _updDownloading = true;
            Ui<Button>("BtnUpdNow").IsEnabled = false;
            Ui<Button>("BtnUpdLater").Content = "Cancel";
            var bar = Ui<ProgressBar>("UpdBar");
            bar.Value = 0;
            SetShown("UpdBar", true);
            SetText("UpdStatus", "Downloading...");
            var stop = _updateStop.Token;
            u.Install(stop, delegate(int pct) {
                bar.Value = pct;
                SetText("UpdStatus", "Downloading... " + pct + "%");
            }, delegate(string error) {
                _updDownloading = false;
                _updChoice = error == null ? "restart" : "failed";
                if (_updFrame != null) _updFrame.Continue = false;
            });
        }

        // Escape and the second button: "later" before the download, a cancel during it.
        void UpdLaterOrCancel() {
            if (!_updDownloading) { UpdChoose("later"); return; }
            SetText("UpdStatus", "Stopping...");
            _updateStop.Cancel();
        }

        // The new files are in place under the running program's name, so starting that name
        // starts the new version with the same arguments.
        void RestartAfterUpdate() {
            if (NoRestartForTest) return;
            var exe = Assembly.GetEntryAssembly().Location;
            var args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\""));
            try { Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false })?.Dispose(); }
            catch (Win32Exception ex) {
                ShowError("The update is in place, but the wizard couldn't start again. Start it again yourself.\n\n" + ex.Message);
                return;
            }
            _w.Close();
        }
    }
}
