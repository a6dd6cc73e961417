using MediaDevices;
using System.Collections.Generic;
using System.Linq;

namespace MTPControl.ViewModel
{
    /// <summary>
    /// The storages of the selected device; BasePath is the root path of the first one.
    /// </summary>
    public class DriveViewModel : BaseViewModel
    {
        public DriveViewModel(MediaDevice device)
        {
            Drives = device.GetDrives().ToList();
            BasePath = Drives.FirstOrDefault()?.Name;
        }

        public List<MediaDriveInfo> Drives { get; }
        public string BasePath { get; }
    }
}
