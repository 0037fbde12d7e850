namespace PlaybookWizard.App;

using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Threading;

// The network seam: everything that would normally go through
// System.Net.WebClient goes through IWebFetch.
// The CALLBACK contract on both sides matters:
//   • Every `done` / `progress` delegate runs on the dispatcher thread, never
//     on a pool thread, and FakeWeb must do the same.
//   • A cancelled string fetch completes with a null result and an
//     OperationCanceledException; a cancelled file fetch reports cancelled == true.
//
// ONE client per download, never shared: WebClient rejects a second
// concurrent request on the same instance.

/// <summary>
/// WebClient-backed IWebFetch.
/// </summary>
internal sealed class RealWeb : IWebFetch {
    private readonly Dispatcher _d;
    public RealWeb(Dispatcher d) { _d = d; }

    /// <summary>
    /// When already on the dispatcher thread the callback runs inline; otherwise it is queued.
    /// </summary>
    private void OnUi(Action a) {
        if ( _d.CheckAccess() ) a();
        else _d.BeginInvoke(a);
    }

    private static WebClient NewClient() => new WebClient {
        // GitHub rejects requests without a User-Agent.
        Headers = { [HttpRequestHeader.UserAgent] = "curl/7.55.1" },
    };

    // UTF-8 only when the caller asks for it; otherwise WebClient's default encoding.
    public IWebJob GetString(string url, bool utf8, Action<string, Exception> done) {
        var c = NewClient();
        if ( utf8 ) c.Encoding = Encoding.UTF8;
        c.DownloadStringCompleted += (s, e) => {
            // The client serves only this one request, so it is disposed once that request
            // completes.
            c.Dispose();
            // Values are copied out of the event args before posting, so the dispatcher callback
            // never reads them.
            var cancelled = e.Cancelled; var err = e.Error;
            // Reading e.Result when the fetch failed or was cancelled throws, so it is read only
            // on success.
            var result = (err == null && !cancelled) ? e.Result : null;
            OnUi(() => {
                if ( cancelled ) done(null, new OperationCanceledException());
                else done(result, err);
            });
        };
        c.DownloadStringAsync(new Uri(url));
        return new WebClientJob(c);
    }

    public IWebJob GetFile(string url, string file, Action<int> progress, Action<Exception, bool> done) {
        var c = NewClient();
        c.DownloadProgressChanged += (s, e) => {
            var pct = e.ProgressPercentage;
            OnUi(() => progress(pct));
        };
        c.DownloadFileCompleted += (s, e) => {
            c.Dispose();
            var err = e.Error; var cancelled = e.Cancelled;
            OnUi(() => done(err, cancelled));
        };
        c.DownloadFileAsync(new Uri(url), file);
        return new WebClientJob(c);
    }

    // --- A deliberate raw HttpWebRequest, NOT the WebClient stack.
    //     Capped at 1 MiB. ---
    public string GetSmallText(string url) {
        var req = (HttpWebRequest)WebRequest.Create(url);
        // 15000 ms is 15 seconds, for getting the response and for each read.
        req.Timeout = 15000;
        req.ReadWriteTimeout = 15000;
        req.UserAgent = "PlaybookWizard";
        using ( var resp = req.GetResponse() )
        using ( var sr = new StreamReader(resp.GetResponseStream()) ) {
            // At most 1,048,576 chars are read; any longer response is cut off at that length.
            var b = new char[1048576];
            int n = sr.ReadBlock(b, 0, b.Length);
            return new string(b, 0, n);
        }
    }
}

/// <summary>
/// Local, hermetic IWebFetch backed by a directory.
/// Maps a release-list URL and one file URL prefix onto the directory and fails
/// everything else as a 404 WebException; always completes asynchronously via the
/// dispatcher; returns a job whose Cancel is a no-op.
/// </summary>
internal sealed class FakeWeb : IWebFetch {
    private readonly string _dir;
    private readonly Dispatcher _d;
    public FakeWeb(string dir, Dispatcher d) { _dir = dir; _d = d; }

    private static WebException NotFound() => new WebException(
        "The remote server returned an error: (404) Not Found.",
        null, WebExceptionStatus.ProtocolError, null);

    // The url map. Anything else is a 404.
    public static string Map(string dir, string url) {
        // Matches any host ending in "/releases".
        if ( url.EndsWith("/releases", StringComparison.OrdinalIgnoreCase) )
            return Path.Combine(dir, "releases.json");
        const string files = "https://fake.test/files/";
        if ( url.StartsWith(files, StringComparison.OrdinalIgnoreCase) )
            return Path.Combine(dir, url.Substring(files.Length));
        return null;
    }

    private string Read(string url) {
        var f = Map(_dir, url);
        if ( f == null || !File.Exists(f) ) throw NotFound();
        return File.ReadAllText(f, Encoding.UTF8);
    }

    public IWebJob GetString(string url, bool utf8, Action<string, Exception> done) {
        string r = null; Exception err = null;
        // Only the 404 reaches done; other read failures throw to the caller synchronously. The
        // utf8 flag is ignored because files are always read as UTF-8.
        try { r = Read(url); } catch ( WebException e ) { err = e; }
        // Always queued, even from the dispatcher thread, so done never runs before GetString
        // returns.
        _d.BeginInvoke(new Action(() => done(r, err)));
        return new NoJob();
    }

    public IWebJob GetFile(string url, string file, Action<int> progress, Action<Exception, bool> done) {
        Exception err = null;
        var src = Map(_dir, url);
        if ( src == null || !File.Exists(src) ) err = NotFound();
        else File.Copy(src, file, true);
        // No progress reports on the fake wire.
        _d.BeginInvoke(new Action(() => done(err, false)));
        return new NoJob();
    }

    public string GetSmallText(string url) => Read(url);

    private sealed class NoJob : IWebJob { public void Cancel() { } }
}
