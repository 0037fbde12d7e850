/*
 * Tests the online path against FakeWeb, which answers requests from fixture files under
 * data/online. The first test follows a release pick from the listed releases, copies its asset,
 * and confirms it against the release's checksum file, first intact and then with one byte added.
 * The second test covers the source note kept beside a direct download, and when Catalog.CanReuse
 * lets the file be used again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PlaybookWizard.App;
using PlaybookWizard.Core.Online;
using PlaybookWizard.Core.Update;
using Xunit;

namespace PlaybookWizard.Tests.App
{
    public class OnlineTests
    {
        /// <summary>
        /// Fixture files copied beside the test assembly.
        /// </summary>
        static readonly string Dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "online");

        // The path StartOnlineDownload takes: release list, the .apbx of the first stable release,
        // the download, then its SHA-256 against the release's checksum file.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReleaseDownloadIsCheckedAgainstItsChecksumFile(bool damaged)
        {
            // Map gives null for a host the fake does not serve, so only its own addresses resolve
            // to fixture files.
            Assert.Null(FakeWeb.Map(Dir, "https://elsewhere.test/Demo-v1.apbx"));
            var web = new FakeWeb(Dir, null);
            var git = Releases.Git("https://github.com/demo/Demo.git");
            // Git derives the API address from the repository URL, List parses the release JSON,
            // and SelectApbx picks the release and its .apbx asset.
            var pick = Releases.SelectApbx(Releases.List(web.GetSmallText(git.Api)), git);
            Assert.Equal("v1", pick.Tag);   // the pre-release listed first comes last
            // A unique name for each run, so the two theory cases never share a file.
            string part = Path.Combine(Path.GetTempPath(), "pw-online-" + Guid.NewGuid().ToString("N") + ".part");
            try
            {
                // The asset is copied from the fixture folder into the .part path, where a
                // download would land.
                File.Copy(FakeWeb.Map(Dir, pick.Url), part);
                // One added byte changes the file's SHA-256, so the confirmation must fail.
                if (damaged) File.AppendAllText(part, "!");
                // AssetHashSource finds where the asset's checksum is published, and Confirm
                // fetches that text through GetSmallText and compares it with the file's hash.
                var hs = Releases.AssetHashSource(pick.Release, pick.Asset, git);
                HashCheck check = Releases.Confirm(part, hs, Releases.Str(pick.Asset, "name"), "Demo", web.GetSmallText);
                // Checked is true because a checksum was found and compared; Ok carries the
                // result.
                Assert.True(check.Checked);
                Assert.Equal(!damaged, check.Ok);
                if (damaged) Assert.Contains("doesn't match", check.Error);
                // A checksum file that isn't there (a 404 on the fake wire) checks nothing and blocks nothing.
                check = Releases.Confirm(part, new HashSource { Url = "https://fake.test/files/none.sha256" }, "Demo-v1.apbx", "Demo", web.GetSmallText);
                Assert.True(check.Ok && !check.Checked);
            }
            finally { File.Delete(part); }
        }

        [Fact]
        public void DirectDownloadIsReusedOnlyWhileItsSourceNoteFits()
        {
            string file = Path.Combine(Path.GetTempPath(), "pw-online-" + Guid.NewGuid().ToString("N") + ".apbx");
            const string url = "https://fake.test/files/Demo.apbx";
            try
            {
                File.WriteAllText(file, "v2");
                string sha = Updates.Sha256File(file);
                // The listed hash is upper-cased, so the match in CanReuse has to ignore case.
                var entry = new Dictionary<string, object> { { "name", "Demo" }, { "url", url }, { "version", "2" }, { "sha256", sha.ToUpperInvariant() } };
                // The note records the address, the hash and the version "2", as it is written
                // after a download.
                File.WriteAllText(file + Catalog.SourceSuffix, Catalog.SourceText(url, sha, "2"));
                string note = File.ReadAllText(file + Catalog.SourceSuffix);
                Assert.True(Catalog.CanReuse(entry, note, Updates.Sha256File(file)));
                // Without a note nothing is reused, even when the hash fits.
                Assert.False(Catalog.CanReuse(entry, null, sha));
                entry["version"] = "3";
                // A newer listed version rules out the file on disk.
                Assert.False(Catalog.CanReuse(entry, note, sha));
                entry["version"] = "2";
                File.WriteAllText(file, "v2, changed");
                // Changed content gives a new hash that no longer matches the listed one.
                Assert.False(Catalog.CanReuse(entry, note, Updates.Sha256File(file)));
                // Without a listed hash, the same address and version are enough.
                entry.Remove("sha256");
                Assert.True(Catalog.CanReuse(entry, note, Updates.Sha256File(file)));
            }
            finally { File.Delete(file); File.Delete(file + Catalog.SourceSuffix); }
        }
    }
}
