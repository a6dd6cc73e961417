/*
 * Streams a file from the shared download folder to a remote file service over a gRPC
 * client-streaming call, then records the transfer through WinApiService. UploadTransFileAsync and
 * UploadFileAsync follow the same path. Each checks the file, opens a call with headers, a
 * cancellation token and a five-minute deadline, and sends one metadata-only message. It then
 * sends the content in fixed-size chunks, completes the stream and reads the server's
 * TransferStatus. The outcome goes out through the Finished and Cancelled setters, which raise
 * OnFileSyncComplete, and through PropertyChanged for bound progress values. The progress
 * reporter, canSendProgress and _fileSize are instance fields written by each upload, so two
 * uploads running at once on one instance would overwrite each other's values.
 */
using Grpc.Core;
using DordaZo.Helpers;
using DordaZo.Services.Interfaces;
using InStockgRPCFileServiceCore.Protos;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;


namespace DordaZo.Services
{
    public partial class FileUploadWinHandler : IWinFileHandler
    {

        #region Properties
        /// <summary>
        /// MFileName is both the name looked up under Constants.MTPSharedDownloadPath and the name
        /// sent to the server in the headers and in FileMetaData.
        /// </summary>
        public string MFileName { get; set; }
        public string MFilePath { get; set; }
        private string TEMPFileName { get; set; }
        /// <summary>
        /// Holds the constructor's path argument. The upload methods build their path from
        /// Constants.MTPSharedDownloadPath instead, so changing this value does not change which
        /// file is sent.
        /// </summary>
        public string MFileDownloadPath { get; set; }
        public string SenderId { get; set; }
        /// <summary>
        /// The size given to the constructor. The uploads measure the real length from the opened
        /// stream and store that in _fileSize.
        /// </summary>
        public double MFileSize { get; set; }
        public string TempFilePath { get; set; }
        /// <summary>
        /// Overwritten at the start of each upload with "UploadPath" or "DeviceFilePath". It
        /// reaches the server both as the FileType header and inside FileMetaData.
        /// </summary>
        public string PathType { get; set; }

        /// <summary>
        /// These backing values are public. Writing them directly skips the OnFileSyncComplete and
        /// PropertyChanged notifications that Finished, Cancelled and ProgressValue raise.
        /// </summary>
        public bool isFinished { get; set; }
        public bool isCancelled { get; set; }
        public bool isProcessing { get; set; }
        public double _progressValue { get; set; }

        public string DeviceId { get; set; }
        public string DeviceGuid { get; set; }
        /// <summary>
        /// Read only by UploadStreamWithProgress_ProgressChanged, and set by each upload before its
        /// call starts. The chunk loops use a local variable with the same name, so the loop and
        /// the stream handler decide separately whether to report.
        /// </summary>
        internal bool canSendProgress = false;
        /// <summary>
        /// Stores the reporter passed to the most recent upload. Both the chunk loop and the stream
        /// progress handler report through it.
        /// </summary>
        private IProgress<double> progressIndicator;

        /// <summary>
        /// Starts at 0 and is passed to WinApiService.UpdateSyncDetail after a successful upload. A
        /// value of -1 turns off progress from the stream handler.
        /// </summary>
        private int records = 0;
        /// <summary>
        /// Set from the stream length when the chunk loop starts. It is the divisor for the loop's
        /// percentage and the byte count passed to UpdateSyncDetail.
        /// </summary>
        private int _fileSize = 0;

        public event PropertyChangedEventHandler PropertyChanged;

        private double _loadProgressValue;


        /// <summary>
        /// Used by StartTransAsync and StartFileAsync. If it is never set, it is the default token,
        /// which can never be cancelled.
        /// </summary>
        public CancellationToken _canceltoken { get; set; }

        #endregion

        #region Events
        /// <summary>
        /// Raised by the Finished and Cancelled setters. Handlers added through
        /// IWinFileHandler.FileSyncComplete are stored here.
        /// </summary>
        public event EventHandler OnFileSyncComplete;

