/*
 * Static helpers shared across the service: a monthly log writer, readers for Settings.xml and
 * AppDefaults.xml, startup folder creation, local IPv4 lookup, copy-out wrappers around DBUtility
 * queries, XML (de)serialization, hex-to-AES decryption of configured values, and port and
 * start-time accessors. Almost everything goes through getSettings, which prefers Settings.xml
 * under Program.MainPath and otherwise uses the copy in the application base directory. Log reads
 * LogPath through getSettings, and getSettings logs through Log when a lookup fails, so a failing
 * LogPath lookup returns early to keep the two from calling each other without end. Most errors
 * are caught, logged and turned into empty strings, nulls or default values rather than rethrown.
 */
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Google.Protobuf;
using InStockgRPCServiceCore.Models;


namespace InStockgRPCServiceCore.Helpers
{
    public static class Utility
    {
        // Thread-safe object for locking
        private static readonly object _lock = new object();

        /******************************************************************************************************************/
        /************************** <summary> Function to log to file     ***********************************/


        public static async Task<bool> Log(string str)
        {

            // Nothing inside is awaited, so the method runs to completion synchronously and
            // callers get an already finished task.
            try
            {

                //write to log
                string logPath = Utility.getSettings("appSettings", "LogPath");

                string timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");



                StreamWriter sw;

                // The yyyyMM stamp gives one file per calendar month; every entry from the same
                // month appends to the same file.
                string logFile = Path.Combine(logPath, "inStock_" + DateTime.Now.ToString("yyyyMM") + ".log");

                if (!File.Exists(logFile))
                {
                    // Creates the month's file when absent and closes the writer at once, so no
                    // handle stays open into the locked append below.
                    sw = File.CreateText(logFile);
                    sw.Close();
                }

                lock (_lock)
                {
                    // Each entry is one line made of the timestamp, a tab and the message; the
                    // using block flushes and closes the writer before the lock is released.
                    using (sw = File.AppendText(logFile))
                    {
                        sw.WriteLine(timeStamp + "\t" + str);
                    }
                    sw.Close();
                }
                return true;
            }
            catch (Exception ex)
            {

                // Any failure, such as an unwritable folder or a file held by another process, is
                // reported only through the false result, since logging itself is what failed.
                return false;
            }



        }

        /// <summary>
        /// Writes one labelled log line per part of the exception: its message, its stack trace and
        /// its inner exception, with absent parts logged as empty text.
        /// </summary>
        public static async Task<bool> LogError(Exception exx)
        {
            List<string> str = new List<string>();
            str.Add(exx.Message == null ? "" : exx.Message.ToString());
            str.Add(exx.StackTrace == null ? "" : exx.StackTrace.ToString());
            str.Add(exx.InnerException == null ? "" : exx.InnerException.ToString());
            for (int index = 0; index < str.Count; index++)
            {
                if (str[index] == str[0])
                {
                    await Log("Exception Message:" + str[index]);
                }
                else if (str[index] == str[1])
                {
                    await Log("StackTrace:" + str[index]);
                }
                else if (str[index] == str[2])
                {
                    await Log("InnerException:" + str[index]);

                }
            }
            // Returns true whatever the individual Log calls reported.
            return true;
        }

        public static string getURL(string service)
        {
            string IPAddress = string.Empty;
            string Port = string.Empty;
            string url = "http://" + IPAddress + ":" + Port;
            return url;
        }

        public static string getURL()
        {
            // Returned when reading settings or resolving addresses throws: listen on all
            // interfaces at port 3001.
            string url = "http://*:3001";
            try
            {
                var IPAddress = Utility.getSettings("appSettings", "IPAddress");
                IPAddress = Utility.GetLocalIPAddresses().Where(_ip => _ip == IPAddress).FirstOrDefault() ?? Utility.GetLocalIPAddresses()[0];
                // getSettings returns an empty string for a missing key, which the check below
                // turns into the default port 3001.
                string Port = Utility.getSettings("appSettings", "AuthPort");
                if (Port == null || Port.Length == 0)
                {
                    Port = "3001";
                }
                url = "http://" + "*" + ":" + Port;

            }
            catch (Exception ex)
            {

                // Not awaited, but because Log completes synchronously the error lines are written
                // before this method returns.
                LogError(ex);
                return url;
            }

            return url;

        }

