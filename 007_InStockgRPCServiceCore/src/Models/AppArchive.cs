/*
 * Holds one archived app package record; GetAppInfoXMLStr serializes a list of these, read by
 * Utility.GetAppInfoFromDB, into the DataXML of GetAppInfo.
 */
namespace InStockgRPCServiceCore.Models
{
    public class AppArchive
    {
        public string FileName { get; set; }
        public string PackageName { get; set; }
        public string VersionCode { get; set; }
        public string VersionName { get; set; }
        public string PackageCreateTime { get; set; }
        public string ArchiveTime { get; set; }
        public long FileSize { get; set; }
        public string Hashcode { get; set; }

    }
}