        private event EventHandler FileSyncComplete;
        #endregion
        /// <summary>
        /// Only stores values; no file or network work happens until an upload method runs.
        /// SenderId is always set to the same literal, whatever the arguments are.
        /// </summary>
        public FileUploadWinHandler(string p_filepath, string filename, int filesize, string deviceid, string deviceGuid)
        {
            this.SenderId = "pbsinstock";
            this.MFileName = filename;
            this.TEMPFileName = filename + ".download";
            this.MFileDownloadPath = p_filepath;
            this.MFileSize = filesize;
            this.DeviceId = deviceid;
            this.DeviceGuid = deviceGuid;
        }

        #region InternalMethods
        /// <summary>
        /// Goes through the ProgressValue setter, which raises PropertyChanged on every call, even
        /// when the value is unchanged.
        /// </summary>
        internal void ReportProgress(double value)
        {
            ProgressValue = value;
        }
        /// <summary>
        /// Goes through the LoadProgressValue setter, whose notification count depends on whether
        /// the value changed.
        /// </summary>
        internal void LoadReportProgress(double value)
        {
            LoadProgressValue = value;
           
        }

        #endregion
        /// <summary>
        /// The add accessor checks the invocation list so the same delegate is never subscribed
        /// twice; a duplicate would run twice on each completion. Both accessors lock on this
        /// instance, so a check-then-add cannot interleave with another add or remove.
        /// </summary>
        event EventHandler DordaZo.Services.Interfaces.IWinFileHandler.FileSyncComplete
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
        public bool Finished
        {
            get => isFinished;
            // The event fires every time the value is set to true, not only when it changes. The
            // error and empty-file paths also set Cancelled, so subscribers receive
            // OnFileSyncComplete twice for a failed upload.
            set
            {
                isFinished = value;
                // Handler exceptions are caught and written to the console, so a failing
                // subscriber does not abort the upload that set Finished. PropertyChanged is
                // raised afterwards for both true and false.
                if (isFinished)
                {
                    try
                    {
                        // Check if there are subscribers before raising the event
                        OnFileSyncComplete?.Invoke(this, EventArgs.Empty);
                        Console.WriteLine("fileSync Completed****");
                    }
                    catch (Exception ex)
                    {
                        // Handle exceptions
                        Console.WriteLine("Error invoking OnFileSyncComplete: " + ex.Message);
                    }
                }
                OnPropertyChanged(nameof(Finished));
            }
        }

        public bool Cancelled
        {
            get { return isCancelled; }
            set
            {
                isCancelled = value;
                // Works like Finished: every set to true raises OnFileSyncComplete and swallows
                // handler exceptions, but writes nothing to the console on success.
                if (isCancelled)
                {
                    try
                    {
                        // Check if there are subscribers before raising the event
                        OnFileSyncComplete?.Invoke(this, EventArgs.Empty);
                    }
                    catch (Exception ex)
                    {
                        // Handle exceptions
                        Console.WriteLine("Error invoking OnFileSyncComplete: " + ex.Message);
                    }
                }
                OnPropertyChanged(nameof(Cancelled));
            }
        }
        /// <summary>
        /// Unlike the other state properties, Processing raises no PropertyChanged, so bound views
        /// do not see it change.
        /// </summary>
        public bool Processing
        {
            get { return isProcessing; }
            set
            {
                isProcessing = value;
            }
        }
        public double ProgressValue
        {
            get { return _progressValue; }
            set
            {
                _progressValue = value;
                OnPropertyChanged(nameof(ProgressValue));
            }
        }

