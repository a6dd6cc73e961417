/*
 * Central static settings and lookup tables for the admin console: app and service names,
 * authorized and updateable app maps, task-status codes, device folders and server URLs. Device
 * folder paths are rebuilt on every read from the MTP drive held by Program.mtpMainViewModel, and
 * they come back empty when no drive is attached. Server URLs come from Utility.getSettings.
 * WSURL, RestServer and the Rest URLs are computed once, before the class's static fields are
 * first used, so the settings must be readable by then.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DordaZo.Helpers
{
    public static class Constants
    {
        public const string AppName = "VELVATIXInStock";

        /// <summary>
        /// Returns the internal service names (the dictionary keys), not their display labels.
        /// </summary>
        public static List<string> ServicesList()
        {
            List<string> serv_list = new List<string>();
            foreach (var item in BackendServiceList)
            {
                serv_list.Add(item.Key);
            }
            return serv_list;
        }

        // Folder under the device's shared "download" folder where the app keeps its files.
        public static string InStockSharedDownloadFolder = "instock";

        /// <summary>
        /// Recomputed on each read, so a changed DeviceFilePath setting takes effect immediately.
        /// </summary>
        public static string MTPSharedDownloadPath
        {
            get
            {
                return Path.Combine(Utility.getSettings("appSettings", "DeviceFilePath"), "usbdata");
            }
        }

        /// <summary>
        /// Caller-supplied models come first, then the two built-in ones. "X,Y" gives [X, Y,
        /// MC3300x, EDA52]. Entries are not trimmed or de-duplicated, so "A, B" keeps " B", and an
        /// empty string adds one empty entry.
        /// </summary>
        public static List<string> SupportedDeviceModelsList(string str = null)
        {
            List<string> devicemodel_list = new List<string>();
            if (str != null)
            {
                foreach (string supp_m in str.Split(','))
                {
                    devicemodel_list.Add(supp_m);
                }
            }               
            devicemodel_list.Add("MC3300x");
            devicemodel_list.Add("EDA52");
            return devicemodel_list;
        }

        /// <summary>
        /// Works the same way as the model list: "9" gives seven entries, "9" followed by "10"
        /// through "15".
        /// </summary>
        public static List<string> SupportedandroidVersions(string str = null)
        {
            List<string> devicemodel_list = new List<string>();
            if (str != null)
            {
                foreach (string supp_m in str.Split(','))
                {
                    devicemodel_list.Add(supp_m);
                }
            }
            devicemodel_list.Add("10");
            devicemodel_list.Add("11");
            devicemodel_list.Add("12");
            devicemodel_list.Add("13");
            devicemodel_list.Add("14");
            devicemodel_list.Add("15");
            return devicemodel_list;
        }

        /// <summary>
        /// Finds the package case-insensitively in AuthorizedApps, then returns the UpdateableApps
        /// key whose display name matches. "COM.LORVAREL.INSTOCK" maps to "VELVATIX InStock", which
        /// maps to "VELVATIXInStock". An unknown package, or one with no matching display name,
        /// yields an empty string.
        /// </summary>
        public static string GetAppNameFromPackage(string str)
        {
            string appname = string.Empty;
            foreach (var item in AuthorizedApps)
            {
                if (item.Key.Equals(str, System.StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var item2 in UpdateableApps)
                    {
                        if (item.Value.Equals(item2.Value, System.StringComparison.OrdinalIgnoreCase))
                        {
                            appname = item2.Key;
                            break;
                        }
                    }
                }
            }
            return appname;
        }

        public static List<string> GetAuthorizedApps()
        {
            List<string> appname = new List<string>();
            foreach (var item in AuthorizedApps)
            {
                appname.Add(item.Key);
            }
            return appname;
        }

        /// <summary>
        /// The lookup is exact and case-sensitive, and a miss returns null. A null word throws, as
        /// Dictionary does for null keys.
        /// </summary>
        public static string GetAuthorizedAppName(string word)
        {
            AuthorizedApps.TryGetValue(word, out string value);
            return value;
        }

        public static List<string> TaskStatusList()
        {
            List<string> task_status_list = new List<string>();
            foreach (var item in TaskStatusDict)
            {
                task_status_list.Add(item.Value);
            }
            return task_status_list;
        }

        /// <summary>
        /// Reverse lookup by exact label: "Active" gives 1. An unknown label leaves the filtered
        /// list empty, and indexing [0] then throws ArgumentOutOfRangeException.
        /// </summary>
        public static int GetTaskStatusDictKey(string fileshowname)
        {
            return TaskStatusDict.Where(x => x.Value.Equals(fileshowname)).ToList()[0].Key;
        }

        public static string GetTaskStatusDictVal(int key)
        {
            // Key 0 gives "Not Active". Any key other than 0 or 1 throws for the same reason as
            // the reverse lookup above.
            return TaskStatusDict.Where(x => x.Key.Equals(key)).ToList()[0].Value;
        }

        /// <summary>
        /// The console's inbox is the device app's "outbox" folder, and the outbox property below
        /// points the other way. Both return an empty string when no view model or drive is
        /// present, or when reading them throws.
        /// </summary>
        public static string MTPSharedInboxLocation
        {
            get
            {
                try
                {
                    if (Program.mtpMainViewModel != null && Program.mtpMainViewModel.Drive != null)
                    {
                        return string.Format("{0}\\{1}", Program.mtpMainViewModel.Drive.BasePath, @"\Android\data\com.lorvarel.instock\files\Download\outbox");
                    }
                }
                catch { }
                return string.Empty;
            }
        }

        public static string MTPSharedOutboxLocation
        {
            get
            {
                try
                {
                    if (Program.mtpMainViewModel != null && Program.mtpMainViewModel.Drive != null)
                    {
                        return string.Format("{0}\\{1}", Program.mtpMainViewModel.Drive.BasePath, @"\Android\data\com.lorvarel.instock\files\Download\inbox");
                    }
                }
                catch { }
                return string.Empty;
            }
        }

        public static string GetMTPPatchInstallLocation(string model)
        {
            return MTPSharedPatchInstallLocation;
        }

        public static string MTPSharedPatchInstallLocation
        {
            get
            {
                try
                {
                    if (Program.mtpMainViewModel != null && Program.mtpMainViewModel.Drive != null)
                    {
                        return string.Format("{0}\\{1}", Program.mtpMainViewModel.Drive.BasePath, @"\Android\data\com.lorvarel.instock\files\Download");
                    }
                }
                catch { }
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike the other locations, this sits under the drive root's honeywell\autoinstall
        /// folder rather than the app's data folder.
        /// </summary>
        public static string MTPSharedHWPatchInstallLocation
        {
            get
            {

                try
                {
                    if (Program.mtpMainViewModel != null && Program.mtpMainViewModel.Drive != null)
                    {
                        return string.Format("{0}\\{1}", Program.mtpMainViewModel.Drive.BasePath, @"\honeywell\autoinstall");
                    }
                }
                catch { }
                return string.Empty;
            }
        }

        public static string WingRPCServerUrlFull
        {
            get
            {
                string serverName = Utility.getSettings("appSettings", "IPAddress");
                string serverPort = Utility.getSettings("appSettings", "AuthPort");
                string connection = "http://" + serverName + ":" + serverPort;
                return connection;
            }
        }

        /// <summary>
        /// Same shape as the server URL, but uses the FTPort setting for the file-transfer
        /// endpoint.
        /// </summary>
        public static string WingRPCFileTransferUrlFull
        {
            get
            {
                string serverName = Utility.getSettings("appSettings", "IPAddress");
                string serverPort = Utility.getSettings("appSettings", "FTPort");
                string connection = "http://" + serverName + ":" + serverPort;
                return connection;
            }
        }

        public static string WSURL = Utility.getURL("MessageService").Replace("http", "ws");

        public const int TIMESTAMP_INTERVAL_SEC = 15;
        public const int BROADCAST_TRANSMIT_INTERVAL_MS = 250;
        public const int CLOSE_SOCKET_TIMEOUT_MS = 2500;
        public static WebSocketSharp.WebSocket ws;
        public static bool isConnected = false;

        // Rest Server URL (Settings.xml key LicenceServer, when set, names the server)
        public static string RestServer = Utility.getSettings("appSettings", "LicenceServer") is { Length: > 0 } licenceServer ? licenceServer : "https://licensing.example";
        /// <summary>
        /// These concatenate RestServer when the class is initialised, so a later change to
        /// RestServer does not update them.
        /// </summary>
        public static string RestUrl = RestServer + "/app/crm/licencemgr";
        public static string RestStoreUrl = RestServer + "/app/crm/appstore";

        public const string oracleRawPrivateKey = "<AES_PRIVATE_KEY_HEX>";
        public const string oracleRawSharedIV = "<AES_SHARED_IV_HEX>";

        public static string[] RefFileList = new string[] { "cst_cntr.txt", "imp_id.txt", "imp_item.txt", "imp_loc.txt", "prod_uom.txt", "product.txt", "str_loc.txt" };

        public static string[] DeviceFiles = new string[] { "Fatal.log", "inStockClient.log", "inStockClient.old" };

        #region authorized apps
        /// <summary>
        /// Maps service names to display labels. The keys are what ServicesList returns.
        /// </summary>
        public static Dictionary<string, string> BackendServiceList = new Dictionary<string, string> {
            {"VELVATIXInStockSrvrService", "Server Service"},
            {"PBSinStockFWService", "Data Service"},
            {"PBSinStockMsgService", "Message Service"},
            {"VELVATIXInStockFTService", "File Transfer Service"}
        };

        /// <summary>
        /// Maps package names to display names. GetAppNameFromPackage links these display names to
        /// UpdateableApps values, so they must match case-insensitively for a package to resolve.
        /// </summary>
        public static Dictionary<string, string> AuthorizedApps = new Dictionary<string,string>
        {
            {"com.lorvarel.launcher","VELVATIX Launcher"},
            {"com.lorvarel.instock", "VELVATIX InStock"}
        };

        /// <summary>
        /// "Admin Console" has no authorized package with that display name, so
        /// GetAppNameFromPackage never returns "DordaZo".
        /// </summary>
        public static Dictionary<string, string> UpdateableApps = new Dictionary<string, string>
        {
            {"VELVATIXLauncher","VELVATIX Launcher"},
            {"VELVATIXInStock","VELVATIX InStock"},
            {"DordaZo","Admin Console"}
        };
        #endregion

        /// <summary>
        /// Labels must stay unique, because the reverse lookup returns the first match.
        /// </summary>
        public static Dictionary<int, string> TaskStatusDict = new Dictionary<int, string>
        {
            {0, "Not Active"},
            {1, "Active"}
        };
    }
}
