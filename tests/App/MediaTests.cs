/*
 * Tests the bundle unpacking and the folder and download helpers the media steps use. Each test
 * instance gets its own temporary folder: the constructor creates it, Touch writes small files
 * under it with their parent folders, and Dispose deletes it. Before deleting, Dispose resets
 * every entry's attributes, because one test makes a file read-only and a recursive delete would
 * fail on it.
 */
using System;
using System.IO;
using PlaybookWizard.App;
using PlaybookWizard.Core.Setup;
using PlaybookWizard.Core.Ui;
using Xunit;

namespace PlaybookWizard.Tests.App
{
    public class MediaTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "pw-media-" + Guid.NewGuid().ToString("N"));

        public MediaTests() { Directory.CreateDirectory(_dir); }

        public void Dispose()
        {
            // Needed when FileWorkOnAFolder fails before ClearReadOnly runs, which would leave
            // b.txt read-only and make the recursive delete throw.
            foreach (string p in Directory.GetFileSystemEntries(_dir, "*", SearchOption.AllDirectories)) File.SetAttributes(p, FileAttributes.Normal);
            Directory.Delete(_dir, true);
        }

        string Touch(string rel, string text = "x")
        {
            string p = Path.Combine(_dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return p;
        }

        [Fact]
        public void UnpackWritesTheBundleAndCleansOlderLayouts()
        {
            string programData = Path.Combine(_dir, "pd"), programDir = Path.Combine(_dir, "app");
            // A bundle folder of an older version, 0.9, which Unpack is expected to remove.
            Touch("pd/LORVITORWizard/bundle/0.9/tools/old.exe");
            // The old layout beside the program, with a file of the person's own in its tools folder.
            foreach (string rel in new[] { Bundle.OldMarker, "THIRD-PARTY-NOTICES.txt", "tools/mkisofs.exe", "tools/ame-assassin/Unlocker.dll", "tools/mine.txt", Bundle.OldExeName })
                Touch("app/" + rel);

            // The last argument is the old exe inside the program folder, the one the old layout
            // used.
            BundleFiles.Unpack(typeof(BundleFiles).Assembly, programDir, programData, "1.0", Path.Combine(programDir, Bundle.OldExeName));

            string notices = File.ReadAllText(Path.Combine(Bundle.Folder(programData, "1.0"), "THIRD-PARTY-NOTICES.txt"));
            Assert.Equal(BundleFiles.Notices(programDir), notices);
            // The notices text parses into sections, and the first one names the MIT licence.
            Assert.Equal("MIT", Notices.Parse(notices).Sections[0].License);
            Assert.False(Directory.Exists(Bundle.Folder(programData, "0.9")));
            // The marker, the notices and the old exe are all gone from the program folder, and
            // the file named Bundle.ExeName is the only file left in it.
            Assert.Equal(new[] { Path.Combine(programDir, Bundle.ExeName) }, Directory.GetFiles(programDir));
            // The bundled tools, including the nested ame-assassin folder, are removed from tools,
            // while the person's own mine.txt is kept.
            Assert.Equal(new[] { Path.Combine(programDir, "tools", "mine.txt") }, Directory.GetFileSystemEntries(Path.Combine(programDir, "tools")));

            // This build carries no tools folder, which ToolsDir reports instead of a path that works.
            string why = null;
            // The "none" folder does not exist, so ToolsDir hands its reason to the callback
            // instead of returning a usable path.
            BundleFiles.ToolsDir(Path.Combine(_dir, "none"), m => why = m);
            Assert.Contains("no bundled tools", why);
        }

        [Fact]
        public void FileWorkOnAFolder()
        {
            string src = Touch("src/a.txt", "12345");
            File.SetAttributes(Touch("stage/sub/b.txt", "123"), FileAttributes.ReadOnly);
            Touch("stage/c.txt", "1");
            // FolderSize adds up file lengths through subfolders: 3 bytes in sub/b.txt plus 1 byte
            // in c.txt gives 4.
            Assert.Equal(4, MediaSys.FolderSize(Path.Combine(_dir, "stage")));
            // A folder that does not exist counts as 0 rather than throwing.
            Assert.Equal(0, MediaSys.FolderSize(Path.Combine(_dir, "missing")));

            MediaSys.ClearReadOnly(Path.Combine(_dir, "stage"));
            // ClearReadOnly also reaches files in subfolders.
            Assert.Equal((FileAttributes)0, File.GetAttributes(Path.Combine(_dir, "stage/sub/b.txt")) & FileAttributes.ReadOnly);

            string dest = Touch("out/a.txt", "old");
            // A file URI is enough for Download, and it replaces the existing "old" content.
            MediaSys.Download(new Uri(src).AbsoluteUri, dest);
            Assert.Equal("12345", File.ReadAllText(dest));
            // A failed download throws and leaves neither a half file nor a changed one.
            Assert.ThrowsAny<Exception>(() => MediaSys.Download(new Uri(Path.Combine(_dir, "gone.txt")).AbsoluteUri, dest));
            // No temporary or partial file is left beside dest.
            Assert.Equal(new[] { dest }, Directory.GetFiles(Path.Combine(_dir, "out")));
            Assert.Equal("12345", File.ReadAllText(dest));
        }
    }
}
