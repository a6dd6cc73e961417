/*
 * Gathers the console's shared helpers: monthly file logging, reading and writing key/value
 * settings in Settings.xml and AppDefaults.xml under the MainPath app setting, XML serialization,
 * licence-status evaluation, Windows service control through MiriTix.exe in MainPath\bin, network
 * lookups, hashing, AES helpers keyed from settings, and APK manifest reading. Most paths meet in
 * two places. One is getSettings, which reopens Settings.xml on every call and seeds it from
 * embedded resources when it is absent. The other is Log/LogError, which every failure path feeds.
 * Log itself reads LogPath through getSettings, so until VerifyFolders has created that folder,
 * Log just returns false. The licence methods share state through Program.ApplicationControl,
 * Program.ApplicationLicence and Program.AuthenticationStatusEventHandler.Status, and GetAppStatus
 * and GetAppStatusFromDB are the methods here that set that status.
 */
#region Using Directives

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Configuration;
using System.Windows.Forms;
using System.Diagnostics;
using System.Xml.Serialization;
using DordaZo.Models.Api;
using MediaDevices;
using System.ServiceProcess;
using System.Reflection;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Management;
using DordaZo.Database;
using DordaZo.Properties;
using DordaZo.Services;
using DordaZo.Services.Api;
using System.Text.RegularExpressions;
using DordaZo.Models;
using System.Xml;
using InStockgRPCFileServiceCore.Protos;
using System.Security.Cryptography;
using Grpc.Core;
using System.Text;
using System.Collections;
using Microsoft.CSharp.RuntimeBinder;
using InStockgRPCServiceCore.Protos;
using System.Collections.Generic;
using MTPControl.Models;
using WebSocketSharp;

#endregion

namespace DordaZo.Helpers
{
    public static class Utility
    {
        private static String lastMessage = "";
        /// <summary>
        /// Serializes the append step across threads so lines from concurrent Log calls do not
        /// interleave; the create step before it runs outside the lock.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Appends one line of "local timestamp, tab, message" to a per-month file,
        /// dordaZo_yyyyMM.log, under LogPath. A new file therefore starts each calendar month.
        /// It never throws and returns false on any failure. The method contains no await, so it
        /// finishes synchronously, and unawaited calls still write in call order.
        /// </summary>
        public static async Task<bool> Log(string str)
        {
            try
            {
                // Read on every call, so a changed LogPath applies to the next line; if the key
                // cannot be read, getSettings returns an empty string and Path.Combine yields a
                // bare file name relative to the working directory.
                string LogPath = getSettings("appSettings", "LogPath");

                StreamWriter sw;
                string dt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                string filepath = Path.Combine(LogPath, "dordaZo_" + DateTime.Now.ToString("yyyyMM") + ".log");
                if (!File.Exists(filepath))
                {
                    // Create a file to write to.
                    sw = File.CreateText(filepath);
                    sw.Close();
                }

                lock (_lock)
                {
                    using (sw = File.AppendText(filepath))
                        sw.WriteLine(dt + "\t" + str);
                    sw.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreachable folder, is swallowed here; it is not
                // reported anywhere else, because logging is what failed.
                return false;
            }
        }
        public static async Task<XmlDocument> ObjToXML(object obj)
        {
            // Returned as is when obj is null or serialization fails, so callers get a document
            // with no root element rather than null.
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                if (obj != null)
                {
                    var xmlSerializer = new XmlSerializer(obj.GetType());
                    using (MemoryStream xmlStream = new MemoryStream())
                    {
                        xmlSerializer.Serialize(xmlStream, obj);
                        // Serialize leaves the stream positioned at its end; without rewinding,
                        // Load would find no data and throw.
                        xmlStream.Position = 0;
                        xmlDoc.Load(xmlStream);
                    }

                }
            }
            catch (Exception ex)
            {
                await LogError(ex);
            }

            return xmlDoc;
        }

