using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Management.Deployment;


namespace PlaybookWizard.Core.Engine
{
    /// <summary>One installed package.</summary>
    public sealed class AppxPkg { public string Name = "", FullName = "", FamilyName = "", InstallLocation = ""; }
    /// <summary>One package removal's failure: its HResult and message.</summary>
    public sealed class RemoveError { public int HResult; public string Message = ""; }
    /// <summary>The folders package removal works in, passed in rather than hardcoded so a test can point them at a scratch folder instead of the machine's real ones.</summary>
    public sealed class AppxPaths { public string AssassinExe; public string UsersRoot = Path.GetDirectoryName(Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public"), WinDir = Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); }
}
