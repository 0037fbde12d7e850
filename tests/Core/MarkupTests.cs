/*
 * Checks that each name the App code looks up exists in the window markup as a fitting element.
 * The test fills the theme placeholders into the markup, parses it as XML, and indexes named
 * elements outside control templates and keyed styles in Window.Resources. It then scans each .cs
 * file in src/App with regular expressions for lookups by name, FindResource keys and template
 * part names, collects every problem, and asserts that none remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml;
using PlaybookWizard.Core.Chrome;
using PlaybookWizard.Core.Ui;
using Xunit;

namespace PlaybookWizard.Tests.Core
{
    public class MarkupTests
    {
        /// <summary>
        /// The XAML language namespace, where x:Name and x:Key live.
        /// </summary>
        const string X = "http://schemas.microsoft.com/winfx/2006/xaml";

        // The markup elements each lookup can land on: the type the caller casts to, or what the
        // helper needs (SetText writes a TextBlock, Click wires a Button).
        static readonly Dictionary<string, string[]> Fits = new Dictionary<string, string[]>
        {
            { "Button", new[] { "Button" } }, { "Click", new[] { "Button" } },
            { "TextBlock", new[] { "TextBlock" } }, { "SetText", new[] { "TextBlock" } },
            { "Panel", new[] { "StackPanel", "WrapPanel", "DockPanel", "Grid", "Canvas" } },
            { "Shape", new[] { "Rectangle", "Ellipse", "Path", "Line" } },
            { "RangeBase", new[] { "ProgressBar", "Slider", "ScrollBar" } },
        };
        /// <summary>
        /// These helpers take any element; only row and column definitions, whose names end in
        /// "Definition", are rejected because they are not UI elements.
        /// </summary>
        static readonly string[] AnyUi = { "El", "SetShown", "IsShown", "UIElement", "FrameworkElement" };

        [Fact]
        public void EveryNameTheAppLooksUpIsInTheMarkup()
        {
            // Fill replaces the %NAME% placeholders; the next line checks that none are left.
            string filled = Theme.FromDefaults(Path.GetTempPath()).Fill(Markup.Window);
            Assert.DoesNotMatch("%[A-Z0-9]+%", filled);
            var doc = new XmlDocument();
            doc.LoadXml(filled);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("x", X);
            // Names inside a template belong to the template, not to the window's FindName.
            var named = doc.SelectNodes("//*[@x:Name][not(ancestor::*[local-name()='ControlTemplate'])]", ns).Cast<XmlElement>().ToList();
            var byName = named.ToDictionary(e => e.GetAttribute("Name", X));   // throws on a name given twice, as WPF would
            // Only keyed resources directly inside the root's Window.Resources count as styles.
            var styles = doc.SelectNodes("/*/*[local-name()='Window.Resources']/*[@x:Key]", ns).Cast<XmlElement>().ToDictionary(e => e.GetAttribute("Key", X));

            string root = RepoRoot();
            var problems = new List<string>();
            foreach (string file in Directory.GetFiles(Path.Combine(root, "src", "App"), "*.cs"))
            {
                string code = File.ReadAllText(file);
                // Group 1 is the helper or Ui<T>, group 2 the type T, group 3 the quoted name, and
                // group 4 a following '+' that marks a name built by concatenation.
                foreach (Match m in Regex.Matches(code, @"(Ui<([\w.]+)>|El|SetText|SetShown|IsShown|Click)\(""(\w+)""(\s*\+)?"))
                {
                    // A Ui<T> lookup is judged by the last part of T, and any other lookup by its
                    // helper name.
                    string how = m.Groups[2].Success ? m.Groups[2].Value.Split('.').Last() : m.Groups[1].Value, name = m.Groups[3].Value;
                    // "Pg" + n: ShowStep shows one of the pages 0 to 5.
                    IEnumerable<string> wanted = m.Groups[4].Value.Length > 0 ? Enumerable.Range(0, 6).Select(i => name + i) : new[] { name };
                    foreach (string n in wanted)
                    {
                        XmlElement e;
                        string[] fit;
                        // A kind missing from Fits must match the element name exactly.
                        if (!byName.TryGetValue(n, out e)) problems.Add(n + " is missing");
                        else if (AnyUi.Contains(how) ? e.LocalName.EndsWith("Definition") : !(Fits.TryGetValue(how, out fit) ? fit : new[] { how }).Contains(e.LocalName))
                            problems.Add(n + " is a " + e.LocalName + ", used as " + how);
                    }
                }
                // Each quoted key in the argument is checked, so a conditional choice between two
                // styles needs both.
                foreach (Match m in Regex.Matches(code, @"FindResource\(([^)]*)\)"))
                    foreach (Match s in Regex.Matches(m.Groups[1].Value, @"""(\w+)"""))
                        if (!styles.ContainsKey(s.Groups[1].Value)) problems.Add("style " + s.Groups[1].Value + " is missing");
                // The run bar's template parts, found through the style it uses.
                foreach (Match m in Regex.Matches(code, @"Template\.FindName\(""(\w+)"""))
                {
                    // RunBar's Style reads "{StaticResource Key}"; that style must contain the
                    // named template part.
                    string key = Regex.Match(byName["RunBar"].GetAttribute("Style"), @"StaticResource (\w+)").Groups[1].Value;
                    if (styles[key].SelectSingleNode(".//*[@x:Name='" + m.Groups[1].Value + "']", ns) == null) problems.Add("RunBar's template has no " + m.Groups[1].Value);
                }
            }
            // Distinct, because the same lookup can appear many times in the code.
            Assert.Empty(problems.Distinct());
        }

        /// <summary>
        /// CallerFilePath supplies this source file's path at compile time.
        /// </summary>
        static string RepoRoot([CallerFilePath] string source = "")
        {
            // From the test assembly, or from this file when the build output lies outside the repo.
            foreach (string start in new[] { AppDomain.CurrentDomain.BaseDirectory, source })
                for (string d = start; !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
                    if (Directory.Exists(Path.Combine(d, "src", "App"))) return d;
            // Neither the test output nor this source file has src/App above it.
            throw new DirectoryNotFoundException("No src/App above the tests.");
        }
    }
}
