using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using PlaybookWizard.Core.Setup;

namespace PlaybookWizard.App
{
    // The files the exe carries under bundle/ (tools and notices): unpacked once per version into
    // ProgramData at start, with the older layouts cleaned up.
    internal static class BundleFiles
    {
        const string NoticesName = "THIRD-PARTY-NOTICES.txt";

        static string _folder;      // this version's unpacked bundle, once Unpack ran
        static string _problem;     // why it couldn't be unpacked, for ToolsDir

        // At start: the running exe's bundle into ProgramData.
        public static void Unpack(string programDir, string programData, string version)
        {
            Unpack(typeof(BundleFiles).Assembly, programDir, programData, version, Assembly.GetEntryAssembly()?.Location);
        }

        // Writes every bundle/ resource of source into this version's folder, removes the other
        // versions' folders, the old layout's files beside the program, and gives an exe still
        // under the old name the new one. Each part is best effort: a second copy of the wizard
        // may hold a file open, and the wizard still starts.
        public static void Unpack(Assembly source, string programDir, string programData, string version, string exePath)
        {
            string folder = Bundle.Folder(programData, version);
            _folder = null;
            _problem = null;
            try
            {
                foreach (string name in source.GetManifestResourceNames())
                {
                    string rel = Bundle.RelPath(name);
                    if (rel == null) continue;
                    using (Stream s = source.GetManifestResourceStream(name))
                    {
                        string target = Path.Combine(folder, Local(rel));
                        // A file of the right size was unpacked by an earlier start of this version.
                        if (File.Exists(target) && new FileInfo(target).Length == s.Length) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (var f = File.Create(target)) s.CopyTo(f);
                    }
                }
                _folder = folder;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _problem = "The bundled tools couldn't be unpacked to " + folder + ": " + ex.Message;
                Trace.WriteLine("bundle: " + ex.Message);
            }

            string versions = Path.GetDirectoryName(folder);
            if (Directory.Exists(versions))
                foreach (string other in Bundle.OtherVersions(Directory.GetDirectories(versions), version))
                    Best(() => Directory.Delete(other, true));

            if (!string.IsNullOrEmpty(programDir) && Bundle.HasOldLayout(rel => File.Exists(Path.Combine(programDir, Local(rel)))))
            {
                // The marker goes last, so a cleanup cut short is tried again at the next start.
                foreach (string rel in Bundle.OldFiles().Skip(1).Concat(new[] { Bundle.OldMarker }))
                {
                    string file = Path.Combine(programDir, Local(rel));
                    if (File.Exists(file)) Best(() => File.Delete(file));
                }
                // Only folders the old files left empty go; anything the person kept there stays.
                foreach (string rel in Bundle.OldFolders)
                {
                    string dir = Path.Combine(programDir, Local(rel));
                    if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Best(() => Directory.Delete(dir));
                }
            }

            // Windows lets a running exe be renamed; the next start runs under the new name.
            string renamed = Bundle.RenameTarget(exePath);
            if (renamed != null && !File.Exists(renamed)) Best(() => File.Move(exePath, renamed));
        }

        // The unpacked tools folder; without one, a tools folder beside the program (the copy
        // install media carries). why hears the reason when neither is there.
        public static string ToolsDir(string programDir, Action<string> why)
        {
            string unpacked = _folder == null ? null : Path.Combine(_folder, "tools");
            if (unpacked != null && Directory.Exists(unpacked)) return unpacked;
            string beside = Path.Combine(programDir, "tools");
            if (Directory.Exists(beside)) return beside;
            if (why != null) why(_problem ?? "This build of the wizard has no bundled tools.");
            return unpacked ?? beside;
        }

        // The third-party notices the exe carries; a notices file beside the program for a build
        // without them; null when there are none.
        public static string Notices(string programDir)
        {
            using (Stream s = typeof(BundleFiles).Assembly.GetManifestResourceStream(Bundle.Prefix + NoticesName))
                if (s != null) using (var r = new StreamReader(s)) return r.ReadToEnd();
            string file = Path.Combine(programDir, NoticesName);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        // Bundle's paths use Windows separators.
        static string Local(string rel) { return rel.Replace('\\', Path.DirectorySeparatorChar); }

        static void Best(Action a)
        {
            try { a(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Trace.WriteLine("bundle cleanup: " + ex.Message); }
        }
    }
}
