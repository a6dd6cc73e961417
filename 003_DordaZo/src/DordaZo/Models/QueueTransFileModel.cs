/*
 * Plain holder for a file's temporary name and path beside its original name and path.
 */
namespace DordaZo.Models
{
    public class QueueTransFileModel
    {
        public string? TempFileName { get; set; }
        public string? TempFilePath { get; set; }
        public string? OriginalFileName { get; set; }
        public string? OriginalFilePath { get; set; }
    }
}