        public static string getSettings(string section, string sKey)
        {
            try
            {
                var MainPath = Program.MainPath;
                var MainConfigPath = AppDomain.CurrentDomain.BaseDirectory;

                var defaultPath = Path.Combine(MainConfigPath, "Settings.xml");
                // A Settings.xml under Program.MainPath wins over the one next to the executable;
                // defaultPath always stays the base-directory copy.
                if (File.Exists(Path.Combine(MainPath, "Settings.xml"))) { MainConfigPath = MainPath; };
                var parentConfig = Path.Combine(MainConfigPath, "Settings.xml");

                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                // When neither file exists the map still points at the base-directory path, and
                // the failed lookup below ends in the catch.
                if (File.Exists(parentConfig))
                {
                    map.ExeConfigFilename = parentConfig;
                }
                else
                {
                    map.ExeConfigFilename = defaultPath;
                }

                // The file is opened and parsed again on every call; nothing is cached in this
                // class.
                var configuration1 = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

                AppSettingsSection section1 = configuration1.GetSection(section) as AppSettingsSection;

                // A missing section (the as-cast yields null) or a missing key makes this line
                // throw, and the catch turns that into an empty string; found values are trimmed
                // of surrounding whitespace.
                return section1.Settings[sKey].Value.Trim();
            }
            catch (Exception ex)
            {
                // LogPath fails silently because Log itself reads LogPath through this method, and
                // logging here would re-enter it.
                if (sKey == "LogPath")
                {
                    return string.Empty;
                }
                Utility.Log($"Error on values for:Section[{section}] Key[{sKey}]******");
                // Blocking on LogError cannot stall here, because Log never yields and the task is
                // already complete.
                Utility.LogError(ex).Wait();
                return string.Empty;
            }


        }

        /// <summary>
        /// Same lookup as getSettings but against AppDefaults.xml, and without checking that the
        /// chosen file exists; a missing file or key ends in the catch and returns an empty string.
        /// </summary>
        public static string getAppDefaultSettings(string section, string sKey)
        {
            try
            {
                var MainPath = Program.MainPath; 
                var MainConfigPath = AppDomain.CurrentDomain.BaseDirectory;

                if (File.Exists(Path.Combine(MainPath, "AppDefaults.xml"))) { MainConfigPath = MainPath; };

                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = Path.Combine(MainConfigPath, "AppDefaults.xml");

                var configuration1 = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

                AppSettingsSection section1 = configuration1.GetSection(section) as AppSettingsSection;

                return section1.Settings[sKey].Value.Trim();
            }
            catch (Exception ex)
            {
                Utility.Log($"Error on values for:Section[{section}] Key[{sKey}]******");
                Utility.LogError(ex);
                return string.Empty;
            }


        }


        /// <summary>
        /// Returns the whole section so callers can enumerate its keys. The result is null when the
        /// read throws, and also when the section is not an AppSettingsSection, since the as-cast
        /// then gives null without throwing.
        /// </summary>
        public static AppSettingsSection getAllAppDefaultSettings(string section)
        {
            try
            {
                var MainPath = Program.MainPath;
                var MainConfigPath = AppDomain.CurrentDomain.BaseDirectory;

                if (File.Exists(Path.Combine(MainPath, "AppDefaults.xml"))) { MainConfigPath = MainPath; };

                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = Path.Combine(MainConfigPath, "AppDefaults.xml");

                var configuration1 = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

                AppSettingsSection section1 = configuration1.GetSection(section) as AppSettingsSection;

                return section1;
            }
            catch (Exception ex)
            {
                Utility.Log("Error on values for:Section[" + section + "]******");
                Utility.LogError(ex);
                return null;
            }


        }


