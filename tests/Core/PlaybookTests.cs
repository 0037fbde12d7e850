/*
 * Tests for opening playbooks from encrypted .apbx archives and from folders. Each test instance
 * gets its own temp store folder. The constructor creates it and Dispose deletes it with its
 * contents, and xUnit calls Dispose after each test. Archives unpack into that store, and fixtures
 * are read from data/apbx beside the test binaries.
 */
using System;
using System.IO;
using PlaybookWizard.Core.Playbooks;
using Xunit;

namespace PlaybookWizard.Tests.Core
{
    public class PlaybookTests : IDisposable
    {
        private const string Password = "PLAYBOOK_ARCHIVE_PASSWORD";
        private readonly string _store = Path.Combine(Path.GetTempPath(), "pbtests-" + Guid.NewGuid().ToString("N"));

        public PlaybookTests() { Directory.CreateDirectory(_store); }

        public void Dispose() { Directory.Delete(_store, true); }

        private static string Fixture(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "apbx", name);
        }

        // lzma.apbx holds the playbook at its top, lzma2.apbx inside one Tiny folder; both have
        // packed, encrypted headers, an empty file and an empty folder.
        [Theory]
        [InlineData("lzma.apbx")]
        [InlineData("lzma2.apbx")]
        public void OpensEncryptedArchiveAndRefusesWrongPassword(string name)
        {
            Playbook pb = Playbook.OpenApbx(Fixture(name), _store, Password);
            Assert.Equal(Fixture(name), pb.Source);
            Assert.Equal("Tiny Playbook", pb.Title);
            Assert.Equal("1.2", pb.ConfText("Version"));
            // The playbook is unpacked under the store, while Source keeps the archive's own path.
            Assert.StartsWith(_store, pb.Root);
            Assert.Contains("writeStatus", File.ReadAllText(Path.Combine(pb.Root, "Configuration", "main.yml")));
            Assert.Equal(0, new FileInfo(Path.Combine(pb.Root, "Configuration", "empty.txt")).Length);
            Assert.True(Directory.Exists(Path.Combine(pb.Root, "Executables")));

            // A wrong password throws InvalidDataException, and the single-folder check after it
            // shows the failed attempt left no second folder in the store.
            Assert.Throws<InvalidDataException>(() => Playbook.OpenApbx(Fixture(name), _store, "wrong"));
            Assert.Single(Directory.GetDirectories(_store));
        }

        [Fact]
        public void WhatIsNotAPlaybookFailsWithACaughtException()
        {
            string file = Path.Combine(_store, "plain.apbx");
            File.WriteAllText(file, "not an archive at all, just some text");
            Exception e = Record.Exception(() => Playbook.OpenApbx(file, _store, Password));
            // Plain text may fail as either exception type, and the message prints the exception
            // if the check fails.
            Assert.True(e is PlaybookException || e is InvalidDataException, e?.ToString());

            // escape.apbx names its one file "../x"; it must not land beside the unpack folder.
            Assert.Throws<InvalidDataException>(() => Playbook.OpenApbx(Fixture("escape.apbx"), _store, Password));
            Assert.False(File.Exists(Path.Combine(_store, "x")));

            string folder = Path.Combine(_store, "empty");
            Directory.CreateDirectory(folder);
            // A folder with nothing in it is refused as a playbook.
            Assert.Throws<PlaybookException>(() => Playbook.OpenFolder(folder));
        }
    }
}
