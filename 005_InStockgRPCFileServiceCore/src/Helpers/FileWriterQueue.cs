using System.Collections.Concurrent;
using System.Net;

namespace InStockgRPCFileServiceCore.Helpers
{
    /// <summary>
    /// Writes the queued transaction files where they go: each item's temp file (TempFilePath/TempFileName) is appended
    /// to OriginalFileName in OriginalFilePath, then a flag file (".txt" -> ".flg") beside it, as the console's
    /// QueueTransFileWriter does. A UNC path is opened with the stored credentials when upload credentials are active.
    /// </summary>
    public class FileWriterQueue
    {
        private readonly ConcurrentQueue<QueueFileModel> _FileQueue = new ConcurrentQueue<QueueFileModel>();
        private readonly object _lock = new object();
        private bool IsProcessing;

        public void AddtoQueue(QueueFileModel qf)
        {
            _FileQueue.Enqueue(qf);
            Utility.Log("File [" + qf.TempFileName + "] added to the Queue");
            lock (_lock)
            {
                if (IsProcessing) return;
                IsProcessing = true;
            }
            Task.Run(ProcessQueue);
        }

        public int QueueCount()
        {
            return _FileQueue.Count;
        }

        private async Task ProcessQueue()
        {
            while (true)
            {
                QueueFileModel qf;
                lock (_lock)
                {
                    if (!_FileQueue.TryDequeue(out qf))
                    {
                        IsProcessing = false;
                        return;
                    }
                }
                try
                {
                    var netsettings = await DBUtility.GetNetCredSettings();
                    if (qf.OriginalFilePath.StartsWith(@"\\") && netsettings != null && netsettings.IsActiveUpload == 1)
                    {
                        var credentials = new NetworkCredential(netsettings.Username, netsettings.Password, netsettings.DomainName);
                        using (new ConnectToSharedFolder(qf.OriginalFilePath, credentials))
                        {
                            await WriteFile(qf);
                        }
                    }
                    else
                    {
                        await WriteFile(qf);
                    }
                }
                catch (Exception ex)
                {
                    await Utility.LogError(ex);
                }
            }
        }

        private static async Task WriteFile(QueueFileModel qf)
        {
            var tempFile = Path.Combine(qf.TempFilePath, qf.TempFileName);
            if (!File.Exists(tempFile))
            {
                await Utility.Log($"ProcessQueue: Processing abort, file not found on temp path [{tempFile}]");
                return;
            }
            var newPath = Path.Combine(qf.OriginalFilePath, qf.OriginalFileName);
            var newFlagPath = Path.Combine(qf.OriginalFilePath, qf.OriginalFileName.Replace(".txt", ".flg"));
            using (var stream = new FileStream(newPath, FileMode.Append, FileAccess.Write))
            {
                var bytes = File.ReadAllBytes(tempFile);
                stream.Write(bytes, 0, bytes.Length);
            }
            if (!File.Exists(newFlagPath))
            {
                File.Create(newFlagPath).Close();
            }
            await Utility.Log($"ProcessQueue: [{tempFile}] written to [{newPath}]");
        }
    }
}