        /******************************************************************************************************************/
        /************************** <summary> Check if folders exists, creates if not exists      ***********************************/
        public static void VerifyFolders(Object sender)
        {
            // Program.MainPath is created first, before any folder setting is read.
            var MainPath = Program.MainPath;
            string path = string.Empty;
            if (!System.IO.Directory.Exists(MainPath))
            {
                DirectoryInfo dirInfo = System.IO.Directory.CreateDirectory(MainPath);
            }

            string FPath = string.Empty;
            try
            {
                // Each key is read from Settings.xml. The first failure, for example an empty
                // value that makes the DirectoryInfo constructor throw, ends the loop, so folders
                // for later keys are not created.
                string[] FPaths = { "LogPath", "DownloadPath", "ProcessPath", "UploadPath", "DatabasePath", "AppPath", "DeviceFilePath", "PatchPath" };
                foreach (string folderStr in FPaths)
                {
                    // Holds the key being processed so the catch can report which folder failed.
                    path = folderStr;
                    FPath = getSettings("appSettings", folderStr);
                    Utility.Log($"Folder {folderStr} access is: {CheckPathAccess(FPath)}");
                    DirectoryInfo directory = new DirectoryInfo(FPath);
                    if (!directory.Exists)
                    {
                        DirectoryInfo nf = System.IO.Directory.CreateDirectory(FPath);
                        if (!System.IO.Directory.Exists(FPath))
                        {
                            System.IO.Directory.CreateDirectory(FPath);
                        }
                        Utility.Log($"The folder ({FPath}) was created successfully at {0}.");
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.Log("Error on FolderPath" + path + "]******");
                Utility.LogError(ex);
            }
        }

        public static bool CheckPathAccess(string path)
        {

            // Only an UnauthorizedAccessException yields false; any other exception is logged and
            // still reports access as true.
            bool hasAccess = true;
            try
            {
                bool X = System.IO.Directory.Exists(path);
                hasAccess = true;
            }
            catch (UnauthorizedAccessException ex)
            {
                Utility.LogError(ex);
                hasAccess = false;
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
                hasAccess = true;
            }
            return hasAccess;
        }

        /******************************************************************************************************************/
        /************************** <summary> Get the machines IP addresses        ***********************************/
        public static List<string> GetLocalIPAddresses()
        {
            // Resolves this machine's own host name and keeps only IPv4 (InterNetwork) addresses,
            // in the order DNS returns them.
            var host = Dns.GetHostEntry(Dns.GetHostName());
            List<string> output = new List<string>();
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    output.Add(ip.ToString());
                }
            }
            // Guarantees at least one entry, so callers such as getURL can index [0]; loopback is
            // added when no IPv4 address is found.
            if (output.Count == 0)
            {
                output.Add("127.0.0.1");
            }
            return output;
        }


        public static string configuration()
        {
            return "";

        }

        /******************************************************************************************************************/
        /************************** <summary> Function to query file Info records from DB     ***********************************/

        public static List<FileInformation> GetFileInfoFromDB(int siteId)
        {
            // Builds a new FileInformation for each row returned by DBUtility.GetFileInfo for the
            // site, and logs one line per row.
            Utility.Log("GetFileInfoFromDB: Enter");
            List<FileInformation> fInfo = new List<FileInformation>();
            FileInformation f_Info = null;
            string ProcessPath = Utility.getSettings("appSettings", "ProcessPath");

            Utility.Log("GetFileInfoFromDB: Calling DBUtility.GetFileInfo()");
            List<FileInformation> Lfinfo = DBUtility.GetFileInfo(siteId);

            foreach (FileInformation resp in Lfinfo)
            {
                Utility.Log("GetFileInfoFromDB: got response from DBUtility.GetFileInfo(): ");
                f_Info = new FileInformation();
                f_Info.FileName = resp.FileName;
                f_Info.CopyDate = resp.CopyDate;
                f_Info.HashCode = resp.HashCode;
                // FileExists is set to true for every returned row; other fields are copied as
                // they are.
                f_Info.FileExists = true;
                f_Info.FileSize = resp.FileSize;
                f_Info.DataStatus = resp.DataStatus;
                f_Info.TotalRecords = resp.TotalRecords;

                fInfo.Add(f_Info);
            }
            return fInfo;
        }

