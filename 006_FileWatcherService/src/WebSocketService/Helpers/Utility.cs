/*
 * Shared helpers for logging, settings, folders and network addresses. getSettings reads a
 * Settings.xml file, preferring the folder named by MainPath in the application config over the
 * executable's folder; most other helpers depend on it. Log appends timestamped lines to a monthly
 * file whose folder comes from the LogPath setting, and LogError and the startup and shutdown
 * banners write through Log. getSettings logs its own failures except for LogPath, which keeps a
 * failing settings file from making Log and getSettings call each other without end.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WebSocketService.Helpers
{
    public static class Utility
    {
        /// <summary>
        /// Serializes appends so lines from different threads do not interleave in the log file.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Returns false instead of throwing on any failure, so a logging problem never stops the
        /// caller. The file is named inStockMSG_ plus yyyyMM, which starts a new file each month.
        /// </summary>
        public static async Task<bool> Log(string str)
        {
            try
            {
                String LogPath = getSettings("appSettings", "LogPath");
                string _datetimeNow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string path = Path.Combine(LogPath, "inStockMSG_" + DateTime.Now.ToString("yyyyMM") + ".log"); 
                if (!File.Exists(path)) {
                    using (StreamWriter sw = File.CreateText(path))
                    {
                        sw.Close();
                    };
                }

                lock (_lock)
                {
                    using (StreamWriter sw = File.AppendText(path))
                    {
                        sw.WriteLine(_datetimeNow + "\t" + str);
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Labels are chosen by comparing values, so equal strings take the first matching label.
        /// With no stack trace and no inner exception, both empty entries are logged as StackTrace.
        /// </summary>
        public static async Task LogError(Exception exx)
        {
            string[] str = { (exx.Message == null) ? "" : exx.Message.ToString(), (exx.StackTrace == null) ? "" : exx.StackTrace.ToString(), (exx.InnerException == null) ? "" : exx.InnerException.ToString() };
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == str[0])
                    await Log("Exception Message:" + str[i]);
                else if (str[i] == str[1])
                    await Log("StackTrace:" + str[i]);
                else if (str[i] == str[2])
                    await Log("InnerException:" + str[i]);
            }

        }

        public static string getServiceURL()
        {
            string _url = String.Format("http://*:3003"); ;
            try
            {
                var ip = getSettings("appSettings", "IPAddress");
                // GetLocalIPAddresses never returns an empty list, so index 0 is always present.
                ip = GetLocalIPAddresses().Where(_ip => _ip == ip).FirstOrDefault() ?? GetLocalIPAddresses()[0];
                var port = getSettings("appSettings", "MsgPort");
                if (port == null || port.Length == 0) port = "3003";
                return String.Format("http://*:{0}", port);
            }
            catch (Exception ex)
            {
                LogError(ex);
                return _url;
            }
        }
        /// <summary>
        /// Only "MessageService" has a mapping; any other name returns an empty string.
        /// </summary>
        public static string getURL(string service)
        {
            string _url = String.Empty;
            switch (service)
            {
                case "MessageService":
                    _url = getServiceURL();
                    break;
                default:
                    break;
            }
            return _url;
        }
        /// <summary>
        /// Returns the trimmed value, or an empty string on any failure, including a missing
        /// MainPath, section or key.
        /// </summary>
        public static string getSettings(string section, string sKey)
        {
            try
            {
                var MainPath = Path.Combine(ConfigurationManager.AppSettings["MainPath"], "Settings.xml");
                var AppPath = Path.Combine(AppContext.BaseDirectory, "Settings.xml");
                var map = new ExeConfigurationFileMap();
                if (File.Exists(MainPath))
                {
                    map.ExeConfigFilename = MainPath;
                }
                else
                {
                    map.ExeConfigFilename = AppPath;
                }
                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                AppSettingsSection appSettings = config.GetSection(section) as AppSettingsSection;
                string sValue = appSettings.Settings[sKey].Value.Trim();
                return sValue;
            }
            catch (Exception ex)
            {
                // Skipping the log for LogPath prevents endless recursion, because Log itself
                // reads LogPath.
                if (sKey != "LogPath")
                {
                    Utility.Log("getSettings: Error on parameters [" + section + "], [" + sKey + "]*********");
                    Utility.LogError(ex);
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Writes only to MainPath's Settings.xml and its appSettings section, with no catch, so a
        /// missing file setting or key throws to the caller. ConfigurationSaveMode.Modified saves
        /// only changed values.
        /// </summary>
        public static void setSettings(string section, string sKey, string val)
        {
            var MainPath = ConfigurationManager.AppSettings["MainPath"];
            var map = new ExeConfigurationFileMap
            { ExeConfigFilename = MainPath + "/Settings.xml" };
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            config.AppSettings.Settings[sKey].Value = val;
            config.Save(ConfigurationSaveMode.Modified);

        }


        /// <summary>
        /// An empty or invalid folder setting throws inside the loop. The catch then prints to the
        /// console, and the remaining folders are not created.
        /// </summary>
        public static void VerifyFolders(object sender)
        {
            var MainPath = ConfigurationManager.AppSettings["MainPath"];
            if (!Directory.Exists(MainPath))
                Directory.CreateDirectory(MainPath);

            string sPath = string.Empty;
            try
            {
                foreach (var item in new List<string>() { "LogPath", "DownloadPath", "ProcessPath", "UploadPath", "DatabasePath", "AppPath" })
                {
                    //To create a folder if not exists
                    sPath = Utility.getSettings("appSettings", item);
                    if (!Directory.Exists(sPath))
                    {
                        Directory.CreateDirectory(sPath);
                        Directory.CreateDirectory(sPath);
                        Utility.Log(string.Format("The folder ({0}) was created successfully at {1}.", sPath, 0));
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Unable to create folder ({0}): {1}", sPath, e.ToString());
            }
        }
        public static List<string> GetLocalIPAddresses()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            var localIPs = new List<string>();

            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIPs.Add(ip.ToString());
                }
            }
            if (localIPs.Count == 0)
            {
                localIPs.Add("127.0.0.1");
            }
            return localIPs;
        }
        public static string AppVersion()
        {

            var _location = Assembly.GetExecutingAssembly().Location;
            var _verinfo = FileVersionInfo.GetVersionInfo(_location);
            // Reads the file version resource of the running assembly, not its assembly version.
            return _verinfo.FileVersion;
        }

        /// <summary>
        /// Blank lines before and after mark each service start in the log.
        /// </summary>
        public static async void LogStartupSign()
        {
            await Utility.Log("");
            await Utility.Log("**********Starting PBSMSGService**********");
            var _version = Utility.AppVersion();
            await Utility.Log("**********Version: " + _version + "**********");
            await Utility.Log("");

        }
        public static async void LogShutdownSign()
        {
            await Utility.Log("**********Shutting down PBSMSGService**********");
        }
        /// <summary>
        /// Despite the name, returns the start time formatted as yyyy-MM-dd HH:mm:ss rather than an
        /// elapsed time, or an empty string when uptime is null.
        /// </summary>
        public static string GetServiceTimeSpan(DateTime? uptime)
        {
            string _uptime = string.Empty;
            DateTime? _startedAt = uptime;
            DateTime timeNow = DateTime.Now;
            if (_startedAt != null) { _uptime = _startedAt?.ToString("yyyy-MM-dd HH:mm:ss"); }
            return _uptime;
        }
    }
}
