namespace LorviLix.Launcher
{
    // One report of the update; each report is a new value, since Progress<T> posts it later to
    // the UI thread.
    internal sealed class UpdateProgress
    {
        public UpdateProgress(string status, int doneFiles, int totalFiles, long doneBytes, long totalBytes)
        {
            Status = status;
            DoneFiles = doneFiles;
            TotalFiles = totalFiles;
            DoneBytes = doneBytes;
            TotalBytes = totalBytes;
        }

        public string Status { get; }
        public int DoneFiles { get; }
        public int TotalFiles { get; }
        public long DoneBytes { get; }
        public long TotalBytes { get; }
    }
}
