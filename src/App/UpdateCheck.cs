using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using PlaybookWizard.Core.Update;

namespace PlaybookWizard.App {
    /// <summary>
    /// One self-update: the signed manifest fetched and judged, then the files it needs put in
    /// place. No window is involved, so a test can drive it over a file: update folder. The rules
    /// themselves are Updates'; this only runs them in order.
    /// </summary>
    internal sealed class UpdateCheck {
        // Beside the program. Without it this build doesn't update itself.
        public const string SettingsName = "update.json";

        private readonly UpdateConfig _cfg;
        private readonly IWebFetch _web;
        private readonly string _programDir, _exeName;
        private readonly Version _current;

        public UpdateManifest Manifest { get; private set; }
        public List<UpdateFile> Needed { get; private set; }
        // Why nothing is offered or put in place; null when nothing went wrong.
        public string Error { get; private set; }

        public UpdateCheck(UpdateConfig cfg, IWebFetch web, string programDir, string exeName, Version current) {
            _cfg = cfg; _web = web; _programDir = programDir; _exeName = exeName; _current = current;
        }

        // The program only takes https update folders; file: ones are for tests.
        public static UpdateConfig ReadConfig(string programDir) {
            var file = Path.Combine(programDir, SettingsName);
            if (!File.Exists(file)) return null;
            try { return UpdateConfig.FromJson(File.ReadAllText(file), false); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Fetches manifest.json and its signature; done(true) when a newer signed version needs
        /// files in the program folder. Everything else, failures included, is done(false).
        /// </summary>
        public void Run(CancellationToken stop, Action<bool> done) {
            var tmp = Path.Combine(Path.GetTempPath(), "pbw-manifest-" + Guid.NewGuid().ToString("N"));
            Get(Updates.FreshUrl(_cfg, Updates.ManifestName, DateTime.Now), tmp, stop, null, delegate(Exception err) {
                byte[] manifest;
                err = Take(tmp, err, Updates.ManifestName, out manifest);
                if (err != null) { Error = "Couldn't fetch the update list: " + err.Message; done(false); return; }
                Get(Updates.FreshUrl(_cfg, Updates.SignatureName, DateTime.Now), tmp, stop, null, delegate(Exception err2) {
                    byte[] sig;
                    err2 = Take(tmp, err2, Updates.SignatureName, out sig);
                    if (err2 != null) { Error = "Couldn't fetch the update list's signature: " + err2.Message; done(false); return; }
                    done(Judge(manifest, Encoding.ASCII.GetString(sig)));
                });
            });
        }

        // The signature covers the bytes as they came, so they are checked before any parsing.
        private bool Judge(byte[] manifest, string signature) {
            if (!Updates.VerifySignature(manifest, signature, _cfg.PublicKey)) { Error = "The update list's signature doesn't match the wizard's key."; return false; }
            try {
                var m = Updates.Parse(Encoding.UTF8.GetString(manifest).TrimStart('\uFEFF'));
                if (!Updates.IsNewer(m, _current)) return false;
                Updates.MapProgramFile(m, _exeName);
                var need = Updates.Needed(m, _programDir);
                // A newer version whose files are all here already (an earlier update that could
                // not restart) has nothing to download.
                if (need.Count == 0) return false;
                Manifest = m; Needed = need;
                return true;
            }
            catch (Exception e) when (e is FormatException || e is IOException || e is UnauthorizedAccessException) { Error = e.Message; return false; }
        }

        /// <summary>
        /// Downloads the needed files into the stage, checks each against the manifest, then swaps
        /// them in. done(null) once they are in place; otherwise the old files stay and done gets
        /// the reason (a cancel, too: the caller tells it apart by its token).
        /// </summary>
        public void Install(CancellationToken stop, Action<int> progress, Action<string> done) {
            var stage = Updates.StageDir(_programDir);
            try {
                // Whatever an earlier try left in the stage was never checked against this manifest.
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Finish(e.Message, done); return; }
            Next(0, 0, stop, progress, done);
        }

        private void Next(int i, long bytesDone, CancellationToken stop, Action<int> progress, Action<string> done) {
            if (i == Needed.Count) {
                try { Updates.Swap(_programDir, Needed); }
                catch (IOException e) { Finish(e.Message, done); return; }
                done(null);
                return;
            }
            var f = Needed[i];
            var file = Updates.Staged(_programDir, f);
            long total = Math.Max(1, Manifest.Bytes(Needed));
            try { Directory.CreateDirectory(Path.GetDirectoryName(file)); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Finish(e.Message, done); return; }
            Get(Updates.FileUrl(_cfg, f), file, stop, delegate(int pct) {
                if (progress != null) progress((int)((bytesDone + f.Size * pct / 100) * 100 / total));
            }, delegate(Exception err) {
                if (err != null) { Finish("Couldn't download " + f.Path + ": " + err.Message, done); return; }
                var bad = Updates.CheckDownload(file, f);
                if (bad.Length > 0) { Finish(bad, done); return; }
                Next(i + 1, bytesDone + f.Size, stop, progress, done);
            });
        }

        // A failed update leaves no half-downloaded stage behind.
        private void Finish(string error, Action<string> done) {
            Error = error;
            try { Directory.Delete(Updates.StageDir(_programDir), true); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            done(error);
        }

        // A file: folder is read straight from disk (no dispatcher needed); anything else goes
        // through the web seam, whose file fetch keeps the bytes exactly as served.
        private void Get(string url, string file, CancellationToken stop, Action<int> progress, Action<Exception> done) {
            if (stop.IsCancellationRequested) { done(new OperationCanceledException()); return; }
            var u = new Uri(url);
            if (u.IsFile) {
                Exception err = null;
                try { File.Copy(u.LocalPath, file, true); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { err = e; }
                done(err);
                return;
            }
            var reg = default(CancellationTokenRegistration);
            var job = _web.GetFile(url, file, delegate(int pct) { if (progress != null) progress(pct); }, delegate(Exception err, bool cancelled) {
                reg.Dispose();
                done(cancelled ? new OperationCanceledException() : err);
            });
            reg = stop.Register(job.Cancel);
        }

        // The fetched file's bytes, unless the fetch failed; the temporary file goes either way.
        private static Exception Take(string file, Exception err, string what, out byte[] bytes) {
            bytes = null;
            try {
                if (err != null) return err;
                // A response bigger than this is not a manifest (nor its signature).
                if (new FileInfo(file).Length > Updates.MaxManifestBytes) return new InvalidDataException(what + " is too big");
                bytes = File.ReadAllBytes(file);
                return null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return e; }
            finally {
                try { File.Delete(file); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            }
        }
    }
}
