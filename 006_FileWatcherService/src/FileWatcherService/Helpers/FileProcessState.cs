namespace FileWatcherService.Helpers
{
    /// <summary>
    /// Load status of a reference file, stored in fileinfo.datastatus (see FileHandler.GetFileProcessStatus).
    /// </summary>
    public enum FileProcessState
    {
        COMPLETED = 0,
        ERROR = 1,
        PROCESSING = 2,
        INITIAL = 3
    }
}
