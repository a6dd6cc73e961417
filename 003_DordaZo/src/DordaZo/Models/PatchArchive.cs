/*
 * Describes one archived patch build and converts its archive and build times, stored as
 * "yyyyMMddHHmmss" strings, into day/month/year 12-hour display text.
 */
using System.Globalization;

namespace DordaZo.Models
{
    public class PatchArchive
    {
        public string? FileName { get; set; }
        public string? Manufacturer { get; set; }
        public string? BuildName { get; set; }
        public string? MinSupportedSDK { get; set; }
        public string? DeviceModel { get; set; }
        public string? AndroidVer { get; set; }
        public string? VersionCode { get; set; }
        public string? VersionName { get; set; }
        public string? PatchCreateTime { get; set; }
        public string? ArchiveTime { get; set; }
        public long FileSize { get; set; }
        public string? Hashcode { get; set; }
        public string? Manifest { get; set; }

        public string FormatedArchiveDateTime 
        {
            get 
            {
                // There is no empty-value guard here: null becomes an empty string, which
                // ParseExact rejects with FormatException, so this getter throws unless
                // ArchiveTime holds a 14-digit stamp.
                DateTime dateTime = DateTime.ParseExact(this.ArchiveTime ?? string.Empty, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                return dateTime.ToString("dd/MM/yyyy hh:mm tt");
            }
        }

        public string FormatedBuildDateTime 
        {
            get 
            {
                // Same strict parse for PatchCreateTime; null or empty throws.
                DateTime dateTime = DateTime.ParseExact(this.PatchCreateTime ?? string.Empty, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                return dateTime.ToString("dd/MM/yyyy hh:mm tt");
            }
        }
    }
}
