/*
 * Tests page visibility and option walking on a three-page playbook that the constructor writes
 * into a temporary folder. Selection.Defaults starts from each option's IsChecked, VisiblePages
 * applies DependsOn, and OptionWalk names the options and finds the page Back should return to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PlaybookWizard.App;
using PlaybookWizard.Core.Playbooks;
using Xunit;

namespace PlaybookWizard.Tests.App
{
    public class ScreensTests : IDisposable
    {
        /// <summary>
        /// Unique for each instance and deleted in Dispose.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "pw-screens-" + Guid.NewGuid().ToString("N"));

        // Page 1 shows only while "extras" is on, an option of the page after it.
        const string Conf = @"<Playbook><Name>T</Name><FeaturePages>
  <CheckboxPage><Options><CheckboxOption><Name>base</Name><IsChecked>true</IsChecked></CheckboxOption></Options></CheckboxPage>
  <RadioPage DependsOn=""extras""><Options><RadioOption><Name>r1</Name></RadioOption><RadioOption><Name>r2</Name></RadioOption></Options></RadioPage>
  <CheckboxPage><Options><CheckboxOption><Name>extras</Name><IsChecked>true</IsChecked></CheckboxOption><CheckboxOption><Text>no name</Text></CheckboxOption></Options></CheckboxPage>
</FeaturePages></Playbook>";

        public ScreensTests()
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "playbook.conf"), Conf);
        }

        public void Dispose() { Directory.Delete(_dir, true); }

        [Fact]
        public void OptionNamesCoverHiddenPagesAndSkipNamelessOptions()
        {
            Playbook pb = Playbook.OpenFolder(_dir);
            Selection sel = Selection.Defaults(pb);
            sel["extras"] = false;
            // With extras unticked, page 1 drops out, leaving pages 0 and 2.
            Assert.Equal(new[] { 0, 2 }, sel.VisiblePages(pb));
            // Names follows page order and includes the hidden page 1, but skips the option that
            // has only Text.
            Assert.Equal(new[] { "base", "r1", "r2", "extras" }, OptionWalk.Names(pb));
        }

        [Fact]
        public void BackPassesOverAPageHiddenSinceItWasVisited()
        {
            Playbook pb = Playbook.OpenFolder(_dir);
            Selection sel = Selection.Defaults(pb);
            // Walked 0, 1 and now on 2.
            Assert.Equal(1, OptionWalk.Back(new Stack<int>(new[] { 0, 1 }), sel.VisiblePages(pb)));
            var history = new Stack<int>(new[] { 0, 1 });
            sel["extras"] = false;                               // unticked on page 2, it hides page 1
            // Back pops 1, which is now hidden, and then 0, which is visible.
            Assert.Equal(0, OptionWalk.Back(history, sel.VisiblePages(pb)));
            // The history is empty by now, so Back reports -1.
            Assert.Equal(-1, OptionWalk.Back(history, sel.VisiblePages(pb)));
        }
    }
}
