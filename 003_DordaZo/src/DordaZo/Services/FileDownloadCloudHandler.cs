/*
 * Downloads one file from a gRPC streaming service into a temporary ".download" file, then moves
 * it into the target folder. StartAsync runs DownloadFileAsync with the stored token and reports
 * success from the returned byte count. Progress goes to an optional IProgress and to the bindable
 * ProgressValue. Setting Finished or Cancelled to true raises the completion event. Temp and
 * target folders fall back to the MainPath setting when they are still null at download time.
 */
using System.ComponentModel;

using CommunityToolkit.Mvvm.ComponentModel;

using GRPCSpringbootService;

using Grpc.Core;


using Google.Protobuf;

using DordaZo.Services.Interfaces;
using DordaZo.Helpers;


namespace DordaZo.Services
{
    public class FileDownloadCloudHandler : ICloudFileHandler
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string MFileName { get;  set; }
        public string MFilePath { get; set; }

        private string TEMPFileName { get; set; }
        public string MFileDownloadPath { get; set; }
        public string SenderId { get; set; }
        public double MFileSize { get; set; }
        public string TempFilePath { get; set; }
        public bool isFinished { get; set; }
        public bool isCancelled { get; set; }
        public bool isProcessing { get; set; }
        public double _progressValue { get; set; }

        public CancellationToken _canceltoken { get; set; }

        public event EventHandler OnFileSyncComplete;
        private event EventHandler FileSyncComplete;

        /// <summary>
        /// Handlers added through the interface go into OnFileSyncComplete. A handler already in
        /// its invocation list is not added again, so a duplicate subscription fires once. The lock
        /// keeps the check and the add together.
        /// </summary>
        event EventHandler ICloudFileHandler.FileSyncComplete
        {
            add
            {
                lock (this)
                {
                    if (OnFileSyncComplete == null || !OnFileSyncComplete.GetInvocationList().Contains(value))
                    {
                        OnFileSyncComplete += value;
                    }
                }
            }

            remove
            {
                lock (this)
                {
                    OnFileSyncComplete -= value;
                }
            }
        }

        public bool Finished {
            get
            {
                return isFinished;
            }
            set
            {
                isFinished = value;
                // The event fires on every set to true, even if the value was already true.
                // PropertyChanged fires on every set.
                if (isFinished)
                {
                    OnFileSyncComplete?.Invoke(this, EventArgs.Empty);
                    Console.WriteLine("fileSync Completed****");

                }
                OnPropertyChanged("Finished");
            }
        }
        public bool Cancelled
        {
            get
            {
                return isCancelled;
            }
            set
            {
                isCancelled = value;
                // Cancellation raises the same event as success, so subscribers must read Finished
                // or Cancelled to tell them apart.
                if (isCancelled)
                {
                    OnFileSyncComplete?.Invoke(this, EventArgs.Empty);
                }
                OnPropertyChanged("Cancelled");
            }
        }
        public bool Processing {
            get
            {
                return isProcessing;
            }
            set
            {
                isProcessing = value;
            }
        }
        public double ProgressValue {
            get { return _progressValue; }
            set
            {
                _progressValue = value;
                OnPropertyChanged("ProgressValue");

            }
        }

        /// <summary>
        /// filesize is the expected size in bytes: 0 makes the download stop at once, and -1 turns
        /// progress reporting off. p_filepath is the remote name sent in the request. For "a.txt"
        /// the temp name is "a.txt.download".
        /// </summary>
        public FileDownloadCloudHandler(string p_filepath, string filename, int filesize)
        {
            SenderId = "DordaZo";

            MFileName = filename;
            TEMPFileName = filename + ".download";           
            MFileDownloadPath = p_filepath;
            MFileSize = filesize;
        }

