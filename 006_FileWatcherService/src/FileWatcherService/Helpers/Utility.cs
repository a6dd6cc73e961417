/*
 * Static helpers for the service: appending timestamped lines to a monthly log file, reading and
 * writing keys in a Settings.xml configuration file, creating the configured folders, converting
 * objects to and from XML, hex-keyed AES calls, and seeding a default site in the database. Most
 * helpers read their paths and keys through getSettings, and Log depends on the LogPath key, so
 * getSettings avoids logging failures on that key to prevent recursion. Failures in logging,
 * settings reads, folder checks and object-to-XML are caught and turned into false, empty or
 * logged results, while the XML readers and setSettings let exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using FileWatcherService;
using FileWatcherService.Models;
using System.Configuration;
using FileWatcherService.Database;
using System.Diagnostics;

namespace FileWatcherService.Helpers
{
    public static class Utility
    {
        /// <summary>
        /// Serializes appends to the log file across threads within this process; the file-creation
        /// check above it runs outside the lock.
        /// </summary>
        static readonly object _lock = new object();

        /// <summary>
        /// Writes one line per call: the current local time as yyyy-MM-dd HH:mm:ss, a tab, then the
        /// text, into a file named from the year and month as yyyyMM, so a new file starts each
        /// calendar month. Any exception yields false instead of propagating; with no awaits
        /// inside, the work runs synchronously.
        /// </summary>
        public static async Task<bool> Log(string str)
        {
            try
            {
                string path = Utility.getSettings("appSettings", "LogPath");
                StreamWriter sw;
                string logstr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string fileName = System.IO.Path.Combine(path, "inStockFW_" + DateTime.Now.ToString("yyyyMM") + ".log");
                if (File.Exists(fileName) == false)
                {
                    sw = File.CreateText(fileName);
                    sw.Close();
                }
                lock (_lock)
                {
                    using (sw = File.AppendText(fileName))
                    {
                        sw.WriteLine(logstr + "\t" + str);
                    }
                    sw.Close();
                }
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the message, stack trace and inner exception as three separate log lines, with
        /// missing parts logged as empty text; each line's label comes from the first entry whose
        /// text equals the current one.
        /// </summary>
        public static async Task<bool> LogError(Exception exx)
        {
            string[] temp = {
            exx.Message == null ? "" : exx.Message.ToString(),
            exx.StackTrace == null ? "" : exx.StackTrace.ToString(),
            exx.InnerException == null ? "" : exx.InnerException.ToString()
            };

            for (int i = 0; i < temp.Length; i++)
            {
                if (temp[i] == temp[0])
                {
                    await Log("Exception Message:" + temp[i]);
                }
                else if (temp[i] == temp[1])
                {
                    await Log("StackTrace:" + temp[i]);
                }
                else if (temp[i] == temp[2])
                {
                    await Log("InnerException:" + temp[i]);
                }
            }
            return true;
        }

        public static string getURL(string service)
        {
            string IPAdd = string.Empty;
            string Port = string.Empty;
            if (service == "MessageService")
            {
                IPAdd = "localhost";
                Port = Utility.getSettings("appSettings", "MsgPort");
            }
            if (IPAdd == null || IPAdd.Length == 0 || Port == null || Port.Length == 0)
            {
                IPAdd = "localhost";
                Port = "3003";
            }
            return "http://" + IPAdd + ":" + Port;
        }

        /// <summary>
        /// Prefers Settings.xml under the MainPath app setting and falls back to the copy beside
        /// the executable. A section that is not an AppSettingsSection, or a missing key, raises an
        /// exception inside the try, so the caller gets an empty string instead.
        /// </summary>
        public static string getSettings(string section, string sKey)
        {
            try
            {
                string iPath1 = Path.Combine(ConfigurationManager.AppSettings["MainPath"], "Settings.xml");
                string iPath2 = Path.Combine(AppContext.BaseDirectory, "Settings.xml");
                ExeConfigurationFileMap map = new ExeConfigurationFileMap();

                if (File.Exists(iPath1))
                {
                    map.ExeConfigFilename = iPath1;
                }
                else
                {
                    map.ExeConfigFilename = iPath2;
                }
                Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                AppSettingsSection section1 = configuration.GetSection(section) as AppSettingsSection;
                return section1.Settings[sKey].Value.Trim();
            }
            catch (Exception e)
            {
                // Log itself reads LogPath, so a failure on that key is not logged.
                if (sKey != "LogPath")
                {
                    Log("getSettings: Error on parameters [" + section + "], [" + sKey + "]*********");
                    Utility.LogError(e);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes only to the Settings.xml under MainPath, never to the fallback copy that
        /// getSettings may read. A missing key throws here, because no try/catch surrounds the
        /// lookup.
        /// </summary>
        public static void setSettings(string section, string sKey, string val)
        {
            string iPath = ConfigurationManager.AppSettings["MainPath"];
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = iPath + "/Settings.xml";
            Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            configuration.AppSettings.Settings[sKey].Value = val;
            configuration.Save(ConfigurationSaveMode.Modified);
        }

        /// <summary>
        /// Creates MainPath first, then each folder named by the listed setting keys. The first
        /// failure stops the loop, and x1 records which key was being processed for the log entry.
        /// An unset key yields an empty path, which makes CreateDirectory throw into the catch.
        /// </summary>
        public static void VerifyFolders(object sender)
        {
            string iPath = ConfigurationManager.AppSettings["MainPath"];
            if (!Directory.Exists(iPath))
                Directory.CreateDirectory(iPath);

            string folder = string.Empty; string x1 = "";
            try
            {
                List<string> targetFolders = new List<string>() { "LogPath", "DownloadPath", "ProcessPath", "UploadPath", "DatabasePath", "AppPath", "DeviceFilePath","PatchPath" };
                foreach (var _folder in targetFolders)
                {
                    x1 = _folder;
                    folder = Utility.getSettings("appSettings", _folder);
                    if (!Directory.Exists(folder))
                    {
                        // Try to create the directory.
                        DirectoryInfo di = Directory.CreateDirectory(folder);
                        DirectoryInfo di1 = Directory.CreateDirectory(folder);
                        Utility.Log(string.Format("The folder ({0}) was created successfully at {1}.", folder, 0));
                    }
                }
            }
            catch (Exception e)
            {
                Utility.Log("VerifyFolders: Error on [" + x1 + "]*********");
                Utility.LogError(e);
            }
        }

        /// <summary>
        /// Returns an empty XmlDocument for null input or on a serialization failure, which is
        /// logged; callers cannot tell those cases apart from the result.
        /// </summary>
        public static async Task<XmlDocument> ObjToXML(dynamic obj)
        {
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                if (obj != null)
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(obj.GetType());
                    using (MemoryStream xmlStream = new MemoryStream())
                    {
                        xmlSerializer.Serialize(xmlStream, obj);
                        // The stream must be rewound after writing, or Load would start reading at
                        // the end and find no content.
                        xmlStream.Position = 0;
                        xmlDoc.Load(xmlStream);
                    }
                }
            }
            catch (System.Exception e)
            {
                await Utility.LogError(e);
            }
            return xmlDoc;
        }

        /// <summary>
        /// Expects the root element that XmlSerializer uses for a List&lt;SettingsRefFiles&gt;.
        /// DTDs are parsed but the null resolver stops external resources from being fetched.
        /// Malformed input throws from Deserialize and is not caught here.
        /// </summary>
        public static async Task<List<SettingsRefFiles>> XMLToObjRefSettings(string xml)
        {
            XmlReaderSettings settings = null;
            settings = new XmlReaderSettings();
            settings.IgnoreWhitespace = true;
            settings.DtdProcessing = DtdProcessing.Parse;
            settings.XmlResolver = null;
            settings.IgnoreComments = true;
            var xmlSerializer = new XmlSerializer(typeof(List<SettingsRefFiles>));
            var multipleModel = new SettingsRefFiles();
            List<SettingsRefFiles> items = new List<SettingsRefFiles>();
            using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
            {
                items = (List<SettingsRefFiles>)(xmlSerializer.Deserialize(reader));
            }
            return items;
        }

        /// <summary>
        /// Matches the file name exactly, case-sensitive, and uses the first matching entry; an
        /// unknown name counts as required (false), and only IsNotRequired == 1 counts as optional.
        /// </summary>
        public static async Task<bool> CheckRefFileIsOptional(List<SettingsRefFiles> settings, string fn)
        {
            SettingsRefFiles result = settings.Where(i => i.FileName == fn).FirstOrDefault();
            if (result == null) { return false; }
            return result.IsNotRequired == 1 ? true : false;
        }

        /// <summary>
        /// Reads the file version resource of the running assembly's file, which can be null when
        /// the file carries none.
        /// </summary>
        public static string AppVersion()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            FileVersionInfo fi = FileVersionInfo.GetVersionInfo(assembly.Location);
            string version = fi.FileVersion;
            return version;
        }

        /// <summary>
        /// Declared async void, so callers cannot await it, and its four lines may finish after the
        /// caller continues.
        /// </summary>
        public static async void LogStartupSign()
        {
            await Log("");
            await Log("**********Starting PBSFWService**********");
            string ApplicationVersion = Utility.AppVersion();
            await Log("**********Version: " + ApplicationVersion + "**********");
            await Log("");
        }
        public static async void LogShutdownSign()
        {
            await Log("**********Shuttingdown PBSFWService**********");
        }

        /// <summary>
        /// Both the key and the IV come from settings as hex strings and are converted to bytes
        /// before the AesEncryption call; an empty or null input throws before any setting is read.
        /// </summary>
        public static string EncryptStringAES(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                throw new ArgumentNullException("plainText");

            byte[] sourceBytes = new UTF8Encoding().GetBytes(plainText);
            string sharedSecret = Utility.getSettings("appSettings", "AesKey");
            string salt = Utility.getSettings("appSettings", "AesIV");
            string outStr = string.Empty;          

            byte[] _secret;
            byte[] _salt;

            _secret = StringToByteArray(sharedSecret);
            _salt = StringToByteArray(salt);

            outStr = AesEncryption.EncryptUsingAes(sourceBytes, _secret, _salt);

            return outStr;
        }

        /// <summary>
        /// The ciphertext is expected as hex text and decoded with StringToByteArray, the same way
        /// as the key and IV.
        /// </summary>
        public static string DecryptStringAES(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
                throw new ArgumentNullException("plainText");

            UTF8Encoding outstr = new UTF8Encoding();
            string sharedSecret = Utility.getSettings("appSettings", "AesKey");
            string salt = Utility.getSettings("appSettings", "AesIV");
            string outStr = string.Empty;
            byte[] _secret;
            byte[] _salt;

            _secret = StringToByteArray(sharedSecret);
            _salt = StringToByteArray(salt);

            outStr = AesEncryption.DecryptUsingAes(StringToByteArray(encryptedText), _secret, _salt);

            return outStr;
        }

        /// <summary>
        /// Reads two hex digits per byte from the even offsets, e.g. "0AFF" gives {0x0A, 0xFF}. An
        /// odd length makes the last Substring run past the end and throw, and a non-hex pair makes
        /// Convert.ToByte throw.
        /// </summary>
        public static byte[] StringToByteArray(String hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// Uses the same reader settings as XMLToObjRefSettings, so DTDs are parsed but no external
        /// resource is resolved, and malformed XML throws to the caller.
        /// </summary>
        public static async Task<SettingsNetCredentials> XMLToNetCred(string xml)
        {
            XmlReaderSettings settings = null;
            settings = new XmlReaderSettings();
            settings.IgnoreWhitespace = true;
            settings.DtdProcessing = DtdProcessing.Parse;
            settings.XmlResolver = null;
            settings.IgnoreComments = true;
            var xmlSerializer = new XmlSerializer(typeof(SettingsNetCredentials));
            SettingsNetCredentials items = new SettingsNetCredentials();
            using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
            {
                items = (SettingsNetCredentials)(xmlSerializer.Deserialize(reader));
            }
            return items;
        }

        /// <summary>
        /// Blocks on the database call through .Result, so it must not run on a context that the
        /// awaited task needs in order to complete.
        /// </summary>
        public static void CheckSiteData()
        {
            // count recs
            var ss = DBUtility.GetAllSite().Result;
            if (ss.Count == 0)
            {

                string qry = "UPDATE sqlite_sequence SET seq = 0 WHERE NAME = 'Site'"; //start with one (DF site)           
                // Setting the stored sequence to 0 makes SQLite's AUTOINCREMENT hand out 1 as the
                // next Site id, which the SiteId = 1 updates below rely on.
                var rs = DBUtility.ExecuteQry("SERVER", qry, 1);

                Task.Delay(10);
                var cc = new SiteModel()
                {
                    Id = 0,
                    SiteName = "Default Site",
                    ShortName = "DFLT",
                    DownloadPath = Utility.getSettings("appSettings", "DownloadPath"),
                    UploadPath = Utility.getSettings("appSettings", "UploadPath"),
                    IsEnabled = 1,
                    WatchPath = 1,
                };
                DBUtility.SaveSiteSetting(cc);
                Utility.Log("Default site added");

                string qry1 = "update devices set SiteId = 1";

                // ContinueWith runs these steps in order: devices, sync history and device
                // transactions are moved to SiteId 1, then fileinfo is cleared. Each step runs
                // whether or not the previous one failed, and the chain is not awaited, so the
                // method returns before it completes.
                Task.Run(() =>
                {
                    var dd = DBUtility.ExecuteQry("SERVER", qry1, 1);
                })
                .ContinueWith(aa =>
                {
                    qry1 = "update synchistory set SiteId = 1";
                    var dd = DBUtility.ExecuteQry("SERVER", qry1, 1);
                })
                .ContinueWith(aa =>
                {
                    qry1 = "update DeviceTrans set SiteId = 1";
                    var dd = DBUtility.ExecuteQry("SERVER", qry1, 1);
                })
                .ContinueWith(aa =>
                {
                    qry1 = "delete from fileinfo";
                    var dd = DBUtility.ExecuteQry("SERVER", qry1, 1);
                });
            }
        }
    }
}
