/*
 * Wraps calls to a gRPC service through the shared static client
 * GrpcChannelService.winServerServiceClient, which must be set up before any of these methods run.
 * The calls authorize a device, report sync details, fetch settings, time and schedule tasks as
 * raw strings, and fetch file, app and patch lists that are parsed from XML into model lists. Each
 * method builds a request message, makes a blocking call on the client and awaits only the logging
 * helpers. Every method except GetFileInfo catches exceptions, logs them and returns an empty
 * string or a list that is empty or partly filled.
 */
using Grpc.Core;
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.Models.Api;
using InStockgRPCServiceCore.Protos;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using static DordaZo.Helpers.Utility;
using static System.Net.Mime.MediaTypeNames;
using System.Dynamic;


namespace DordaZo.Services
{
    /// <summary>
    /// Stateless static methods; the only shared state they read is the gRPC client and, in
    /// UpdateSyncDetail, the main view model's device GUID.
    /// </summary>
    public class WinApiService
    {

        /// <summary>
        /// Returns the server's AuthResponse serialized to JSON with Newtonsoft, or an empty string
        /// on any exception, so callers must treat an empty result as failure. There is no null
        /// check on the client here, so a missing client ends up in the general catch.
        /// </summary>
        public static async Task<string> AuthDevice(string deviceid, string guid)
        {
            string response;
            try
            {

                var client = GrpcChannelService.winServerServiceClient;
                DeviceRequest deviceRequest = new DeviceRequest();
                // This placeholder is replaced by the result of the call below.
                AuthResponse authResponse = new AuthResponse();

                await Log($"Authorizing device on server, using GUID:{guid}");

                deviceRequest.DeviceGUID = guid;
                deviceRequest.DeviceId = deviceid;
                // Blocking unary call; a timeout or RPC failure throws and is handled by the catch
                // blocks, which set response to an empty string.
                authResponse = client.AuthRequest(deviceRequest); //get response from the server

                await Log($"Device Authorization response: Name:'{authResponse.DeviceName}', Authorized: '{authResponse.IsAuthorised}', New: '{authResponse.IsNew}'");
                response =JsonConvert.SerializeObject(authResponse);

            } catch (TimeoutException ex)
            {
                await Log(ex.Message);
                response = string.Empty;
            }
            catch (Exception ex)
            {
                await Log(ex.Message);
                response = string.Empty;
            }
            return response;
        }

        /// <summary>
        /// Sends one sync record and ignores the server's reply. Failures are only logged, so
        /// callers cannot tell whether the record was stored.
        /// </summary>
        public static async Task UpdateSyncDetail(string deviceid,string filename, string synctype,int rows, int filesize)
        {

            
            try
            {
                var client = GrpcChannelService.winServerServiceClient;
            SyncDetail syncDetail = new SyncDetail();

            await Log("Sending Sync Info");
            syncDetail.DeviceId= deviceid;
            syncDetail.FileName = filename;
            syncDetail.SyncType = synctype;
            syncDetail.RowCount = rows;
            syncDetail.FileSize = filesize;

                // The GUID comes from the main view model, not from a parameter. If any link in
                // this chain is null, the resulting exception is caught and logged and nothing is
                // sent.
                syncDetail.DeviceGUID = Program.mtpMainViewModel.Info.ExtraDeviceInfo.GuId;

             // The reply is discarded; only an exception would show that the call failed.
             client.LogSyncDetail(syncDetail);

            } catch (XmlException ex)
            {
                await LogError(ex);

            }
            catch (Exception ex)
            {
                await LogError(ex);
            }
        }
        /// <summary>
        /// Returns the raw DataXML string for the "AppSettings" setting type without parsing it. An
        /// empty string means the client was null or the call failed.
        /// </summary>
        public static async Task<string> GetAppSettings(string deviceid, string deviceguid)
        {
            await Log("Fetching App settings from the server:");

            try
            { 
            var client = GrpcChannelService.winServerServiceClient;

            if (client == null)
            {
                Log("Setting not found on the server!");
                return string.Empty;
            }

            AppSettingRequest appsetting = new AppSettingRequest();
            appsetting.DeviceId = deviceid;
            appsetting.SettingType = "AppSettings";
            appsetting.DeviceGUID = deviceguid;

            // Same RPC as GetExportSettings; only the SettingType string selects which settings
            // the server returns.
            var result = client.GetAppSettings(appsetting);

            string settingdata = result.DataXML;
            return settingdata;


            } catch (XmlException ex)
            {
                await LogError(ex);
            }
            catch (Exception ex)
            {
                await LogError(ex);
            }
            return string.Empty;


        }

