using System.Xml.Serialization;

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

        /// <summary>The file name, as the sync form reads it.</summary>
        public string Name => FileName;

        /// <summary>Full device path, set for entries listed from a device.</summary>
        [XmlIgnore]
        public string FilePath { get; set; }

        public MTPOutFileList()
        {
        }
    }
}
