/*
 * Tests for MediaPayload, which adds extras to an unpacked install-media folder and supplies small
 * text and path helpers. The first test builds a throwaway folder with a custom answer file. It
 * runs AddExtras twice over the same folder, then once more after the answer file is broken,
 * checking the notes returned and the files left behind. The second test checks the helpers with
 * fixed inputs.
 */
using System;
using System.IO;
using PlaybookWizard.Core.Setup;
using Xunit;

namespace PlaybookWizard.Tests.Core
{
    public class MediaPayloadTests
    {
        [Fact]
        public void ExtrasKeepACustomAnswerFileAndAddSetupLinesOnce()
        {
            // A fresh GUID-named folder keeps repeated or parallel runs apart, and the finally
            // block deletes it with everything in it.
            string root = Path.Combine(Path.GetTempPath(), "pw-media-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                string answer = Path.Combine(root, "autounattend.xml");
                string mine = "<unattend xmlns=\"" + AnswerFile.Ns + "\"><settings pass=\"windowsPE\"/></unattend>";
                File.WriteAllText(answer, mine);
                // The custom answer file is kept aside as a .bak copy, the first note says so, and
                // the live file gains the copy command.
                var notes = MediaPayload.AddExtras(root, null, 2, false, 1);
                Assert.Contains("original is autounattend.xml.bak", notes[0]);
                Assert.Equal(mine, File.ReadAllText(answer + ".bak"));
                Assert.Contains(AnswerFile.CopyCommand, File.ReadAllText(answer));
                // The second run over the same folder must not add the setup lines again, so
                // IndexOf and LastIndexOf of the drivers marker agree below.
                MediaPayload.AddExtras(root, null, 2, false, 1);
                string script = File.ReadAllText(Path.Combine(root, "sources", @"$OEM$\$$\Setup\Scripts", "SetupComplete.cmd"));
                Assert.Equal(script.IndexOf(SetupScripts.DriversMarker, StringComparison.Ordinal), script.LastIndexOf(SetupScripts.DriversMarker, StringComparison.Ordinal));
                Assert.Contains(SetupScripts.WifiMarker, script);

                File.WriteAllText(answer, "<broken");
                // An answer file that can't be parsed is reported in the first note rather than
                // thrown.
                Assert.Contains("couldn't be read", MediaPayload.AddExtras(root, null, 0, false, 0)[0]);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void PrefetchStaysOnTheSystemDriveOutsideUsers()
        {
            // Only paths on the system drive and outside the users folder get a relative path; the
            // others give null.
            Assert.Equal(@"Tools\x.exe", MediaPayload.PrefetchRel(@"C:\Tools\x.exe", "C:", @"C:\Users"));
            Assert.Null(MediaPayload.PrefetchRel(@"C:\Users\me\x.exe", "C:", @"C:\Users"));
            Assert.Null(MediaPayload.PrefetchRel(@"D:\x.exe", "C:", @"C:\Users"));
            Assert.Equal(42.5, MediaPayload.MkisofsPercent("10.0% done\n 42.5% done, estimate"));
            Assert.Equal("With the playbook, 2 drivers and an answer file.", MediaPayload.Summary(2, 0, 0, true));
        }
    }
}
