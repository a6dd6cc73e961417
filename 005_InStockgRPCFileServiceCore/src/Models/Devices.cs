using InStockgRPCFileServiceCore.Helpers;

namespace InStockgRPCFileServiceCore.Models
{
    /// <summary>
    /// The server service's (007) device record; its site is read through this service's DBUtility.
    /// </summary>
    public class Devices : InStockgRPCServiceCore.Models.Devices
    {
        public new SiteModel GetSite { get { return DBUtility.GetSiteById(SiteId).Result; } }
    }
}
