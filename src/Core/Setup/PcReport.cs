#if LORVITOR_UTIL
#else
using System;
using System.Collections.Generic;
using System.Globalization;
using PlaybookWizard.Core.Online;

namespace PlaybookWizard.Core.Setup
{
    /// <summary>What the PC looked like when the wizard handed over.</summary>
    public sealed class PcSnapshot
    {
        public string Playbook = "";
        public int Processes;
        public int Services;
        public long RamUsed;
        public long RamTotal;
        public long DiskFree;
        public DateTime BootUtc;
        public DateTime TakenUtc;

        public string ToText()
        {
            return string.Join("\n", new[] {
                "playbook=" + Playbook.Replace("\n", " "),
                "processes=" + Processes.ToString(CultureInfo.InvariantCulture),
                "services=" + Services.ToString(CultureInfo.InvariantCulture),
                "ramUsed=" + RamUsed.ToString(CultureInfo.InvariantCulture),
                "ramTotal=" + RamTotal.ToString(CultureInfo.InvariantCulture),
                "diskFree=" + DiskFree.ToString(CultureInfo.InvariantCulture),
                "boot=" + BootUtc.ToString("o", CultureInfo.InvariantCulture),
                "taken=" + TakenUtc.ToString("o", CultureInfo.InvariantCulture)
            }) + "\n";
        }

        public static PcSnapshot Parse(string text)
        {
            var d = Catalog.ParseSource(text);
            var s = new PcSnapshot();
            string v;
            if (!d.TryGetValue("processes", out v) || !int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Processes)) return null;
            int.TryParse(Get(d, "services"), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Services);
            long.TryParse(Get(d, "ramUsed"), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.RamUsed);
            long.TryParse(Get(d, "ramTotal"), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.RamTotal);
            long.TryParse(Get(d, "diskFree"), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.DiskFree);
            DateTime.TryParse(Get(d, "boot"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out s.BootUtc);
            DateTime.TryParse(Get(d, "taken"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out s.TakenUtc);
            s.Playbook = Get(d, "playbook");
            return s;
        }

        static string Get(Dictionary<string, string> d, string k)
        {
            string v; return d.TryGetValue(k, out v) ? v : "";
        }
    }

    /// <summary>The after-run report: the same numbers as the before snapshot, compared.</summary>
    public static class PcReport
    {
        public static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(90);

        /// <summary>A restart reset the boot time, so running processes and services are not comparable then.</summary>
        public static bool Restarted(PcSnapshot before, DateTime bootUtcNow)
        {
            return before != null && bootUtcNow > before.BootUtc.AddMinutes(1);
        }

        public static List<string> Lines(PcSnapshot b, PcSnapshot a)
        {
            var lines = new List<string>();
            lines.Add(Count("Running programs", b.Processes, a.Processes));
            lines.Add(Count("Running services", b.Services, a.Services));
            lines.Add("Memory in use: " + Gb(b.RamUsed) + " → " + Gb(a.RamUsed) + Diff(a.RamUsed - b.RamUsed, true));
            lines.Add("Free space on the Windows drive: " + Gb(b.DiskFree) + " → " + Gb(a.DiskFree) + Diff(a.DiskFree - b.DiskFree, true));
            return lines;
        }

        public static string FullText(PcSnapshot b, PcSnapshot a)
        {
            var lines = new List<string> {
                "LORVITOR Wizard: before and after " + b.Playbook,
                "Before: " + b.TakenUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                "After:  " + a.TakenUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                ""
            };
            lines.AddRange(Lines(b, a));
            return string.Join(Environment.NewLine, lines.ToArray()) + Environment.NewLine;
        }

        static string Count(string name, int b, int a)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}: {1} → {2}{3}", name, b, a, Diff(a - b, false));
        }
        static string Gb(long bytes)
        {
            return (bytes / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }
        static string Diff(long d, bool bytes)
        {
            if (d == 0) return "";
            string mag = bytes ? (Math.Abs(d) / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
                               : Math.Abs(d).ToString(CultureInfo.InvariantCulture);
            if (bytes && mag == "0.0 GB") return "";
            return " (" + (d < 0 ? "−" : "+") + mag + ")";
        }
    }
}
#endif
