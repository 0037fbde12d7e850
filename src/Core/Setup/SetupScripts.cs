#if LORVITOR_UTIL
#else
using System;
using System.Security;

namespace PlaybookWizard.Core.Setup
{
    /// <summary>
    /// The text the media writes into the new installation: SetupComplete.cmd lines, the
    /// scheduled-task definition that opens the wizard, the Startup-folder launcher, and the
    /// one-time copy script.
    /// </summary>
    public static class SetupScripts
    {
        public const string ExeName = "LORVITOR Wizard.exe";
        public const string TaskName = "PlaybookWizard-OOBE";
        public const string OobeMarker = "PlaybookWizard-OOBE";
        public const string DriversMarker = "Playbook Wizard-Drivers";
        public const string NoWuMarker = "Playbook Wizard-NoWUDrivers";
        public const string WifiMarker = "Playbook Wizard-WiFi";
        /// <summary>Where the scheduled task runs it from, under the system drive.</summary>
        public const string InstalledExe = @"%SystemDrive%\PlaybookWizard\" + ExeName;

        /// <summary>Driver lines: install every .inf folder the media carries, on any drive letter.</summary>
        public static string DriverLines()
        {
            return "rem Playbook Wizard-Drivers\r\n"
                 + "for %%d in (C D E F G H I J K L M N O P Q R S T U V W X Y Z) do "
                 + "if exist \"%%d:\\$WinPEDriver$\\\" %SystemRoot%\\System32\\pnputil.exe "
                 + "/add-driver \"%%d:\\$WinPEDriver$\\*.inf\" /subdirs /install >nul 2>&1\r\n";
        }

        public static string NoWuDriverLines()
        {
            return "rem Playbook Wizard-NoWUDrivers\r\n"
                 + "reg add \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\" "
                 + "/v ExcludeWUDriversInQualityUpdate /t REG_DWORD /d 1 /f >nul 2>&1\r\n"
                 + "reg add \"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\DriverSearching\" "
                 + "/v SearchOrderConfig /t REG_DWORD /d 0 /f >nul 2>&1\r\n";
        }

        public static string WifiLines()
        {
            return "rem Playbook Wizard-WiFi\r\n"
                 + "if exist \"%SystemDrive%\\PlaybookWizard\\wifi\\*.xml\" "
                 + "for %%f in (\"%SystemDrive%\\PlaybookWizard\\wifi\\*.xml\") do "
                 + "%SystemRoot%\\System32\\netsh.exe wlan add profile filename=\"%%f\" user=all >nul 2>&1\r\n";
        }

        public static string OobeTaskLines()
        {
            return "rem Playbook Wizard\r\n"
                 + "schtasks /create /tn \"" + TaskName + "\" /xml \"%SystemDrive%\\PlaybookWizard\\oobe-task.xml\" /f >nul 2>&1\r\n";
        }

        /// <summary>
        /// Added after existing content, never over it: the answer file may already use the same
        /// SetupComplete.cmd to load a script of its own from the media.
        /// </summary>
        public static string AppendOnce(string existing, string marker, string lines)
        {
            existing = existing ?? "";
            if (existing.Contains(marker)) return null;
            if (existing.Length > 0 && !existing.EndsWith("\n")) existing += "\r\n";
            if (existing.Length == 0) existing = "@echo off\r\n";
            return existing + lines;
        }

        /// <summary>
        /// The .cmd that copies the wizard onto the new Windows, since the newer Windows Setup skips
        /// sources\$OEM$, and adds the media's SetupComplete.cmd lines. Robocopy logs to the Windows temp folder.
        /// </summary>
        public static string MediaCopyScript()
        {
            return "@echo off\r\n"
                 + "rem Playbook Wizard: copies the wizard onto the new Windows (the newer Windows Setup skips sources\\$OEM$)\r\n"
                 + "set \"SRC=%~1\\sources\\$OEM$\"\r\n"
                 + "set \"LOG=%SystemRoot%\\Temp\\PlaybookWizard-copy.log\"\r\n"
                 + "if not exist \"%SystemDrive%\\PlaybookWizard\\" + ExeName + "\" "
                 + "robocopy \"%SRC%\\$1\" %SystemDrive%\\ /E /A-:R /R:1 /W:1 /NP /LOG+:\"%LOG%\" >nul\r\n"
                 + "if not exist \"%SystemRoot%\\Setup\\Scripts\" mkdir \"%SystemRoot%\\Setup\\Scripts\"\r\n"
                 + "set \"SC=%SystemRoot%\\Setup\\Scripts\\SetupComplete.cmd\"\r\n"
                 + "if not exist \"%SC%\" (copy /y \"%SRC%\\$$\\Setup\\Scripts\\SetupComplete.cmd\" \"%SC%\" >nul & exit /b 0)\r\n"
                 + "findstr /c:\"" + OobeMarker + "\" \"%SC%\" >nul || type \"%SRC%\\$$\\Setup\\Scripts\\SetupComplete.cmd\" >> \"%SC%\"\r\n"
                 + "exit /b 0\r\n";
        }

        /// <summary>
        /// A scheduled task that opens the wizard at sign-in of a user, with the highest rights available.
        /// </summary>
        public static string OobeTaskXml()
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n"
                 + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n"
                 + "  <RegistrationInfo><Description>Opens Playbook Wizard once after Windows is installed.</Description></RegistrationInfo>\r\n"
                 + "  <Triggers><LogonTrigger><Enabled>true</Enabled><Delay>PT10S</Delay></LogonTrigger></Triggers>\r\n"
                 + "  <Principals><Principal id=\"Author\"><GroupId>S-1-5-32-545</GroupId>"
                 + "<RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n"
                 + "  <Settings>\r\n"
                 + "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n"
                 + "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n"
                 + "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n"
                 + "    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\r\n"
                 + "    <Enabled>true</Enabled>\r\n"
                 + "  </Settings>\r\n"
                 + "  <Actions Context=\"Author\">"
                 + "<Exec><Command>" + SecurityElement.Escape(InstalledExe) + "</Command>"
                 + "<Arguments>-Oobe</Arguments></Exec></Actions>\r\n"
                 + "</Task>\r\n";
        }

        /// <summary>The all-account Startup-folder backup: runs only when the wizard is not done and the task is gone.</summary>
        public static string StartupLauncher()
        {
            return "@echo off\r\n"
                 + "if exist \"%SystemDrive%\\PlaybookWizard\\done\" exit /b\r\n"
                 + "schtasks /query /tn \"" + TaskName + "\" >nul 2>&1 && exit /b\r\n"
                 + "start \"\" \"%SystemDrive%\\PlaybookWizard\\" + ExeName + "\" -Oobe\r\n";
        }

        /// <summary>The argument string the cleanup scheduled task is created with.</summary>
        public static string CleanupTaskArgs(string dir)
        {
            return "/create /tn PlaybookWizard-Cleanup /sc onstart /ru SYSTEM /rl HIGHEST /f "
                 + "/tr \"cmd.exe /c rd /s /q \\\"" + dir + "\\\" & "
                 + "schtasks /delete /tn PlaybookWizard-Cleanup /f\"";
        }
    }
}
#endif