        /// <summary>
        /// Same flow as GetAppSettings but asks for the "ExportSetting" type. Callers cannot tell a
        /// null client apart from a server or parse error, because both return an empty string.
        /// </summary>
        public static async Task<string> GetExportSettings(string deviceid, string deviceguid)
        {

            await Log("Fetching Export settings from the server:");

            try
            {
                var client = GrpcChannelService.winServerServiceClient;

                if (client == null)
                {
                    Log("Setting not found on the server!");
                    return string.Empty;
                }

                AppSettingRequest appsetting = new AppSettingRequest();
                appsetting.DeviceId = deviceid;
                appsetting.SettingType = "ExportSetting";
                appsetting.DeviceGUID = deviceguid;

                var result = client.GetAppSettings(appsetting);

                string settingdata = result.DataXML;
                return settingdata;

            }
            catch (XmlException ex)
            {
                await LogError(ex);
            }
            catch (Exception ex)
            {
                await LogError(ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Pings the server with only the device id and returns its Response text as-is. An empty
        /// string means the client was null or the call threw.
        /// </summary>
        public static async  Task<string> GetServerTime(string deviceid, string deviceguid)
        {
            await Log("Fetching time from the server:");
            string datetime;
            try
            {
                var client = GrpcChannelService.winServerServiceClient;

                if (client == null)
                {
                    Log("Unable to call service!");
                    return string.Empty;
                }

                var response = client.Ping(new PingRequest()
                {
                   DeviceId = deviceid,
                });
                datetime=response.Response;
            }
            catch (XmlException ex)
            {
                await LogError(ex);
                return string.Empty;

            }
            catch (Exception ex)
            {
                await LogError(ex);
                return string.Empty;
            }
            
            return datetime;
        }

        /// <summary>
        /// Asks for the scheduled tasks for this device, model and Android version and returns the
        /// DataXML reply unparsed. It returns an empty string when the client is null or the call
        /// fails.
        /// </summary>
        public static async Task<string> GetScheduleTasks(string deviceid, string model, string aver)
        {
             await Log("Fetching schedule tasks from the server:");
            try
            {
                var client = GrpcChannelService.winServerServiceClient;

                if (client == null)
                {
                    Log("Unable to call service!");
                    return string.Empty;
                }

                ScheduleTaskRequest schreq = new ScheduleTaskRequest();

                schreq.DeviceId = deviceid;
                schreq.ModelName = model;
                schreq.AndroidVer = aver;

                var response = client.GetScheduleTask(schreq);
                return response.DataXML;
            }
            catch (XmlException ex)
            {
                await LogError(ex);
                return string.Empty;

            }
            catch (Exception ex)
            {
                await LogError(ex);
                return string.Empty;
            }
        }
        /// <summary>
        /// Unlike the other methods, this one has no try/catch, so RPC errors, XML errors and parse
        /// errors from bool.Parse or int.Parse reach the caller. A null client returns an empty
        /// list, and so does a failed mandatory-file check at the end.
        /// </summary>
        public static async Task<List<FileInformation>> GetFileInfo(string deviceid, string guid)
        {
            await Log("Fetching reference file info from the server:");

            List<FileInformation> fileInfos = new List<FileInformation>();
            var client = GrpcChannelService.winServerServiceClient;

            if (client == null)
            {
                Log("Unable to call service!");
                return fileInfos;
            }

            string responseinfo;
            string responsedata;
            FileInformation fileInformation;

            // DataXML carries the ArrayOfFileInformation list read below. FileAttribXML carries
            // the reference-file settings used for the mandatory-file check.
            FileInfoResponse response = client.GetFilesInfo(new FileInfoRequest() { DeviceId = deviceid, DeviceGUID = guid });
            responsedata = response.DataXML;
            responseinfo = response.FileAttribXML;

            List<SettingsRefFiles> refFiles = await XMLToObjRefSettings(responseinfo);

           await Task.Delay(1000);
            await Log(responseinfo);
            await Log(responsedata);

            // Whitespace is skipped so that each Read lands on an element rather than on text
            // between elements. A DTD in the reply makes the reader throw XmlException.
            var settings = new XmlReaderSettings
            {
                IgnoreWhitespace = true,
                DtdProcessing = DtdProcessing.Prohibit,
                IgnoreComments = true
            };

            using (var reader = XmlReader.Create(new StringReader(responsedata), settings))

            {
                // Positions the reader on the root element; the first Read of the loop then moves
                // to the first entry, or to the root's end tag when the list is empty.
                reader.MoveToContent();

                // Loop trace: Read lands on an entry start tag, the extra Read steps into its
                // first child, and each ReadElementContentAsString consumes one child and moves to
                // the next sibling. After DataStatus the reader rests on the entry's end tag, so
                // the next Read reaches the following entry or the root end tag, which stops the
                // loop.
                while (reader.Read())
                {
                    if (reader.NodeType==XmlNodeType.EndElement && reader.Name == "ArrayOfFileInformation")
                        break;
                    reader.Read();

                     // The seven children must appear in exactly this order, with these names and
                     // no namespace. Any other order or a missing child makes
                     // ReadElementContentAsString throw XmlException.
                     string filename = reader.ReadElementContentAsString("FileName", "");
                    string copyDate = reader.ReadElementContentAsString("CopyDate", "");
                    string filesize = reader.ReadElementContentAsString("FileSize", "");
                    string hashcode = reader.ReadElementContentAsString("HashCode", "");
                    // bool.Parse accepts "true" or "false" in any letter case; any other text
                    // throws FormatException to the caller.
                    bool fileExists = bool.Parse(reader.ReadElementContentAsString("FileExists", ""));
                    string totalRecords = reader.ReadElementContentAsString("TotalRecords", "");
                    string dataStatus = reader.ReadElementContentAsString("DataStatus", "");

                    fileInformation = new FileInformation();
                    fileInformation.FileName = filename;
                    fileInformation.CopyDate = copyDate;
                    // The FileSize, TotalRecords and DataStatus values must be integer text; an
                    // empty or non-numeric value throws here.
                    fileInformation.FileSize = int.Parse(filesize);
                    fileInformation.HashCode = hashcode;
                    fileInformation.FileExists = fileExists;
                    fileInformation.TotalRecords = int.Parse(totalRecords);
                    fileInformation.DataStatus = int.Parse(dataStatus);

                    fileInfos.Add(fileInformation);

                }
             
            }
            //Check for missing mandatory files and clear out the data
            bool isMissing = false;

            // The check runs only when exactly seven reference files are described; any other
            // count, including zero, counts as missing and clears the whole result.
            if (refFiles.Count == 7)
            {
                foreach (SettingsRefFiles f in refFiles)
                {
                    // Matching uses exact, case-sensitive string equality; if names repeat, only
                    // the first matching entry is checked.
                    var exfile = fileInfos.Where(i => i.FileName == f.FileName).FirstOrDefault();
                    // Only files with IsNotRequired equal to 0 are checked; optional files never
                    // cause the list to be cleared.
                    if (f.IsNotRequired == 0 ) //(mandatory file)
                    {
                        // Example: with seven reference files, a mandatory file that is listed
                        // with FileExists true but DataStatus 2 sets isMissing, and the method
                        // returns an empty list.
                        if (exfile == null || !exfile.FileExists || exfile.DataStatus != 0)
                        { 
                            isMissing = true;
                            break;
                        }
                     }
                }
            }
            else { 
                isMissing = true;
            }

            if (isMissing)
            {
                // All entries are dropped, not just the faulty ones, so callers only ever see a
                // complete, valid set or nothing.
                fileInfos.Clear();
            }
            return fileInfos;
        }


        /// <summary>
        /// Parses DataXML into Api_AppArchive items. Any exception is logged and the items added so
        /// far are returned, so the result can be empty, complete or partial.
        /// </summary>
        public static async Task<List<Api_AppArchive>> GetAppInfo(string deviceid, string guid)
        {
            List<Api_AppArchive> _patchArchive = new List<Api_AppArchive>();
            await Log("Fetching App info from the server:");
            try
            {
                var client = GrpcChannelService.winServerServiceClient;

                AppInfoRequest appinfo = new InStockgRPCServiceCore.Protos.AppInfoRequest();
                appinfo.DeviceId = deviceid;
                appinfo.DeviceGUID = guid;

                InStockgRPCServiceCore.Protos.AppInfoResponse appInfoResponse = client.GetAppInfo(appinfo);

                Log($"Getting GetAppInfo response for {deviceid}: Status:{appInfoResponse.DataXML}");

                var packageXml = appInfoResponse.DataXML;
                if (packageXml != null && packageXml.Length > 0)
                {
                    await Log(packageXml);

                    // Each child of the root becomes a dictionary from its child element names to
                    // their text. A repeated child name in one entry makes ToDictionary throw
                    // before any item is added, which yields an empty list.
                    var nodes = XDocument.Parse(packageXml).Root.Elements().Select(y => y.Elements().ToDictionary(x => x.Name, x => x.Value)).ToArray();

                    foreach (var node in nodes)
                    {
                        string filename = "";
                        string packagename = "";
                        string versioncode = "";
                        string versionname = "";
                        string packageCreateTime="";
                        string archiveTime="";
                        string fsize="";
                        string hashcode="";

                        var app = new Api_AppArchive();


                        // Each key is read only when the current element carries it; otherwise
                        // the default value above is kept.
                        if (node.ContainsKey("FileName"))
                        {
                            filename = node["FileName"];
                        }

                        if (node.ContainsKey("PackageName"))
                        {
                            packagename = node["PackageName"];
                        }

                        if (node.ContainsKey("VersionCode"))
                        {
                            versioncode = node["VersionCode"];
                        }

                        if (node.ContainsKey("VersionName"))
                        {
                            versionname = node["VersionName"];
                        }

                        if (node.ContainsKey("PackageCreateTime"))
                        {
                            packageCreateTime = node["PackageCreateTime"];
                        }
                        if (node.ContainsKey("ArchiveTime"))
                        {
                            archiveTime = node["ArchiveTime"];
                        }
                        if (node.ContainsKey("FileSize"))
                        {
                            fsize = node["FileSize"];
                        }
                        // The key is matched case-sensitively as "Hashcode"; a "HashCode" element
                        // would be ignored and the default kept.
                        if (node.ContainsKey("Hashcode"))
                        {
                            hashcode = node["Hashcode"];
                        }


                        // Entries without a FileName are skipped silently.
                        if (filename!=null && filename.Length > 0)
                        {
                            app.FileName = filename;
                            app.PackageName = packagename;
                            app.VersionCode = versioncode;
                            app.VersionName = versionname;
                            app.PackageCreateTime= packageCreateTime;
                            app.ArchiveTime= archiveTime;
                            // fsize defaults to an empty string here, so an entry that has a
                            // FileName but no FileSize makes int.Parse throw. The loop stops there
                            // and only the earlier entries are returned.
                            app.FileSize= int.Parse(fsize);
                            app.HashCode= hashcode;

                            _patchArchive.Add(app);
                        }

                    }
                }
             
                packageXml = null;

            }
            catch (XmlException ex)
            {
                await LogError(ex);

            }
            catch (Exception ex)
            {

                await LogError(ex);

            }
            // Returned on success and after a caught exception alike.
            return _patchArchive;
         
        }


        /// <summary>
        /// Same parsing rules as GetAppInfo. Keys missing from an element keep their defaults, and
        /// entries with an empty FileName are skipped.
        /// </summary>
        public static async Task<List<PatchArchive>> GetPatchInfo(PatchInfoRequest req)
        {
            // Result list; like GetAppInfo, it may be returned partly filled if an exception stops
            // the loop.
            List<PatchArchive> _patchArchive = new List<PatchArchive>();
            await Log("Fetching patch info from the server:");
            try
            {
                var client = GrpcChannelService.winServerServiceClient;

                // The caller builds the request; it is passed through unchanged.
                InStockgRPCServiceCore.Protos.PatchInfoResponse appInfoResponse = client.GetPatchInfo(req);

                Log($"Got GetPatchInfo response: Status:{appInfoResponse.DataXML}");

                var packageXml = appInfoResponse.DataXML;
                if (packageXml != null && packageXml.Length > 0)
                {
                    await Log(packageXml);

                    var nodes = XDocument.Parse(packageXml).Root.Elements().Select(y => y.Elements().ToDictionary(x => x.Name, x => x.Value)).ToArray();

                    foreach (var node in nodes)
                    {
                        string filename = "";
                        string buildname = "";
                        string devicemodel = "";
                        string vcode = "";
                        string vname = "";
                        string packageCreateTime = "";
                        string createTime = "";
                        // Unlike GetAppInfo, FileSize defaults to "0", so an entry without a
                        // FileSize element gets size 0 instead of throwing; AndroidVer likewise
                        // defaults to "0".
                        string fsize = "0";
                        string hashcode = "";
                        string androidver = "0";
                        string manufact = "";
                        string minSDK="";


                        var app = new PatchArchive();

                        if (node.ContainsKey("FileName"))
                        {
                            filename = node["FileName"];
                        }

                        if (node.ContainsKey("BuildName"))
                        {
                            buildname = node["BuildName"];
                        }

                        if (node.ContainsKey("Manufacturer"))
                        {
                            manufact = node["Manufacturer"];
                        }
                        if (node.ContainsKey("MinSupportedSDK"))
                        {
                            minSDK = node["MinSupportedSDK"];
                        }
                        if (node.ContainsKey("DeviceModel"))
                        {
                            devicemodel = node["DeviceModel"];
                        }
                        if (node.ContainsKey("AndroidVer"))
                        {
                            androidver = node["AndroidVer"];
                        }

                        if (node.ContainsKey("VersionCode"))
                        {
                            vcode = node["VersionCode"];
                        }

                        if (node.ContainsKey("VersionName"))
                        {
                            vname = node["VersionName"];
                        }

                        // The server's PatchCreateTime element fills the packageCreateTime local,
                        // which ends up in PatchArchive.PatchCreateTime.
                        if (node.ContainsKey("PatchCreateTime"))
                        {
                            packageCreateTime = node["PatchCreateTime"];
                        }
                        if (node.ContainsKey("ArchiveTime"))
                        {
                            createTime = node["ArchiveTime"];
                        }
                        if (node.ContainsKey("FileSize"))
                        {
                            fsize = node["FileSize"];
                        }
                        if (node.ContainsKey("Hashcode"))
                        {
                            hashcode = node["Hashcode"];
                        }


                        if (filename != null && filename.Length > 0)
                        {
                            app.FileName = filename;
                            app.BuildName = buildname;
                            app.Manufacturer= manufact;
                            app.MinSupportedSDK= minSDK;
                            app.DeviceModel = devicemodel;
                            app.AndroidVer = androidver;
                            app.VersionCode = vcode;
                            app.VersionName = vname;
                            app.PatchCreateTime = packageCreateTime;
                            app.ArchiveTime = createTime;
                            // A FileSize present but not integer text still throws here; the
                            // exception is caught and the entries added before it are returned.
                            app.FileSize = int.Parse(fsize);
                            app.Hashcode = hashcode;

                            _patchArchive.Add(app);
                        }

                    }
                }

                packageXml = null;

            }
            catch (XmlException ex)
            {
                await LogError(ex);

            }
            catch (Exception ex)
            {

                await LogError(ex);

            }
            // Returned on success and after a caught exception alike.
            return _patchArchive;

        }

     }
}
