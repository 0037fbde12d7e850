/*
 * These tests drive the Updates API end to end. They build manifest JSON by string concatenation
 * and check that RSA signature verification depends on the exact bytes. They also check that Parse
 * rejects bad manifests and bad single entries. The last test runs Needed, staging, CheckDownload,
 * Swap and CleanUp against a throwaway temp folder. Entry defaults to a 64-character hash and size
 * 1, so each test changes only the field it is about.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PlaybookWizard.Core.Update;
using Xunit;

namespace PlaybookWizard.Tests.Core
{
    public class UpdateRulesTests
    {
        static string Manifest(string files) =>
            "{\"app\":\"PlaybookWizard\",\"version\":\"1.2.0\",\"files\":[" + files + "]}";
        static string Entry(string path, string sha = null, long size = 1) =>
            "{\"path\":\"" + path + "\",\"url\":\"f/a.bin\",\"sha256\":\"" + (sha ?? new string('a', 64)) + "\",\"size\":" + size + "}";

        [Fact]
        public void SignatureCoversTheExactBytesAndNeedsABigEnoughKey()
        {
            byte[] data = Encoding.UTF8.GetBytes(Manifest(Entry("a.dll")));
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // Signed the way a release tool would, outside Updates.
                string sig = Convert.ToBase64String(rsa.SignData(data, "SHA256"));
                string pub = rsa.ToXmlString(false);
                Assert.True(Updates.VerifySignature(data, sig, pub));
                // Sign takes the private-key XML, and its output must verify with the public key
                // alone, so both signing paths are covered.
                Assert.True(Updates.VerifySignature(data, Updates.Sign(data, rsa.ToXmlString(true)), pub));
                // Flipping one bit near the end of the bytes must break the earlier signature.
                data[data.Length - 2] ^= 1;
                Assert.False(Updates.VerifySignature(data, sig, pub));
                // A malformed signature string yields false rather than an exception.
                Assert.False(Updates.VerifySignature(data, "not base64!", pub));
            }
            using (var small = new RSACryptoServiceProvider(1024))
            {
                byte[] d = { 1, 2, 3 };
                // A correct signature from a 1024-bit key is still rejected, so VerifySignature
                // demands a larger key.
                Assert.False(Updates.VerifySignature(d, Convert.ToBase64String(small.SignData(d, "SHA256")), small.ToXmlString(false)));
            }
        }

        /// <summary>
        /// The three inputs are a wrong app name, an empty files array and a top-level array
        /// instead of an object.
        /// </summary>
        [Theory]
        [InlineData("{\"app\":\"Other\",\"version\":\"1.0\",\"files\":[{}]}")]
        [InlineData("{\"app\":\"PlaybookWizard\",\"version\":\"1.0\",\"files\":[]}")]
        [InlineData("[1]")]
        public void ParseRefusesAManifestAsAWhole(string json)
        {
            Assert.Throws<FormatException>(() => Updates.Parse(json));
        }

        /// <summary>
        /// The paths are parent traversal, a drive-rooted path, a name ending in .pbw-old and a
        /// path under .pbw-update, and all are refused.
        /// </summary>
        [Theory]
        [InlineData("../x.dll")]
        [InlineData("C:/x.dll")]
        [InlineData("x.dll.pbw-old")]
        [InlineData(".pbw-update/x.dll")]
        public void ParseRefusesPathsOutsideTheProgram(string path)
        {
            Assert.Throws<FormatException>(() => Updates.Parse(Manifest(Entry(path))));
        }

        [Fact]
        public void ParseRefusesADuplicateOrBadHash()
        {
            // "A.dll" and "a.dll" count as duplicates, so path comparison ignores case, and "xyz"
            // is refused as a hash.
            Assert.Throws<FormatException>(() => Updates.Parse(Manifest(Entry("A.dll") + "," + Entry("a.dll"))));
            Assert.Throws<FormatException>(() => Updates.Parse(Manifest(Entry("a.dll", "xyz"))));
            var m = Updates.Parse(Manifest(Entry("sub/b.dll")));
            // Forward slashes come back as backslashes.
            Assert.Equal("sub\\b.dll", m.Files[0].Path);
            Assert.True(Updates.IsNewer(m, new Version(1, 1, 9)));
            Assert.False(Updates.IsNewer(m, new Version(1, 2, 0, 0)));
        }

        [Fact]
        public void NeededSkipsMatchingAndKeptFilesAndSwapRollsBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pbw-upd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "same.txt"), "same");
                File.WriteAllText(Path.Combine(dir, "old.txt"), "old");
                File.WriteAllText(Path.Combine(dir, "keep.txt"), "mine");
                string sha = Updates.Sha256File(Path.Combine(dir, "same.txt"));
                // Every entry uses the hash of "same" with size 4, and keep.txt gets "keep":true
                // by stripping its closing brace and appending the flag.
                var m = Updates.Parse(Manifest(Entry("same.txt", sha, 4) + "," + Entry("old.txt", sha, 4) + ","
                    + Entry("keep.txt", sha, 4).TrimEnd('}') + ",\"keep\":true}," + Entry("new.txt", sha, 4)));
                List<UpdateFile> need = Updates.Needed(m, dir);
                // same.txt already matches and keep.txt is kept, so only old.txt (content differs)
                // and new.txt (absent) remain, in manifest order.
                Assert.Equal(new[] { "old.txt", "new.txt" }, need.ConvertAll(f => f.Path));

                // Only old.txt is staged, so putting new.txt in place fails and old.txt comes back.
                Directory.CreateDirectory(Updates.StageDir(dir));
                File.WriteAllText(Updates.Staged(dir, need[0]), "same");
                // An empty string means the staged file passed its check.
                Assert.Equal("", Updates.CheckDownload(Updates.Staged(dir, need[0]), need[0]));
                Assert.Contains("not downloaded", Updates.CheckDownload(Updates.Staged(dir, need[1]), need[1]));
                Assert.Throws<IOException>(() => Updates.Swap(dir, need));
                Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "old.txt")));
                Assert.False(File.Exists(Path.Combine(dir, "new.txt")));

                File.WriteAllText(Updates.Staged(dir, need[1]), "same");
                Updates.Swap(dir, need);
                Assert.Equal("same", File.ReadAllText(Path.Combine(dir, "old.txt")));
                // The replaced file stays beside the new one under OldSuffix until CleanUp runs.
                Assert.True(File.Exists(Path.Combine(dir, "old.txt" + Updates.OldSuffix)));
                // CleanUp returns the problems it met, so an empty result means the backup and
                // staging folder were both removed.
                Assert.Empty(Updates.CleanUp(dir));
                Assert.False(File.Exists(Path.Combine(dir, "old.txt" + Updates.OldSuffix)));
                Assert.False(Directory.Exists(Updates.StageDir(dir)));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
