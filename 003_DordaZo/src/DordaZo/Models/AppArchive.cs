/*
 * Describes one archived application package and turns its archive and build times, stored as
 * "yyyyMMddHHmmss" strings, into day/month/year 12-hour display text.
 */
using System.Globalization;

namespace DordaZo.Models
{
    public class AppArchive
    {
        public string? AppName { get; set; }
        public string? FileName { get; set; }
        public string? Platform { get; set; }
        public string? PackageName { get; set; }
        public string? VersionCode { get; set; }
        public string? VersionName { get; set; }
        public string? PackageCreateTime { get; set; }
        public string? ArchiveTime { get; set; }
        public long FileSize { get; set; }
        public string? Hashcode { get; set; }
        public string? FullPath { get; set; }

        public string FormatedArchiveDateTime
        {
            get
            {
                // Null or empty gives an empty string; any other value must be exactly 14 digits
                // in that layout or ParseExact throws FormatException. The output follows the
                // current culture for the "/" separator and AM/PM marker, so hour 14 prints as 02
                // with PM.
                if (ArchiveTime != null && ArchiveTime.Length > 0)
                {
                    DateTime dateTime = DateTime.ParseExact(this.ArchiveTime ?? string.Empty, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    return dateTime.ToString("dd/MM/yyyy hh:mm tt");
                }

                return "";
            }
        }

        public string FormatedBuildDateTime
        {
            get
            {
                // Same rule as the archive time: empty text for null or empty, otherwise a strict
                // 14-digit parse.
                if (PackageCreateTime != null && PackageCreateTime.Length > 0)
                {
                    DateTime dateTime = DateTime.ParseExact(this.PackageCreateTime ?? string.Empty, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    return dateTime.ToString("dd/MM/yyyy hh:mm tt");
                }

                return "";
            }
        }
    }
}
