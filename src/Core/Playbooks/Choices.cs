using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;
using PlaybookWizard.Core.Online;
using PlaybookWizard.Core.Ui;

namespace PlaybookWizard.Core.Playbooks
{
    /// <summary>The install media form as the user left it. The password is never part of it.</summary>
    public sealed class MediaChoices
    {
        public string DriversKind = "none";   // none, this or folder
        public string DriversFolder = "";
        public bool NoWuDrivers;
        public bool Wifi;
        public bool UnattendUse;
        public string Account = "";
        public bool SkipScreens;
        public bool Locale;
        public bool Bypass;
        public string Edition = "";
    }

    /// <summary>What a choices file holds. A part the file doesn't name is null, so loading it leaves that part as it is.</summary>
    public sealed class Choices
    {
        public List<string> Options;
        public List<string> Apps;
        public MediaChoices Media;
    }

    /// <summary>
    /// The saved picks as JSON, the shape oobe.json uses: {"Options": [names], "Apps": [ids],
    /// "Media": {form}}. Keys match without regard to case, so a hand-written file works too.
    /// </summary>
    public static class ChoicesFile
    {
        public static string Write(Choices c)
        {
            var d = new Dictionary<string, object>();
            if (c.Options != null) d["Options"] = c.Options;
            if (c.Apps != null) d["Apps"] = c.Apps;
            if (c.Media != null) d["Media"] = c.Media;
            return new JavaScriptSerializer().Serialize(d);
        }

        /// <summary>The choices in text, or null with why it can't be used.</summary>
        public static Choices Read(string text, out string why)
        {
            why = null;
            object o;
            try { o = string.IsNullOrWhiteSpace(text) ? null : new JavaScriptSerializer().DeserializeObject(text); }
            catch (ArgumentException e) { why = "It is not valid JSON: " + e.Message; return null; }
            catch (InvalidOperationException e) { why = "It is not valid JSON: " + e.Message; return null; }
            var d = o as IDictionary<string, object>;
            if (d == null) { why = "It holds no choices; it should be an object like {\"Options\": [...], \"Apps\": [...]}."; return null; }
            var c = new Choices();
            if (!Names(Releases.Prop(d, "Options"), out c.Options)) why = "\"Options\" must be a list of option names.";
            else if (!Names(Releases.Prop(d, "Apps"), out c.Apps)) why = "\"Apps\" must be a list of app IDs.";
            else if (!Media(Releases.Prop(d, "Media"), out c.Media)) why = "\"Media\" must be an object.";
            else if (c.Options == null && c.Apps == null && c.Media == null) why = "It names no Options, Apps or Media.";
            return why == null ? c : null;
        }

        /// <summary>The playbook list's sense of true, so every JSON file reads alike: true, text that isn't empty, a number that isn't 0, any object, a list that isn't empty or [false].</summary>
        public static bool Truthy(object v) { return Releases.Truthy(v); }

        // A missing key gives null; empty entries are dropped.
        private static bool Names(object v, out List<string> names)
        {
            names = null;
            if (v == null) return true;
            var list = v as object[];
            if (list == null) return false;
            names = new List<string>();
            foreach (object x in list) if (Truthy(x)) names.Add(Theme.ToText(x).Trim());
            return true;
        }

        // Each MediaChoices field is read from the key of its name: the text ones as text, the
        // others by Truthy. A missing key keeps the field's default.
        private static bool Media(object v, out MediaChoices media)
        {
            media = null;
            if (v == null) return true;
            var d = v as IDictionary<string, object>;
            if (d == null) return false;
            media = new MediaChoices();
            foreach (FieldInfo f in typeof(MediaChoices).GetFields())
            {
                object x = Releases.Prop(d, f.Name);
                if (x == null) continue;
                f.SetValue(media, f.FieldType == typeof(bool) ? (object)Truthy(x) : Theme.ToText(x));
            }
            return true;
        }
    }
}
