/*
 * Holds one archived app package record and turns its two raw timestamps into display text. Each
 * formatted property expects 14-character yyyyMMddHHmmss text and returns dd/MM/yyyy hh:mm tt, or
 * empty text for any other length.
 */
using System.Globalization;

namespace DordaZo.Models.Api
{
    public class Api_AppArchive
    {
        public string? FileName { get; set; }
        public string? PackageName { get; set; }
        public string? VersionCode { get; set; }
        public string? VersionName { get; set; }
        public string? PackageCreateTime { get; set; }
        public string? ArchiveTime { get; set; }
        public long FileSize { get; set; }
        public string? HashCode { get; set; }

        public string? BuildDateTime
        {
            get
            {
                // PackageCreateTime must be set before this is read, since its length is taken
                // directly. A 14-character value that is not all valid date digits makes
                // ParseExact throw FormatException. The hh and tt parts give a 12-hour clock, so
                // hour 14 shows as 02 PM.
                if (PackageCreateTime!.Length == 14)
                {
                    DateTime oDateTime = DateTime.ParseExact(PackageCreateTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    return oDateTime.ToString("dd/MM/yyyy hh:mm tt");
                }
                else
                {
                    return "";
                }
            }
        }

        public string? ArchiveDateTime
        {
            get
            {
                // Same rule as BuildDateTime, applied to ArchiveTime.
                if (ArchiveTime!.Length == 14)
                {
                    DateTime oDateTime = DateTime.ParseExact(ArchiveTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    return oDateTime.ToString("dd/MM/yyyy hh:mm tt");
                }
                else
                {
                    return "";
                }
            }
        }

    }
}