        public static List<AppArchive> GetAppInfoFromDB()
        {
            Utility.Log("GetAppInfoFromDB: Enter");
            AppArchive fInfo;
            List<AppArchive> appInfo = new List<AppArchive>();


            Utility.Log("GetAppInfoFromDB: Calling DBUtility.GetAppInfo()");
            // Each archive row is copied field by field into a new AppArchive, so callers get
            // separate instances from those DBUtility produced.
            List<AppArchive> applArchive = DBUtility.GetAppInfo();

            foreach (AppArchive resp in applArchive)
            {
                Utility.Log("GetAppInfoFromDB: got response from DBUtility.GetAppInfo():" + resp.FileName);

                fInfo = new AppArchive();
                fInfo.FileName = resp.FileName;
                fInfo.ArchiveTime = resp.ArchiveTime;
                fInfo.FileSize = resp.FileSize;
                fInfo.Hashcode = resp.Hashcode;
                fInfo.PackageCreateTime = resp.PackageCreateTime;
                fInfo.PackageName = resp.PackageName;
                fInfo.VersionCode = resp.VersionCode;
                fInfo.VersionName = resp.VersionName;
                appInfo.Add(fInfo);

            }
            return appInfo;
        }
        public static List<PatchArchive> GetPatchInfoFromDB(string modelName, string androidVer)
        {
            Utility.Log("GetPatchInfoFromDB: Enter");
            PatchArchive fInfo;
            List<PatchArchive> pInfo = new List<PatchArchive>();
            Utility.Log("GetAppInfoFromDB: Calling DBUtility.GetAppInfo()");
            // Copies patch rows filtered by device model and Android version into new PatchArchive
            // objects.
            List<PatchArchive> patchArchive = DBUtility.GetPatchInfo(modelName, androidVer);

            foreach (PatchArchive resp in patchArchive)
            {
                Utility.Log("GetPatchInfoFromDB: got response from DBUtility.GetPatchInfo(): ");
                fInfo = new PatchArchive();
                fInfo.FileName = resp.FileName;
                fInfo.DeviceModel = resp.DeviceModel;
                fInfo.AndroidVer = resp.AndroidVer;
                fInfo.ArchiveTime = resp.ArchiveTime;
                fInfo.FileSize = resp.FileSize;
                fInfo.Hashcode = resp.Hashcode;
                fInfo.PatchCreateTime = resp.PatchCreateTime;
                // Null version code and name become empty strings, so callers can use them without
                // null checks.
                fInfo.VersionCode = resp.VersionCode == null ? "" : resp.VersionCode;
                fInfo.VersionName = resp.VersionName == null ? "" : resp.VersionName;
                pInfo.Add(fInfo);
            }
            return pInfo;
        }

        public static List<ScheduleTask> GetScheduleTaskFromDB(string modelName, string androidVer)
        {
            Utility.Log("GetScheduleTaskFromDB: Enter");


            List<ScheduleTask> schTaskinfo = new List<ScheduleTask>();
            // DBUtility's list is returned as it is, without copying the items.
            schTaskinfo = DBUtility.GetScheduleTask(modelName, androidVer);


            return schTaskinfo;
        }

        public static async Task<List<SettingsModel>> GetAppSettingFromDB()
        {

            Utility.Log("GetAppInfoFromDB: Enter");
            List<SettingsModel> Lfinfo = new List<SettingsModel>();
            // Only the list is new; the SettingsModel items are the same objects DBUtility
            // returned.
            List<SettingsModel> appConfig = await DBUtility.LoadAllAppSettings();
            foreach (SettingsModel resp in appConfig)
            {
                Lfinfo.Add(resp);
            }
            return Lfinfo;
        }

        public static async Task<XmlDocument> ObjToXML(Object obj)
        {
            //Convert to xml to create a message from the xml
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                if (obj != null)
                {
                    // The serializer is built from the runtime type, so a derived object is
                    // written with its own members.
                    var xmlserializer = new XmlSerializer(obj.GetType());
                    using (var stringWriter = new MemoryStream())
                    {
                        xmlserializer.Serialize(stringWriter, obj);
                        // Rewinds the stream so Load reads the XML just written from its
                        // beginning.
                        stringWriter.Position = 0;
                        xmlDoc.Load(stringWriter);
                    }
                }
            }
            catch (Exception ex)
            {
                await LogError(ex);
            }
            // When obj is null or serialization fails, an empty XmlDocument is returned rather
            // than null.
            return xmlDoc;
        }

        public static async Task<List<SettingsRefFiles>> XMLToObjRefSettings(string xml)
        {
            //Convert to obj and return
            List<SettingsRefFiles> objInfo = new List<SettingsRefFiles>();
            try
            {
                XmlReaderSettings rs = null;
                rs = new XmlReaderSettings();
                rs.IgnoreWhitespace = true;
                rs.DtdProcessing = DtdProcessing.Parse;
                // With the resolver set to null, external resources referenced by the document are
                // not fetched while parsing.
                rs.XmlResolver = null;
                rs.IgnoreComments = true;
                // No root override is passed, so the input must use the serializer's default root
                // element for a list of SettingsRefFiles.
                var serializer = new XmlSerializer(typeof(List<SettingsRefFiles>)); //creating an instance of XmlSerializer                   
                SettingsRefFiles opobj = new SettingsRefFiles();
                using (XmlReader reader = XmlReader.Create(new StringReader(xml), rs)) //adding the xml to texreader
                {
                    objInfo = (List<SettingsRefFiles>)serializer.Deserialize(reader); //using deserialize method to assign the object the value
                }
            }
            catch (Exception ex)
            {
                // Rethrows as a plain Exception that carries only the message; the original type,
                // stack trace and inner exception are dropped.
                throw new Exception(ex.Message);
            }
            return objInfo;
        }

