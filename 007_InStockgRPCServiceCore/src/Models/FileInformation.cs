/*
 * Describes one data file for a site; GetFilesInfoXMLStr serializes a list of these from
 * Utility.GetFileInfoFromDB into DataXML.
 */
namespace InStockgRPCServiceCore.Models
{
    public class FileInformation
    {
        public string FileName { get; set; }
        public string CopyDate { get; set; }
        public int FileSize { get; set; }
        public string HashCode { get; set; }
        public bool FileExists { get; set; }
        public int TotalRecords { get; set; }
        public int DataStatus { get; set; } //1- added/updated,-1 deleted, 0 no change
    }
}
