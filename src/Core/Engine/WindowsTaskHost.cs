/*
 * Reads and deletes scheduled tasks through Task Scheduler's late-bound COM interface using
 * dynamic. The service object is created and connected on first use and then reused for every
 * call. The read methods turn COM and file-not-found errors into false or null, while the delete
 * methods let every exception propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace PlaybookWizard.Core.Engine
{
    /// <summary>Reads the scheduler through the dispatch interface the Task
    /// Scheduler exposes, so nothing links against the taskschd interop
    /// assembly.</summary>
    public sealed class WindowsTaskHost : ITaskHost
    {
        private dynamic _svc;

        private dynamic Service()
        {
            if (_svc == null)
            {
                // Passing true makes a missing ProgID throw instead of returning null.
                _svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
                // Connect with no arguments connects to the local scheduler as the current user.
                _svc.Connect();
            }
            return _svc;
        }

        public bool TaskExists(string path)
        {
            // The path is looked up starting from the root folder.
            try { return Service().GetFolder("\\").GetTask(path) != null; }
            catch (Exception e) when (e is COMException || e is FileNotFoundException) { return false; }
        }

        public IList<string> FolderTasks(string folder)
        {
            dynamic f;
            // Null means the folder could not be opened; an empty list means it exists but has no
            // tasks.
            try { f = Service().GetFolder(folder); }
            catch (Exception e) when (e is COMException || e is FileNotFoundException) { return null; }

            var names = new List<string>();
            foreach (dynamic t in (System.Collections.IEnumerable)f.GetTasks(1))
                names.Add((string)t.Name);
            return names;
        }

        public void DeleteTask(string folder, string name)
        {
            dynamic f = Service().GetFolder(folder);
            f.DeleteTask(name, 0);
        }

        public void DeleteFolder(string parent, string name)
        {
            dynamic f = Service().GetFolder(parent);
            f.DeleteFolder(name, 0);
        }
    }
}