        public async Task<int> DownloadFileAsync(IProgress<double> progressIndicator, CancellationToken canceltoken)
        {
            string TempFileLocation = Utility.getSettings("appSettings", "MainPath");
            this.TempFilePath = this.TempFilePath == null ? TempFileLocation : this.TempFilePath;
            OnPropertyChanged("TempFilePath");
            string downloadPath = Path.Combine(this.TempFilePath, TEMPFileName);

            this.MFilePath = this.MFilePath == null ? TempFileLocation : this.MFilePath;

            string file_path = Path.Combine(this.MFilePath, MFileName);

            ProgressValue = 0;
            var fileServiceClient = GrpcChannelService.fileServiceClient47;
            // This runs before the try, so a token that is already cancelled throws straight to
            // the caller and Cancelled stays unset.
            canceltoken.ThrowIfCancellationRequested();
            var fi = new FileInfo(downloadPath);
            bool report = false;
            int downloaded = 0;
            if (progressIndicator != null) { progressIndicator.Report(0); }
            try
            {
                // OpenOrCreate does not truncate, so a longer leftover file would keep stale
                // trailing bytes after the new data.
                if (fi.Exists)
                {
                    await Utility.Log("File " + downloadPath + " was already exist, so removing it.");
                    fi.Delete();
                }
                // The finally block still runs on this return but skips the move because MFileSize
                // is 0. Finished stays false.
                if(MFileSize == 0)
                {
                    await Utility.Log("File " + MFileName + ": contains error!");
                    Console.WriteLine("File contains error:");
                    Processing = false;
                    return 0;
                }

                report = MFileSize != -1 && progressIndicator != null;

                try
                {
                    const int maxChunkSize = 1024 * 64;
                    using (var file = new FileStream(downloadPath, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        using var call = fileServiceClient.downloadFile(new DownloadFileRequest { FileName = MFileDownloadPath ,User = SenderId});

                        // A cancelled token ends the stream with an exception that the catches
                        // below turn into Cancelled = true.
                        while (await call.ResponseStream.MoveNext(canceltoken))
                        {
                            var current = call.ResponseStream.Current;

                            var bytes = current.Data;
                            
                            // Only the first 64 KiB of a larger message are written.
                            int len = Math.Min(maxChunkSize, bytes.Length);
                            file.Write(bytes.ToByteArray(), 0, len);
                            canceltoken.ThrowIfCancellationRequested();
                            // Position is cast to int and then divided by the double size, so the
                            // division is floating point. For example, 32768 of 65536 bytes gives
                            // 0.5 * 100 = 50.
                            Console.WriteLine(((int)file.Position / (MFileSize == 0 ? 1 : MFileSize)) * 100d);

                            // This is the partial count that the catch blocks return.
                            downloaded = (int)file.Position;
                            if (report)
                            {
                                progressIndicator.Report(((int)file.Position / (MFileSize == 0 ? 1 : MFileSize) )* 100d) ;
                                ReportProgress(((int)file.Position / (MFileSize == 0 ? 1 : MFileSize)) * 100d);
                            }
                        }

                        await Task.Delay(50);

                        var headers = await call.ResponseHeadersAsync;
                    }
                }
                catch (RpcException e)
                {
                    await Utility.Log(e.Message);
                    Cancelled = true;
                    return downloaded;
                }
                catch (Exception e)
                {
                    await Utility.Log(e.Message);
                    Cancelled = true;
                    return downloaded;
                }
            }
            finally
            {
                // This runs on every exit from the try, including the early size-0 return and the
                // error returns.
                await Utility.Log("File downloaded :" + file_path);

                if (!Cancelled && MFileSize != 0)
                {
                    // File.Copy without overwrite throws if the destination exists, so an older
                    // copy is deleted first.
                    if (File.Exists(file_path))
                    {
                        File.Delete(file_path);
                    }
                    File.Copy(downloadPath, file_path); // rename and move file
                    File.Delete(downloadPath);


                    // This is the only place Finished becomes true, and it fires the completion
                    // event.
                    Finished = true;
                }
            }

            return downloaded;

        }
        public double LoadProgressValue
        {
            get { return _loadProgressValue; }
            set
            {
                // When the value changes, PropertyChanged is raised twice: once here and once on
                // the next line. When it is unchanged, it is raised only once.
                SetProperty(ref _loadProgressValue, value, "LoadProgressValue");
                OnPropertyChanged("LoadProgressValue");
            }
        }
        private double _loadProgressValue;

        internal void ReportProgress(double value)
        {
            this.ProgressValue = value;
        }
        internal void LoadReportProgress(double value)
        {
            this.LoadProgressValue = value;
        }
        private void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        protected bool SetProperty<T>(ref T backingStore, T value,
            string propertyName = "",
            Action onChanged = null)
        {
            // An equal value leaves the field alone, skips onChanged and raises nothing.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        public async Task<bool> StartAsync(IProgress<double> progress = null)
        {
            // If _canceltoken was never set, it is the default token, which never cancels.
            int bytes = await DownloadFileAsync(progress,_canceltoken);

            // Declared size 1000 with 600 bytes received gives false. With size -1, any count
            // passes. With size 0, the early return of 0 also passes, even though nothing was
            // downloaded.
            return bytes >= MFileSize ? true : false;
        }
    }
}
