/*
 * Plain data holder for one app package's store details: name, platform, version fields, raw
 * timestamp text, size, hash, full path and a message. It has no logic and does no formatting of
 * its own.
 */
namespace DordaZo.Models.Api
{
    public class Api_AppStoreInfoResp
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
        public string? Message { get; set; }
    }
}
