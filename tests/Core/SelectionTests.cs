/*
 * Tests for the user's option picks, the choices file and the library of opened playbooks.
 * Selection.Defaults starts from the fixture in data/selection. Its indexer sets or reads a named
 * option, and VisiblePages and Picked derive the shown pages and the effective picks from it and
 * the playbook. ChoicesFile turns a Choices object into JSON text and back and says why a text is
 * refused. Library records opened playbooks against a store folder and deletes only copies that
 * sit in that store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using PlaybookWizard.Core.Playbooks;
using Xunit;

namespace PlaybookWizard.Tests.Core
{
    public class SelectionTests
    {
        static Playbook Fixture() { return Playbook.OpenFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "selection")); }

        /// <summary>
        /// Sorting makes the comparison independent of the order Picked yields.
        /// </summary>
        static string[] Sorted(IEnumerable<string> s) { return s.OrderBy(x => x).ToArray(); }

        [Fact]
        public void PicksFollowDefaultsHiddenPagesAndRadioGroups()
        {
            Playbook pb = Fixture();
            Selection sel = Selection.Defaults(pb);
            // extra-1 is its page's default, but the page waits for "extras", which starts off.
            Assert.Equal(new[] { 0, 2 }, sel.VisiblePages(pb));
            Assert.Equal(new[] { "browser-b", "tweak" }, Sorted(sel.Picked(pb)));

            // Clone copies the picks, so later changes to sel leave backup as it was, as checked
            // at the end.
            Selection backup = sel.Clone();
            // Option names match without regard to case, so EXTRAS turns on extras and with it the
            // page that waits for it.
            sel["EXTRAS"] = true;
            // Turning on browser-a turns off browser-b, the other choice on its radio page.
            sel["browser-a"] = true;
            Assert.Equal(new[] { 0, 1, 2 }, sel.VisiblePages(pb));
            Assert.Equal(new[] { "browser-a", "extra-1", "extras", "tweak" }, Sorted(sel.Picked(pb)));
            Assert.False(sel["browser-b"]);
            // Contains finds "Extras" though the option was set in another case, so the picks are
            // matched without regard to case.
            Assert.Contains("Extras", sel.Picked(pb));
            // A radio page left with nothing on still counts its default; the clone kept the old picks.
            sel["browser-a"] = false;
            Assert.Contains("browser-b", sel.Picked(pb));
            Assert.Equal(new[] { "browser-b", "tweak" }, Sorted(backup.Picked(pb)));
        }

        [Fact]
        public void ChoicesFileReadsBackWhatWasWritten()
        {
            Playbook pb = Fixture();
            var c = new Choices
            {
                Options = new List<string>(Selection.Defaults(pb).Picked(pb)),
                Apps = new List<string> { "Mozilla.Firefox" },
                Media = new MediaChoices { DriversKind = "folder", DriversFolder = @"D:\drivers", Wifi = true, Edition = "Pro" },
            };
            string why;
            // Write then Read must give the same choices back, with why left null on success.
            Choices back = ChoicesFile.Read(ChoicesFile.Write(c), out why);
            Assert.Null(why);
            Assert.Equal(c.Options, back.Options);
            Assert.Equal(c.Apps, back.Apps);
            var json = new JavaScriptSerializer();
            // Serializing both sides compares every Media field at once.
            Assert.Equal(json.Serialize(c.Media), json.Serialize(back.Media));
            // A part the file doesn't name stays null, so loading it leaves that part alone.
            Assert.Null(ChoicesFile.Read("{\"apps\": [\"x\", \"\"]}", out why).Options);
        }

        [Theory]
        [InlineData("{\"Options\": [", "not valid JSON")]
        [InlineData("[\"tweak\"]", "holds no choices")]
        [InlineData("{\"Options\": \"tweak\"}", "\"Options\" must be a list")]
        [InlineData("{\"Media\": true}", "\"Media\" must be an object")]
        [InlineData("{\"Picks\": []}", "names no Options")]
        public void MalformedChoicesSayWhy(string text, string reason)
        {
            string why;
            // Each malformed text gives null, and why says what is wrong: bad syntax, a top level
            // that isn't an object, wrong types for Options or Media, or no Options key.
            Assert.Null(ChoicesFile.Read(text, out why));
            Assert.Contains(reason, why);
        }

        [Fact]
        public void LibraryKeepsOpenedPlaybooksAndTheirCopies()
        {
            string tmp = Path.Combine(Path.GetTempPath(), "h3-lib-" + Guid.NewGuid().ToString("N"));
            string store = Path.Combine(tmp, "store");
            // book makes a folder that passes as a playbook, holding only an empty Playbook
            // element in playbook.conf.
            Func<string, string> book = delegate(string dir)
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "playbook.conf"), "<Playbook/>");
                return dir;
            };
            try
            {
                // one sits a level below its store folder one-aa, two is a store folder itself,
                // and own lies outside the store.
                string one = book(Path.Combine(store, "one-aa", "one")), two = book(Path.Combine(store, "two-bb")), own = book(Path.Combine(tmp, "own"));
                var lib = new Library(store);
                DateTime now = DateTime.Now;
                lib.Add(one, @"C:\dl\one.apbx", "One", "1.0", now);
                lib.Add(own, "", "Own", "", now.AddMinutes(1));
                // two is added with a time a day earlier, so it lists after one.
                lib.Add(two, @"C:\dl\two.apbx", "Two", "2.0", now.AddDays(-1));

                // A new Library over the same store reads back what was saved; ApbxEntries keeps
                // only entries with an archive source, dropping own, most recent first.
                List<LibraryEntry> saved = Library.ApbxEntries(new Library(store).Load());
                Assert.Equal(new[] { "One", "Two" }, saved.Select(e => e.Title));
                Assert.Equal(one, saved[0].Open);
                Assert.Equal("1.0", saved[0].Version);
                // LastIsUsable is true while the folder of the entry listed first exists; once
                // that folder is deleted below, it turns false.
                Assert.True(Library.LastIsUsable(saved));

                // Removing deletes the top folder the library unpacked, never the user's own folder.
                lib.Remove(one);
                lib.Remove(own);
                Assert.False(Directory.Exists(Path.Combine(store, "one-aa")));
                Assert.True(Directory.Exists(own));
                Assert.Equal(new[] { "Two" }, lib.Load().Select(e => e.Title));

                // The same .apbx opened again after it changed replaces its older copy.
                string newer = book(Path.Combine(store, "two-cc"));
                // Same source path with a new version, so the library deletes the folder of the
                // older copy two-bb.
                lib.Add(newer, @"C:\dl\two.apbx", "Two", "2.1", now);
                Assert.False(Directory.Exists(two));
                Directory.Delete(newer, true);
                saved = Library.ApbxEntries(lib.Load());
                Assert.Single(saved);
                Assert.False(Library.LastIsUsable(saved));
            }
            finally
            {
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            }
        }
    }
}
