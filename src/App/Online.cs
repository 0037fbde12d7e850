using System;
using System.Collections.Generic;
using System.Net;
using PlaybookWizard.Core.Online;

namespace PlaybookWizard.App {
    /// <summary>
    /// The network seam (RealWeb, FakeWeb). RealWeb.cs states the callback contract: done and
    /// progress run on the dispatcher thread.
    /// </summary>
    internal interface IWebFetch {
        IWebJob GetString(string url, bool utf8, Action<string, Exception> done);
        IWebJob GetFile(string url, string file, Action<int> progress, Action<Exception, bool> done);
        // Blocking, capped at 1 MiB: a checksum file read while the download is checked.
        string GetSmallText(string url);
    }

    /// <summary>A request still on the wire; Cancel makes it complete as cancelled.</summary>
    internal interface IWebJob {
        void Cancel();
    }

    internal sealed class WebClientJob : IWebJob {
        private readonly WebClient _c;
        public WebClientJob(WebClient c) { _c = c; }
        // Safe after completion too: the client then has no request left to stop.
        public void Cancel() { _c.CancelAsync(); }
    }

    /// <summary>
    /// The one online download in progress (_online), from the release lookup to the checked file.
    /// </summary>
    internal sealed class OnlineState {
        public string Name = "";
        public GitInfo Git;
        public string File, Part;       // the final .apbx, and the .part it downloads to
        public HashSource HashSrc;      // null: nothing to check the download against
        public string AssetName = "";
    }

    /// <summary>
    /// Whether a catalogue entry's playbook supports this PC's Windows: "yes", "no", "checking",
    /// "offline" or "unknown", with the builds it lists.
    /// </summary>
    internal sealed class SupportInfo {
        public string State = "unknown";
        public List<string> Builds = new List<string>();
    }

    /// <summary>The latest release of a catalogue entry, or why it couldn't be found.</summary>
    internal sealed class UpdateInfo {
        public string Latest, Tag, Error;   // Latest as the release shows it, Tag as file names keep it
    }
}