        /// <summary>
        /// Writes up to three log lines for one exception: its message, its stack trace and the
        /// inner exception's full ToString text, with null parts replaced by empty strings. The Log
        /// calls are not awaited, but Log completes synchronously, so the lines land in order
        /// before this method returns.
        /// </summary>
        public static async Task LogError(Exception exx)
        {
            string[] items = [
                exx.Message == null ? "" : exx.Message.ToString(),
                exx.StackTrace == null ? "" : exx.StackTrace.ToString(),
                exx.InnerException == null ? "" : exx.InnerException.ToString(),
                ];

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] == items[0]) Log("Exception Message:" + items[i]);
                else if (items[i] == items[1]) Log("StackTrace:" + items[i]);
                else if (items[i] == items[2]) Log("InnerException:" + items[i]);
            }
        }

        public static async Task ResolveXMLString(string xmlstr)
        {
        }

        /// <summary>
        /// Escapes text for XML content, or for an attribute value when isAttribute is true. Both
        /// modes escape &lt;, &gt; and &amp;. Attribute mode also escapes both quote kinds and
        /// writes CR, LF and tab as character references, so an XML parser's attribute
        /// normalization does not turn them into spaces. Example: "a&lt;b" plus a newline becomes
        /// "a&amp;lt;b" plus a raw newline in text mode, and "a&amp;lt;b&amp;#xA;" in attribute
        /// mode. A null text throws at text.Length.
        /// </summary>
        public static string XmlEscape(string text, bool isAttribute = false)
        {
            // Starts with capacity equal to the input length; each escape grows the builder past
            // it as needed.
            var sb = new StringBuilder(text.Length);

            foreach (var chr in text)
            {
                if (chr == '<') sb.Append("&lt;");
                else if (chr == '>') sb.Append("&gt;");
                else if (chr == '&') sb.Append("&amp;");
                else if (isAttribute && chr == '"') sb.Append("&quot;");
                else if (isAttribute && chr == '\'') sb.Append("&apos;");
                else if (chr == '\n') sb.Append(isAttribute ? "&#xA;" : "\n");
                else if (chr == '\r') sb.Append(isAttribute ? "&#xD;" : "\r");
                else if (chr == '\t') sb.Append(isAttribute ? "&#x9;" : "\t");
                else if (chr < ' ') throw new InvalidOperationException("Invalid character in Xml String. Chr " + Convert.ToInt16(chr) + " is illegal.");
                else sb.Append(chr);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prepares the file layout. It creates MainPath, seeds Settings.xml and AppDefaults.xml
        /// from embedded resources when they are absent, then creates each folder named by the path
        /// keys below. Files that already exist are left untouched, so edited settings survive a
        /// restart.
        /// </summary>
        public static void VerifyFolders(object sender)
        {

            string MainPath = ConfigurationManager.AppSettings["MainPath"];
            string settingsFile = Path.Combine(MainPath, "Settings.xml");
            string appdefSettingsFile = Path.Combine(MainPath, "AppDefaults.xml");
            // Must come before the seeding below, since File.AppendAllText does not create
            // directories.
            if (!Directory.Exists(MainPath)) System.IO.Directory.CreateDirectory(MainPath);
            if (!File.Exists(settingsFile))
            {
                File.AppendAllText(settingsFile, Resources.Settings);
                Thread.Sleep(20);
            }
            if (!File.Exists(appdefSettingsFile))
            {
                File.AppendAllText(appdefSettingsFile, Resources.AppDefaults);
                Thread.Sleep(20);
            }

            string path = string.Empty;
            string configKey = string.Empty;
            try
            {
                // DownloadPath and UploadPath come back from getSettings in UNC form when they sit
                // on a mapped network drive. If a key has no value, getSettings returns an empty
                // string and CreateDirectory throws. The catch then ends the loop, so folders for
                // later keys in this list are not created on that run.
                List<string> fpconfigKeys = new List<string>() { "LogPath", "DownloadPath", "ProcessPath", "UploadPath", "DatabasePath", "AppPath", "DeviceFilePath", "PatchPath" };
                foreach (string fpconfigKey in fpconfigKeys)
                {
                    // Kept outside the loop so the catch can name the key whose folder failed.
                    configKey = fpconfigKey;
                    path = Utility.getSettings("appSettings", fpconfigKey);
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                        if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                        Utility.Log($"The folder ({path}) was created successfully at {0}.");
                    }
                }
            }
            catch (Exception exx)
            {
                // Wait only unwraps the task; Log has already finished synchronously.
                Log($"Error on FolderPath{configKey}]******").Wait();
                LogError(exx);
            }

        }

        /// <summary>
        /// Resolves this machine's own host name through DNS and keeps every IPv4 address in the
        /// order returned, dropping IPv6 entries. An empty result throws instead of returning an
        /// empty list.
        /// </summary>
        public static List<string> GetLocalIPAddresses()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            var addreslist = new List<string>();
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    addreslist.Add(ip.ToString());
                }
            }

            if (addreslist.Count > 0) return addreslist;
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        /// <summary>
        /// Same DNS lookup as GetLocalIPAddresses, but returns only the first IPv4 address found,
        /// so on a machine with several adapters the choice follows the resolver's ordering.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        /// <summary>
        /// Records whether a device is authorized. When Program.AuthRequired is set, it posts the
        /// device and licence fields to the REST service, stores 1 for a status of "OK" or 0 for
        /// any other non-empty status, then refreshes the device grid. When authorization is not
        /// required, the device is stored as authorized without any network call.
        /// </summary>
        public static async Task CheckDeviceAuth(string devid, string dguid, string appVer, bool isSilent = true)
        {
            try
            {
                if (Program.AuthRequired)
                {
                    Api_DeviceQryResp ovRel = await RestService.Instance.DeviceActivatePost(dguid, devid, appVer,
                   Program.ApplicationLicence.serverid,
                   Program.ApplicationLicence.registeredname,
                   Program.ApplicationLicence.authkey,
                   Program.ApplicationLicence.appname);
                    // A null or empty status leaves the stored authorization as it was and skips
                    // the grid refresh.
                    if (ovRel.Status != null && !string.IsNullOrEmpty(ovRel.Status))
                    {
                        int authStatus = ovRel.Status.Equals("OK") ? 1 : 0;
                        if (authStatus >= 0)
                        {
                            DBUtility.AuthorizeDevice(dguid, authStatus, false);
                            // Picks the first open MainForm; with none open, the database is still
                            // updated but nothing is redrawn.
                            MainForm frmMain = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                            if (frmMain != null) frmMain.gridDevices_DataRefresh(false);
                        }

                    }
                }
                else
                {
                    DBUtility.AuthorizeDevice(dguid, 1, false);
                }
            }
            catch (HttpRequestException hre)
            {
                // HTTP failures are not logged, only shown, and only when isSilent is false.
                if (!isSilent) MessageBox.Show(hre.Message);
            }
            catch (Exception ex)
            {
                await LogError(ex);
                if (!isSilent) MessageBox.Show("Unable to get Device Licence!");
            }
        }

        /// <summary>
        /// Asks WMI for the ProcessorId of each Win32_Processor instance; the loop overwrites cpuid
        /// each time, so on a machine with several processor entries the last one returned wins.
        /// </summary>
        public static string GetProcessorID()
        {
            string cpuid = "";
            try
            {
                ManagementObjectCollection moc = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor").Get();
                foreach (ManagementObject mo in moc)
                {
                    cpuid = (string)mo["ProcessorId"];
                }
            }
            catch (Exception ex)
            {
                // Without WMI (e.g. under Mono) the id stays empty.
                LogError(ex);
            }

            return cpuid;
        }

        /// <summary>
        /// Parses exactly 14 digits as year, month, day, hour, minute, second using the invariant
        /// culture. On failure TryParseExact overwrites date with DateTime.MinValue, so the result
        /// is never null and an unparseable string yields the earliest possible date.
        /// </summary>
        public static DateTime? StrToDate(string strDate)
        {
            DateTime date = DateTime.Now;
            DateTime.TryParseExact(strDate, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
            return date;
        }
        /// <summary>
        /// Turns stored licence XML into a response object; null or empty input returns a new
        /// default instance. Deserialization errors are not caught and reach the caller.
        /// </summary>
        public static Api_LicenceQryResp XmlToLicenceResp(string xml)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(Api_LicenceQryResp));
            Api_LicenceQryResp licResp = new Api_LicenceQryResp();
            XmlReaderSettings _NewReaderSettings = null;
            _NewReaderSettings = new XmlReaderSettings();
            _NewReaderSettings.IgnoreWhitespace = true;
            // DTDs are skipped rather than processed, and whitespace and comments are dropped
            // before the serializer sees the nodes.
            _NewReaderSettings.DtdProcessing = DtdProcessing.Ignore;
            _NewReaderSettings.IgnoreComments = true;
            if (xml != null && xml.Length > 0)
            {
                using (XmlReader xmlReader = XmlReader.Create(new StringReader(xml), _NewReaderSettings))
                {
                    licResp = ((Api_LicenceQryResp)(xmlSerializer.Deserialize(xmlReader)));
                    // expirydate holds yyyyMMdd, so six zeros make midnight at the start of that
                    // day, and the licence counts as expired from that moment. A malformed
                    // expirydate parses to DateTime.MinValue, which is always earlier than now, so
                    // it is also marked "Expired".
                    DateTime? exDate = Utility.StrToDate(licResp.expirydate + "000000");
                    if (exDate <= DateTime.Now)
                    {
                        licResp.Status = "Expired";
                    }
                }
            }
            return licResp;
        }

        /// <summary>
        /// Loads the stored app-control record, blocking until the database task ends, and maps its
        /// licence to Program.AuthenticationStatusEventHandler.Status. When nothing is stored, it
        /// warns the user, builds a trial licence, saves it encrypted through DBUtility and derives
        /// the status from that trial. As an async void method, its exceptions cannot be awaited by
        /// the caller.
        /// </summary>
        public static async void GetAppStatus()
        {
            string cpuid = GetProcessorID();
            Task<Settings_App_Control> appControlTask = DBUtility.LoadAppControlSetting();
            // Wait blocks the calling thread until the load completes, so
            // Program.ApplicationControl is set before anything below reads it.
            appControlTask.Wait();
            Program.ApplicationControl = appControlTask.Result;
            Program.ApplicationLicence = XmlToLicenceResp(Program.ApplicationControl.Control_Settings);
            if (Program.ApplicationControl != null
                && Program.ApplicationControl.Control_Settings != null
                && Program.ApplicationControl.Control_Settings.Length > 0)
            {
                // "OK" with licencetype "Trial" becomes Trial, and any other "OK" becomes
                // Registered. "Expired", including the value XmlToLicenceResp sets for a past
                // expiry date, becomes Expired. Every other status, null included, becomes
                // Unregistered.
                switch (Program.ApplicationLicence.Status)
                {
                    case "OK":
                        if (Program.ApplicationLicence.licencetype.Equals("Trial")) { Program.AuthenticationStatusEventHandler.Status = EnumRegisterStatus.Trial; break; }
                        Program.AuthenticationStatusEventHandler.Status = EnumRegisterStatus.Registered;
                        break;
                    case "Expired":
                        Program.AuthenticationStatusEventHandler.Status = EnumRegisterStatus.Expired;
                        break;
                    default:
                        Program.AuthenticationStatusEventHandler.Status = EnumRegisterStatus.Unregistered;
                        break;
                }
            }
            else
            {
                Program.AuthenticationStatusEventHandler.Status = EnumRegisterStatus.Unregistered;
                MessageBox.Show("This application requires Registration, you have three days to register this application", "Registration", MessageBoxButtons.OK);
                //No licence but first time
                Api_LicenceQryResp lic = CreateFreeLic();
                XmlDocument xml = await ObjToXML(lic);
                // Encrypts the serialized licence's InnerText, the concatenated element text
                // without tags, and hands it to DBUtility for storage; EncryptStringAES throws if
                // that text is empty.
                await DBUtility.VerifyAndSaveAppControlEncryptedSetting(Utility.EncryptStringAES(xml.InnerText));
                // The licence from CreateFreeLic always has Status "OK" and licencetype "Trial",
                // so this switch sets Trial.
                switch (lic.Status)
                {
                    case "OK":
                        if (lic.licencetype.Equals("Trial")) { Program.AuthenticationStatusEventHandler.Status = EnumRegisterStatus.Trial; break; }
                        Program.AuthenticationStatusEventHandler.Status = EnumRegisterStatus.Registered;
                        break;
                    case "Expired":
                        Program.AuthenticationStatusEventHandler.Status = EnumRegisterStatus.Expired;
                        break;
                    default:
                        Program.AuthenticationStatusEventHandler.Status = EnumRegisterStatus.Unregistered;
                        break;
                }
            }
            // Only Expired produces this message; Unregistered and Trial pass silently here.
            if (Program.AuthenticationStatusEventHandler.Status == EnumRegisterStatus.Expired)
            {
                MessageBox.Show("Product not activated");
            }
        }

        /// <summary>
        /// Same mapping as the first branch of GetAppStatus, without message boxes and without
        /// creating a trial; if no control settings are stored, the status is simply Unregistered.
        /// </summary>
        public static void GetAppStatusFromDB()
        {
            Task<Settings_App_Control> appControlTask = DBUtility.LoadAppControlSetting();
            appControlTask.Wait();
            Program.ApplicationControl = appControlTask.Result;
            Program.ApplicationLicence = XmlToLicenceResp(Program.ApplicationControl.Control_Settings);
            if (Program.ApplicationControl != null
                && Program.ApplicationControl.Control_Settings != null
                && Program.ApplicationControl.Control_Settings.Length > 0)
            {
                switch (Program.ApplicationLicence.Status)
                {
                    case "OK":
                        if (Program.ApplicationLicence.licencetype.Equals("Trial")) { Program.AuthenticationStatusEventHandler.Status = EnumRegisterStatus.Trial; break; }
                        Program.AuthenticationStatusEventHandler.Status = EnumRegisterStatus.Registered;
                        break;
                    case "Expired":
                        Program.AuthenticationStatusEventHandler.Status = EnumRegisterStatus.Expired;
                        break;
                    default:
                        Program.AuthenticationStatusEventHandler.Status = EnumRegisterStatus.Unregistered;
                        break;
                }
            }
            else
            {
                Program.AuthenticationStatusEventHandler.Status = EnumRegisterStatus.Unregistered;
            }
        }

        /// <summary>
        /// Builds, but does not store, a trial licence tied to this machine's processor id, valid
        /// from today's date to the date three days later, both as yyyyMMdd. With the midnight rule
        /// in XmlToLicenceResp, a licence created at 15:00 expires at 00:00 three days later,
        /// giving about 57 hours of use. GetProcessorID may return an empty string, which then
        /// becomes serverid.
        /// </summary>
        public static Api_LicenceQryResp CreateFreeLic()
        {
            string cpuid = GetProcessorID();
            DateTime date = (DateTime)DateTime.Now; string strDate = date.ToString("yyyyMMdd");
            date = (DateTime)DateTime.Now; date = date.AddDays(3); string strExpDate = date.ToString("yyyyMMdd");

            Api_LicenceQryResp ovRel = new Api_LicenceQryResp()
            {
                companyname = "VELVATIX",
                registeredname = "VELVATIX",
                customerid = "1",
                serverid = cpuid,
                validfrom = strDate,
                expirydate = strExpDate,
                licencetype = "Trial",
                Status = "OK",
                authkey = "Free3DayLicence",
                maxdevice = 2,
                appname = "VELVATIXInStock"
            };
            return ovRel;
        }

        public static string getURL(string service)
        {
            String ipadd = string.Empty;
            String IntegrationPort = string.Empty;

            if (service == "MessageService")
            {
                ipadd = getSettings("appSettings", "IPAddress");
                IntegrationPort = getSettings("appSettings", "MsgPort");
            }

            if (ipadd == null || ipadd.Length == 0 || IntegrationPort == null || IntegrationPort.Length == 0)
            {
                MessageBox.Show("Invalid IP or Port Settings!");
                ipadd = "localhost";
                IntegrationPort = "3003";
            }
            return "http://" + ipadd + ":" + IntegrationPort;
        }

        /// <summary>
        /// Reads one value from a named appSettings-style section of Settings.xml, reopening the
        /// file on every call, and trims it. A key that is not present makes Settings[sKey] null,
        /// the dereference throws, and the catch returns an empty string, which callers must treat
        /// as not set.
        /// </summary>
        public static string getSettings(string section, string sKey)
        {
            try
            {
                string settingsFile = Path.Combine(ConfigurationManager.AppSettings["MainPath"], "Settings.xml");
                // Seeds the file from the embedded default the first time any setting is read, so
                // the first read works even before VerifyFolders has run, provided MainPath
                // exists.
                if (!File.Exists(settingsFile))
                {
                    File.AppendAllText(settingsFile, Resources.Settings);
                    Thread.Sleep(20);
                }
                System.Configuration.Configuration configuration;
                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = settingsFile;

                configuration = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                AppSettingsSection appSectionSettings = (AppSettingsSection)configuration.GetSection(section);
                string retVal = appSectionSettings.Settings[sKey].Value.Trim();
                // Contains is a substring test, so any key whose name includes DownloadPath or
                // UploadPath passes through GetUNCPath; other path keys come back as written.
                if (sKey.Contains("DownloadPath") || sKey.Contains("UploadPath")) retVal = GetUNCPath(retVal);
                return retVal;
            }
            catch (Exception exx)
            {
                if (!sKey.Equals("LogPath")) LogError(exx); //logPath error causes recursive error
                return string.Empty;
            }
        }


        /// <summary>
        /// Writes one value into Settings.xml and saves only modified entries. The value always
        /// goes into the file's appSettings section; the section argument is only echoed in the
        /// error log. A key not already present makes the indexer return null, which ends in the
        /// InvalidOperationException raised below.
        /// </summary>
        public static void setSettings(string section, string sKey, string val)
        {
            try
            {
                string MainPath = ConfigurationManager.AppSettings["MainPath"];

                System.Configuration.Configuration configuration;
                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = Path.Combine(MainPath, "Settings.xml");

                configuration = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                configuration.AppSettings.Settings[sKey].Value = val;
                configuration.Save(ConfigurationSaveMode.Modified);
            }
            catch (Exception exx)
            {
                Log($"Error on values for:Section[{section}] Key[{sKey}]******").Wait();
                LogError(exx);
                // The original exception is logged first and then replaced, so callers see only
                // this generic message.
                throw new InvalidOperationException("Unable to save Settings!");
            }
        }

        /// <summary>
        /// Reads one value from AppDefaults.xml. Any failure logs and returns "0"; for
        /// Settings_Server.UploadQRCodeReq it also stores that key in the database as a bool "0".
        /// Unlike getAllAppDefaultSettings, this method does not seed the file when it is absent.
        /// </summary>
        public static string getAppDefaultSettings(string section, string sKey)
        {
            try
            {
                string MainPath = ConfigurationManager.AppSettings["MainPath"];
                System.Configuration.Configuration configuration;
                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = Path.Combine(MainPath, "AppDefaults.xml");

                configuration = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                AppSettingsSection appSectionSettings = (AppSettingsSection)configuration.GetSection(section);
                return appSectionSettings.Settings[sKey].Value.Trim();
            }
            catch (Exception exx)
            {
                Log($"Error on values for:Section[{section}] Key[{sKey}]******");
                LogError(exx);
                if (sKey.Equals("Settings_Server.UploadQRCodeReq"))
                    DBUtility.SaveAppSettings(new SettingsModel() { SettingKey = "Settings_Server.UploadQRCodeReq", SettingValueType = "bool", SettingValue = "0" });
                return "0";
            }
        }

        /// <summary>
        /// Returns the whole named section of AppDefaults.xml, seeding the file from the embedded
        /// resource if it is absent. A section that is not an AppSettingsSection makes the cast
        /// throw, and that or any other failure returns null, so callers must check for null.
        /// </summary>
        public static AppSettingsSection getAllAppDefaultSettings(string section)
        {
            try
            {
                string MainPath = ConfigurationManager.AppSettings["MainPath"];

                string settingsFile = Path.Combine(MainPath, "AppDefaults.xml");
                if (!File.Exists(settingsFile))
                {
                    File.AppendAllText(settingsFile, Resources.AppDefaults);
                    Thread.Sleep(20);
                }
                System.Configuration.Configuration configuration;
                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = settingsFile;

                configuration = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                AppSettingsSection appSectionSettings = (AppSettingsSection)configuration.GetSection(section);
                return appSectionSettings;
            }
            catch (Exception exx)
            {
                Log($"Error on values for:Section[{section}]******");
                LogError(exx);
                return null;
            }
        }

        /// <summary>
        /// Returns the SHA-256 of a file's contents as 64 lowercase hex characters.
        /// FileInfo.Open(FileMode) asks for read-write access with no sharing, so a read-only or
        /// locked file raises one of the caught exceptions and yields an empty string. A file that
        /// does not exist does the same, since FileNotFoundException is an IOException. An invalid
        /// path string throws from the FileInfo constructor, outside the try.
        /// </summary>
        public static string GetFileHash(string filepath)
        {
            FileInfo f = new FileInfo(filepath);

            try
            {
                using (var sha = SHA256.Create())
                {
                    FileStream stream = f.Open(FileMode.Open);
                    stream.Position = 0;
                    var checksum = sha.ComputeHash(stream);
                    stream.Close();
                    var sb = new StringBuilder();
                    for (var i = 0; i < checksum.Length; i++)
                    {
                        // "x2" gives two lowercase hex digits per byte, so byte 0x0A becomes "0a"
                        // and the 32-byte digest becomes 64 characters.
                        sb.Append(checksum[i].ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
            catch (IOException e)
            {
                Console.WriteLine($"I/O Exception: {e.Message}");
                return "";
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine($"Access Exception: {e.Message}");
                return "";
            }
        }

        /// <summary>
        /// Restarts every service from Constants.ServicesList in one MiriTix.exe call, first
        /// waiting until that tool exists in MainPath\bin. Interactive mode asks for confirmation
        /// and shows launch errors; silent mode skips the question and logs launch errors.
        /// </summary>
        public static async Task AllServiceResetAsync(bool silent = false)
        {
            string StackBinPath = $"{ConfigurationManager.AppSettings["MainPath"]}\\bin";
            string payload = Path.Combine(StackBinPath, "MiriTix.exe");

            // Ensure tools are installed
            while (!File.Exists(payload))
            {
                // Not awaited: the unzip runs on, and this loop re-checks for the executable every
                // two seconds until it appears, so an install that never produces it keeps the
                // loop going.
                Utility.InstallServiceController();
                if (!silent) MessageBox.Show("Press OK to continue with installation", "Installing tools", MessageBoxButtons.OK);
                await Task.Delay(2000);
            }

            // Prepare list of services to restart
            var serviceNames = new List<string>(Constants.ServicesList());

            if (!silent)
            {
                var result = MessageBox.Show("All services will restart, do you want to continue?", "Service", MessageBoxButtons.YesNo);
                if (result != DialogResult.Yes)
                    return;
                try
                {
                    // UseShellExecute launches the tool through the shell, and the method does not
                    // wait for it to exit.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(payload)
                    {
                        Arguments = $" restart {string.Join(" ", serviceNames)} ",
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    if (!silent)
                        MessageBox.Show("Service", ex.Message + " ", MessageBoxButtons.OK);
                }
            }
            else
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(payload)
                    {
                        Arguments = $" restart {string.Join(" ", serviceNames)} ",
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    LogError(ex);
                    if (!silent)
                        MessageBox.Show("Service", ex.Message);
                }
            }
        }

        /// <summary>
        /// Restarts one service through MiriTix.exe after the same install wait as
        /// AllServiceResetAsync. Only the interactive path launches the tool, after a Yes answer;
        /// in silent mode the method returns after the install check.
        /// </summary>
        public static async Task ServiceResetAsync(string servicename, bool silent = false)
        {
            string StackBinPath = $"{ConfigurationManager.AppSettings["MainPath"]}\\bin";
            string payload = Path.Combine(StackBinPath, "MiriTix.exe");

            // Ensure tools are installed
            while (!File.Exists(payload))
            {
                Utility.InstallServiceController();
                if (!silent) MessageBox.Show("Press OK to continue with installation", "Installing tools", MessageBoxButtons.OK);
                await Task.Delay(2000);
            }

            // Prepare service name argument
            string serviceArg = string.Empty;
            // Keeps the name only when it appears in Constants.ServicesList, so a name not in that
            // list leaves serviceArg empty and the tool receives just " restart  ". Each match
            // adds a leading space: one match on "Svc1" gives " Svc1".
            foreach (string s in Constants.ServicesList()) if (s.Equals(servicename)) serviceArg = $"{serviceArg} {s}";

            if (!silent)
            {
                // Confirm restart
                var result = MessageBox.Show($"Service [{servicename}]  will restart, do you want to continue?", "Service", MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(payload)
                            {
                                Arguments = $" restart {serviceArg} ",
                                UseShellExecute = true
                            });
                    }
                    catch (Exception ex)
                    {
                        if (!silent)
                            MessageBox.Show("Service", ex.Message + " ", MessageBoxButtons.OK);
                    }
                }
            }

        }


        /// <summary>
        /// Asks the user whether to start or stop a Windows service, depending on its current
        /// state, and runs MiriTix.exe with start or stop. It first waits, like the reset methods,
        /// until the tool exists in MainPath\bin. Prompts appear even when silent is true; silent
        /// only suppresses the install message. Returns true on every path that does not throw.
        /// </summary>
        public static async Task<bool> PowerToggleAsync(string ServiceName, string ServiceDispName, bool silent = false)
        {
            ServiceController sc = new ServiceController(ServiceName);
            string StackBinPath = ConfigurationManager.AppSettings["MainPath"] + "\\" + "bin" + "\\";
            string payload = string.Concat($"{StackBinPath}\\");
            while (true)
            {
                if (File.Exists(string.Concat($"{StackBinPath}\\", "MiriTix.exe")))
                {
                    break;
                }
                InstallServiceController();
                if (!silent) MessageBox.Show("Press OK to continue with installation", "Installing tools", MessageBoxButtons.OK);
                await Task.Delay(2000);
            }
            // Status is read once here, and only Stopped counts as off, so running, paused and
            // pending states all lead to the stop offer. Querying a service that is not installed
            // throws from ServiceController, and that exception is not caught.
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                var result = MessageBox.Show("Service [" + ServiceDispName + "] is Off, do you want to turn it On?", "Service", MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                {
                    try
                    {
                        // The empty using body only releases the process handle; the method does
                        // not wait for the tool to finish starting the service.
                        using (var process = Process.Start(new ProcessStartInfo(string.Concat(payload, "MiriTix.exe"))
                        {
                            Arguments = " start " + ServiceName + " ",
                            UseShellExecute = true
                        })) { }
                    }
                    catch (Exception ex) { LogError(ex); MessageBox.Show("Service", ex.Message, MessageBoxButtons.OK); }
                }
            }
            else
            {
                var result = MessageBox.Show("Service [" + ServiceDispName + "] is On, do you want to turn it Off?", "Service", MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                {
                    try
                    {
                        // The stop path requests elevation with the runas verb and hides the
                        // console window; the start path uses neither.
                        using (var process = Process.Start(new ProcessStartInfo(string.Concat(payload, "MiriTix.exe"))
                        {
                            Arguments = " stop " + ServiceName,
                            UseShellExecute = true,
                            Verb = "runas",
                            CreateNoWindow = true
                        }))
                        {
                        }
                        await Task.Delay(100);
                    }
                    catch (Exception ex) { LogError(ex); MessageBox.Show("Service", ex.Message, MessageBoxButtons.OK); }
                }
            }
            // After the message service is toggled, waits a second and then logs the WebSocket
            // client in again.
            if (ServiceName.Equals("PBSinStockMsgService"))
            {
                await Task.Delay(1000);
                WSClientService2.DoLogin();
            }
            return true;
        }
        /// <summary>
        /// Substitutes replacestr for a null input: ("a", "x") gives "a" and (null, "x") gives "x".
        /// </summary>
        public static string ReplaceIfNull(string str, string replacestr = "", bool NoZeroLength = false)
        {
            string retVal = (str == null ? replacestr : str);
            if (NoZeroLength) retVal = replacestr;
            return retVal;
        }
        /// <summary>
        /// Deserializes a list; for List&lt;SettingsRefFiles&gt;, XmlSerializer expects the root
        /// element ArrayOfSettingsRefFiles unless attributes on the type change names. Errors,
        /// including the ArgumentNullException from StringReader for a null xml, propagate to the
        /// caller. The method has no await and completes synchronously.
        /// </summary>
        public static async Task<List<SettingsRefFiles>> XMLToObjRefSettings(string xml)
        {
            //remember to add all these attributes to the object to be fulfilled

            XmlReaderSettings _NewReaderSettings = null;

            _NewReaderSettings = new XmlReaderSettings();
            _NewReaderSettings.IgnoreWhitespace = true;
            _NewReaderSettings.DtdProcessing = DtdProcessing.Ignore;
            _NewReaderSettings.IgnoreComments = true;

            XmlSerializer _Serializer = new XmlSerializer(typeof(List<SettingsRefFiles>));
            SettingsRefFiles aa = new SettingsRefFiles();

            List<SettingsRefFiles> bb = new List<SettingsRefFiles>();
            using (XmlReader _Reader = XmlReader.Create(new StringReader(xml), _NewReaderSettings))
            {
                bb = ((List<SettingsRefFiles>)(_Serializer.Deserialize(_Reader)));
            }

            return bb;
        }

        /// <summary>
        /// Appends the DNS domain unless the host name already ends with it: host "pc1" with domain
        /// "example.local" gives "pc1.example.local", while "pc1.example.local" stays as is. With
        /// no domain configured, the bare host name is returned.
        /// </summary>
        public static string GetFQDN()
        {
            string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string hostName = Dns.GetHostName();

            if (!string.IsNullOrWhiteSpace(domainName))
            {
                domainName = "." + domainName;
                if (!hostName.EndsWith(domainName))  // if hostname does not already include domain name
                {
                    hostName = hostName + domainName;   // add the domain name part
                }
            }

            return hostName;
        }

        public static string AppVersion()
        {
            Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            return $"v{ver}";

        }

        /// <summary>
        /// Writes a banner framed by blank-message lines at startup. Log never throws, so the catch
        /// only covers AppVersion.
        /// </summary>
        public static void LogStartupSign()
        {
            try
            {
                Utility.Log("");
                Utility.Log("**********Starting InStock Admin Console**********");
                string appVer = Utility.AppVersion();
                Utility.Log($"**********Version: {appVer}**********");
                Utility.Log("");
            }
            catch (Exception) { }
        }
        public static void LogShutdownSign()
        {
            Utility.Log("**********Shutting down Admin Console**********");
        }

        /// <summary>
        /// Fills an AppArchive from the app store info for appName, replacing null strings with
        /// empty ones. A null FileName means no usable entry, and the service's message is shown
        /// even when isSilent is true. On any failure, the returned object keeps its default
        /// values.
        /// </summary>
        public static async Task<AppArchive> CheckAppsUpdate(string appName, bool isSilent = true)
        {
            string output = string.Empty;
            AppArchive aa = new AppArchive();
            try
            {
                Api_AppStoreInfoResp ovRel = await RestService.Instance.GetAppInfo(appName);
                if (ovRel.FileName != null)
                {
                    aa.AppName = ovRel.AppName == null ? string.Empty : ovRel.AppName;
                    aa.FileName = ovRel.FileName == null ? string.Empty : ovRel.FileName;
                    aa.Platform = ovRel.Platform == null ? string.Empty : ovRel.Platform;
                    aa.VersionName = ovRel.VersionName == null ? string.Empty : ovRel.VersionName;
                    aa.VersionCode = ovRel.VersionCode == null ? string.Empty : ovRel.VersionCode;
                    aa.ArchiveTime = ovRel.ArchiveTime == null ? string.Empty : ovRel.ArchiveTime;
                    aa.PackageName = ovRel.PackageName == null ? string.Empty : ovRel.PackageName;
                    aa.FileSize = ovRel.FileSize;
                    aa.FullPath = ovRel.FullPath == null ? string.Empty : ovRel.FullPath;
                    aa.PackageCreateTime = ovRel.PackageCreateTime == null ? string.Empty : ovRel.PackageCreateTime;
                    aa.Hashcode = ovRel.Hashcode == null ? string.Empty : ovRel.Hashcode;
                }
                else MessageBox.Show(ovRel.Message);
            }
            catch (HttpRequestException hre)
            {
                if (!isSilent) MessageBox.Show(hre.Message);
            }
            catch (Exception ex)
            {
                await LogError(ex);
                if (!isSilent) MessageBox.Show("Unable to get update info!");
            }
            return aa;
        }

        /// <summary>
        /// Prefix of a UNC path root: two backslashes.
        /// </summary>
        private const string UNC_PREFIX = @"\\";

        /// <summary>
        /// Rewrites a path on a mapped network drive into its UNC form, leaving local paths and UNC
        /// paths on their own roots. Example: with Z: mapped to \\srv\share, "Z:\data\in" becomes
        /// "\\srv\share\data\in". A local path comes back with exactly one trailing separator, a
        /// rebuilt one with none. Any WMI failure is logged and the normalized path is returned.
        /// </summary>
        public static string GetUNCPath(string path)
        {
            // Forces exactly one trailing separator so DirectoryInfo treats the last segment as a
            // folder: "C:\a" and "C:\a\\" both become "C:\a\".
            path = path.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            DirectoryInfo dir = new DirectoryInfo(path);
            // For "Z:\data\in\", the root "Z:\" becomes "Z:", the form Win32_LogicalDisk uses as
            // its key; a UNC root such as "\\srv\share\" becomes "\\srv\share".
            string root = dir.Root.FullName.TrimEnd('\\');
            try
            {
                if (!root.StartsWith(UNC_PREFIX))
                {
                    ManagementObject mo = new ManagementObject();

                    // Selects the single Win32_LogicalDisk instance for that drive letter, e.g.
                    // Win32_LogicalDisk='Z:'; its ProviderName, read below, holds the share the
                    // letter maps to.
                    mo.Path = new ManagementPath(string.Format("Win32_LogicalDisk='{0}'", root));

                    //DriveType 4 = Network Drive
                    if (Convert.ToUInt32(mo["DriveType"]) == 4)
                        root = Convert.ToString(mo["ProviderName"]);
                    else
                        return path;
                }

                return Recombine(root, dir);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            return path;
        }

        /// <summary>
        /// Rebuilds a path under a new root by walking the parents up to the original root and
        /// pushing each folder name, then popping the names so they come out top-down. For
        /// "Z:\data\in\" it pushes "in" then "data", pops "data" then "in", and gives root\data\in.
        /// </summary>
        private static string Recombine(string root, DirectoryInfo d)
        {
            Stack<string> elements = new Stack<string>();

            // Build up the list of folders from the root UNC path
            // to the orginal path
            for (; d.Parent != null; d = d.Parent)
            {
                elements.Push(d.Name);
            }
            // Reassemble the original path strarting with the root
            // and adding the orginal folder names back
            for (; elements.Count != 0; )
                root = Path.Combine(root, elements.Pop());

            return root;
        }

        /// <summary>
        /// Asks the Windows file service over gRPC whether the configured path of pathType is
        /// reachable for useType. Success is true when the reply text contains "true" in any letter
        /// case; otherwise Remarks carries the reply text. With no reply, or on error, the defaults
        /// Success false and "Failed to check!" are returned.
        /// </summary>
        public static async Task<Api_PathAccessResp> CheckServerPathAccess(string pathType, string useType)
        {
            Api_PathAccessResp resp = new Api_PathAccessResp();
            try
            {
                resp.Success = false;
                resp.Remarks = "Failed to check!";
                WinFileService.WinFileServiceClient client = GrpcChannelService.fileServiceClientWin;
                await Utility.Log($"CheckServerPathAccess: Testing path access for [{pathType}] [{useType}]");
                // A blocking gRPC call: the calling thread waits for the reply.
                var reply = client.checkPathAccessWithCredentials(new CheckAccessRequest() { PathType = pathType, UseType = useType });
                if (reply.Response != null)
                {
                    resp.Success = reply.Response.ToString().ToLower().Contains("true");
                    resp.Remarks = reply.Response.ToString().ToLower().Contains("true") ? "Success" : reply.Response.ToString();
                }
                else await Utility.Log("CheckServerPathAccess: Testing failed, no respones from service****");
                return resp;
            }
            catch (Exception ex)
            {
                await Utility.Log($"CheckServerPathAccess: Got error in calling service****");
                await LogError(ex);
            }
            return resp;
        }

        /// <summary>
        /// Returns the numerically largest version number as a string, so "3", "12", "7" gives
        /// "12", where a string comparison would pick "7". An empty list throws at list[0] and
        /// returns "0" through the catch. A non-numeric entry logs and returns the largest value
        /// parsed before it.
        /// </summary>
        public static string FindMaxVer(List<string> list)
        {
            int maxVer = 0;
            try
            {
                if (list.Count == 0) return list[0];

                maxVer = int.Parse(list[0]);
                foreach (var s in list)
                {
                    if (int.Parse(s) > maxVer) maxVer = int.Parse(s);
                }
                return maxVer.ToString();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            return maxVer.ToString();
        }
        /// <summary>
        /// Compares as integers, so "07" in the list matches ver "7" and returns ver as given. If
        /// no entry matches, or parsing fails before a match, the result is an empty string.
        /// </summary>
        public static string FindVersion(List<string> list, string ver)
        {
            try
            {
                foreach (var s in list)
                {
                    if (int.Parse(s) == int.Parse(ver)) return ver;
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Deserializes one MTPOutDeviceModel with the same reader settings as the other XML
        /// helpers; malformed XML makes Deserialize throw an InvalidOperationException, uncaught
        /// here.
        /// </summary>
        public static async Task<MTPOutDeviceModel> XMLToObjMTPDevice(string xml)
        {
            //remember to add all these attributes to the object to be fulfilled

            XmlReaderSettings _NewReaderSettings = null;

            _NewReaderSettings = new XmlReaderSettings();
            _NewReaderSettings.IgnoreWhitespace = true;
            _NewReaderSettings.DtdProcessing = DtdProcessing.Ignore;
            _NewReaderSettings.IgnoreComments = true;

            XmlSerializer _Serializer = new XmlSerializer(typeof(MTPOutDeviceModel));
            MTPOutDeviceModel aa = new MTPOutDeviceModel();

            using (XmlReader _Reader = XmlReader.Create(new StringReader(xml), _NewReaderSettings))
            {
                aa = ((MTPOutDeviceModel)(_Serializer.Deserialize(_Reader)));
            }

            return aa;
        }

        /// <summary>
        /// List form of the MTPOutFileList deserializer. The root element must be the one
        /// XmlSerializer derives for List&lt;MTPOutFileList&gt;, ArrayOfMTPOutFileList unless
        /// attributes on the type rename it. An empty list element yields an empty list, not null.
        /// </summary>
        public static async Task<List<MTPOutFileList>> XMLToObjListMTPOutFileList(string xml)
        {
            //remember to add all these attributes to the object to be fulfilled

            XmlReaderSettings _NewReaderSettings = null;

            _NewReaderSettings = new XmlReaderSettings();
            _NewReaderSettings.IgnoreWhitespace = true;
            _NewReaderSettings.DtdProcessing = DtdProcessing.Ignore;
            _NewReaderSettings.IgnoreComments = true;

            XmlSerializer _Serializer = new XmlSerializer(typeof(List<MTPOutFileList>));
            MTPOutFileList aa = new MTPOutFileList();

            List<MTPOutFileList> bb = new List<MTPOutFileList>();
            using (XmlReader _Reader = XmlReader.Create(new StringReader(xml), _NewReaderSettings))
            {
                bb = ((List<MTPOutFileList>)(_Serializer.Deserialize(_Reader)));
            }

            return bb;
        }

        /// <summary>
        /// Deserializes settings rows into List&lt;SettingsModel&gt;, with the same reader settings
        /// and error behaviour as the other list helpers.
        /// </summary>
        public static async Task<List<SettingsModel>> XMLToObjSettingsModel(string xml)
        {
            //remember to add all these attributes to the object to be fulfilled

            XmlReaderSettings _NewReaderSettings = null;

            _NewReaderSettings = new XmlReaderSettings();
            _NewReaderSettings.IgnoreWhitespace = true;
            _NewReaderSettings.DtdProcessing = DtdProcessing.Ignore;
            _NewReaderSettings.IgnoreComments = true;

            XmlSerializer _Serializer = new XmlSerializer(typeof(List<SettingsModel>));
            SettingsModel aa = new SettingsModel();

            List<SettingsModel> bb = new List<SettingsModel>();
            using (XmlReader _Reader = XmlReader.Create(new StringReader(xml), _NewReaderSettings))
            {
                bb = ((List<SettingsModel>)(_Serializer.Deserialize(_Reader)));
            }

            return bb;
        }

        /// <summary>
        /// Deserializes a single SettingsNetCredentials object; errors are not caught here.
        /// </summary>
        public static async Task<SettingsNetCredentials> XMLToNetCred(string xml)
        {
            //remember to add all these attributes to the object to be fulfilled

            XmlReaderSettings _NewReaderSettings = null;

            _NewReaderSettings = new XmlReaderSettings();
            _NewReaderSettings.IgnoreWhitespace = true;
            _NewReaderSettings.DtdProcessing = DtdProcessing.Ignore;
            _NewReaderSettings.IgnoreComments = true;

            XmlSerializer _Serializer = new XmlSerializer(typeof(SettingsNetCredentials));
            SettingsNetCredentials aa = new SettingsNetCredentials();

            using (XmlReader _Reader = XmlReader.Create(new StringReader(xml), _NewReaderSettings))
            {
                aa = ((SettingsNetCredentials)(_Serializer.Deserialize(_Reader)));
            }
            return aa;
        }
        /// <summary>
        /// Deserializes a single PatchInfoRequest object from XML; errors propagate to the caller.
        /// </summary>
        public static async Task<PatchInfoRequest> XMLToObjPatchReq(string xml)
        {
            //remember to add all these attributes to the object to be fulfilled

            XmlReaderSettings _NewReaderSettings = null;

            _NewReaderSettings = new XmlReaderSettings();
            _NewReaderSettings.IgnoreWhitespace = true;
            _NewReaderSettings.DtdProcessing = DtdProcessing.Ignore;
            _NewReaderSettings.IgnoreComments = true;

            XmlSerializer _Serializer = new XmlSerializer(typeof(PatchInfoRequest));
            PatchInfoRequest aa = new PatchInfoRequest();

            using (XmlReader _Reader = XmlReader.Create(new StringReader(xml), _NewReaderSettings))
            {
                aa = ((PatchInfoRequest)(_Serializer.Deserialize(_Reader)));
            }
            return aa;
        }

        /// <summary>
        /// Unzips Resources\MiriTix.zip from the application folder into MainPath\bin, creating the
        /// folder first, then waits ten seconds before returning true. Unzip errors propagate
        /// through the returned task.
        /// </summary>
        public static async Task<bool> InstallServiceController()
        {
            var fileServicePath = System.IO.Path.Combine(Application.StartupPath, "Resources");
            Utility.Log("Bin File Path:" + fileServicePath);
            string StackBinPath = $"{ConfigurationManager.AppSettings["MainPath"]}\\bin\\";
            Directory.CreateDirectory(StackBinPath);

            await ZipUtility.ZipUtility.UnZipp(string.Concat(fileServicePath, "\\", "MiriTix.zip"), StackBinPath);

            await Task.Delay(10000);
            return true;
        }

        /// <summary>
        /// The caller owns the returned stream; the writer is flushed but not disposed, since
        /// disposing it would also close the stream. StreamWriter's default encoding is UTF-8
        /// without a byte-order mark, and the position is reset to 0 so reading starts at the first
        /// byte.
        /// </summary>
        public static System.IO.MemoryStream GenerateStreamFromString(string s)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes of plainText with a key and IV read as hex strings from the
        /// AesKey and AesIV settings on every call, so a change to either setting affects the next
        /// call. Null or empty input throws ArgumentNullException before any setting is read.
        /// </summary>
        public static string EncryptStringAES(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                throw new ArgumentNullException("plainText");
            var encoding = new System.Text.UTF8Encoding();
            var plain = encoding.GetBytes(plainText);
            string Key = Utility.getSettings("appSettings", "AesKey"); //32bytes
            string IV = Utility.getSettings("appSettings", "AesIV"); //16bytes
            string result = string.Empty;
            byte[] key = StringToByteArray(Key);
            byte[] iv = StringToByteArray(IV);

            return AesEncryption.EncryptUsingAes(plain, key, iv);
        }

        /// <summary>
        /// Reverses EncryptStringAES using the same settings, parsing encryptedText as hex digits.
        /// Any failure, including empty input, is logged by its message alone and yields an empty
        /// string, so callers cannot tell a failure from empty plaintext.
        /// </summary>
        public static string DecryptStringAES(string encryptedText)
        {
            string decryptedText = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(encryptedText))
                    throw new ArgumentNullException("plainText");

                var encoding = new System.Text.UTF8Encoding();
                string Key = Utility.getSettings("appSettings", "AesKey"); //32bytes
                string IV = Utility.getSettings("appSettings", "AesIV"); //16bytes

                byte[] key = StringToByteArray(Key);
                byte[] iv = StringToByteArray(IV);

                decryptedText = AesEncryption.DecryptUsingAes(StringToByteArray(encryptedText), key, iv);
            }
            catch (Exception ex)
            {
                Utility.Log(ex.Message);
            }
            return decryptedText;
        }

        /// <summary>
        /// Reads hex digits in pairs, in either letter case: "0aFF" gives {0x0A, 0xFF}. An odd
        /// length throws when the final Substring runs past the end, and a non-hex pair throws
        /// FormatException.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }

        /// <summary>
        /// Treats the APK as a zip, finds the AndroidManifest.xml entry, decodes its binary XML
        /// through AndroidDecompress and extracts three attributes. Any failure logs and returns
        /// null. Without a manifest entry the text stays empty, LoadXml throws, and the result is
        /// again null.
        /// </summary>
        public static async Task<Dictionary<string, string>> GetApkManifest(string filePath)
        {

            string fullFnameToCheckForM = filePath;

            string manifest = string.Empty;

            ICSharpCode.SharpZipLib.Zip.ZipInputStream apkreader = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(File.OpenRead(fullFnameToCheckForM));

            ICSharpCode.SharpZipLib.Zip.ZipFile f = new ICSharpCode.SharpZipLib.Zip.ZipFile(new FileStream(fullFnameToCheckForM, FileMode.Open, FileAccess.Read));

            try
            {
                ICSharpCode.SharpZipLib.Zip.ZipEntry theEntry;
                while ((theEntry = apkreader.GetNextEntry()) != null)
                {
                    if (theEntry.Name == "AndroidManifest.xml")
                    {
                        // Holds 51,200 bytes; a single Read fills at most this much from the
                        // entry.
                        byte[] innerFileBuffer = new byte[1024 * 50];

                        Stream zipStream = f.GetInputStream(theEntry);
                        int manlen = zipStream.Read(innerFileBuffer, 0, innerFileBuffer.Length);

                        using (BinaryReader innerReader = new BinaryReader(zipStream))
                        {
                            byte[] innerFileBuffer2 = new byte[manlen];
                            System.Array.Copy(innerFileBuffer, innerFileBuffer2, manlen);
                            AndroidDecompress decompin = new AndroidDecompress();
                            manifest = decompin.decompressXML(innerFileBuffer);

                            break;
                        }
                    }
                }

                return ExtractManifest(manifest);
            }
            catch (Exception ex)
            {
                await LogError(ex);
            }
            return null;
        }

        /// <summary>
        /// Reads versionName, package (stored under packageName) and versionCode from the root
        /// manifest element. A document has one root, so at most one node matches and Add never
        /// meets a duplicate key. An absent attribute comes back as an empty string.
        /// </summary>
        public static Dictionary<string, string> ExtractManifest(string content)
        {
            var dictMainfest = new Dictionary<string, string>();

            var doc = new XmlDocument();
            // Throws XmlException for empty or malformed text; GetApkManifest's catch turns that
            // into null.
            doc.LoadXml(content);
            var manifest = doc.GetElementsByTagName("manifest");

            var _nodes = doc.SelectNodes("manifest");
            foreach (XmlElement _myObj in _nodes)
            {
                _myObj.GetAttribute("versionName");

                dictMainfest.Add("versionName", _myObj.GetAttribute("versionName"));
                dictMainfest.Add("packageName", _myObj.GetAttribute("package"));
                dictMainfest.Add("versionCode", _myObj.GetAttribute("versionCode"));


            }
            return dictMainfest;
        }

        /// <summary>
        /// Accepts ids of 2 to 20 characters made of letters (each optionally followed by combining
        /// marks), ASCII digits, hyphens and underscores. "ab-1" passes, while "a" and "ab 1" fail.
        /// Length counts UTF-16 units, so a base letter plus a combining mark counts as two.
        /// </summary>
        public static bool ValidateDeviceId(string deviceId)
        {
            // IsNullOrEmpty here is WebSocketSharp's string extension; null or "" returns false
            // before the regex runs.
            if (deviceId.IsNullOrEmpty())
            {
                return false;
            }

            string id = deviceId;

            Regex rex = new Regex(@"^(?:\p{L}\p{M}*|[\-_]|[0-9])*$");

            return id != null
                    && id.Length >= 2
                    && id.Length <= 20
                    && rex.IsMatch(id);
        }

    }

}