        /// <summary>
        /// Returns 1 on success. It also returns 1 when the file is missing or empty. It returns 0
        /// only if the file disappears between the two existence checks. Every failure after the
        /// file is opened ends in an exception with the message "File did not upload successfully!"
        /// instead of a return value.
        /// </summary>
        public async Task<int> UploadTransFileAsync(IProgress<double> progessbar, CancellationToken ct, bool isPrevious = false)
        {
            // Built from Constants.MTPSharedDownloadPath and MFileName; MFileDownloadPath plays no
            // part here.
            string _filePath = Path.Combine(Constants.MTPSharedDownloadPath, MFileName);
            progressIndicator = progessbar;
            string fileName = MFileName;
            var uploadStatus = TransferStatus.Pending;
            Processing = true;
            FileInfo filecheck = new FileInfo(_filePath);
            canSendProgress = false;
            // This local hides the field and is widened to Int64 only for the comparison with -1
            // below.
            var records = (Int64)this.records;

            await Utility.Log("Calling File Transfer Service on ");
            PathType = "UploadPath";
            // Sets Finished and then Cancelled before returning 1, the same value as a success.
            // StartTransAsync therefore returns true in this case.
            if (!filecheck.Exists || filecheck.Length == 0)
            {
                await Utility.Log("File " + _filePath + ": is Empty or Not exists!");
                Console.WriteLine("File " + _filePath + ": is Empty or Not exists!");
                Processing = false;
                Finished = true;
                Cancelled = true;
                return 1;
            }
            // Sets the field read by the stream progress handler. It needs both a reporter and a
            // records value other than -1.
            canSendProgress = (records != (Int64)(-1)) && progressIndicator != null ? true : false;

            // Uses the shared client from GrpcChannelService; this method neither creates nor
            // disposes the channel.
            var client = GrpcChannelService.winFileTransferClient;
            try
            {
                Processing = true;

                // From here to the end of the try block, this local hides the field. The chunk
                // loop reads the local.
                bool canSendProgress = false;
                // These headers go with the call itself. The same identity is repeated in the
                // FileMetaData of every message.
                Metadata headers = new Metadata
                {
                    { "FileName", fileName },
                    { "FileType", PathType },
                    { "User", this.DeviceId },
                    { "userGUID", this.DeviceGuid }
                };
                var metadata = headers;
                // The deadline is computed once, five minutes after this line in UTC, and covers
                // the whole stream including the per-chunk pauses. Cancelling ct also ends the
                // call.
                var callOptions = new CallOptions().WithCancellationToken(ct).WithDeadline(DateTime.UtcNow.AddMinutes(5)).WithHeaders(metadata);

                await Utility.Log("Uploading file " + _filePath);
                // Second existence check. If the file is gone by now, nothing is sent, no state
                // flags change and the method returns 0.
                if (File.Exists(_filePath))
                {
                    // Get the file stream and metadata
                    using (var fileStream = File.OpenRead(_filePath))
                    {
                        try
                        {
                            var request = new UploadFileRequest();
                            var fileCheckRequest = new UploadFileResponse();
                            FileMetaData fileMetaData = new FileMetaData();
                            fileMetaData.FileName = fileName;
                            fileMetaData.FileType = PathType;
                            fileMetaData.User = DeviceId;
                            fileMetaData.UserGUID = DeviceGuid;
                            // Create an AsyncClientStreamingCall to push files to file service.
                            using (var call = client.uploadTransFile(callOptions))
                            {
                                // Write our filename and length as the first item in the stream (our metadata)
                                int chunkSize = 65536;
                                // Reused for every chunk; only the first readBytes bytes of each
                                // read are sent.
                                byte[] buffer = new byte[chunkSize];
                                request.FMetadata = fileMetaData;

                                // The first message carries FMetadata and no FData, so the server
                                // gets the file's identity before any content.
                                await call.RequestStream.WriteAsync(request);

                                // Chuck our file content into a FileChunk, and write that item to the stream
                                using (StreamWithProgress upStreamWithProgress = new StreamWithProgress(fileStream))
                                {
                                    // Adds a second source of progress, driven by reads on the
                                    // wrapped stream, alongside the loop's own reports.
                                    upStreamWithProgress.ProgressChanged += UploadStreamWithProgress_ProgressChanged;
                                    await Utility.Log($"{DateTime.Now}: Filename: {_filePath} Upload starting, file size: {upStreamWithProgress.Length} Bytes, Status:{call.ResponseAsync.Status}");
                                    upStreamWithProgress.Position = 0;
                                    // The length is cast to int, so this loop only handles byte
                                    // counts up to int.MaxValue.
                                    int remainingBytes = (int)upStreamWithProgress.Length;
                                    int tRemainingBytes = remainingBytes;
                                    this._fileSize = (int)remainingBytes;
                                    FileData fileContent = new FileData();
                                    UploadFileRequest request2 = new UploadFileRequest();

                                    int readBytes = 0;
                                    int offset = 0;
                                    canSendProgress = ((Int32)remainingBytes != 0) && progressIndicator != null ? true : false;
                                    // Example: a 200,000-byte file at 65,536-byte chunks reads
                                    // 65,536, 65,536, 65,536 and then 3,392 bytes. That is four
                                    // content messages, with loop progress of 32.768, 65.536,
                                    // 98.304 and 100.
                                    while (remainingBytes > 0)
                                    {
                                        // The requested count is capped at the remaining bytes, so
                                        // the last read never asks beyond the measured length.
                                        readBytes = await upStreamWithProgress.ReadAsync(buffer, 0, Math.Min(chunkSize, remainingBytes));
                                        // The stream position after the read is the number of
                                        // bytes sent so far, and it drives the percentage.
                                        offset = (int)upStreamWithProgress.Position;
                                        remainingBytes -= readBytes;
                                        // ByteString.CopyFrom copies the bytes, so the buffer can
                                        // be overwritten by the next read without changing the
                                        // content already handed over.
                                        fileContent.Content = Google.Protobuf.ByteString.CopyFrom(buffer, 0, readBytes);
                                        // The same request2 and fileContent objects are refilled
                                        // on each pass, and every chunk message repeats the
                                        // metadata.
                                        request2.FMetadata = fileMetaData;
                                        request2.FData = fileContent;
                                        await call.RequestStream.WriteAsync(request2);
                                        // The server can end a client-streaming call early with an
                                        // error. This check stops sending, and the thrown
                                        // exception is handled by the general catch below.
                                        if (call.ResponseAsync.IsFaulted)
                                        {
                                            throw new Exception("Process Cancelled on the Server");
                                        }
                                        if (canSendProgress)
                                        {
                                            progressIndicator.Report(((double)offset / this._fileSize) * 100);
                                        }
                                        // A fixed 100 ms pause follows every chunk, so a 1 MiB
                                        // file in 16 chunks takes at least 1.6 s. The pauses alone
                                        // use up the five-minute deadline after 3,000 chunks,
                                        // about 196,608,000 bytes at this chunk size.
                                        await Task.Delay(100);
                                    }

                                    fileContent = null;
                                    request2 = null;
                                }

                                // Closing the request stream tells the server no more messages
                                // will come, after which it sends its single response.
                                await call.RequestStream.CompleteAsync();
                                bool _isComplete = call.ResponseAsync.IsCompleted;
                                TaskStatus taskStatus = call.ResponseAsync.Status;
                                bool isCancled = call.ResponseAsync.IsCanceled;
                                // Result blocks this thread until the server replies. If the call
                                // failed, Result throws an AggregateException, which reaches the
                                // general Exception catch rather than the RpcException one.
                                uploadStatus = call.ResponseAsync.Result.Status;
                                await Task.Delay(100);
                                await Utility.Log($"Got response from the server IsCompleted:{_isComplete} IsCancelled:{isCancled} Status:{taskStatus.ToString()} Upload Status:{uploadStatus.ToString()}");
                                buffer = null;

                            }

                            // Finished is set before UpdateSyncDetail runs. If that call throws,
                            // the general catch also sets Cancelled, so subscribers see both
                            // completion and cancellation for a file the server accepted.
                            if (uploadStatus == TransferStatus.Success)
                            {
                                Processing = false;
                                Finished = true;
                                await WinApiService.UpdateSyncDetail(this.DeviceId, fileName, "Upload", this.records, this._fileSize);
                                await Utility.Log("File Uploaded successfully.");
                                return 1;
                            }
                            else
                            {
                                // A non-success status is turned into an exception, so it goes
                                // through the same catch and cleanup as other failures.
                                throw new Exception("File did not upload successfully!");
                            }
                        }
                        catch (RpcException rpcEx)
                        {
                            // Covers call failures thrown directly, for example from WriteAsync or
                            // CompleteAsync after a deadline or cancellation. The original is
                            // logged, and callers only get the generic exception.
                            await Utility.Log("File upload failed (RpcException)");
                            Console.WriteLine(rpcEx.Message);
                            await Utility.LogError(rpcEx);
                            Cancelled = true;
                            Processing = false;
                            fileStream.Close();
                            throw new Exception("File did not upload successfully!");
                        }
                        catch (Exception ex)
                        {
                            await Utility.Log("File upload failed (Exception)");
                            Console.WriteLine(ex.Message);
                            await Utility.LogError(ex);
                            // Setting Cancelled raises OnFileSyncComplete; the finally block then
                            // sets Finished and raises it again.
                            Cancelled = true;
                            Processing = false;
                            fileStream.Close();
                            throw new Exception("File did not upload successfully!");
                        }
                        finally
                        {
                            // This runs after the returns and throws above as well, so Finished is
                            // set on every path that opened the file, once.
                            if (!isFinished)
                            {
                                Finished = true;
                            }
                            // The catch blocks also close the stream and the using statement
                            // disposes it. A further Close on an already closed FileStream has no
                            // effect.
                            fileStream.Close();
                        }
                    }
                }
                // Reached only when the second File.Exists check failed.
                return 0;
            }
            catch (Exception ex)
            {
                // Failures already logged by the inner handlers are logged again here in wrapped
                // form. The new exception hides the original type from callers, leaving its
                // details only in the log.
                await Utility.LogError(ex);
                throw new Exception("File did not upload successfully!");
            }

        }

