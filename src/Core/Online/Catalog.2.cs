using PlaybookWizard.Core.Ui;

namespace PlaybookWizard.Core.Online
{
    /// <summary>
    /// Where a playbook can be downloaded from.
    /// </summary>
    public sealed class GitInfo
    {
        /// <summary>
        /// Every string field starts empty rather than null.
        /// </summary>
        public string Api = "", Assets = "", UrlKey = "", Host = "", Repo = "";
    }

    /// <summary>A chosen release asset and where it comes from.</summary>
    public sealed class ApbxPick
    {
        public object Release;
        public object Asset;
        public string Url = "", Tag = "", TagText = "";
    }

    /// <summary>A published checksum.</summary>
    public sealed class HashSource
    {
        public string Hash = "", Url = "";
    }

    /// <summary>The download's content hash, when it could be checked at all.</summary>
    public sealed class HashCheck
    {
        /// <summary>
        /// Both flags start false until set.
        /// </summary>
        public bool Ok, Checked;
        public string Error = "";
    }
}
