using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using PlaybookWizard.Core.Apps;
using PlaybookWizard.Core.Engine;
using PlaybookWizard.Core.Playbooks;

namespace PlaybookWizard.App
{
    // Everything the run page does to the PC: the engine run, its record, the restart, Explorer,
    // and the programs it starts (PowerShell, winget, app installers).
    internal interface IRunSystem
    {
        void PrepareEngine();
        void StartRun(Playbook pb, List<ApplyStep> list, RunState state);
        string SaveApplied(Playbook pb, List<string> picked, List<string> all, bool hadWarnings, bool halted);
        string RemovePrepareFiles();
        void StartExplorerIfMissing();
        void Restart();
        void RestoreShellNow(int oldShell);
        string FindWinget(out string note);
        IRunJob StartWinget(string winget, string id, string outFile);
        IRunJob StartDirectApp(AppEntry entry, string workDir);
        IRunJob StartPowerShellFile(string script);
    }

    // The real thing. Tests derive from it and replace only what Mono lacks (the process runner,
    // the user hives, the Store, the signature check, starting programs).
    internal class WindowsRunSystem : IRunSystem
    {
        private readonly string _prepareDir;
        private readonly RegistryKey _machine;
        private readonly string _programData;
        private IShellGuard _shell;     // the last run's, for putting Explorer's setting back on a close mid-run

        public WindowsRunSystem()
            : this(new WindowsPrepareSystem().DataDir, Registry.LocalMachine,
                   Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)) { }

        internal WindowsRunSystem(string prepareDir, RegistryKey machine, string programData)
        {
            _prepareDir = prepareDir; _machine = machine; _programData = programData;
        }

