namespace PlaybookWizard.Core.Engine
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Microsoft Store app inventory, removal, re-adding and provisioning.
    ///
    /// The inventory, removal and re-registration go through the Windows.Management.Deployment API directly.
    /// Provisioned packages are listed and removed with dism, and the non-removable policy is cleared with Windows PowerShell.
    /// </summary>
    public sealed class WindowsAppxHost : IAppxHost
    {
        private readonly IProcessRunner _proc;
        /// <summary>
        /// One manager is shared by this instance, while the static RegisterByFamilyName makes its
        /// own.
        /// </summary>
        private readonly Windows.Management.Deployment.PackageManager _pm = new Windows.Management.Deployment.PackageManager();

        public WindowsAppxHost(IProcessRunner proc) { this._proc = proc; }

        /// <summary>Takes one Windows.Management.Deployment.Package to the engine's plain-data AppxPkg.
        /// If the install path can't be read, the install location stays blank instead of failing the row.</summary>
        private static AppxPkg Info(Windows.ApplicationModel.Package p)
        {
            AppxPkg a = new AppxPkg { Name = p.Id.Name, FullName = p.Id.FullName, FamilyName = p.Id.FamilyName };
            // Only these four exceptions leave the location blank; any other exception still fails
            // the row.
            try { a.InstallLocation = p.InstalledPath ?? ""; } catch (ArgumentException) { } catch (FileNotFoundException) { }
                catch (UnauthorizedAccessException) { } catch (COMException) { }
            return a;
        }

        /// <summary>Every package the package manager reports, uncached.</summary>
        public IList<AppxPkg> AllPackages()
        {
            List<AppxPkg> l = new List<AppxPkg>();
            foreach (Windows.ApplicationModel.Package p in _pm.FindPackages()) l.Add(Info(p));
            return l;
        }

        /// <summary>The packages installed for the current user (empty user name = the calling process's own user).</summary>
        public IList<AppxPkg> CurrentUserPackages()
        {
            List<AppxPkg> l = new List<AppxPkg>();
            foreach (Windows.ApplicationModel.Package p in _pm.FindPackagesForUser("")) l.Add(Info(p));
            return l;
        }

        /// <summary>Registers a package by its family name and waits for the operation to finish.
        /// Returns "" on success, otherwise a short failure or status text.</summary>
        public static string RegisterByFamilyName(string family)
        {
            try
            {
                Windows.Management.Deployment.PackageManager pm = new Windows.Management.Deployment.PackageManager();
                Windows.Foundation.IAsyncOperationWithProgress<Windows.Management.Deployment.DeploymentResult, Windows.Management.Deployment.DeploymentProgress> op =
                    pm.RegisterPackageByFamilyNameAsync(family, null, Windows.Management.Deployment.DeploymentOptions.None, null, null);
                using (System.Threading.ManualResetEventSlim done = new System.Threading.ManualResetEventSlim())
                {
                    // If the operation has already finished when Completed is assigned, WinRT
                    // calls the handler at once, so the wait below cannot miss the signal. It
                    // blocks with no timeout and no cancellation.
                    op.Completed = (o, s) => done.Set();
                    done.Wait();
                }
                try
                {
                    if (op.Status == Windows.Foundation.AsyncStatus.Error) return op.ErrorCode?.Message ?? "registering it failed";
                    if (op.Status != Windows.Foundation.AsyncStatus.Completed) return "registering it ended: " + op.Status;
                    Windows.Management.Deployment.DeploymentResult res = op.GetResults();
                    // A Completed status can still carry a failure in ExtendedErrorCode, so that
                    // is checked as well. A negative HRESULT prints as eight hex digits, for
                    // example -1 gives "error 0xFFFFFFFF".
                    return res.ExtendedErrorCode != null && res.ExtendedErrorCode.HResult != 0 ? (res.ErrorText ?? "error 0x" + res.ExtendedErrorCode.HResult.ToString("X8")) : "";
                }
                finally { op.Close(); }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException)) { return ex.Message; }
        }

        /// <summary>Removes the named package (FullName), for all users when asked, and waits for the operation to finish.
        /// null on success; otherwise the failure's message and HRESULT.</summary>
        public RemoveError Remove(string fullName, bool allUsers)
        {
            try
            {
                Windows.Foundation.IAsyncOperationWithProgress<Windows.Management.Deployment.DeploymentResult, Windows.Management.Deployment.DeploymentProgress> op =
                    _pm.RemovePackageAsync(fullName, allUsers ? Windows.Management.Deployment.RemovalOptions.RemoveForAllUsers : Windows.Management.Deployment.RemovalOptions.None);
                using (System.Threading.ManualResetEventSlim done = new System.Threading.ManualResetEventSlim())
                {
                    op.Completed = (o, s) => done.Set();
                    done.Wait();
                }
                try
                {
                    // HResult is -1 whenever no error code is available, both here and for the
                    // Canceled or Started statuses below.
                    if (op.Status == Windows.Foundation.AsyncStatus.Error) return new RemoveError { Message = op.ErrorCode?.Message ?? "", HResult = op.ErrorCode?.HResult ?? -1 };
                    if (op.Status != Windows.Foundation.AsyncStatus.Completed) return new RemoveError { Message = "removal " + op.Status,
                        HResult = -1 };
                    Windows.Management.Deployment.DeploymentResult res = op.GetResults();
                    // As in registration, a Completed removal with a non-zero extended code is
                    // treated as a failure.
                    return res.ExtendedErrorCode != null && res.ExtendedErrorCode.HResult != 0 ? new RemoveError { Message = res.ErrorText ?? "",
                        HResult = res.ExtendedErrorCode.HResult } : null;
                }
                finally { op.Close(); }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException)) { return new RemoveError { Message = ex.Message, HResult = ex.HResult }; }
        }

        /// <summary>Lines of `dism /online /get-provisionedappxpackages`, parsed into (DisplayName, PackageName) pairs.
        /// Lines other than "DisplayName :" and "PackageName :" are skipped. Throws if dism fails.</summary>
        public IList<KeyValuePair<string, string>> Provisioned()
        {
            ProcessResult r = _proc.Run(ProcKind.SilentElevated, "dism.exe",
                "/online /english /get-provisionedappxpackages", null, 120_000, true, true);
            if (r.Code != 0) throw new InvalidOperationException("dism couldn't list the provisioned apps (exit " + r.Code + ")");
            List<KeyValuePair<string, string>> l = new List<KeyValuePair<string, string>>();
            string display = null;
            foreach (string line in Regex.Split(r.Output ?? "", "\r?\n"))
            {
                // Spaces around the colon and at the line's end are trimmed, so "  DisplayName :
                // Foo  " yields "Foo".
                Match m = Regex.Match(line, @"^\s*(DisplayName|PackageName)\s*:\s*(.*?)\s*$");
                if (!m.Success) continue;
                // A DisplayName is held until the next PackageName. If two arrive in a row, the
                // later one wins.
                if (m.Groups[1].Value == "DisplayName") display = m.Groups[2].Value;
                else
                {
                    // A PackageName with no DisplayName before it gets "". Resetting display stops
                    // one name from being paired with two packages.
                    l.Add(new KeyValuePair<string, string>(display ?? "", m.Groups[2].Value));
                    display = null;
                }
            }
            return l;
        }

        /// <summary>Removes one provisioned package (by the full package name dism reports) — throws if dism fails.</summary>
        public void RemoveProvisioned(string packageName)
        {
            ProcessResult r = _proc.Run(ProcKind.SilentElevated, "dism.exe",
                "/online /english /remove-provisionedappxpackage /packagename:\"" + (packageName ?? "").Replace("\"", "") + "\"", null, 300_000, true, true);
            if (r.Code != 0) throw new InvalidOperationException("dism couldn't remove the provisioned " + packageName + " (exit " + r.Code + ")");
        }

        /// <summary>Clears the non-removable policy for a package family where Set-NonRemovableAppsPolicy exists; throws with its output on failure.</summary>
        public void AllowRemoval(string familyName)
        {
            // single quotes are doubled for the PowerShell string; double quotes would end the command-line argument.
            string arg = "if (Get-Command Set-NonRemovableAppsPolicy -ErrorAction SilentlyContinue) { Set-NonRemovableAppsPolicy -Online -PackageFamilyName '" +
                familyName.Replace("'", "''").Replace("\"", "") + "' -NonRemovable 0 -ErrorAction Stop | Out-Null }";
            // When the cmdlet is absent, the script does nothing and exits 0, so the call returns
            // without error. -ErrorAction Stop makes a cmdlet failure terminating, which gives a
            // non-zero exit. The timeout is one minute.
            ProcessResult r = _proc.Run(ProcKind.SilentElevated, @"WindowsPowerShell\v1.0\powershell.exe",
                "-NoP -ExecutionPolicy Bypass -NonInteractive -C \"" + arg + "\"", null, 60_000, true, true);
            if (r.Code != 0) throw new InvalidOperationException((r.Output ?? "").Trim());
        }
    }
}