        /// <summary>
        /// Follows the same steps and return contract as UploadTransFileAsync. It differs in the
        /// "DeviceFilePath" path type, the uploadFile call, 32 KiB chunks and having no userGUID
        /// header.
        /// </summary>
        public async Task<int> UploadFileAsync(IProgress<double> progessbar, CancellationToken ct, bool isPrevious = false)
        {
            // The empty verbatim-string prefix leaves the combined path unchanged.
            string _filePath = @"" + Path.Combine(Constants.MTPSharedDownloadPath, MFileName);
            progressIndicator = progessbar;
            string fileName = MFileName;
            var uploadStatus = InStockgRPCFileServiceCore.Protos.TransferStatus.Pending;
            Processing = true;
            FileInfo filecheck = new FileInfo(_filePath);
            canSendProgress = false;
            var records = (Int64)this.records;

            await Utility.Log("Calling File Transfer Service on ");
            PathType = "DeviceFilePath";
            if (!filecheck.Exists || filecheck.Length == 0)
            {
                await Utility.Log("File " + _filePath + ": is Empty or Not exists!");
                Console.WriteLine("File " + _filePath + ": is Empty or Not exists!");
                Processing = false;
                Finished = true;
                Cancelled = true;
                return 1;
            }
            canSendProgress = (records != (Int64)(-1)) && progressIndicator != null ? true : false;

            var client = GrpcChannelService.winFileTransferClient;
            try
            {
                Processing = true;

                bool canSendProgress = false;
                // No userGUID header is sent here, though DeviceGuid still goes to the server
                // inside FileMetaData.
                Metadata headers = new Metadata 
                {
                    { "FileName", fileName }, 
                    { "FileType", PathType }, 
                    { "User", this.DeviceId }
                };
                var metadata = headers;
                var callOptions = new CallOptions().WithCancellationToken(ct).WithDeadline(DateTime.UtcNow.AddMinutes(5)).WithHeaders(metadata);

                await Utility.Log("Uploading file " + _filePath);
                if (File.Exists(_filePath))
                {
                    // Get the file stream and metadata
                    using (var fileStream = File.OpenRead(_filePath))
                    {
                        try
                        {
                            var request = new UploadFileRequest();
                            var fileCheckRequest = new UploadFileResponse();
                            FileMetaData fileMetaData = new FileMetaData();
                            fileMetaData.FileName = fileName;
                            fileMetaData.FileType = PathType;
                            fileMetaData.User = DeviceId;
                            fileMetaData.UserGUID = DeviceGuid;
                            // Create an AsyncClientStreamingCall to push files to file service.
                            using (var call = client.uploadFile(callOptions))
                            {
                                // Write our filename and length as the first item in the stream (our metadata)
                                int chunkSize = 32768;  //2^15
                                // Half the chunk size of UploadTransFileAsync, so there are twice
                                // as many messages and pauses. A 200,000-byte file becomes 7
                                // chunks: six of 32,768 bytes and one of 3,392. The first loop
                                // report is 16.384.
                                byte[] buffer = new byte[chunkSize];
                                request.FMetadata = fileMetaData;

                                await call.RequestStream.WriteAsync(request);

                                // Chuck our file content into a FileChunk, and write that item to the stream
                                using (StreamWithProgress upStreamWithProgress = new StreamWithProgress(fileStream))
                                {
                                    upStreamWithProgress.ProgressChanged += UploadStreamWithProgress_ProgressChanged;
                                    await Utility.Log($"{DateTime.Now}: Filename: {_filePath} Upload starting, file size: {upStreamWithProgress.Length} Bytes, Status:{call.ResponseAsync.Status}");
                                    upStreamWithProgress.Position = 0;
                                    int remainingBytes = (int)upStreamWithProgress.Length;
                                    int tRemainingBytes = remainingBytes;
                                    this._fileSize = (int)remainingBytes;
                                    FileData fileContent = new FileData();
                                    UploadFileRequest request2 = new UploadFileRequest();
           
                                    int readBytes = 0;
                                    int offset = 0;
                                    canSendProgress = ((Int32)remainingBytes != 0) && progressIndicator != null ? true : false;
                                    while (remainingBytes > 0)
                                    {
                                        readBytes = await upStreamWithProgress.ReadAsync(buffer, 0, Math.Min(chunkSize, remainingBytes));
                                        offset = (int)upStreamWithProgress.Position;
                                        remainingBytes -= readBytes;
                                        fileContent.Content = Google.Protobuf.ByteString.CopyFrom(buffer, 0, readBytes);
                                        request2.FMetadata = fileMetaData;
                                        request2.FData = fileContent;
                                        await call.RequestStream.WriteAsync(request2);
                                        if (call.ResponseAsync.IsFaulted)
                                        {
                                            throw new Exception("Process Cancelled on the Server");
                                        }
                                        if (canSendProgress)
                                        {
                                            progressIndicator.Report(((double)offset / this._fileSize) * 100);
                                        }
                                        // At 32 KiB per chunk, the pauses alone reach the
                                        // five-minute deadline after 3,000 chunks, about
                                        // 98,304,000 bytes.
                                        await Task.Delay(100);
                                    }

                                    fileContent = null;
                                    request2 = null;
                                }

                                await call.RequestStream.CompleteAsync();
                                bool _isComplete = call.ResponseAsync.IsCompleted;
                                TaskStatus taskStatus = call.ResponseAsync.Status;
                                bool isCancled = call.ResponseAsync.IsCanceled;
                                uploadStatus = call.ResponseAsync.Result.Status;
                                await Task.Delay(100);
                                await Utility.Log($"Got response from the server IsCompleted:{_isComplete} IsCancelled:{isCancled} Status:{taskStatus.ToString()} Upload Status:{uploadStatus.ToString()}");
                                buffer = null;

                            }

                            if (uploadStatus == TransferStatus.Success)
                            {
                                Processing = false;
                                Finished = true;
                                // Runs after Finished is already true, so a failure here still
                                // leads to Cancelled being raised by the catch below.
                                await WinApiService.UpdateSyncDetail(this.DeviceId, fileName, "Upload", this.records
                                    ,this._fileSize);

                                await Utility.Log("File Uploaded successfully.");
                                return 1;
                            }
                            else
                            {
                                throw new Exception("File did not upload successfully!");
                            }
                        }
                        catch (RpcException rpcEx)
                        {
                            await Utility.Log("File upload failed (RpcException)");
                            Console.WriteLine(rpcEx.Message);
                            await Utility.LogError(rpcEx);
                            Cancelled = true;
                            Processing = false;
                            fileStream.Close();
                            throw new Exception("File did not upload successfully!");
                        }
                        catch (Exception ex)
                        {
                            await Utility.Log("File upload failed (Exception)");
                            Console.WriteLine(ex.Message);
                            await Utility.LogError(ex);
                            Cancelled = true;
                            Processing = false;
                            fileStream.Close();
                            throw new Exception("File did not upload successfully!");
                        }
                        finally
                        {
                            // This finally block runs after the return and the throws above, so
                            // Finished is set once on every path that opened the file.
                            if (!isFinished)
                            {
                                Finished = true;
                            }
                            fileStream.Close();
                        }
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
                throw new Exception("File did not upload successfully!");
            }

        }

        /// <summary>
        /// When the value changes, SetProperty raises PropertyChanged and this setter raises it
        /// again, giving two notifications. An equal value gives one.
        /// </summary>
        public double LoadProgressValue
        {
            get { return _loadProgressValue; }
            set
            {
                SetProperty(ref _loadProgressValue, value, nameof(LoadProgressValue));
                OnPropertyChanged(nameof(LoadProgressValue));
            }
        }
        /// <summary>
        /// Raises the event synchronously on the calling thread; every caller in this class passes
        /// a property name.
        /// </summary>
        private void OnPropertyChanged(string propertyName = null)
        {
            // Raise the PropertyChanged event
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false without notifying when the default comparer finds the values equal.
        /// Otherwise it stores the value, runs onChanged before notifying, and returns true.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, string propertyName = "", Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);

            return true;
        }

        /// <summary>
        /// Exceptions from the upload are not caught here. A failed transfer reaches the caller as
        /// a thrown exception, and false means only that the file vanished before it was opened.
        /// </summary>
        public async Task<bool> StartTransAsync(IProgress<double> progress)
        {
            bool res = true;
            var resLoad = await UploadTransFileAsync(progress, _canceltoken, false);
            // The upload methods return only 0 or 1, and 0 means the file was not sent.
            if (resLoad < 1)
            {
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Same contract as StartTransAsync, applied to UploadFileAsync with the stored
        /// _canceltoken.
        /// </summary>
        public async Task<bool> StartFileAsync(IProgress<double> progress)
        {
            bool res = true;
            var resLoad = await UploadFileAsync(progress, _canceltoken, false);
            // The same check applies to the value returned by UploadFileAsync.
            if (resLoad < 1)
            {
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Reports whenever the wrapped stream signals progress. It is gated by the canSendProgress
        /// field, not the loop's local, and it truncates to a whole number, so 32.768 arrives as
        /// 32. The reporter can therefore receive both whole values from here and fractional values
        /// from the loop.
        /// </summary>
        private void UploadStreamWithProgress_ProgressChanged(object sender, StreamWithProgress.ProgressChangedEventArgs e)
        {
            // Skips events from a zero-length stream, for which no meaningful percentage exists.
            if (e.Length != 0)
            {
                double resultValue = e.ProgressPerc;
                Console.WriteLine($"{DateTime.Now.ToString()}: Streamed {e.BytesRead.ToString()} Bytes. Length {e.Length.ToString()} Progress {((double)e.ProgressPerc).ToString()}");
                if (canSendProgress)
                {
                    progressIndicator.Report((Int32)resultValue);
                }
            }
        }
    }
}