        public static string AppVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Reads the file version resource of the assembly file on disk, not the assembly
            // version attribute.
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            string version = fileVersionInfo.FileVersion;
            return version;
        }

        /// <summary>
        /// async void, so callers cannot await it; because Log runs synchronously, all four lines
        /// are still written before the call returns.
        /// </summary>
        public static async void LogStartupSign()
        {
            await Utility.Log("**********Starting InStocServerService**********");
            string version = AppVersion();
            await Utility.Log("**********Version: " + version + "**********");
            // The port comes from getHealthPort, so this logged URL matches the fixed health port.
            await Utility.Log("Health Check Endpoint: http://localhost:" + getHealthPort() + "/health");
            await Utility.Log("");
        }
        public static async void LogShutdownSign()
        {
            await Utility.Log("**********Shuttingdown InStocServerService**********");
        }
        public static string DecryptStringAES(string encryptedText)
        {
            // All three inputs are hex text: the ciphertext argument and the AesKey and AesIV
            // settings are each turned into bytes before AesEncryption.DecryptUsingAes runs.
            if (string.IsNullOrEmpty(encryptedText))
                throw new ArgumentNullException("plainText");
            UTF8Encoding utfE = new UTF8Encoding();
            string decryptText = getSettings("appSettings", "AesKey");
            string decryptText1 = getSettings("appSettings", "AesIV");
            string stuff = string.Empty;
            byte[] utfK = StringToByteArray(decryptText);
            byte[] utfI = StringToByteArray(decryptText1);
            byte[] encryptdb = StringToByteArray(encryptedText);
            stuff = AesEncryption.DecryptUsingAes(encryptdb, utfK, utfI);

            return stuff;


        }
        public static byte[] StringToByteArray(String hex)
        {
            // Parses consecutive pairs of hex digits, e.g. "0aFF" takes indices 0 and 2 and yields
            // {0x0A, 0xFF}. An odd length makes the last Substring run past the end and throw, and
            // a non-hex digit throws FormatException.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }
        /// <summary>
        /// Uses the same reader settings as XMLToObjRefSettings but has no catch, so XmlSerializer
        /// errors reach the caller as InvalidOperationException.
        /// </summary>
        public static async Task<SettingsNetCredentials> XMLToNetCred(string xml)
        {

            //Convert to obj and return
            XmlReaderSettings rs = null;
            rs = new XmlReaderSettings();
            rs.IgnoreWhitespace = true;
            rs.DtdProcessing = DtdProcessing.Parse;
            rs.XmlResolver = null;
            rs.IgnoreComments = true;
            var serializer = new XmlSerializer(typeof(SettingsNetCredentials)); //creating an instance of XmlSerializer                   
            SettingsNetCredentials opobj = new SettingsNetCredentials();
            using (XmlReader reader = XmlReader.Create(new StringReader(xml), rs))
            {
                opobj = (SettingsNetCredentials)serializer.Deserialize(reader); //using deserialize method to assign the object the value
            }


            return opobj;
        }

        public static string getgRPCPort()
        {
            try
            {

                // Same rule as getURL: an empty or missing AuthPort falls back to 3001.
                string Port = Utility.getSettings("appSettings", "AuthPort");
                if (Port == null || Port.Length == 0)
                {
                    Port = "3001";
                }

                return Port;
            }
            catch (Exception ex)
            {

                LogError(ex);
                return "3001";
            }

        }


        public static string getHealthPort()
        {
            // A fixed port that is not read from settings; LogStartupSign builds the health URL
            // from it.
            return "32761";
        }


        public static string GetServiceTimeSpan()
        {
            string upTime = string.Empty;

            DateTime? sTime = Program.UpTime;
            DateTime n = DateTime.Now;

            // Returns the recorded start time as text in the same format as the log timestamps, or
            // an empty string when Program.UpTime is null.
            if (sTime != null) { upTime = sTime?.ToString("yyyy-MM-dd HH:mm:ss"); }

            return upTime;
        }
    }
}
