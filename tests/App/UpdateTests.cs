/*
 * Tests self-update: UpdateCheck reads a signed manifest from a file-URI update folder, offers a
 * newer version, and lists the files whose content differs. Install then swaps those files in, or
 * puts the old ones back on failure. The constructor lays out a 1.0 program folder and the new
 * files, and Publish writes the manifest and its signature and builds the check. A single static
 * RSA key signs every manifest, and its public half goes into the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using PlaybookWizard.App;
using PlaybookWizard.Core.Update;
using Xunit;

namespace PlaybookWizard.Tests.App
{
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// The running exe's name; the manifest's PlaybookWizard.exe entry is expected to replace
        /// it.
        /// </summary>
        const string Exe = "LORVITOR Wizard.exe";
        readonly string _root = Path.Combine(Path.GetTempPath(), "pw-selfupdate-" + Guid.NewGuid().ToString("N"));
        // One key for the class: making a 2048-bit key takes seconds under Mono.
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        /// <summary>
        /// Program folder holding the old 1.0 files.
        /// </summary>
        string Prog { get { return Path.Combine(_root, "prog"); } }
        /// <summary>
        /// Update files that the manifest's file URLs point at.
        /// </summary>
        string Files { get { return Path.Combine(_root, "upd", "files"); } }

        public UpdateTests()
        {
            Directory.CreateDirectory(Prog);
            Directory.CreateDirectory(Files);
            File.WriteAllText(Path.Combine(Prog, Exe), "old exe");
            File.WriteAllText(Path.Combine(Prog, "a.dll"), "old a");
            File.WriteAllText(Path.Combine(Files, "PlaybookWizard.exe"), "new exe");
            File.WriteAllText(Path.Combine(Files, "a.dll"), "new a");
            // Only listed by the swap case.
            File.WriteAllText(Path.Combine(Files, "b.dll"), "new b");
        }

        public void Dispose() { Directory.Delete(_root, true); }

        string Entry(string name)
        {
            string f = Path.Combine(Files, name);
            // Returns one manifest entry with a leading comma, holding the file's current hash and
            // size, so changing the file afterwards breaks its hash.
            return ",{\"path\":\"" + name + "\",\"url\":\"files/" + name + "\",\"sha256\":\"" + Updates.Sha256File(f) + "\",\"size\":" + new FileInfo(f).Length + "}";
        }

        // Publishes a signed manifest of version 2.0 in the update folder; the program is 1.0.
        UpdateCheck Publish(string more = "", byte[] signOver = null)
        {
            // Substring(1) drops the first entry's leading comma.
            string json = "{\"app\":\"PlaybookWizard\",\"version\":\"2.0\",\"notes\":\"Faster.\",\"files\":[" + (Entry("a.dll") + Entry("PlaybookWizard.exe") + more).Substring(1) + "]}";
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            string upd = Path.Combine(_root, "upd");
            File.WriteAllBytes(Path.Combine(upd, Updates.ManifestName), bytes);
            // The signature covers signOver when given, otherwise the manifest bytes, and is
            // stored as Base64.
            File.WriteAllText(Path.Combine(upd, Updates.SignatureName), Convert.ToBase64String(Key.SignData(signOver ?? bytes, "SHA256")));
            // The settings point at the update folder and carry the public key only, without
            // private parts.
            string settings = new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "url", new Uri(upd).AbsoluteUri }, { "publicKey", Key.ToXmlString(false) } });
            // The program is version 1.0, so the manifest's 2.0 counts as newer.
            return new UpdateCheck(UpdateConfig.FromJson(settings, true), null, Prog, Exe, new Version(1, 0));
        }

        static bool Run(UpdateCheck check)
        {
            bool offered = false;
            // The callback receives whether an update was offered.
            check.Run(CancellationToken.None, o => offered = o);
            return offered;
        }

        [Fact]
        public void ASignedNewerVersionIsOfferedAndSwappedIn()
        {
            UpdateCheck check = Publish();
            Assert.True(Run(check));
            Assert.Equal("Faster.", check.Manifest.Notes);
            // Listed in manifest order, with the exe entry under the program's own name; unchanged
            // files would not appear.
            Assert.Equal(new[] { "a.dll", Exe }, check.Needed.ConvertAll(f => f.Path));
            string error = "never finished";
            // Install reports through the callback, and null there means success; the starting
            // text shows whether the callback ran at all.
            check.Install(CancellationToken.None, null, e => error = e);
            Assert.Null(error);
            Assert.Equal("new exe", File.ReadAllText(Path.Combine(Prog, Exe)));
            Assert.Equal("new a", File.ReadAllText(Path.Combine(Prog, "a.dll")));
            // Once the files are in place the same version has nothing left to offer.
            Assert.False(Run(Publish()));
        }

        [Theory]
        [InlineData("signature")]
        [InlineData("hash")]
        [InlineData("swap")]
        public void AFailedUpdateLeavesTheOldFiles(string fault)
        {
            // b.dll can't be put in place over a folder of that name, so the swap undoes a.dll and the exe.
            if (fault == "swap") Directory.CreateDirectory(Path.Combine(Prog, "b.dll"));
            // The signature fault signs a single byte instead of the manifest, so verification
            // fails.
            UpdateCheck check = Publish(fault == "swap" ? Entry("b.dll") : "", fault == "signature" ? new byte[] { 1 } : null);
            // Changes a.dll after its hash was listed, so the downloaded file fails its SHA-256
            // check.
            if (fault == "hash") File.WriteAllText(Path.Combine(Files, "a.dll"), "NEW a");
            bool offered = Run(check);
            // A bad signature stops the check before anything is offered.
            Assert.Equal(fault != "signature", offered);
            if (offered)
            {
                string error = null;
                check.Install(CancellationToken.None, null, e => error = e);
                Assert.NotNull(error);
            }
            // check.Error names the step that failed.
            Assert.Contains(fault == "signature" ? "signature" : fault == "hash" ? "SHA-256" : "put in place", check.Error);
            Assert.Equal("old exe", File.ReadAllText(Path.Combine(Prog, Exe)));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(Prog, "a.dll")));
            // The staging folder is gone in every case.
            Assert.False(Directory.Exists(Updates.StageDir(Prog)));
        }
    }
}
