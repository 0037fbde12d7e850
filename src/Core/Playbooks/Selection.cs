using System;
using System.Collections.Generic;
using System.Xml;

namespace PlaybookWizard.Core.Playbooks
{
    /// <summary>
    /// The user's option picks, by option name. The pages decide what counts: an option on a
    /// hidden page is kept but not picked, so showing the page again brings it back as it was.
    /// </summary>
    public sealed class Selection
    {
        private readonly Dictionary<string, bool> _on = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // A radio option's page mates; turning one on turns them off. Fixed once Defaults built it.
        private Dictionary<string, List<string>> _radio = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Each option as playbook.conf starts it: a checkbox's IsChecked, a radio page's DefaultOption.</summary>
        public static Selection Defaults(Playbook pb)
        {
            var s = new Selection();
            foreach (XmlElement page in pb.Pages())
            {
                List<string> names = Names(page);
                if (page.LocalName == "CheckboxPage")
                {
                    foreach (XmlElement o in Playbook.Options(page))
                    {
                        string n = Playbook.ChildText(o, "Name");
                        if (n.Length > 0) s._on[n] = string.Equals(Playbook.ChildText(o, "IsChecked"), "true", StringComparison.OrdinalIgnoreCase);
                    }
                    continue;
                }
                string def = RadioDefault(page, names);
                foreach (string n in names) { s._on[n] = string.Equals(n, def, StringComparison.OrdinalIgnoreCase); s._radio[n] = names; }
            }
            return s;
        }

        /// <summary>Whether the option is on; an unknown name is off.</summary>
        public bool this[string name]
        {
            get { bool v; return _on.TryGetValue(name, out v) && v; }
            set
            {
                List<string> mates;
                if (value && _radio.TryGetValue(name, out mates)) foreach (string m in mates) _on[m] = false;
                _on[name] = value;
            }
        }

        /// <summary>The options that count: those on, on the pages that show.</summary>
        public HashSet<string> Picked(Playbook pb)
        {
            HashSet<string> picked;
            Walk(pb, out picked);
            return picked;
        }

        /// <summary>The indexes in Pages() of the pages that show, in order.</summary>
        public List<int> VisiblePages(Playbook pb)
        {
            HashSet<string> picked;
            return Walk(pb, out picked);
        }

        public Selection Clone()
        {
            var c = new Selection { _radio = _radio };
            foreach (var kv in _on) c._on[kv.Key] = kv.Value;
            return c;
        }

        // A page with DependsOn="name" shows only while that option counts. Pages are walked in
        // order so a page hidden behind a hidden page stays hidden; a name no earlier page offers
        // (one set from the command line or a choices file) is taken as it is stored.
        private List<int> Walk(Playbook pb, out HashSet<string> picked)
        {
            picked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var offered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var shown = new List<int>();
            int i = -1;
            foreach (XmlElement page in pb.Pages())
            {
                i++;
                List<string> names = Names(page);
                string dep = page.GetAttribute("DependsOn").Trim();
                bool show = dep.Length == 0 || picked.Contains(dep) || (!offered.Contains(dep) && this[dep]);
                offered.UnionWith(names);
                if (!show) continue;
                shown.Add(i);
                if (page.LocalName == "CheckboxPage") { foreach (string n in names) if (this[n]) picked.Add(n); continue; }
                // A radio page always counts one option: the one on, or its default when none is.
                string on = names.Find(delegate(string n) { return this[n]; }) ?? RadioDefault(page, names);
                if (on != null) picked.Add(on);
            }
            return shown;
        }

        private static List<string> Names(XmlElement page)
        {
            var names = new List<string>();
            foreach (XmlElement o in Playbook.Options(page))
            {
                string n = Playbook.ChildText(o, "Name");
                if (n.Length > 0) names.Add(n);
            }
            return names;
        }

        // The DefaultOption when the page offers it, else the first option.
        private static string RadioDefault(XmlElement page, List<string> names)
        {
            string def = page.GetAttribute("DefaultOption").Trim();
            if (names.Exists(delegate(string n) { return string.Equals(n, def, StringComparison.OrdinalIgnoreCase); })) return def;
            return names.Count > 0 ? names[0] : null;
        }
    }
}
