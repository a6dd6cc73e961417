/*
 * Per-site record counts for one file: total, loaded and skipped. FileName starts empty, not null.
 */
namespace DordaZo.Models.Api
{
    public class FileLoadingStatus
    {
        public int SiteId { get; set; }
        public string FileName { get; set; } = string.Empty;
        public int TotalRecords { get; set; }
        public int LoadedRecords { get; set; }
        public int SkippedRecords { get; set; }
    }
}
