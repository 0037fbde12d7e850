using System.Collections.Generic;
using PlaybookWizard.Core.Setup;

namespace PlaybookWizard.App
{
    // Where the media goes: "usb" with the stick's root, or "iso" (the ISO is picked after Create).
    internal sealed class MediaTarget
    {
        public string Kind = "";
        public string Root = "";
    }

    // A removable drive that already holds Windows Setup.
    internal sealed class SetupDrive
    {
        public string Root = "";
        public string Label = "";
        public long Size;
    }

    // One run of the media maker, stepped by the media timer: mount, copy, export, payload, iso.
    internal sealed class MediaJob
    {
        public string Kind = "";            // "usb" or "iso"
        public string Step = "";
        public int Tick;
        public IRunJob Proc;                // the tool running in this step, if any
        public string Err;                  // its log: pnputil's reply or mkisofs's progress
        // The form's picks
        public string DriversKind = "none";
        public string DriversFolder = "";
        public UnattendOptions Unattend;
        public int AppCount;
        public bool Wifi;
        public bool NoWu;
        public bool Auto;
        // A USB stick
        public string Root;
        // A new ISO: the source, where it is mounted, the copy it is built from, the tool and the output
        public string Iso;
        public string Drive;
        public string Label = "";           // the source's volume label, reused for the new ISO
        public long Size;
        public string Stage;
        public string Mk;
        public string Out;
        // Drivers
        public bool ExportStarted;
        public string DrvDest;
        public int DriverCount;
        // What the payload step reports
        public int WifiCount;
        public List<string> Failed = new List<string>();
        public List<string> Notes = new List<string>();
    }

    // A driver backup into a folder the person picked.
    internal sealed class BackupJob
    {
        public IRunJob Proc;
        public string Dest;
        public string Err;
        public int Tick;
    }

    public sealed partial class Wizard
    {
        // The media form's picks that have no control of their own to read back.
        private string _mediaDriversKind = "none";      // "none", "this" or "folder"
        private string _mediaDriversFolder = "";
        private string _mediaEdition = "Ask in Setup";  // a key of AnswerFile.EditionKeys
    }
}
