namespace MTPControl.Models
{
    public class MTPOutFileList
    {
        public string FileType { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Held as text rather than a bool; nothing here checks its value.
        /// </summary>
        public string DeleteAfterCopy { get; set; }

        public MTPOutFileList()
        {
        }
    }
}
