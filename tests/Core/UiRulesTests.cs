/*
 * Tests for assorted text and file rules behind the wizard's screens. They cover the notices
 * parser, bug report text and a masked zip, the playbook catalog parser and wildcard matching.
 * They also cover the unattended answer file builder, theme loading and the YAML reader. Each test
 * feeds fixed text to a static entry point and checks the parsed or written result. Those that
 * write files use a GUID-named temp path and delete it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using PlaybookWizard.Core.Engine;
using PlaybookWizard.Core.Online;
using PlaybookWizard.Core.Setup;
using PlaybookWizard.Core.Ui;
using PlaybookWizard.Core.Yaml;
using Xunit;

namespace PlaybookWizard.Tests.Core
{
    public class UiRulesTests
    {
        [Fact]
        public void NoticesSplitSectionsAndNameLicences()
        {
            // Sections are set off by dashed lines around a heading; lines within a paragraph are
            // joined with a space, and a blank line ends the intro.
            string raw = "Notices\r\n=======\r\nThis program uses\r\nthese parts.\r\n\r\n----------\r\nLzma\r\n----------\r\nPublic domain code\r\nby its author.\r\n----------\r\nxunit\r\n----------\r\nApache License, Version 2.0\r\n";
            NoticesDoc doc = Notices.Parse(raw);
            Assert.Equal(new[] { "This program uses these parts." }, doc.Intro);
            Assert.Equal(2, doc.Sections.Count);
            Assert.Equal("Lzma", doc.Sections[0].Head[0]);
            Assert.Equal("Public domain code by its author.", doc.Sections[0].Paras[0]);
            // License gives a short form of the licence named in the section text, e.g. Apache
            // License, Version 2.0 becomes Apache 2.0.
            Assert.Equal("Public domain", doc.Sections[0].License);
            Assert.Equal("Apache 2.0", doc.Sections[1].License);
            // A text naming both GPL version 3 and MIT comes out as GPL v3.
            Assert.Equal("GPL v3", Notices.LicenseName("GNU General Public License, version 3 or MIT"));
        }

        [Fact]
        public void BugReportHidesWholeValuesLongestFirstInTheZip()
        {
            var pairs = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("bob", "<user>"), new KeyValuePair<string, string>("bob-pc", "<pc>"), new KeyValuePair<string, string>("ab", "<x>") };
            // bob-pc is replaced before bob can match its start, bobby is left alone because bob
            // is only part of it, and ab is also left as it stands.
            Assert.Equal("<pc> <user> bobby ab", BugReport.Protect("bob-pc bob bobby ab", pairs));

            var facts = new ReportFacts { Version = "1.0", Playbook = "Vain", Options = { "a", "b" }, Reqs = { new ReportReq { State = "Failed", Title = "Internet", Text = "offline" } } };
            string text = BugReport.Text(facts);
            Assert.Contains("Options picked : a, b", text);
            Assert.Contains("  [Failed] Internet: offline", text);
            // With no warnings in the facts, the warnings heading is left out.
            Assert.DoesNotContain("Warnings while loading", text);
            // A Windows 10 product name with build 22631 is reported as Windows 11.
            Assert.Equal("Windows 11 Pro", BugReport.ProductName("Windows 10 Pro", "22631"));

            string zip = Path.Combine(Path.GetTempPath(), "pw-report-" + Guid.NewGuid().ToString("N") + ".zip");
            // The zip path already holds a file, so WriteZip must replace it.
            File.WriteAllText(zip, "old");
            try
            {
                // Entry text goes through the same masking, so the user name in the path becomes
                // <user>.
                BugReport.WriteZip(zip, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("log.txt", "C:\\Users\\bob\\x") }, pairs);
                using (ZipArchive a = ZipFile.OpenRead(zip))
                using (var r = new StreamReader(a.GetEntry("log.txt").Open()))
                    Assert.Equal("C:\\Users\\<user>\\x", r.ReadToEnd());
            }
            finally { File.Delete(zip); }
        }

        [Fact]
        public void CatalogRepairsMissingAndTrailingCommas()
        {
            string error;
            // A is missing its comma before B and B has a trailing comma, yet both are read; C,
            // with only a name, is not kept.
            string raw = "[\n{\"name\": \"A\", \"url\": \"https://x/a.apbx\"}\n{\"name\": \"B\", \"git\": \"o/b\",}\n, {\"name\": \"C\"}\n]";
            List<IDictionary<string, object>> list = Catalog.Parse(raw, out error);
            Assert.Null(error);
            Assert.Equal(new[] { "A", "B" }, list.ConvertAll(e => Catalog.Text(e, "name")));
            // Text that can't be repaired gives an empty list and an error message, not null.
            Assert.Empty(Catalog.Parse("[{\"name\": ", out error));
            Assert.Contains("could not be read", error);
            // RemoteUrl appends playbooks.json to an https base and returns null for plain http.
            Assert.Equal("https://host/u/playbooks.json", Catalog.RemoteUrl("https://host/u/"));
            Assert.Null(Catalog.RemoteUrl("http://host/u/"));
        }

        [Theory]
        [InlineData("Microsoft.Edge", "micro*", true)]
        [InlineData("AMicrosoft", "Micro*", false)]
        [InlineData("a*b", "a`*b", true)]
        [InlineData("c1", "[a-c]?", true)]
        [InlineData("d1", "[a-c]?", false)]
        public void WildcardMatchesTheWholeText(string text, string pattern, bool expected)
        {
            // Matching ignores case and must cover the whole text; a backtick escapes *, ? takes
            // one character and [a-c] a range.
            Assert.Equal(expected, Wildcard.Like(text, pattern));
        }

        [Fact]
        public void WildcardRefusesAnOpenBracket()
        {
            // An unclosed bracket throws rather than being matched as a literal.
            Assert.Throws<ArgumentException>(() => Wildcard.Like("a", "[a"));
        }

        [Fact]
        public void AnswerFileWritesPassesAndAddsTheCopyStepOnce()
        {
            // EditionKey gives the key for the named edition, which Build writes into the file.
            string xml = AnswerFile.Build(new UnattendOptions { SkipScreens = true, Account = "me", Password = "ab", EditionKey = AnswerFile.EditionKey("pro") });
            Assert.Contains("<settings pass=\"windowsPE\">", xml);
            // The password is written encoded, with PlainText false.
            Assert.Contains("<Value>" + AnswerFile.EncodePassword("ab") + "</Value><PlainText>false</PlainText>", xml);
            Assert.Contains("VK7JG-NPHTM-C97JM-9MPGT-3V66T", xml);
            Assert.DoesNotContain("LabConfig", xml);
            // Names of built-in accounts are refused with a message.
            Assert.Contains("built-in", AnswerFile.AccountNameProblem("guest"));

            string added = AnswerFile.AddCopyStep(xml);
            // One step for each architecture the file names.
            Assert.Equal(3, added.Split(new[] { AnswerFile.CopyCommand }, StringSplitOptions.None).Length);
            // A second call changes nothing, and a file with no settings to add to throws
            // FormatException.
            Assert.Equal(added, AnswerFile.AddCopyStep(added));
            Assert.Throws<FormatException>(() => AnswerFile.AddCopyStep("<unattend/>"));
        }

        [Fact]
        public void ThemeTakesTheFirstReadableCandidateAndFillsTokens()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pw-theme-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string bad = Path.Combine(dir, "bad.json"), good = Path.Combine(dir, "theme.json");
                File.WriteAllText(bad, "{ not json");
                File.WriteAllText(good, "{\"Colors\": {\"accent\": \"#FF0000\"}, \"font\": \"x\"}");
                var warnings = new List<string>();
                // Candidates are tried in order: the missing none.json adds no warning, bad.json
                // can't be parsed and gives the one warning, and theme.json is taken.
                Theme t = Theme.Load(new[] { Path.Combine(dir, "none.json"), bad, good }, dir, warnings);
                Assert.Single(warnings);
                Assert.Equal(good, t.File);
                // Fill replaces %NAME% tokens; accent under Colors fills %ACCENT%, while %BG% and
                // %FONT% keep the built-in values even though the file has a font key.
                Assert.Equal("#FF0000 #0A0A0B Segoe UI Variable Text, Segoe UI", t.Fill("%ACCENT% %BG% %FONT%"));
                Assert.Equal("LORVITOR Wizard Dark", Theme.FromDefaults(dir).Values["name"]);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void YamlReadsTaggedItemsMapsAndFlowStyle()
        {
            // The text mixes a quoted scalar with a doubled quote and a trailing comment, tagged
            // items in flow and block style, an unquoted # inside a value and a double-quoted
            // escape.
            var root = (YamlMap)YamlReader.Parse("title: 'it''s'   # note\nactions:\n  - !registryValue: {path: 'HKCU\\X', value: a#b}\n  - !task:\n      path: t.yml\nlist: [x, \"y\\tz\"]\n");
            // Map keys are looked up without regard to case.
            Assert.Equal("it's", root["TITLE"]);
            var actions = (List<object>)root["actions"];
            var first = (YamlTagged)actions[0];
            Assert.Equal("registryValue", first.Tag);
            Assert.Equal(3, first.Line);
            Assert.Equal("a#b", YamlValues.GetV(first.Body, "value", ""));
            Assert.Equal("t.yml", YamlValues.GetV(((YamlTagged)actions[1]).Body, "path", ""));
            Assert.Equal(new[] { "x", "y\tz" }, YamlValues.Items(root["list"]));
            // A document with only a marker and a comment parses to null.
            Assert.Null(YamlReader.Parse("---\n# only a comment\n"));
        }
    }
}
