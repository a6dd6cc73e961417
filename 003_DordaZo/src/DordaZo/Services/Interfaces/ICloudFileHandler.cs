using System;

namespace DordaZo.Services.Interfaces
{
    /// <summary>
    /// A download from the cloud file server; FileSyncComplete is raised when it finishes or is cancelled.
    /// </summary>
    public interface ICloudFileHandler
    {
        event EventHandler FileSyncComplete;
    }
}
