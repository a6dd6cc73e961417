/*
 * Exposes static getURL, getSettings and setSettings calls that pass their arguments straight
 * through to WebSocketService.Helpers.Utility and return its results, so this namespace reads and
 * writes settings through that class.
 */
namespace IStockCommService.Helpers
{
    /// <summary>
    /// Class Utility.
    /// </summary>
    public static class Utility
    {
        public static string getURL(string service)
        {
            return WebSocketService.Helpers.Utility.getURL(service);
        }

        public static string getSettings(string section, string sKey)
        {
            return WebSocketService.Helpers.Utility.getSettings(section, sKey);
        }

        public static void setSettings(string section, string sKey, string val)
        {
            WebSocketService.Helpers.Utility.setSettings(section, sKey, val);
        }
        
    }
}
