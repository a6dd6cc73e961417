/*
 * Copies queued temp files into their target folders, sometimes through a network-credential
 * connection, and writes an empty flag file next to each target once its bytes are appended. The
 * constructor loads credential settings from the database and starts a drain loop. AddtoQueue puts
 * items on a static queue shared by every instance and then calls the same loop. ProcessQueue
 * dequeues until the queue is empty; for each item it ensures the target file exists
 * (CheckAndCreateFile), appends the temp file's bytes, then calls CreateFlagFile. TransUploadPath
 * is overwritten for each item and read by both helpers, so it must be set before they run.
 */
using DordaZo.Database;
using DordaZo.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace DordaZo.Helpers
{
    public class QueueTransFileWriter
    {
        /// <summary>
        /// Static, so items enqueued through any instance are drained by whichever instance's loop
        /// is running.
        /// </summary>
        private static ConcurrentQueue<QueueTransFileModel> _FileQueue = new ConcurrentQueue<QueueTransFileModel>();
        private CancellationToken _token;
        private CancellationTokenSource _source;
        public string TransUploadPath;
        /// <summary>
        /// Set while a drain loop runs, so a call arriving in the meantime returns at once; it is
        /// cleared on every exit from the loop: cancellation, empty queue or exception.
        /// </summary>
        private bool IsProcessing;
        /// <summary>
        /// Filled by loadCredSettings; while it is null, ProcessQueue discards every item it
        /// dequeues.
        /// </summary>
        public static SettingsNetCredentials settingsNetCredentials = null;

        public QueueTransFileWriter()
        {
            _source = new CancellationTokenSource();
            TransUploadPath = string.Empty;
            // Only a starting value, because ProcessQueue replaces it with each item's
            // OriginalFilePath.
            TransUploadPath = Utility.getSettings("appSettings", "UploadPath");
            loadCredSettings();
            Task.Delay(1000);
            _token = _source.Token;
            // Starts the first drain; with an empty queue it clears IsProcessing and ends straight
            // away.
            Task.Run(ProcessQueue, _token);
        }

        /// <summary>
        /// Blocks on the database task's Result, stores it in the static field, then returns a new
        /// task that yields the same object; silent skips the log line, and the password is never
        /// logged.
        /// </summary>
        public static Task<SettingsNetCredentials> loadCredSettings(bool silent = false)
        {
            var x = DBUtility.GetNetCredSettings();
            settingsNetCredentials = x.Result;
            if (!silent)
            {
                Utility.Log($"Loading credential data: Domain[{settingsNetCredentials.DomainName}], User[{settingsNetCredentials.Username}], DownloadActive[{settingsNetCredentials.IsActiveDownload}], UploadActive[{settingsNetCredentials.IsActiveUpload}], DisabledService:[{settingsNetCredentials.IsDHServiceDisabled}]");
            }
            return Task.Run(() => { return x.Result; });
        }

        public void AddtoQueue(QueueTransFileModel qf)
        {
            _FileQueue.Enqueue(qf);
            Utility.Log("File [" + qf.TempFileName + "] added to the Queue");
            // ProcessQueue is async void, so this call runs synchronously only up to its first
            // await and does not wait for the drain to finish.
            ProcessQueue();
        }

        public int QueueCount()
        {
            return _FileQueue.Count;
        }

        public async void ProcessQueue()
        {
            if (this.IsProcessing)
                return;

            this.IsProcessing = true;

            while (true)
            {
                if (_token.IsCancellationRequested)
                {
                    await Utility.Log("ProcessQueue: File Queue Cancelled!");
                    this.IsProcessing = false;
                    return;
                }

                try
                {
                    QueueTransFileModel qf;
                    if (_FileQueue.TryDequeue(out qf))
                    {
                        // Both helpers combine this path with OriginalFileName, so an item with
                        // path @"\\host\in" and name "T01.txt" is written to @"\\host\in\T01.txt".
                        TransUploadPath = qf.OriginalFilePath;
                        var isNetworkShare = TransUploadPath.StartsWith(@"\\");

                        Utility.Log($"ProcessQueue: will drop data to path [{TransUploadPath}]");
                        // The item has already been dequeued, so skipping it here discards it;
                        // items are processed only when settings are loaded and
                        // IsDHServiceDisabled equals 1.
                        if (settingsNetCredentials == null || settingsNetCredentials.IsDHServiceDisabled != 1)
                        {
                            continue;
                        }
                        
                        // Credentials are used only for UNC paths when upload is active; any other
                        // case takes the else branch and uses the process's own identity.
                        if (((settingsNetCredentials != null && settingsNetCredentials.IsActiveUpload == 1) && isNetworkShare))
                        {
                            Utility.Log($"Using credentials to access path [{TransUploadPath}]");
                            string domainName = settingsNetCredentials.DomainName;
                            string userName = settingsNetCredentials.Username;
                            string password = settingsNetCredentials.Password;

                            NetworkCredential theNetworkCredential = new NetworkCredential(userName, password, domainName);
                            // The connection stays open for the whole copy and flag write and is
                            // disposed afterwards.
                            using (ConnectToSharedFolder connectToSharedFolder = new ConnectToSharedFolder(TransUploadPath, theNetworkCredential))
                            {
                                await Utility.Log($"ProcessQueue: File [{qf.TempFileName}] found in the Queue");
                                var tempResult = Path.Combine(qf.TempFilePath, qf.TempFileName);

                                if (File.Exists(tempResult))
                                {
                                    await Utility.Log($"ProcessQueue: Processing [{tempResult}]");

                                    // The flag file is created once the data file is filled.
                                    var checkPathResult = await CheckAndCreateFile(qf);

                                    // A null result means CheckAndCreateFile has already logged
                                    // its exception; throwing ends the drain, and the rest of the
                                    // queue waits for the next AddtoQueue.
                                    if (checkPathResult != null)
                                    {
                                        byte[] transContent = File.ReadAllBytes(tempResult);
                                        // Existing content of the target is kept and the temp
                                        // file's bytes are added after it.
                                        AppendAllBytes(checkPathResult, transContent);
                                        await CreateFlagFile(qf);
                                    }
                                    else
                                    {
                                        throw new Exception("Unable to create file!*****");
                                    }
                                    Thread.Sleep(50);
                                    await Utility.Log($"ProcessQueue: Processing [{tempResult}] is finished");
                                }
                                else
                                {
                                    await Utility.Log($"ProcessQueue: Processing abort, file not found on temp path [{tempResult}]");
                                }
                                tempResult = null;
                            }
                        }
                        else
                        {
                            // Same steps as the credential branch, but with no shared-folder
                            // connection.
                            Utility.Log($"Credentials not provided or not active, accessing path [{TransUploadPath}]");
                            await Utility.Log($"ProcessQueue: File [{qf.TempFileName}] found in the Queue");
                            string tempResult = Path.Combine(qf.TempFilePath, qf.TempFileName);
                            if (File.Exists(tempResult))
                            {
                                await Utility.Log($"ProcessQueue: Processing [{tempResult}]");
                                var checkPathResult = await CheckAndCreateFile(qf);

                                if (checkPathResult != null)
                                {
                                    byte[] transContent = File.ReadAllBytes(tempResult);
                                    AppendAllBytes(checkPathResult, transContent);
                                    await CreateFlagFile(qf);
                                }
                                else
                                {
                                    throw new Exception("Unable to create file!*****");
                                }
                                Thread.Sleep(50);
                                await Utility.Log($"ProcessQueue: Processing [{tempResult}] is finished");
                            }
                            else
                            {
                                await Utility.Log($"ProcessQueue: Processing abort, file not found on temp path [{tempResult}]");
                            }
                            tempResult = null;
                        }
                    }
                    else
                    {
                        // An empty queue ends the loop; later items start a new drain through
                        // AddtoQueue.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    await Utility.LogError(ex);
                    this.IsProcessing = false;
                    return;
                }
            }

            this.IsProcessing = false;
            Thread.Sleep(50);
        }

        /// <summary>
        /// The flag name swaps every ".txt" for ".flg", so "T01.txt" becomes "T01.flg". A name
        /// without ".txt" gives a flag path equal to the data path.
        /// </summary>
        private async Task CreateFlagFile(QueueTransFileModel qf)
        {
            var flag = qf.OriginalFileName.Replace(".txt", ".flg");
            var newFlagPath = Path.Combine(TransUploadPath, flag);
            // An existing flag file is left untouched rather than recreated.
            if (!File.Exists(newFlagPath))
            {
                var fs1 = File.Create(newFlagPath);
                fs1.Close();
                await Utility.Log($"CheckAndCreateFile: File [{newFlagPath}] created");
            }
            else
            {
                await Utility.Log($"CheckAndCreateFile: File [{newFlagPath}] exists");
            }
        }

        /// <summary>
        /// Returns the target data path, or null after logging a failure.
        /// </summary>
        private async Task<string> CheckAndCreateFile(QueueTransFileModel qf)
        {
            var newPath = Path.Combine(TransUploadPath, qf.OriginalFileName);
            try
            {
                // An existing target is neither truncated nor replaced, so appends accumulate in
                // it.
                if (!File.Exists(newPath))
                {
                    using (FileStream fs = File.Create(newPath))
                    {
                        await Utility.Log($"CheckAndCreateFile: Creating File {newPath}");
                    }
                    await Task.Delay(50);
                }
                else
                {
                    await Utility.Log($"CheckAndCreateFile: File [{newPath}] exists");
                }

                return newPath;
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }

            return null;
        }

        /// <summary>
        /// Serializes the whole queue item as JSON into a "queue" subfolder of TempFilePath under
        /// TempFileName. It returns that path, or null after logging an exception, and an existing
        /// file there is left as is.
        /// </summary>
        private async Task<string> CheckAndCreateQueue4ManualLoad(QueueTransFileModel qf)
        {
            // CreateDirectory does nothing if the folder already exists, so repeated calls are
            // harmless.
            Directory.CreateDirectory(qf.TempFilePath + @"\queue");
            var newPath = Path.Combine(qf.TempFilePath + @"\queue", qf.TempFileName);
            try
            {
                if (!File.Exists(newPath))
                {
                    using (StreamWriter sr = File.CreateText(newPath))
                    {
                        JsonSerializerSettings settings = new JsonSerializerSettings();
                        var serializer = JsonSerializer.Create(settings);
                        serializer.Serialize(sr, qf);
                    }
                    await Utility.Log($"CheckAndCreateFile: Creating File {newPath}");
                    await Task.Delay(50);
                }
                else
                {
                    await Utility.Log($"CheckAndCreateFile: File [{newPath}] exists");
                }

                return newPath;
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }

            return null;
        }

        /// <summary>
        /// WriteAllLines replaces any existing content of the file with the given lines, one per
        /// line.
        /// </summary>
        public static void AppendAllLines(string path, string[] line)
        {
            File.WriteAllLines(path, line);
        }

        /// <summary>
        /// FileMode.Append creates the file if it is missing and starts writing at its end; Append
        /// only works together with FileAccess.Write.
        /// </summary>
        private static void AppendAllBytes(string path, byte[] bytes)
        {
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
