namespace DordaZo.Services
{
    /// <summary>
    /// The console's own reference-file work, started from the main window's timer: while the data service is
    /// disabled the console watches the sites' folders itself; once it runs again, the console's watchers stop.
    /// </summary>
    public class RefWorker
    {
        public async Task<bool> StartPrSetTasks()
        {
            return await Program.RefFileWatcherService.StartAsync();
        }

        public async Task<bool> StartClearRefFilesQueueAsync()
        {
            return await Program.RefFileWatcherService.StopAsync();
        }
    }
}
