using System;
using System.Collections.Generic;
using PlaybookWizard.Core.Yaml;

namespace PlaybookWizard.Core.Plan
{
    /// <summary>One tagged item of the compiled plan, with every condition that applies to it.</summary>
    public sealed class PlanStep
    {
        public string Tag = "", Rel = "";
        public YamlMap P = new YamlMap();
        public int Line;
        /// <summary>The step's own condition last, those of the tasks that include it before it, outermost first.</summary>
        public List<Condition> Conds = new List<Condition>();
    }

    /// <summary>One condition map: the keys a step or an include carries beside its work (option, builds, onUpgrade…).</summary>
    public sealed class Condition
    {
        private readonly YamlMap _map;
        public Condition(YamlMap map) { _map = map ?? new YamlMap(); }
        public bool Has(string key) { return _map[key] != null; }
        public string Text(string key) { return YamlValues.ToText(_map[key]); }
        public object this[string key] { get { return _map[key]; } }
    }

    public static class Conditions
    {
        /// <summary>Whether one option spec holds: picked or built in, a leading "!" negating.</summary>
        public static bool Test(string spec, ICollection<string> picked, IReadOnlyCollection<string> builtin)
        {
            string s = (spec ?? "").Trim();
            bool neg = s.StartsWith("!", StringComparison.Ordinal);
            s = s.TrimStart('!').Trim();
            bool on = Contains(picked, s) || Contains(builtin, s);
            return neg ? !on : on;
        }

        private static bool Contains(IEnumerable<string> list, string s)
        {
            if (list == null) return false;
            foreach (string x in list) if (string.Equals(x, s, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
