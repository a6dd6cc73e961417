/*
 * Groups a list file's name, load time and device id with the MTPOutFileList entries it holds; the
 * constructor starts FileList empty so callers can add entries straight away.
 */
using System.Collections.Generic;

namespace MTPControl.Models
{
    public class MTPFileList
    {
        public string ListFileName { get; set; }
        public string LoadTime { get; set; }
        public string DeviceId { get; set; }
        public List<MTPOutFileList> FileList { get; set; }

        public MTPFileList(string filename, string loadtime, string deviceid)
        {
            this.ListFileName = filename;
            this.LoadTime = loadtime;
            this.DeviceId = deviceid;
            this.FileList = new List<MTPOutFileList>();
        }
    }
}
