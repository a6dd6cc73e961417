/*
 * Holds one device row, as returned by DBUtility.GetDeviceByGuId, with flags stored as ints, plus
 * derived online flags and a site lookup.
 */
using System.Threading.Tasks;

namespace InStockgRPCServiceCore.Models
{
    public class Devices
    {
        public int RowId { get; set; }
        public string GUID { get; set; }
        public string DeviceId { get; set; } = string.Empty;
        public string AppVersion { get; set; }
        public int IsActive { get; set; }
        public int IsAuthorized { get; set; }
        private int _Online;
        /// <summary>
        /// An unchanged value returns early, and no other side effect is tied to the setter.
        /// </summary>
        public int Online { get { return _Online; } set { if (_Online == value) return; _Online = value; } }
        public string LastInfo { get; set; }
        public string LastBatteryInfo { get; set; }
        private string _OnCradle;
        private string _BatteryLevel;
        public int SiteId { get; set; }
        /// <summary>
        /// Only the value 1 counts as online; 0 or any other number makes IsNotOnline true.
        /// </summary>
        public bool IsOnline { get { return Online == 1; } }
        public bool IsNotOnline { get { return !IsOnline; } }
        /// <summary>
        /// Each read calls DBUtility.GetSiteById again and blocks on its Result; nothing is cached.
        /// </summary>
        public SiteModel GetSite { get { Task<SiteModel> rSite = InStockgRPCServiceCore.Helpers.DBUtility.GetSiteById(SiteId);  return rSite.Result; } }
    }
}
