using System.Collections.Generic;

namespace PlaybookWizard.Core.Engine
{
    /// <summary>Where the engine writes its log lines; level is INFO, WARN or ERROR.</summary>
    public interface IEngineLog { void Emit(string line, string level); }

    public sealed class ProcessResult { public int Code; public string Output = ""; }

    /// <summary>Starts a program as one of the ProcKind accounts and waits for it.</summary>
    public interface IProcessRunner
    {
        ProcessResult Run(int kind, string exe, string args, string cwd, int timeoutMs, bool hidden = true, bool capture = false);
    }

    /// <summary>Who a program runs as, the runas names of a step: currentUser, currentUserElevated, trustedInstaller, system.</summary>
    public static class ProcKind
    {
        public const int CurrentUser = 0, SilentElevated = 1, TrustedInstaller = 2, System = 3;

        /// <summary>A step's runas value; anything unknown runs as TrustedInstaller, as StepInfo describes it.</summary>
        public static int FromRunAs(string runas)
        {
            switch ((runas ?? "").ToLowerInvariant())
            {
                case "currentuser": return CurrentUser;
                case "currentuserelevated": return SilentElevated;
                case "system": return System;
                default: return TrustedInstaller;
            }
        }
    }

    /// <summary>The registry's fallback names the same account.</summary>
    public static class EngineRun { public const int TrustedInstaller = ProcKind.TrustedInstaller; }

    /// <summary>Every account's HKEY_USERS key, signed in or mounted.</summary>
    public interface IUserHives
    {
        string CurrentSid();
        IList<string> SignedInSids();
        IList<string> OtherUserHives();
        void UnloadAll();
    }

    public interface IShellGuard
    {
        int KeepExplorerClosed();
        void Restore(int oldValue);
    }

    public interface IRegistryActions
    {
        void ApplyValue(object p);
        void ApplyKey(object p);
    }

    public interface ITaskHost
    {
        bool TaskExists(string path);
        /// <summary>The folder's task names, or null when the folder can't be opened.</summary>
        IList<string> FolderTasks(string folder);
        void DeleteTask(string folder, string name);
        void DeleteFolder(string parent, string name);
    }

    public interface IAppxHost
    {
        IList<AppxPkg> AllPackages();
        IList<AppxPkg> CurrentUserPackages();
        /// <summary>Null on success.</summary>
        RemoveError Remove(string fullName, bool allUsers);
        IList<KeyValuePair<string, string>> Provisioned();
        void RemoveProvisioned(string packageName);
        void AllowRemoval(string familyName);
    }

    /// <summary>One concrete registry key a step's path names.</summary>
    public sealed class RegTarget { public string Hive = "", Sub = "", Label = ""; }

    /// <summary>How a step went; Halt stops the run.</summary>
    public sealed class StepResult { public bool Ok = true, Halt; public string Note = ""; }
}
