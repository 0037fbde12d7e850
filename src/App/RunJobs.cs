namespace PlaybookWizard.App
{
    /// <summary>A program the wizard started and watches from a timer.</summary>
    internal interface IRunJob
    {
        bool HasExited { get; }
        int ExitCode { get; }
        void Kill();
    }
}
