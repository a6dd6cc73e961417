/*
 * Plain holder for a file's full path, name, creation time and length in bytes.
 */
namespace DordaZo.Models
{
    public class FileList
    {
        public string? FullName { get; set; }
        public string Name { get; set; }
        public DateTime CreationTime { get; set; }
        public long Length { get; set; }
    }
}
