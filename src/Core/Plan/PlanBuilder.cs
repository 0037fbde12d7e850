using System;
using System.Collections.Generic;
using System.IO;
using PlaybookWizard.Core.Playbooks;
using PlaybookWizard.Core.Yaml;

namespace PlaybookWizard.Core.Plan
{
    /// <summary>
    /// Compiles a playbook's YAML into the ordered list of steps. The playbook's Configuration
    /// folder holds main.yml; a task file is a map whose actions list holds tagged steps, and an
    /// item <c>!task: {path: 'tasks/x.yml', option: ...}</c> puts that file's steps in its place,
    /// under the include's conditions.
    /// </summary>
    public sealed class PlanBuilder
    {
        private readonly Playbook _pb;
        private string _root = "", _conf = "";
        // The files being read right now, so a file that includes itself, directly or further
        // down, is reported instead of recursing until the stack overflows.
        private readonly List<string> _open = new List<string>();

        /// <summary>What could not be read, as the bug report lists under "Warnings while loading".</summary>
        public List<string> Warnings { get; } = new List<string>();

        public PlanBuilder(Playbook pb) { _pb = pb; }

        public static bool Is(string tag, string name)
        {
            return string.Equals(tag, name, StringComparison.OrdinalIgnoreCase);
        }

        public List<PlanStep> Build()
        {
            Warnings.Clear();
            _open.Clear();
            var plan = new List<PlanStep>();
            _root = Path.GetFullPath(_pb.Root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            _conf = Path.Combine(_root, "Configuration");
            AddFile("main.yml", new List<Condition>(), plan, null);
            return plan;
        }

        // `from` names the include that asked for the file, for the warning; null for main.yml.
        // Paths are relative to the Configuration folder whichever file includes them.
        private void AddFile(string path, List<Condition> conds, List<PlanStep> plan, string from)
        {
            string where = from == null ? "" : from + ": ";
            string full;
            try { full = Path.GetFullPath(Path.Combine(_conf, path)); }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is IOException)
            {
                Warnings.Add(where + path + " is not a usable path: " + ex.Message);
                return;
            }
            string rel = full.StartsWith(_root, StringComparison.OrdinalIgnoreCase) ? full.Substring(_root.Length) : full;
            if (_open.Exists(f => string.Equals(f, full, StringComparison.OrdinalIgnoreCase)))
            {
                Warnings.Add(where + rel + " is already being read (an include cycle), so it was not read again.");
                return;
            }
            if (!File.Exists(full))
            {
                Warnings.Add(where + rel + " was not found.");
                return;
            }
            string text;
            try { text = File.ReadAllText(full); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                Warnings.Add(where + rel + " can't be read: " + ex.Message);
                return;
            }
            List<object> actions = YamlValues.Get(YamlReader.Parse(text), "actions") as List<object>;
            if (actions == null)
            {
                Warnings.Add(rel + " has no actions list, so none of it runs.");
                return;
            }
            _open.Add(full);
            foreach (object item in actions)
            {
                YamlTagged t = item as YamlTagged;
                // A tag with nothing after it is a step without settings.
                YamlMap body = t == null ? null : t.Body == null ? new YamlMap() : t.Body as YamlMap;
                if (body == null)
                {
                    // An untagged item, or a tag with a bare value instead of a map, is no step the
                    // engine can run.
                    Warnings.Add(rel + ":" + (t != null ? t.Line + ": !" + t.Tag : " an item") + " is not a tagged map, so it was left out.");
                    continue;
                }
                var mine = new List<Condition>(conds) { new Condition(body) };
                if (Is(t.Tag, "task"))
                {
                    string inc = YamlValues.GetV(body, "path", "");
                    if (inc.Length == 0) Warnings.Add(rel + ":" + t.Line + ": !task has no path, so it was left out.");
                    else AddFile(inc, mine, plan, rel + ":" + t.Line);
                    continue;
                }
                plan.Add(new PlanStep { Tag = t.Tag, P = body, Rel = rel, Line = t.Line, Conds = mine });
            }
            _open.RemoveAt(_open.Count - 1);
        }
    }
}
