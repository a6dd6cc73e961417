using InStockgRPCFileServiceCore.Models;
using Core = InStockgRPCServiceCore.Helpers.Utility;

namespace InStockgRPCFileServiceCore.Helpers
{
    /// <summary>
    /// The server service's (007) Utility, shared with this service through the project reference; the
    /// differences: this service reads its Settings.xml under its own MainPath, serves on FTPort and has its own health port.
    /// </summary>
    public static class Utility
    {
        static Utility()
        {
            InStockgRPCServiceCore.Program.MainPath = Program.MainPath;
        }

        public static Task<bool> Log(string str) => Core.Log(str);
        public static Task<bool> LogError(Exception exx) => Core.LogError(exx);
        public static string getSettings(string section, string sKey) => Core.getSettings(section, sKey);
        public static void VerifyFolders(Object sender) => Core.VerifyFolders(sender);
        public static string DecryptStringAES(string encryptedText) => Core.DecryptStringAES(encryptedText);
        public static Task<SettingsNetCredentials> XMLToNetCred(string xml) => Core.XMLToNetCred(xml);

        public static string getURL()
        {
            return "http://*:" + getgRPCPort();
        }

        public static string getgRPCPort()
        {
            string Port = getSettings("appSettings", "FTPort");
            return Port == null || Port.Length == 0 ? "5001" : Port;
        }

        public static string getHealthPort()
        {
            return "32762";
        }

        public static async void LogStartupSign()
        {
            await Log("**********Starting InStock File Transfer Service**********");
            await Log("**********Version: " + Core.AppVersion() + "**********");
            await Log("Health Check Endpoint: http://localhost:" + getHealthPort() + "/health");
            await Log("");
        }
    }
}