        // The wizard can be started without elevation to look at a playbook or make media;
        // applying one writes HKLM, services and tasks, so it stops here before any change.
        public void PrepareEngine()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                if (!new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator))
                    throw new UnauthorizedAccessException("Applying a playbook needs administrator rights. "
                        + "Start the wizard again with \"Run as administrator\".");
        }

        // The one place the engine is put together for a run, and started on its own thread.
        public void StartRun(Playbook pb, List<ApplyStep> list, RunState state)
        {
            // The bundled classes hive gives the Default profile one when it has none, so
            // per-user Classes changes reach new accounts too.
            string note = null;
            string usrClass = Path.Combine(BundleFiles.ToolsDir(AppDomain.CurrentDomain.BaseDirectory, m => note = m), "UsrClass.dat");
            if (!File.Exists(usrClass))
            {
                state.Emit(("No bundled UsrClass.dat, so a Default profile without one gets no Classes changes. " + note).Trim(), "INFO");
                usrClass = "";
            }
            IProcessRunner proc = NewProcessRunner(state);
            IUserHives hives = NewUserHives(state, proc, usrClass);
            var steps = new StepRunner(state, proc, new RegistryActions(state, proc, hives), hives,
                new WindowsTaskHost(), NewAppxHost(proc), pb.Root);
            _shell = new WindowsShellGuard(state, proc);
            new ApplyRun(steps, state, _shell, hives.UnloadAll, null).Start(list);
        }

        internal virtual IProcessRunner NewProcessRunner(IEngineLog log) { return new WindowsProcessRunner(); }

        internal virtual IUserHives NewUserHives(IEngineLog log, IProcessRunner proc, string usrClass) { return new UserHives(log, proc, usrClass); }

        internal virtual IAppxHost NewAppxHost(IProcessRunner proc) { return new WindowsAppxHost(proc); }

        public string SaveApplied(Playbook pb, List<string> picked, List<string> all, bool hadWarnings, bool halted)
        {
            return AppliedRecord.Save(pb, picked, all, hadWarnings, halted, _machine, _programData);
        }

        // "" when the prepare flow's folder is gone (or never was), else why it isn't.
        public string RemovePrepareFiles()
        {
            try
            {
                if (!string.IsNullOrEmpty(_prepareDir) && Directory.Exists(_prepareDir)) Directory.Delete(_prepareDir, true);
                return "";
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return ex.Message; }
        }

        // The run kept Explorer closed; without a taskbar the person is stuck, so one is started
        // in this session unless it is already there.
        public void StartExplorerIfMissing()
        {
            try
            {
                int session = Process.GetCurrentProcess().SessionId;
                foreach (Process p in Process.GetProcessesByName("explorer"))
                    using (p) if (p.SessionId == session) return;
                Process.Start(new ProcessStartInfo(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")) { UseShellExecute = false })?.Dispose();
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                Trace.WriteLine("explorer: " + ex.Message);
            }
        }

        // shutdown.exe answers with a Windows error code, which is what the caller shows.
        public void Restart()
        {
            using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(SystemDir, "shutdown.exe"), "/r /t 0")
                   { UseShellExecute = false, CreateNoWindow = true }))
                if (p.WaitForExit(15000) && p.ExitCode != 0) throw new Win32Exception(p.ExitCode);
        }

        // The run thread puts the setting back when it ends; a window closed mid-run can't wait for that.
        public void RestoreShellNow(int oldShell)
        {
            if (_shell != null) _shell.Restore(oldShell);
        }

        // The playbook may have unregistered App Installer for this account; registering it
        // again brings winget.exe back when the package is still on the PC.
        public string FindWinget(out string note)
        {
            note = "";
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string path = Winget.FindPath(Environment.GetEnvironmentVariable("PATH"), local);
            if (path.Length > 0) return path;
            string why = WindowsAppxHost.RegisterByFamilyName(Winget.AppInstallerFamily);
            path = Winget.FindPath(Environment.GetEnvironmentVariable("PATH"), local);
            if (path.Length == 0) note = Winget.MissingText(why);
            return path;
        }

        public IRunJob StartWinget(string winget, string id, string outFile)
        {
            return StartProcess(winget, Winget.ArgLine(id), outFile);
        }

        public IRunJob StartDirectApp(AppEntry entry, string workDir)
        {
            return new DirectAppJob(this, entry, workDir);
        }

        public IRunJob StartPowerShellFile(string script)
        {
            return StartProcess(Path.Combine(SystemDir, @"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\"", null);
        }

        // Hidden; with outFile, what the program prints goes there as it comes.
        internal virtual IRunJob StartProcess(string exe, string args, string outFile)
        {
            return new ProcJob(exe, args, outFile);
        }

        // The publisher on the file's Authenticode signature when Windows trusts it, else "".
        internal virtual string VerifiedSigner(string file)
        {
            var info = new WinTrustFileInfo { Size = Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = file };
            IntPtr pInfo = Marshal.AllocHGlobal(info.Size);
            Marshal.StructureToPtr(info, pInfo, false);
            try
            {
                var data = new WinTrustData { Size = Marshal.SizeOf(typeof(WinTrustData)), UiChoice = 2 /* none */, UnionChoice = 1 /* file */, File = pInfo };
                if (WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) != 0) return "";
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file)))
                    return cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            }
            catch (System.Security.Cryptography.CryptographicException) { return ""; }
            finally
            {
                Marshal.DestroyStructure(pInfo, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pInfo);
            }
        }

        // A 32-bit process on 64-bit Windows sees SysWOW64 as System32; Sysnative is the real one.
        internal static string SystemDir
        {
            get
            {
                return Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative") : Environment.SystemDirectory;
            }
        }

        static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WinTrustFileInfo
        {
            public int Size;
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct WinTrustData
        {
            public int Size;
            public IntPtr PolicyCallbackData, SipClientData;
            public int UiChoice, RevocationChecks, UnionChoice;
            public IntPtr File;
            public int StateAction;
            public IntPtr StateData, UrlReference;
            public int ProvFlags, UiContext;
            public IntPtr SignatureSettings;
        }
    }

    // A started program. With an output file, what it prints is written there line by line,
    // shared for reading, so the log can read its tail once it is done.
    internal sealed class ProcJob : IRunJob
    {
        readonly Process _p;
        readonly object _lock = new object();
        StreamWriter _out;

        public ProcJob(string exe, string args, string outFile)
        {
            var si = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
            if (outFile != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(outFile));
                _out = new StreamWriter(new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = true;
            }
            _p = new Process { StartInfo = si };
            _p.OutputDataReceived += Write;
            _p.ErrorDataReceived += Write;
            try { _p.Start(); }
            catch { Close(); throw; }
            if (outFile != null) { _p.BeginOutputReadLine(); _p.BeginErrorReadLine(); }
        }

        void Write(object sender, DataReceivedEventArgs e)
        {
            lock (_lock) if (_out != null && e.Data != null) _out.WriteLine(e.Data);
        }

        void Close()
        {
            lock (_lock) { if (_out != null) _out.Dispose(); _out = null; }
        }

        public bool HasExited
        {
            get
            {
                if (!_p.HasExited) return false;
                // The last lines may still be in the pipe until WaitForExit has read them.
                if (_out != null) { _p.WaitForExit(); Close(); }
                return true;
            }
        }

        public int ExitCode { get { return _p.ExitCode; } }

        public void Kill() { _p.Kill(); Close(); }
    }

    // A direct download, on its own thread: download (capped), check the signature, then run the
    // installer, or for an AsUser app leave it to RunOnce at the next sign-in. A download whose
    // signer doesn't match is deleted and never run.
    internal sealed class DirectAppJob : IAppJob
    {
        readonly WindowsRunSystem _sys;
        readonly AppEntry _entry;
        readonly string _workDir;
        readonly Thread _thread;
        volatile bool _stop;
        volatile WebRequest _request;
        volatile IRunJob _installer;

        public DirectAppJob(WindowsRunSystem sys, AppEntry entry, string workDir)
        {
            _sys = sys; _entry = entry; _workDir = workDir;
            _thread = new Thread(Run) { IsBackground = true, Name = "App install " + entry.Id };
            _thread.Start();
        }

        public string Stage { get; private set; } = "Downloading";
        public WingetResult Result { get; private set; } = new WingetResult { Ok = false, Text = "stopped" };
        public string Detail { get; private set; } = "";
        public bool HasExited { get { return !_thread.IsAlive; } }
        public int ExitCode { get; private set; } = -1;

        public void Kill()
        {
            _stop = true;
            WebRequest r = _request; if (r != null) r.Abort();
            IRunJob i = _installer; if (i != null && !i.HasExited) i.Kill();
        }

        void Run()
        {
            string file = null, outFile = null;
            try
            {
                Directory.CreateDirectory(_workDir);
                bool msi;
                file = Download(out msi);
                if (_stop) return;
                Stage = "Checking";
                // Held open for reading only, so nobody can swap the file between the check and the run.
                using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    string signer = _sys.VerifiedSigner(file);
                    if (!DirectInstall.SignerMatches(signer, _entry.Signer))
                    {
                        Result = new WingetResult { Ok = false, Text = "the download isn't signed by " + _entry.Signer + ", so it was not run" };
                        Detail = signer.Length == 0 ? "it has no signature Windows trusts" : "it is signed by " + signer;
                        return;
                    }
                    if (_entry.AsUser)
                    {
                        // HKLM's RunOnce runs as whoever signs in next, which is the person
                        // this is for, also when the wizard itself runs as SYSTEM.
                        string cmd = DirectInstall.RunOnceCommand(file, _entry.Args);
                        if (cmd == null) { Result = new WingetResult { Ok = false, Text = "its install line is too long for RunOnce" }; return; }
                        using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        using (RegistryKey k = hklm.CreateSubKey(WindowsPrepareSystem.RunOnceKey))
                            k.SetValue(DirectInstall.RunOnceName(_entry.Id), cmd, RegistryValueKind.String);
                        Result = new WingetResult { Ok = true, Later = true, Text = "installs when you sign in after the restart" };
                        file = null;    // RunOnce deletes it after the install
                        return;
                    }
                    Stage = "Installing";
                    var line = DirectInstall.CommandLine(file, _entry.Args, msi, WindowsRunSystem.SystemDir);
                    outFile = file + ".txt";
                    _installer = _sys.StartProcess(line.Item1, line.Item2, outFile);
                    while (!_installer.HasExited)
                    {
                        if (_stop) { _installer.Kill(); return; }
                        Thread.Sleep(250);
                    }
                    ExitCode = _installer.ExitCode;
                    Result = DirectInstall.Result(ExitCode);
                    if (File.Exists(outFile)) Detail = Winget.Tail(File.ReadAllLines(outFile));
                }
            }
            catch (Exception ex) when (ex is WebException || ex is IOException || ex is UnauthorizedAccessException
                || ex is Win32Exception || ex is InvalidOperationException || ex is NotSupportedException || ex is UriFormatException)
            {
                Result = new WingetResult { Ok = false, Text = Stage == "Downloading" ? "the download failed" : "the installer could not be run" };
                Detail = ex.Message;
            }
            finally
            {
                foreach (string f in new[] { file, outFile })
                    try { if (f != null) File.Delete(f); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { /* still in use: leave it behind */ }
            }
        }

        // Into DirectInstall.FileFor, named by the final address after redirects (an .msi is
        // msiexec's job); more than MaxBytes is refused, so a hostile redirect can't fill the disk.
        string Download(out bool msi)
        {
            WebRequest req = WebRequest.Create(_entry.Url);
            var http = req as HttpWebRequest;
            if (http != null) http.UserAgent = "LORVITOR Wizard";
            _request = req;
            using (WebResponse resp = req.GetResponse())
            {
                if (resp.ContentLength > DirectInstall.MaxBytes) throw new IOException("the download is larger than " + DirectInstall.MaxBytes + " bytes");
                msi = DirectInstall.IsMsi(resp.ResponseUri.AbsoluteUri);
                string file = DirectInstall.FileFor(_workDir, _entry.Id, msi);
                string part = file + ".part";
                try
                {
                    using (Stream src = resp.GetResponseStream())
                    using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buf = new byte[81920];
                        long total = 0;
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            total += n;
                            if (total > DirectInstall.MaxBytes) throw new IOException("the download is larger than " + DirectInstall.MaxBytes + " bytes");
                            dst.Write(buf, 0, n);
                        }
                    }
                    if (File.Exists(file)) File.Delete(file);
                    File.Move(part, file);
                }
                finally { if (File.Exists(part)) File.Delete(part); }
                return file;
            }
        }
    }
}
