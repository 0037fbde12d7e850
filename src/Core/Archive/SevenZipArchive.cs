using System.IO;

namespace PlaybookWizard.Core.Archive
{
    // Placeholder until the 7z reader lands.
    public static class SevenZipArchive
    {
        public static void ExtractAll(byte[] data, string password, string destDir)
        {
            throw new InvalidDataException("The archive reader is not written yet.");
        }
    }
}
