using System;

namespace DordaZo.Services.Interfaces
{
    /// <summary>
    /// A transfer through the WinFileService; FileSyncComplete is raised when it finishes or is cancelled.
    /// </summary>
    public interface IWinFileHandler
    {
        event EventHandler FileSyncComplete;
    }
}
