/*
 * Runs a gRPC file service that streams files down to devices and takes client-streamed uploads
 * from them. The download handlers pick a folder from the "appSettings" settings by the requested
 * path type and look up the device and its site through DBUtility. For names containing ".db3"
 * they send a per-device temporary copy of the file, and all of them send the file as DataChunk
 * messages of at most 64 KiB. The upload handlers read a metadata message that sets the folder and
 * file name, then write each following data message to that file; uploadTransFile also queues the
 * written temp file on Program.FileQueue and records an export history row, and CheckResyncData
 * re-queues rows of that shape. File and device names from requests are joined to folders through
 * CombineWithinBase, which rejects names that resolve outside their folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Grpc.Core;
using InStockgRPCFileServiceCore.Helpers;
using InStockgRPCFileServiceCore.Models;
using InStockgRPCFileServiceCore.Protos;
using Microsoft.Extensions.Logging;

namespace InStockgRPCFileServiceCore
{
    /// <summary>
    /// Implements the generated WinFileService base; the injected logger is used only for per-chunk
    /// progress messages, while all other logging goes through Utility.
    /// </summary>
    public class WinfileServiceImpl : WinFileService.WinFileServiceBase
    {
        private readonly ILogger<WinfileServiceImpl> _logger;

        public WinfileServiceImpl(ILogger<WinfileServiceImpl> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Needs FMetadata to be set: its fields and the CombineWithinBase call are read before the
        /// try block, so a failure there surfaces as that exception rather than as an RpcException.
        /// The file is read from disk in 64 KiB pieces into one reused buffer instead of being
        /// loaded whole.
        /// </summary>
        public override async Task downloadFile2(DownloadFileRequest request,
            IServerStreamWriter<DataChunk> responseStream, ServerCallContext context)
        {
            var fileName = request.FMetadata.FileName;
            var deviceId = request.FMetadata.User;
            var pathType = request.FMetadata.FileType;
            var deviceGUID = request.FMetadata.UserGUID;
            // The client-supplied file type is used directly as the settings key that selects the
            // folder.
            var processPath = Utility.getSettings("appSettings", pathType);
            var _file_path = CombineWithinBase(processPath, fileName);
            var isDBFile = false;
            var success = false;
            long filesize = 0;
            double sentPercent = 0;
            SiteModel Site = null;

            await Utility.Log($"File download request from {deviceId}, File: {fileName}, PathType: {pathType}");
            try
            {
                // Headers carrying the API version go out before any lookup, so the client
                // receives them even when the call later fails.
                await context.WriteResponseHeadersAsync(Constants.ApiVersion);
                var device = await DBUtility.GetDeviceByGuId(deviceGUID);
                // An unknown GUID lands in the outer catch and reaches the client as
                // StatusCode.Internal with the message "Site not found!".
                if (device == null) throw new Exception("Site not found!");

                Site = await DBUtility.GetSiteById(device.SiteId);

                // Lower-casing makes the check case-insensitive, and it is a substring test, so
                // "Store.DB3" and "store.db3.bak" both count as database files.
                isDBFile = fileName.ToLower().Contains(".db3");
                if (isDBFile)
                {
                    await Utility.Log("File request is for database, making a copy to upload");
                    // Example: "C:\files\store.db3" with GUID "abc" becomes
                    // "C:\files\storeabc.db3.temp", giving each device its own copy name.
                    var _copy_file_path = _file_path.Replace(".db3", deviceGUID + ".db3.temp");
                    if (File.Exists(_copy_file_path))
                    {
                        // File.Copy without an overwrite flag throws if the destination exists, so
                        // any earlier copy is removed first.
                        File.Delete(_copy_file_path);
                    }

                    File.Copy(_file_path, _copy_file_path);
                    _file_path = _copy_file_path;
                    Task.Delay(20);
                }

                // A missing file sends no chunks and ends the call normally, so the client sees an
                // empty stream rather than an error.
                if (File.Exists(_file_path))
                {
                    var fileInfo = new FileInfo(_file_path);
                    filesize = fileInfo.Length;
                    DataChunk _chunk = new DataChunk { Size = (int)fileInfo.Length };
                    int _chunk_size = 65536;
                    byte[] _file_chunk = new byte[_chunk_size];
                    // await using closes the file when the method returns, including when a write
                    // throws.
                    await using var fileStream = File.OpenRead(_file_path);
                    while (true)
                    {
                        try
                        {
                            var numBytesRead = await fileStream.ReadAsync(_file_chunk);
                            // file bytes read are finished
                            if (numBytesRead == 0)
                                break;

                            // The message below wraps the shared buffer with UnsafeWrap instead of
                            // copying it, so the write is awaited before the next ReadAsync
                            // refills that buffer; only the first numBytesRead bytes are wrapped,
                            // so the last, shorter chunk carries no stale data.
                            _logger.LogInformation("Sending data chunk of {numBytesRead} bytes", numBytesRead);
                            // Create a response object consisting of the number of bytes read and the full data chunk retrieved
                            await responseStream.WriteAsync(new DataChunk
                            {
                                Data = Google.Protobuf.UnsafeByteOperations.UnsafeWrap(_file_chunk.AsMemory<byte>(0, numBytesRead)),
                            });
                            // Example: for a 150000-byte file, after the first read Position is
                            // 65536, giving 65536*100/150000 ≈ 43.69%. A zero-length file breaks
                            // out on the first read, so this division is never reached with
                            // filesize 0.
                            sentPercent = ((double)fileStream.Position * 100.0) / ((double)filesize * 1.0D);
                            _logger.LogInformation("data sent {sentPercent}%", sentPercent);
                        }
                        catch (Exception ex)
                        {
                            // The error is logged here and rethrown; the outer catch logs it again
                            // and wraps it as an RpcException.
                            await Utility.LogError(ex);
                            success = false;
                            throw;
                        }

                        // success becomes true only after a chunk is sent, so an existing
                        // zero-length file exits the loop with success false and logs "File sent
                        // failed".
                        success = true;
                    }

                    if (success)
                    {
                        await Utility.Log("File sent successfully");
                    }
                    else
                    {
                        await Utility.Log("File sent failed");
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
                // Every failure, including an RpcException from the response stream, is reported
                // as StatusCode.Internal carrying the original message.
                throw new RpcException(new Status(StatusCode.Internal, ex.Message));
            }
        }

        /// <summary>
        /// Accepts the request either with FMetadata or with the top-level FileName, User and
        /// PathType fields; the second form carries no GUID, so it is looked up from the device id.
        /// The whole file is loaded with ReadAllBytes and sent as slices, and every chunk carries
        /// both the total size and its own length.
        /// </summary>
        public override async Task downloadFile(DownloadFileRequest request,
            IServerStreamWriter<DataChunk> responseStream, ServerCallContext context)
        {
            var fileName = string.Empty;
            var deviceId = string.Empty;
            var pathType = string.Empty;
            var deviceGUID = string.Empty;
            bool IsDeviceAgent = false;
            if (request.FMetadata != null)
            {
                fileName = request.FMetadata.FileName;
                deviceId = request.FMetadata.User;
                pathType = request.FMetadata.FileType;
                deviceGUID = request.FMetadata.UserGUID;
            }
            else
            {
                fileName = request.FileName;
                deviceId = request.User;
                pathType = request.PathType;
            }

            // Example: "DeviceAgent_01" marks an agent; a null or empty id leaves IsDeviceAgent
            // false.
            if (deviceId != null && deviceId.Length > 0 && deviceId.StartsWith("DeviceAgent_"))
            {
                IsDeviceAgent = true;
            }
            var processPath = string.Empty;
            SiteModel Site = null;
            var isDBFile = false;
            var success = false;
            long filesize = 0;
            double sentPercent = 0;
            try
            {
                isDBFile = fileName.ToLower().Contains(".db3");
                await context.WriteResponseHeadersAsync(Constants.ApiVersion);
                processPath = Utility.getSettings("appSettings", pathType);
                // A path type with no configured folder ends the call as Internal with "Path not
                // found!".
                if (processPath == null || processPath.Length == 0) throw new Exception("Path not found!");

                var _file_path = CombineWithinBase(processPath, fileName);
                await Utility.Log($"File download request from {deviceId}, File: {fileName}, PathType: {pathType}");

                // The GUID fallback is needed for the top-level request form, which has no GUID
                // field.
                if (deviceGUID == null || deviceGUID.Length == 0)
                    deviceGUID = DBUtility.GetDeviceGUID(deviceId);

                // Regular devices, and agents asking for a database file, resolve the site through
                // their own device record; agents asking for any other file always get site 1.
                // Example: an agent asking for "ref.txt" uses site 1, but the same agent asking
                // for "store.db3" uses its own site.
                if (!IsDeviceAgent || isDBFile)
                {
                    var device = await DBUtility.GetDeviceByGuId(deviceGUID);
                    if (device == null) throw new Exception("Site not found!");

                    Site = await DBUtility.GetSiteForRefFilesById(device.SiteId);
                }
                else
                {
                    Site = await DBUtility.GetSiteForRefFilesById(1);
                }

                // A site with Id 0 is treated the same as no site.
                if (Site == null || Site.Id == 0) throw new Exception("Data not found for this site!");


                if (isDBFile)
                {
                    // Database files are stored per site: site 7 asking for "store.db3" reads
                    // "<path>\7_store.db3" and streams the copy "<path>\7_store<GUID>.db3.temp".
                    fileName = Site.Id.ToString() + "_" + fileName;
                    _file_path = CombineWithinBase(processPath, fileName);
                    await Utility.Log("File request is for database, making a copy to upload");
                    var _copy_file_path = _file_path.Replace(".db3", deviceGUID + ".db3.temp");
                    if (File.Exists(_copy_file_path))
                    {
                        File.Delete(_copy_file_path);
                    }

                    File.Copy(_file_path, _copy_file_path);
                    _file_path = _copy_file_path;

                    await Task.Delay(20);
                }

                // As in downloadFile2, a missing file sends nothing and the call completes without
                // an error status.
                if (File.Exists(_file_path))
                {
                    var fileInfo = new FileInfo(_file_path);
                    filesize = fileInfo.Length;
                    // Size is set once on the reused message, so every chunk repeats the total
                    // file size while ChunkSize changes per chunk.
                    DataChunk _chunk = new DataChunk { Size = (int)fileInfo.Length };
                    int _chunk_size = 65536;
                    byte[] _file_bytes = File.ReadAllBytes(_file_path);  // load memory using the file bytes read from the disk
                    byte[] _file_chunk = new byte[_chunk_size];
                    var _offset = 0;
                    while (_offset < _file_bytes.Length)
                    {
                        try
                        {
                            // Example: a 150000-byte file is sent as 65536, 65536 and 18928 bytes,
                            // with _offset moving to 65536, 131072 and 150000, at which point the
                            // loop ends.
                            var numBytesRead = Math.Min(_chunk_size, _file_bytes.Length - _offset);
                            Buffer.BlockCopy(_file_bytes, _offset, _file_chunk, 0, numBytesRead);
                            _offset += numBytesRead;
                            _chunk.ChunkSize = numBytesRead;
                            // CopyFrom takes its own copy of the bytes, so _file_chunk can be
                            // overwritten in the next round.
                            _chunk.Data = Google.Protobuf.ByteString.CopyFrom(_file_chunk, 0, numBytesRead);

                            _logger.LogInformation("Sending data chunk of {numBytesRead} bytes", numBytesRead);
                            await responseStream.WriteAsync(_chunk).ConfigureAwait(false);
                            // Example: after the second chunk of a 150000-byte file,
                            // 131072*100/150000 ≈ 87.38%.
                            sentPercent = (_offset*100.0) / (filesize*1.0D);
                            _logger.LogInformation("data sent {sentPercent}%",sentPercent);
                            success = true;
                        }
                        catch(Exception ex)
                        {
                            success = false;
                            await Utility.LogError(ex);
                            // This RpcException is caught by the outer handler, which logs it
                            // again and rethrows a new Internal status with the same message.
                            throw new RpcException(new Status(StatusCode.Internal, ex.Message));
                        }
                    }

                    // The loop only stops when _offset reaches the array length, so this compares
                    // the FileInfo size with the bytes ReadAllBytes returned; they differ only if
                    // the file changed between the two reads. A zero-length file gives 0 == 0 and
                    // logs success at 0%.
                    success = filesize == _offset;

                    if (success)
                    {
                        await Utility.Log($"File sent successfully, size:{filesize} sent:{_offset}, {sentPercent}%");
                        return;
                    }

                    // Reached only on a size mismatch, and the call still completes without an
                    // error status.
                    await Utility.Log($"File sent failed, size:{filesize} sent:{_offset}, {sentPercent}%");
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
                throw new RpcException(new Status(StatusCode.Internal, ex.Message));
            }
        }

        /// <summary>
        /// Takes a client-streamed upload into a shared "data" folder under the DeviceFilePath
        /// setting under a temporary name. It then queues that file with its intended destination
        /// and records an export history row. No exception escapes: any failure returns a Failed
        /// response carrying whatever file name was read so far.
        /// </summary>
        public override async Task<UploadFileResponse> uploadTransFile(IAsyncStreamReader<UploadFileRequest> requestStream, ServerCallContext context)
        {
            string fileName = string.Empty, DeviceId = string.Empty, pathType = string.Empty;
            string deviceFilesPath = string.Empty, deviceGUID = string.Empty;
            Models.Devices device = null;
            string uploadPath = string.Empty, tempfileName = string.Empty;

            await Utility.Log("uploadTransFile: File Upload Request Received");

            // file variables
            var filePath = string.Empty;
            var file = string.Empty;
            int i = 0;
            // One timestamp, taken at call start, both names the temp file and is stored as
            // SyncTime, so the two always match.
            var dtstr = DateTime.Now.ToString("yyyyMMddHHmmss");

            try
            {
                await context.WriteResponseHeadersAsync(Constants.ApiVersion);
                // Reads until the client completes the stream; a cancelled call throws from
                // MoveNext and ends in the Failed response.
                while (await requestStream.MoveNext(context.CancellationToken))
                {
                    i++;
                    var message = requestStream.Current;
                    Console.WriteLine("****GRPC Calling****");

                    // request is metadata that contains device name and file name
                    if (message.FMetadata != null)
                    {
                        // A metadata message is expected before the data; each one resets the
                        // device, names and paths used for the data that follows.
                        fileName = message.FMetadata.FileName;
                        DeviceId = message.FMetadata.User;
                        deviceGUID = message.FMetadata.UserGUID;
                        pathType = message.FMetadata.FileType;
                        if (deviceGUID == null || deviceGUID.Length == 0)
                            deviceGUID = DBUtility.GetDeviceGUID(DeviceId);
                        var devicefiletemp = await DBUtility.GetDeviceByGuId(deviceGUID);
                        // An unknown device ends the call with a Failed response.
                        if (devicefiletemp == null) throw new Exception("Site not found!");
                        device = devicefiletemp;

                        // Example: GUID " abc " and file "sales.csv" give
                        // "abc_<yyyyMMddHHmmss>_sales.csv"; the GUID and timestamp keep names from
                        // different devices and calls apart in the shared folder.
                        tempfileName = $"{deviceGUID.Trim()}_{dtstr}_{fileName}";
                        // A non-empty UploadPath on the device's site overrides the configured
                        // "UploadPath"; this value is only recorded as the destination and nothing
                        // is written there in this method.
                        if (device.GetSite != null && device.GetSite.UploadPath != null && device.GetSite.UploadPath.Length > 0)
                        {
                            uploadPath = device.GetSite.UploadPath;
                        }
                        else
                        {
                            uploadPath = Utility.getSettings("appSettings", "UploadPath");
                        }

                        await Utility.Log($"File Upload Request from {DeviceId} File={fileName}, Path={uploadPath}");
                        // The file is physically written to "<DeviceFilePath>\data", one folder
                        // for all devices.
                        deviceFilesPath = (Path.Combine(Utility.getSettings("appSettings", "DeviceFilePath"), "data"));

                        // create/ignore folder if not exists
                        Directory.CreateDirectory(deviceFilesPath);

                    }

                    if (message.FData != null)
                    {
                        var data = message.FData;

                        // The first data message creates the temp file and later ones append; if a
                        // file of that name already exists, even the first chunk is appended.
                        file = CombineWithinBase(deviceFilesPath, tempfileName);
                        if (!File.Exists(file))
                        {
                            await using FileStream writeStream = File.Create(file);
                            await Utility.Log("Creating temp file " + file);

                            // write the bytes to the file
                            await writeStream.WriteAsync(data.Content.ToByteArray());

                            await Task.Delay(50);

                        }
                        else
                        {
                            // AppendAllBytes opens and closes the file for each chunk.
                            AppendAllBytes(file, data.Content.ToByteArray());
                        }
                    }

                }  //end while

                //send to queue
                var que = new QueueFileModel();
                // The queue entry pairs the temp file and its folder with the original name and
                // destination folder.
                que.OriginalFileName = fileName;
                que.OriginalFilePath = uploadPath;
                que.TempFileName = tempfileName;
                que.TempFilePath = deviceFilesPath;
                Program.FileQueue.AddtoQueue(que);

                // The history row stores the same temp and original locations under the field
                // names CheckResyncData later copies back into queue entries; resync starts
                // disabled with a count of zero.
                var devLog = new DeviceTransModel();
                devLog.SyncTime = dtstr;
                devLog.DeviceId = DeviceId;
                devLog.DeviceGUID = deviceGUID;
                devLog.FileName = tempfileName;
                devLog.FilePath = deviceFilesPath;
                devLog.OrigFileName = fileName;
                devLog.OrigFilePath = uploadPath;
                devLog.ReSyncCount = 0;
                devLog.ReSyncTime = string.Empty;
                devLog.ReSyncEnable = 0;
                // The loaded site's Id is preferred over the device's SiteId. With no metadata
                // message, device is still null here and the call ends in the Failed response.
                devLog.SiteId = device.GetSite?.Id ?? device.SiteId;
                DBUtility.AddExportHistory(DeviceId, deviceGUID, devLog);

                await Task.Delay(50);
                await Utility.Log($"File {file} uploaded successfully. Queue[{Program.FileQueue.QueueCount()}]");
            }
            catch (RpcException e)
            {
                // Both catch blocks return the same Failed response; they differ only in what is
                // logged.
                await Utility.Log("*******Got RPC Exeception*****");
                await Utility.LogError(e);

                return new UploadFileResponse
                {
                    Name = fileName,
                    Status = TransferStatus.Failed
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                await Utility.Log("*******Got Exeception*****");
                await Utility.LogError(ex);

                return new UploadFileResponse
                {
                    Name = fileName,
                    Status = TransferStatus.Failed
                };
            }

            return new UploadFileResponse
            {
                Name = fileName,
                Status = TransferStatus.Success
            };
        }

        /// <summary>
        /// Writes the upload straight into its destination folder, stamping the file name with the
        /// current time so repeated uploads of the same name do not collide. Like uploadTransFile,
        /// it reports failures as a Failed response instead of throwing.
        /// </summary>
        public override async Task<UploadFileResponse> uploadFile(IAsyncStreamReader<UploadFileRequest> requestStream, ServerCallContext context)
        {
            string fileName = string.Empty, DeviceId = string.Empty, pathType = string.Empty;
            string uploadPath = string.Empty;
            string deviceGUID = string.Empty;
            await Utility.Log("File Upload Request Received");

            // file variables
            var file = string.Empty;
            var filePath = string.Empty;
            int i = 0;

            try
            {
                await context.WriteResponseHeadersAsync(Constants.ApiVersion);
                while (await requestStream.MoveNext(context.CancellationToken))
                {
                    i++;
                    var message = requestStream.Current;
                    Console.WriteLine("****GRPC Calling****");

                    // request is metadata that contains device name and file name
                    if (message.FMetadata != null)
                    {
                        fileName = message.FMetadata.FileName;
                        DeviceId = message.FMetadata.User;
                        pathType = message.FMetadata.FileType;
                        deviceGUID = message.FMetadata.UserGUID;
                        if (deviceGUID == null || deviceGUID.Length == 0)
                            deviceGUID = DBUtility.GetDeviceGUID(DeviceId);

                        // Example: "sales.csv" becomes "sales_<yyyyMMddHHmmss>.csv", and a name
                        // with no dot such as "README" becomes "README_<yyyyMMddHHmmss>".
                        var dateTag = DateTime.Now.ToString("_yyyyMMddHHmmss");
                        var dotLocation = fileName.LastIndexOf('.');
                        if (dotLocation >= 0)
                        {
                            var ext = fileName.Substring(dotLocation);
                            fileName = fileName.Replace(ext, dateTag + ext);
                        }
                        else
                        {
                            fileName = fileName + dateTag;
                        }
                        string dirpath = string.Empty;
                        // Destination by path type: "UploadPath" uses the site's UploadPath or
                        // else the setting; "DeviceFilePath" uses a per-device subfolder of the
                        // setting; any other type uses its setting as is; a null type falls back
                        // to a per-device subfolder of DeviceFilePath.
                        if(pathType != null)
                        {
                            dirpath = Utility.getSettings("appSettings", pathType);
                            if (pathType.Equals("UploadPath"))
                            {
                               var site = await DBUtility.GetDeviceByGuId(deviceGUID);
                                if (site != null && site.GetSite != null && site.GetSite.UploadPath != null && site.GetSite.UploadPath.Length > 0)
                                {
                                    uploadPath = site.GetSite.UploadPath;
                                }
                                else
                                {
                                    uploadPath = dirpath;
                                }
                                await Task.Delay(100);
                            }
                            else if (pathType.Equals("DeviceFilePath"))
                            {
                                // The device id goes through CombineWithinBase, so the per-device
                                // subfolder cannot resolve outside the configured folder.
                                uploadPath = CombineWithinBase(dirpath, DeviceId);
                            }
                            else
                            {
                                uploadPath = dirpath;
                            }
                        
                        }
                        else
                        { 
                            dirpath = Utility.getSettings("appSettings", "DeviceFilePath");
                            uploadPath = CombineWithinBase(dirpath, DeviceId);
                        }

                        // create/ignore folder if not exists
                        Directory.CreateDirectory(uploadPath);

                        await Utility.Log($"File Upload Request from {DeviceId} File={fileName}, Path={uploadPath}");
                    }

                    if (message.FData != null)
                    {
                        var data = message.FData;

                        // The target is fixed by the latest metadata message; the first data
                        // message creates the file and later ones append to it.
                        file = CombineWithinBase(uploadPath, fileName);
                        if (!File.Exists(file))
                        {
                            await using FileStream writeStream = File.Create(file);
                            Console.WriteLine("Creating File " + file);
                            await Utility.Log("Creating File " + file);

                            // write the bytes to the file
                            await writeStream.WriteAsync(data.Content.ToByteArray());
                            
                            Task.Delay(10).Wait();
                        }
                        else
                        {
                            AppendAllBytes(file, data.Content.ToByteArray());
                        }
                    }
                }

                // A stream with no data messages still reports Success and logs an empty file
                // path.
                await Utility.Log("File " + file + " uploaded successfully");
            }
            catch (RpcException e)
            {
                await Utility.Log("*******Got RPC Exeception*****");
                await Utility.LogError(e);

                return new UploadFileResponse
                {
                    Name = fileName,
                    Status = TransferStatus.Failed
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                await Utility.Log("*******Got Exeception*****");
                await Utility.LogError(ex);

                return new UploadFileResponse
                {
                    Name = fileName,
                    Status = TransferStatus.Failed
                };
            }

            return new UploadFileResponse
            {
                Name = fileName,
                Status = TransferStatus.Success
            };
        }

        /// <summary>
        /// Re-queues all pending resync records and returns their count as a string.
        /// </summary>
        public override async Task<CheckResponse> checkPendingResync(CheckRequest request, ServerCallContext context)
        {
            Utility.Log("Check Pending Resync Request received: " + request.Request);
            await context.WriteResponseHeadersAsync(Constants.ApiVersion);
            var x = await CheckResyncData();

            return await Task.FromResult(new CheckResponse
            {
                Response = x.ToString()
            });
        }

        /// <summary>
        /// Re-queues each record returned by GetResyncRecords and disables it by BatchId. The count
        /// is taken before the loop, so if a record fails midway, the remaining ones are skipped
        /// but the full count is still returned.
        /// </summary>
        public async Task<int> CheckResyncData()
        {
            var logs = await DBUtility.GetResyncRecords();
            int logCount = logs.Count;
            try
            {
                foreach (var log in logs)
                {
                    //call file transfer to reupload
                    var fileQueue = new QueueFileModel();
                    fileQueue.OriginalFileName = log.OrigFileName;
                    fileQueue.OriginalFilePath = log.OrigFilePath;
                    fileQueue.TempFileName = log.FileName;
                    fileQueue.TempFilePath = log.FilePath;
                    Program.FileQueue.AddtoQueue(fileQueue);
                
                    // Each record is disabled right after it is queued, one at a time.
                    DBUtility.ResyncDataDisable(log.BatchId);
                }
                Utility.Log($"Resyncdata checked, {logCount} found");
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }

            return logCount;
        }

        public override async Task<CheckAccessResponse> checkPathAccessWithCredentials(CheckAccessRequest request, ServerCallContext context)
        {
            Utility.Log("CheckPathAccessWithCredentials request received: PathType:"+ request.PathType + ", UseType:"+request.UseType);
            // DeviceId holds the path type here, so the null checks below test PathType and
            // UserGUID.
            string DeviceId = request.PathType;
            string deviceGUID = request.UserGUID;
            // The configured folder for the path type is the default; for "UploadPath" a non-empty
            // UploadPath on the device's site replaces it.
            var path = Utility.getSettings("appSettings", request.PathType);
            await context.WriteResponseHeadersAsync(Constants.ApiVersion);
            if (request.PathType.Equals("UploadPath") && DeviceId != null && deviceGUID != null)
            {
                var devicefiletemp = await DBUtility.GetDeviceByGuId(deviceGUID);
                var device = devicefiletemp;
                if (device != null && device.GetSite != null && device.GetSite.UploadPath != null && device.GetSite.UploadPath.Length > 0)
                {
                    path = device.GetSite.UploadPath;
                }
                await Task.Delay(100);
            }
           

            // A path type with no configured or site folder answers "Invalid Path Type" instead of
            // running a test.
            if (path != null && path.Length > 0)
            {
                var resp = await CheckPathAccess(path, request.PathType, request.UseType);
                Utility.Log("CheckPathAccess response: " + resp);
                return await Task.FromResult(new CheckAccessResponse
                {
                    Response = resp,
                });
            }


            return await Task.FromResult(new CheckAccessResponse
            {
                Response = "Invalid Path Type"
            });

        }

        /// <summary>
        /// usetype "1" forces a test under the stored network credentials, while "0" uses them only
        /// when the active flag for the direction is 1. Other usetype values skip straight to a
        /// plain test without checking the path type. With usetype "0" or "1", any path type other
        /// than "DownloadPath" or "UploadPath" answers "Path type does not exists". The result is
        /// "True", "False", an exception message or one of the fixed texts below.
        /// </summary>
        public async Task<string> CheckPathAccess(string path, string pathtype, string usetype)
        {
            // A UNC path starts with two backslashes, as in "\\server\share".
            bool IsUNCPath = path.StartsWith("\\\\");
            //get netsettings data
            var _credentials = await DBUtility.GetNetCredSettings();
            var netsettings = _credentials;

            try
            {
                if (usetype.Equals("0") || usetype.Equals("1"))
                {
                    var isValid = usetype.Equals("1") ? 1 : 0;
                    if (pathtype.Equals("DownloadPath"))
                    {
                        isValid = usetype.Equals("1") ? 1 : (netsettings?.IsActiveDownload ?? 0);
                    }
                    else if (pathtype.Equals("UploadPath"))
                    {
                        isValid = usetype.Equals("1") ? 1 : (netsettings?.IsActiveUpload ?? 0);
                    }
                    else
                    {
                        return "Path type does not exists";
                    }

                    // Credentials are used only for a UNC path with stored settings, an active or
                    // forced flag and a non-empty user name.
                    if (IsUNCPath && netsettings != null && isValid == 1 && netsettings.Username.Length > 0)
                    {
                        Utility.Log("CheckPathAccess: checking with credentials [" + path + "]");
                        var domain = netsettings.DomainName;
                        var username = netsettings.Username;
                        var password = netsettings.Password;
                        var credentials = new NetworkCredential(username, password, domain);
                        // The using block disposes the share connection once the test returns or
                        // fails.
                        using (new ConnectToSharedFolder(path, credentials))
                        {
                            try
                            {
                                var response = await TestFileReadWrite(path);
                                return response.ToString();
                            }
                            catch (Exception ex)
                            {
                                Utility.LogError(ex);
                                return ex.Message;
                            }

                        }
                    }
                    else
                    {
                        // With usetype "1" a failed credential check answers with a message
                        // instead of falling back; with "0" it falls through to the plain test.
                        if (usetype.Equals("1"))
                        {
                            if (!IsUNCPath) return "Skipped credential test for NON UNC path";
                            return "Credentials not provided or not active";
                        }
                    }
                }

                // Reached for usetype "0" without active credentials, or for any usetype other
                // than "0" and "1".
                Utility.Log("CheckPathAccess: checking without credentials [" + path + "]");
                //without credentials
                try
                {
                    var response = await TestFileReadWrite(path);
                    return response.ToString();
                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                    return ex.Message;
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns true once the test file is created. The append below is started on the thread
        /// pool and not awaited, so only the file's creation decides the result.
        /// </summary>
        private async Task<bool> TestFileReadWrite(string path)
        {
            string TEST_FILENAME = "test.temp";
            string outFile = Path.Combine(path, TEST_FILENAME);

            // Both folder fields are the same path, so CheckAndCreateTestFile checks and writes in
            // one folder.
            var qf = new QueueFileModel();
            qf.TempFilePath = path;
            qf.TempFileName = TEST_FILENAME;
            qf.OriginalFileName = TEST_FILENAME;
            qf.OriginalFilePath = path;

            try
            {
                await Utility.Log("TestFileReadWrite: testing [" + outFile + "]");
                outFile = await CheckAndCreateTestFile(qf);
                if (outFile == null) return false;

                var t = Task.Run(() =>
                {
                    System.IO.File.AppendAllText(outFile, DateTime.Now.ToString());
                });
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the full path of a freshly created empty test file, or null when the folder does
        /// not exist or any step throws. An existing test file is deleted first, and await using
        /// closes the new file before the method returns, so the caller can append to it.
        /// </summary>
        private async Task<String> CheckAndCreateTestFile(QueueFileModel qf)
        {
            var originalFile = Path.Combine(qf.TempFilePath, qf.OriginalFileName);
            try
            {

                if (!Directory.Exists(qf.OriginalFilePath))
                {
                    await Utility.Log("CheckAndCreateTestFile: Folder [" + originalFile + "] not exists!***");
                    return null;
                }

                if (System.IO.File.Exists(originalFile))
                {
                    System.IO.File.Delete(originalFile);
                }

                await using FileStream writeStream = System.IO.File.Create(originalFile);
                await Utility.Log("CheckAndCreateTestFile: Creating File " + originalFile);
                await Task.Delay(50);

                return originalFile;
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }

            return null;
        }

        /// <summary>
        /// Returns the plain combination of basePath and name, but first resolves both to full
        /// paths and rejects names that land outside the base folder. Example with base "C:\files":
        /// "sub\a.txt" passes, while "..\x.txt" resolves to "C:\x.txt" and a rooted "D:\x" replaces
        /// the base, so both throw. An empty name or "." resolves to the base itself and also
        /// throws.
        /// </summary>
        private static string CombineWithinBase(string basePath, string name)
        {
            var combined = Path.Combine(basePath, name);
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            // The trailing separator keeps a sibling such as "C:\files2\x" from matching the
            // prefix "C:\files"; the comparison ignores case.
            var prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(baseFull, name));
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid file name: " + name);
            return combined;
        }

        /// <summary>
        /// FileMode.Append creates the file if it is missing and positions writes at the end;
        /// FileShare.ReadWrite lets other handles read and write it meanwhile, and the stream is
        /// closed after each call.
        /// </summary>
        public static void AppendAllBytes(string path, byte[] bytes)
        {
            using var stream = new FileStream(path, FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
