/*
 * Carries the details kept about one data file: name, copy and load times as strings, size, hash,
 * record count, whether the file exists and a numeric status.
 */
namespace DordaZo.Models
{
    public class FileInformation
    {
        public string? FileName { get; set; }
        public string? CopyDate { get; set; }
        public int FileSize { get; set; }
        public string? HashCode { get; set; }
        public int TotalRecords { get; set; }
        public string? LoadDate { get; set; }
        public bool FileExists { get; set; }
        public int DataStatus { get; set; }
    }
}
