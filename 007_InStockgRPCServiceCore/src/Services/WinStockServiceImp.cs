using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Grpc.Core;
using InStockgRPCServiceCore.Helpers;
using InStockgRPCServiceCore.Models;
using InStockgRPCServiceCore.Protos;
using Microsoft.Extensions.Logging;
using System.Xml;

namespace InStockgRPCServiceCore.Services
{
    /// <summary>
    /// Creates the service implementation class by inheriting from the generated WinStockServiceBase.
    /// </summary>
    public class WinStockServiceImp : WinStockService.WinStockServiceBase
    {
        //logging
        private readonly ILogger<WinStockServiceImp> _logger;
        //initialize logging
        public WinStockServiceImp(ILogger<WinStockServiceImp> logger)
        {
            _logger = logger;
        }
        /// <summary>
        /// Asynchronously authenticates a device request.
        /// </summary>
        /// <param name="Deviceinfo">The device request information containing the DeviceGUID, DeviceId, and AppVersion.</param>
        /// <param name="context">Represents events that occur during a remote procedure call (RPC) on the server-side.</param>
        /// <returns>Returns a task that represents the asynchronous operation. The task result contains the authentication response.</returns>
        public override async Task<AuthResponse> AuthRequest(DeviceRequest Deviceinfo, ServerCallContext context)
        {
            // Fields are gathered here and copied into a new AuthResponse at the end, so the catch
            // path returns through the same copy.
            AuthResponse response = new AuthResponse();
            //Log the entire request
            string DeviceGUID = Deviceinfo.DeviceGUID == null ? "" : Deviceinfo.DeviceGUID;
            // Null request fields become empty strings. An empty DeviceId later means "take the
            // stored id" or "generate one".
            string DeviceId = Deviceinfo.DeviceId == null ? "" : Deviceinfo.DeviceId;
            string AppVersion = Deviceinfo.AppVersion == null ? "" : Deviceinfo.AppVersion;
            // Set when another GUID already holds the requested id, compared case-insensitively. A
            // generated Device-N id then replaces the requested one.
            bool dupRecFound = false;
            // Response headers carry the API version and, in gRPC, have to be sent before the
            // response message.
            await context.WriteResponseHeadersAsync(Constants.ApiVersion);
            Utility.Log($"Got Authorizaton request: DeviceId [{DeviceId}], DeviceGUID [{DeviceGUID}], AppVersion [{AppVersion}]");
            //check if DeviceGUID exists in database, if not add the new device
            //Verify databse and tables
            Utility.Log("Verifying database tables");
            // This runs outside the try. A failure here fails the call instead of producing the
            // denied response built in the catch block.
            DBUtility.VerifyTables();
            Utility.Log("Tables verified");
            // check if device id already exists, if not create and log else return device id
            try
            {
                using (SQLiteConnection con = DBUtility.CreateConnection())
                {
                    Utility.Log("Opening database connection");
                    con.Open();
                    SQLiteCommand command = con.CreateCommand();
                    command.CommandText = "select rowId, deviceId, GUID, appversion, isActive, isAuthorized from devices where GUID= $gid";
                    command.Parameters.AddWithValue("$gid", DeviceGUID);
                    bool recFound = false;
                    Utility.Log("Executing Sql command:" + command.CommandText);
                    string fetchedDeviceId = "";
                    using (SQLiteDataReader rdr = command.ExecuteReader())
                    {
                        // Each row overwrites the response, so if one GUID had several rows, the
                        // last row read decides the outcome.
                        while (rdr.Read())
                        {
                            fetchedDeviceId = rdr.GetString(1);
                            string fetchedGUID = rdr.GetString(2);
                            int isacive = 0;
                            int isauth = 0;
                            // A NULL isActive or isAuthorized counts as 0, meaning not active or
                            // not authorized. GetInt32 cannot read DBNull.
                            if (rdr[4].GetType() != typeof(DBNull))
                            {
                                isacive = rdr.GetInt32(4);
                            }
                            if (rdr[5].GetType() != typeof(DBNull))
                            {
                                isauth = rdr.GetInt32(5);
                            }
                            //if deviceid is "" then set it to fetchedDeviceId
                            DeviceId = DeviceId == "" ? fetchedDeviceId : DeviceId;
                            response.DeviceName = DeviceId;
                            response.IsActive = isacive == 1;
                            response.IsAuthorised = isauth == 1;
                            response.IsNew = false;
                            response.Reason = "";
                            recFound = true;
                            Utility.Log($"Record found: {response.DeviceName}, {response.IsActive}, {response.IsAuthorised}, {response.IsNew}");
                        }
                    }
                    //If DeviceID found then check device id comparison 
                    if (recFound && fetchedDeviceId != DeviceId && DeviceId != "")
                    {
                        // Reached only for a known GUID whose client sent a non-empty id that
                        // differs from the stored one. This comparison is case-sensitive, so
                        // "device-3" against a stored "Device-3" also gets here.
                        Utility.Log($"DeviceId was not the same as provided by the device, so updating from [{fetchedDeviceId}] to [{DeviceId}]");
                        //Duplicate Device Id check first and prevent update
                        command.CommandText = "select rowId, deviceId, GUID, appversion, isActive from devices where GUID!= $gid and lower(deviceId) = lower($did)";
                        // Excludes this device's own GUID and compares case-insensitively, so
                        // "SCAN1" clashes with another device's "scan1" but never with itself.
                        command.Parameters.AddWithValue("$gid", DeviceGUID);
                        command.Parameters.AddWithValue("$did", DeviceId);
                        Utility.Log("Executing Sql command:" + command.CommandText);
                        using (SQLiteDataReader rdr = command.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                string eGUID = rdr.GetString(2);
                                int isacive = 0;
                                if (rdr[4].GetType() != typeof(DBNull))
                                {
                                    isacive = rdr.GetInt32(4);
                                }
                                response.IsActive = false;
                                response.IsAuthorised = false;
                                response.DeviceName = DeviceId;
                                response.IsDuplicate = true;
                                // The message names the id still stored for this device, so the
                                // user can keep using it.
                                response.Reason = "Device name already taken by another device, please provide another id or use the existing one [" + fetchedDeviceId + "]!";
                                dupRecFound = true;
                                Utility.Log("Device name [" + response.DeviceName + "] already taken by another device, so refusing authentication");
                            }
                        }
                        ////ID already exists with another device GUID, to update Id, reset id to fetched device id and set message to user
                        if (dupRecFound)
                        {
                            // On a clash the stored row keeps its old id. Only the response
                            // carries the newly generated one.
                            DeviceId = GetNewDeviceId(command, "Device");
                            response.DeviceName = DeviceId;
                        }
                        else
                        {
                            // This is the only place an existing device's stored id is changed to
                            // the id it sent.
                            command.CommandText = "update devices set deviceid = $did where  GUID= $gid";
                            command.Parameters.AddWithValue("$did", DeviceId);
                            command.Parameters.AddWithValue("$gid", DeviceGUID);
                            command.ExecuteNonQuery();
                        }
                    }
                    //if record not found then add the device
                    if (recFound == false)
                    {
                        // The GUID is unknown, so the device is registered in this block under a
                        // requested or generated id.
                        if (DeviceId == null || DeviceId == "")
                        {
                            Utility.Log("DeviceId was empty so assigning new DeviceId");
                            DeviceId = GetNewDeviceId(command, "Device");
                        }
                        else
                        {
                            //Check if the device id is already used by another device, if so return error to app
                            //that requires changing the device id to authenticate
                            Utility.Log("Device GUID not exists and DeviceId was provided, check if deviceId [" + DeviceId +
                                        "] already exists");
                            // Same case-insensitive clash check as above. A clash does not stop
                            // the registration; the device is stored under a generated id instead.
                            command.CommandText = "select rowId, deviceId, GUID, appversion, isActive, isAuthorized from devices where GUID!= $gid and lower(deviceId) = lower($did)";
                            command.Parameters.AddWithValue("$gid", DeviceGUID);
                            command.Parameters.AddWithValue("$did", DeviceId);
                            Utility.Log("Executing Sql command:" + command.CommandText);
                            fetchedDeviceId = "";
                            using (SQLiteDataReader rdr = command.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    fetchedDeviceId = rdr.GetString(1);
                                    string fetchedGUID = rdr.GetString(2);
                                    int isacive = 0;
                                    int isauth = 0;
                                    if (rdr[4].GetType() != typeof(DBNull))
                                    {
                                        isacive = rdr.GetInt32(4);
                                    }
                                    if (rdr[5].GetType() != typeof(DBNull))
                                    {
                                        isauth = rdr.GetInt32(5);
                                    }
                                    response.IsActive = false;
                                    response.IsAuthorised = false;
                                    response.DeviceName = DeviceId;
                                    response.IsDuplicate = true;
                                    response.Reason = "Device name already taken by another device, please provide another id!";
                                    dupRecFound = true;
                                    Utility.Log("Device name [" + response.DeviceName + "] already taken by another device, so refusing authentication");
                                }
                            }
                        }
                        if (dupRecFound )
                        {
                            DeviceId = GetNewDeviceId(command, "Device");
                            response.DeviceName = DeviceId;
                        }
                        if (recFound == false)
                        {
                            // Earlier queries left their parameters on this reused command.
                            // Clearing them leaves only the three the insert binds.
                            command.Parameters.Clear();
                            // The new row is stored active, authorized and on site 1, yet this
                            // first response reports both flags false with IsNew true.
                            command.CommandText = "insert into devices (rowid, deviceid, guid, appversion, isactive, isauthorized, siteid) values(null, $did, $gid, $ver, 1, 1, 1) ";
                            command.Parameters.AddWithValue("$did", DeviceId);
                            command.Parameters.AddWithValue("$gid", DeviceGUID);
                            command.Parameters.AddWithValue("$ver", AppVersion);
                            Utility.Log("Executing Sql command:" + command.CommandText);
                            command.ExecuteNonQuery();
                            response.DeviceName = DeviceId;
                            response.IsActive = false;
                            response.IsAuthorised = false;
                            response.IsNew = true;
                        }
                    }
                    con.Close();
                }
                Utility.Log("Sending Authorization response " + response.DeviceName);
            }
            catch (Exception ex)
            {
                //log exception
                Utility.LogError(ex);
                // A failure inside the try answers with a denied response, not an RPC error. IsNew
                // keeps whatever value was set before the failure.
                response.IsActive = false;
                response.IsAuthorised = false;
                response.DeviceName = DeviceId;
                response.IsDuplicate = false;
                response.Reason = "Unable to get authentication, please contact VELVATIX!";
            }
            return await Task.FromResult(new AuthResponse
            {
                DeviceName = response.DeviceName,
                IsActive = response.IsActive,
                IsAuthorised = response.IsAuthorised,
                IsDuplicate = response.IsDuplicate,
                IsNew = response.IsNew,
                Reason = response.Reason
            });
        }
        /// <summary>
        /// Returns one past the highest numbered "Device-" id. For example, a highest id of
        /// Device-41 gives Device-42. With no such ids, MAX is NULL and the result is Device-1. The
        /// query always looks at "Device-" ids, whatever prefix is passed. It replaces the command
        /// text but leaves the command's parameters as they are.
        /// </summary>
        private string GetNewDeviceId(SQLiteCommand command, string prefix)
        {
            //get current rec count and add 1
            string NewDeviceId = prefix + "-";
            int cnt = 0;
            // With start 0, SQLite substr returns one character fewer, so substr(deviceid,0,8) is
            // the first 7 characters. substr(deviceid,8) is the text after "Device-", and a
            // non-numeric tail casts to 0.
            command.CommandText = "select max(cast(substr(deviceid,8) as INTEGER)) maxid " +
                                    " from devices where substr(deviceid,0,8)='Device-'";
            Utility.Log("Executing Sql command:" + command.CommandText);
            var retVal = command.ExecuteScalar();
            Utility.Log( "Got data:" + (retVal == DBNull.Value ? "NULL" : retVal));
            if (retVal != DBNull.Value)
            {
                cnt = Convert.ToInt32(retVal);
            }
            Utility.Log("Srl#:" + cnt.ToString());
            cnt++;
            NewDeviceId += cnt.ToString().Trim();
            Utility.Log("New DeviceId:" + NewDeviceId);
            return NewDeviceId;
        }
        /// <summary>
        /// Retrieves the system settings
        /// </summary>
        /// <param name="Deviceinfo">Request parameter containing DeviceGUID, DeviceId, AppVersion</param>
        /// <param name="context"> Provides information about a remote procedure call (RPC) that has already been made.</param>
        /// <returns> Settings response containing system settings.</returns>

        public override async Task<SettingsResponse> ServiceSettings(SettingsRequest Deviceinfo, ServerCallContext context)
        {
            SettingsResponse response = new SettingsResponse();
            //Log the entire request
            string DeviceGUID = Deviceinfo.DeviceGUID == null ? "" : Deviceinfo.DeviceGUID;
            string DeviceId = Deviceinfo.DeviceId == null ? "" : Deviceinfo.DeviceId;
            string AppVersion = Deviceinfo.AppVersion == null ? "" : Deviceinfo.AppVersion;
            await context.WriteResponseHeadersAsync(Constants.ApiVersion);
            Utility.Log(
                $"Got ServiceSettings request: DeviceId [{DeviceId}], DeviceGUID [{DeviceGUID}], AppVersion [{AppVersion}]");
            // These endpoint values are returned exactly as text from the appSettings section.
            response.IpAddress = Utility.getSettings("appSettings", "IPAddress");
            response.MsgPort = Utility.getSettings("appSettings", "MsgPort");
            response.AuthPort = Utility.getSettings("appSettings", "AuthPort");
            response.DataPort = Utility.getSettings("appSettings", "DataPort");
            response.FtPort = Utility.getSettings("appSettings", "FTPort");
            // Fixed per-service API versions sent to the device. They are not read from
            // configuration.
            response.MsgApiVersion = 1;
            response.AuthApiVersion = 2;
            response.DataApiVersion = 1;
            response.FtApiVersion = 2;
            return await Task.FromResult(response);
        }
        /// <summary>
        /// Logs the sync detail.
        /// </summary>
        public override async Task<SyncResponse> LogSyncDetail(SyncDetail request, ServerCallContext context)
        {
            string deviceId = request.DeviceId == null ? "" : request.DeviceId;
            string deviceGUID = request.DeviceGUID == null ? "" : request.DeviceGUID;
            string fileName = request.FileName == null ? "" : request.FileName;
            string syncType = request.SyncType == null ? "" : request.SyncType;
            // A missing GUID is looked up from the device id before the checks below.
            if (deviceGUID == null || deviceGUID.Length == 0)
            {
                deviceGUID = DBUtility.GetDeviceGUID(deviceId);
            }
            // These exceptions are not caught here, so the client sees a failed call rather than a
            // SyncResponse.
            if (deviceId.Length == 0 || deviceGUID.Length == 0)
            {
                throw new Exception("Missing DeviceId or GUID from the request!");
            }
            // Blocks on the lookup. The device's SiteId is stored with the sync history entry.
            var deviceTask = DBUtility.GetDeviceByGuId(deviceGUID);
            if (deviceTask.Result == null)
            {
                throw new Exception("Site not found!");
            }
            var device = deviceTask.Result;
            int rowCount = request.RowCount;
            int fileSize = request.FileSize;
            DBUtility.AddSyncHistory(deviceId, deviceGUID, fileName, syncType, rowCount, fileSize, device.SiteId);
            return await Task.FromResult(new SyncResponse { Done = true });
        }
        /// <summary>
        /// Asynchronously answers a ping from a device with the server time zone info
        /// </summary>
        /// <param name="request">Request parameter containing the DeviceId</param>
        /// <param name="context">Provides information about a remote procedure call (RPC) that has already been made.</param>
        /// <returns>Returns a ping response whose Response holds the time zone info as xml</returns>
        public override async Task<PingResponse> Ping(PingRequest request, ServerCallContext context)
        {
            Utility.Log("Ping Request received from device:" + request.DeviceId);
            await context.WriteResponseHeadersAsync(Constants.ApiVersion);
            // Waits on the time-zone task, so the XML is complete before the reply is built.
            Task<string> response = GetTimeZoneInfo();
            return await Task.FromResult(new PingResponse { Response = response.Result });
        }
        /// <summary>
        /// Asynchronously retrieves the timezone info
        /// </summary>
        /// <returns> Returns the time zone id from the database, the local time zone, date, time and daylight saving flag as xml</returns>
        private async Task<string> GetTimeZoneInfo()
        {
            // TZID is the zone name held in the database. All other fields describe the server's
            // own local zone, so the two can differ.
            string TZID = await DBUtility.GetTZNameFromDB();
            string timeZoneInfo;
            string currentDateTime;
            string currentTime;
            string currentTimeZone;
            TimeZoneInfo localTimeZone = TimeZoneInfo.Local;
            string mydeviceTimeZone = localTimeZone.Id;
            // Fetch the TimeZoneInfo object using the mydeviceTimeZone.
            TimeZoneInfo myTimeZone = TimeZoneInfo.FindSystemTimeZoneById(mydeviceTimeZone);
            currentTimeZone = myTimeZone.DisplayName;
            // Remove extra character present before '('.
            currentTimeZone = currentTimeZone.Substring(currentTimeZone.IndexOf('(') + 1);
            // Keeps the text inside the first parentheses; for example, "(UTC+01:00) Amsterdam,
            // Berlin" gives "UTC+01:00". A name without '(' is kept from its start, and the name
            // must contain ')'.
            currentTimeZone = currentTimeZone.Substring(0, currentTimeZone.IndexOf(')')).Trim();
            // Date, time and the daylight flag each read the clock separately, so around midnight
            // or a DST change they can disagree.
            DateTime dt = DateTime.Now;
            //get date in format yyyy-MM-dd
            currentDateTime = dt.ToString("yyyy-MM-dd");
            // Time uses a 24-hour clock, for example 17:05:09.
            currentTime = dt.ToString("HH:mm:ss");
            TimeZoneModel tzModel = new TimeZoneModel();
            //convert object id, localtimezone, currentDateTime,  currentTime to xml string
            tzModel.TZID = TZID;
            tzModel.TZ = currentTimeZone;
            tzModel.Dt = currentDateTime;
            tzModel.TM = currentTime;
            tzModel.DLS = TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now) ? 1 : 0;
            XmlDocument doc = new XmlDocument();
            XmlSerializer xmlSerializer = new XmlSerializer(tzModel.GetType());
            using (MemoryStream memoryStream = new MemoryStream())
            {
                xmlSerializer.Serialize(memoryStream, tzModel);
                // Rewinding lets Load read the XML just written from its first byte. InnerXml then
                // returns the whole document, declaration included, as one string.
                memoryStream.Position = 0;
                doc.Load(memoryStream);
                string timestring = doc.InnerXml;
                timeZoneInfo = timestring;
            }
            return timeZoneInfo;
        }
        ///<summary>
        /// Gets the database file information, returns null in case of any error
        ///</summary>
        ///<remarks> Reference file settings are read from the stored setting first and otherwise built from the reference file settings.</remarks>
        ///<param name="request">Request parameter containing DeviceGUID and DeviceId</param>
        ///<returns>Returns the data file info and the reference file settings in xml format</returns>
        public override async Task<FileInfoResponse> GetFilesInfo(FileInfoRequest request, ServerCallContext context)
        {
            string deviceId = request.DeviceId == null ? "" : request.DeviceId;
            // Unlike the other handlers, a missing GUID stays null here and is resolved from the
            // device id inside the try.
            string deviceGUID = request.DeviceGUID == null ? null : request.DeviceGUID;
            await context.WriteResponseHeadersAsync(Constants.ApiVersion);
            Utility.Log("GetFileInfoFromDB Request received from device:" + deviceGUID + ", Id:" + deviceId);
            Devices device = null;
            try
            {
                String XMLData = string.Empty;
                if(deviceGUID == null || deviceGUID.Length == 0)
                {
                    //get device guid from device id
                    deviceGUID = DBUtility.GetDeviceGUID(deviceId);
                }
                // The check below covers both an empty id and a GUID the lookup could not resolve.
                if (deviceId.Length == 0 || deviceGUID.Length == 0)
                {
                    throw new Exception("Missing DeviceId or GUID from the request!");
                }
                var deviceTask = DBUtility.GetDeviceByGuId(deviceGUID);
                if (deviceTask.Result == null)
                {
                    throw new Exception("Site not found!");
                }
                device = deviceTask.Result;
                // Both lookups start in parallel on the thread pool and are joined by Result
                // below. An error in either one ends in the null return.
                Task<string> refFileSettings = Task.Run(() =>
                {
                    Task<string> tretVal = DBUtility.GetRefFileSettingFromDB(device.SiteId);
                    // A non-blank stored setting for the site is used first. Otherwise the site's
                    // reference file settings list is serialized to XML.
                    if (tretVal.Result.Trim().Length != 0)
                    {
                        Utility.Log("Returning from GetRefFileSettingFromDB: "+tretVal.Result);
                        return tretVal.Result;
                    }
                    Task<List<SettingsRefFiles>> retVal = DBUtility.GetRefFileSettings(device.SiteId);
                    XmlDocument doc = Utility.ObjToXML(retVal.Result).Result;
                    Utility.Log("Returning from GetRefFileSettings: " + doc.InnerXml);
                    return doc.InnerXml;
                });
                Task<string> dataFilesInfo = Task.Run(() =>
                {
                    //need to add delay so, other DB  calls get http request in order
                    Task.Delay(200).Wait();
                    string val =GetFilesInfoXMLStr(device.SiteId).Result;
                    return val;
                });
                return await Task.FromResult(new FileInfoResponse
                {
                    DataXML = dataFilesInfo.Result,
                    FileAttribXML = refFileSettings.Result,
                });
            }
            catch (Exception ex)
            {
                //log exception
                Utility.LogError(ex);
                // Every failure, including an unknown device, is logged and answered with null
                // instead of a message.
                return null;
            }
        }
        /// <summary>
        /// Asynchronously retrieves the file information from the database and returns it as an XML string.
        /// </summary>
        /// <param name="siteId">The ID of the site.</param>
        /// <returns>An XML string representation of the file information.</returns>
        public async Task<string> GetFilesInfoXMLStr(int siteId)
        {
            // Serialized as an array of FileInformation. An empty list still gives a valid, empty
            // root element.
            List<FileInformation> items = new List<FileInformation>();
            items = Utility.GetFileInfoFromDB(siteId);
            XmlDocument doc = new XmlDocument();
            XmlSerializer xmlSerializer = new XmlSerializer(items.GetType());
            using (MemoryStream memoryStream = new MemoryStream())
            {
                xmlSerializer.Serialize(memoryStream, items);
                memoryStream.Position = 0;
                doc.Load(memoryStream);
                string timestring = doc.InnerXml;
                return timestring;
            }
        }
        /// <summary>
        /// Gets the app information.
        /// </summary>
        /// <param name="request">The request parameters.</param>
        /// <param name="context">The context for the server call.</param>
        /// <returns>The app information response.</returns>
        public override async Task<AppInfoResponse> GetAppInfo(AppInfoRequest request, ServerCallContext context)
        {
            string deviceId = request.DeviceId == null ? "" : request.DeviceId;
            string deviceGUID = request.DeviceGUID == null ? "" : request.DeviceGUID;
            Utility.Log("GetAppInfo Request received from device:" + deviceGUID + ", Id:" + deviceId);
            await context.WriteResponseHeadersAsync(Constants.ApiVersion);
            // The device ids only go into the log; every device receives the same archive list.
            String XMLdata = GetAppInfoXMLStr().Result;
            return await Task.FromResult(new AppInfoResponse { DataXML = XMLdata });
        }
        /// <summary>
        /// Asynchronously retrieves the app archive information and returns it as an XML string.
        /// </summary>
        /// <returns>An XML string representation of the app archives.</returns>
        /// <exception cref="System.Exception">Thrown when an error occurs during database retrieval or XML serialization.</exception>
        private async Task<string> GetAppInfoXMLStr()
        {
            List<AppArchive> items = new List<AppArchive>();
            items = Utility.GetAppInfoFromDB();
            XmlDocument doc = new XmlDocument();
            XmlSerializer xmlSerializer = new XmlSerializer(items.GetType());
            using (MemoryStream memoryStream = new MemoryStream())
            {
                xmlSerializer.Serialize(memoryStream, items);
                memoryStream.Position = 0;
                doc.Load(memoryStream);
            }
            return doc.InnerXml;
        }
        /// <summary>
        /// Gets the app settings.
        /// </summary>
        /// <param name="request">The request message.</param>
        /// <param name="context">The server call context.</param>
        /// <returns>The response containing the app settings.</returns>
        public override async Task<AppSettingResponse> GetAppSettings(AppSettingRequest request, ServerCallContext context)
        {
            string deviceId = request.DeviceId == null ? "" : request.DeviceId;
            string settingType = request.SettingType == null ? "" : request.SettingType;//O- homepage,P- PO,R-PO Receipt,S- Stock count,T-Stock Transfer,U-UOM Converter,V-Price Verifier,M- Misc,N- Notification,A- Auth
            string deviceGUID = request.DeviceGUID == null ? "" : request.DeviceGUID;
            Utility.Log($"GetAppSettings Request received from device:{deviceGUID}, Id:{deviceId}, SettingsType:{settingType}");
            await context.WriteResponseHeadersAsync(Constants.ApiVersion);
            // The setting type and device ids are only logged. The returned XML is the same for
            // every setting type.
            String XMLdata = GetModuleSettingXMLStr().Result;
            return await Task.FromResult(new AppSettingResponse { DataXML = XMLdata });
        }
        /// <summary>
        /// Asynchronously retrieves the homepage module settings and returns them as an XML string.
        /// </summary>
        /// <returns>An XML string representation of the settings and their values.</returns>
        /// <exception cref="System.Exception">Thrown when an error occurs during database retrieval or XML serialization.</exception>
        private async Task<string> GetModuleSettingXMLStr()
        {
            List<SettingsModel> items = new List<SettingsModel>();
            // The settings list is awaited before serialization. XmlSerializer writes it under a
            // single array root element.
            items = await Utility.GetAppSettingFromDB();
            XmlDocument doc = new XmlDocument();
            XmlSerializer xmlSerializer = new XmlSerializer(items.GetType());
            using (MemoryStream memoryStream = new MemoryStream())
            {
                xmlSerializer.Serialize(memoryStream, items);
                memoryStream.Position = 0;
                doc.Load(memoryStream);
            }
            return doc.InnerXml;
        }
        public override async Task<PatchInfoResponse> GetPatchInfo(PatchInfoRequest request, ServerCallContext context)
        {
            string deviceId = request.DeviceId == null ? "" : request.DeviceId;
            string deviceGUID = request.DeviceGUID == null ? "" : request.DeviceGUID;
            string modelName = request.ModelName == null ? "" : request.ModelName;
            string androidVer = request.AndroidVer == null ? "" : request.AndroidVer;
            Utility.Log($"GetPatchInfoXMLStr Request received from device:[{deviceId}] GUID:[{deviceGUID}] Model:[{modelName}] AndroidVer: [{androidVer}]");
            await context.WriteResponseHeadersAsync(Constants.ApiVersion);
            // Model name and Android version are passed on as lookup filters. Missing values
            // arrive as empty strings.
            String XMLdata = GetPatchInfoXMLStr(modelName, androidVer).Result;
            return await Task.FromResult(new PatchInfoResponse { DataXML = XMLdata });
        }
        private async Task<string> GetPatchInfoXMLStr(string modelName, string androidVer)
        {
            List<PatchArchive> items = new List<PatchArchive>();
            // The list is serialized as an array of PatchArchive, the same way as the other XML
            // helpers.
            items = Utility.GetPatchInfoFromDB(modelName, androidVer);
            XmlDocument doc = new XmlDocument();
            XmlSerializer xmlSerializer = new XmlSerializer(items.GetType());
            using (MemoryStream memoryStream = new MemoryStream())
            {
                xmlSerializer.Serialize(memoryStream, items);
                memoryStream.Position = 0;
                doc.Load(memoryStream);
                string timestring = doc.InnerXml;
                return timestring;
            }
        }
        public override async Task<ScheduleTaskResponse> GetScheduleTask(ScheduleTaskRequest request, ServerCallContext context)
        {
            string deviceId = request.DeviceId == null ? "" : request.DeviceId;
            string deviceGUID = request.DeviceGUID == null ? "" : request.DeviceGUID;
            string modelName = request.ModelName == null ? "" : request.ModelName;
            string androidVer = request.AndroidVer == null ? "" : request.AndroidVer;
            Utility.Log($"GetScheduleTaskXMLStr Request received from device:[{deviceId}] GUID:[{deviceGUID}] Model:[{modelName}] AndroidVer: [{androidVer}]");
            await context.WriteResponseHeadersAsync(Constants.ApiVersion);
            // Model name and Android version are passed on as lookup filters. Missing values
            // arrive as empty strings.
            String XMLdata = GetScheduleTaskXMLStr(modelName, androidVer).Result;
            return await Task.FromResult(new ScheduleTaskResponse { DataXML = XMLdata });
        }
        private async Task<string> GetScheduleTaskXMLStr(string modelName, string androidVer)
        {
            List<ScheduleTask> items = new List<ScheduleTask>();
            // The list is serialized as an array of ScheduleTask, the same way as the other XML
            // helpers.
            items = Utility.GetScheduleTaskFromDB(modelName, androidVer);
            XmlDocument doc = new XmlDocument();
            XmlSerializer xmlSerializer = new XmlSerializer(items.GetType());
            using (MemoryStream memoryStream = new MemoryStream())
            {
                xmlSerializer.Serialize(memoryStream, items);
                memoryStream.Position = 0;
                doc.Load(memoryStream);
                string timestring = doc.InnerXml;
                return timestring;
            }
        }
    }
}
