namespace InStockgRPCFileServiceCore.Models
{
    /// <summary>
    /// One row of DeviceTrans: a transaction file uploaded by a device (FileName/FilePath, the stored copy) and
    /// where it goes (OrigFileName/OrigFilePath); ReSyncEnable 1 marks it to be written again.
    /// </summary>
    public class DeviceTransModel
    {
        public int BatchId { get; set; }
        public string SyncTime { get; set; }
        public string DeviceId { get; set; }
        public string DeviceGUID { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string OrigFileName { get; set; }
        public string OrigFilePath { get; set; }
        public string ReSyncTime { get; set; }
        public int ReSyncCount { get; set; }
        public int ReSyncEnable { get; set; }
        public int SiteId { get; set; }
    }
}
