using DordaZo.Helpers;
using MediaDevices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MTPControl.ViewModel
{
    /// <summary>
    /// The connected MTP devices, the one selected and its files.
    /// </summary>
    public class MainViewModel : BaseViewModel
    {
        public MainViewModel()
        {
            Info = new InfoViewModel();
        }

        public List<MediaDevice> Devices { get; private set; } = new List<MediaDevice>();

        /// <summary>Descriptions of the connected devices, comma separated.</summary>
        public string DevicesNames => string.Join(", ", Devices.Select(d => d.Description));

        public InfoViewModel Info { get; }

        private DriveViewModel drive;
        public DriveViewModel Drive
        {
            get { return drive; }
            private set
            {
                drive = value;
                NotifyPropertyChanged("Drive");
            }
        }

        private MediaDevice selectedDevice;
        public MediaDevice SelectedDevice
        {
            get { return selectedDevice; }
            set
            {
                if (selectedDevice != value)
                {
                    selectedDevice = value;
                    if (value == null)
                    {
                        Drive = null;
                        Info.Update(null);
                    }
                    NotifyPropertyChanged("SelectedDevice");
                }
            }
        }

        /// <summary>
        /// Reads the connected devices again. Devices still connected keep their object, so a selection stays valid;
        /// a selected device that is gone is deselected.
        /// </summary>
        public void UsbChanged()
        {
            List<MediaDevice> found = MediaDevice.GetDevices().ToList();
            Devices = found.Select(d => Devices.FirstOrDefault(old => old.DeviceId == d.DeviceId) ?? d).ToList();
            if (SelectedDevice != null && !Devices.Contains(SelectedDevice))
            {
                SelectedDevice = null;
            }
            NotifyPropertyChanged("Devices");
        }

        /// <summary>
        /// Connects to the device and makes it the selected one, with its properties and drives; the device before it
        /// is disconnected. Returns the device, or null when it cannot be connected.
        /// </summary>
        public MediaDevice SelectDevice(MediaDevice device)
        {
            if (SelectedDevice != null && SelectedDevice != device && SelectedDevice.IsConnected)
            {
                SelectedDevice.Disconnect();
            }
            if (device == null)
            {
                SelectedDevice = null;
                return null;
            }
            if (!device.IsConnected)
            {
                device.Connect();
            }
            if (!device.IsConnected)
            {
                SelectedDevice = null;
                return null;
            }
            SelectedDevice = device;
            Info.Update(device);
            Drive = new DriveViewModel(device);
            return device;
        }

        /// <summary>
        /// Files in a device folder that match the pattern; empty when no device is selected or the folder is missing.
        /// </summary>
        public List<FilesViewModel.Info> GetFileList(string path, string pattern = "*")
        {
            List<FilesViewModel.Info> files = new List<FilesViewModel.Info>();
            MediaDevice device = SelectedDevice;
            if (device == null || !device.IsConnected || !device.DirectoryExists(path))
            {
                return files;
            }
            foreach (string fullName in device.GetFiles(path, pattern))
            {
                files.Add(new FilesViewModel.Info(fullName.Substring(fullName.LastIndexOf('\\') + 1), fullName));
            }
            return files;
        }

        /// <summary>Files of a folder given relative to a drive's root.</summary>
        public List<FilesViewModel.Info> GetFileList(MediaDriveInfo item, string path)
        {
            if (item == null)
            {
                return new List<FilesViewModel.Info>();
            }
            return GetFileList(item.Name + "\\" + path);
        }

        public Task<List<FilesViewModel.Info>> GetFileListAsync(string path, string pattern = "*")
        {
            return Task.Run(() => GetFileList(path, pattern));
        }

        /// <summary>Files the device's app left for the console (its outbox).</summary>
        public List<FilesViewModel.Info> GetInboxFileList()
        {
            return GetFileList(Constants.MTPSharedInboxLocation);
        }

        /// <summary>
        /// Copies a local file to the device. The destination folder is created when createDirectory is set; an
        /// existing destination is replaced only with overwrite. Returns false when nothing was copied.
        /// </summary>
        public bool CopyToDevice(string source, string destination, bool overwrite = false, IProgress<double> progress = null, bool createDirectory = true)
        {
            MediaDevice device = SelectedDevice;
            if (device == null || !File.Exists(source))
            {
                return false;
            }
            try
            {
                int folderEnd = destination.LastIndexOfAny(new[] { '\\', '/' });
                string folder = folderEnd > 0 ? destination.Substring(0, folderEnd) : string.Empty;
                if (createDirectory && !device.DirectoryExists(folder))
                {
                    device.CreateDirectory(folder);
                }
                if (device.FileExists(destination))
                {
                    if (!overwrite)
                    {
                        return false;
                    }
                    device.DeleteFile(destination);
                }
                using (FileStream stream = File.OpenRead(source))
                {
                    device.UploadFile(stream, destination);
                }
                progress?.Report(100);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"CopyToDevice {source} -> {destination}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Copies a device file to a local path; an existing local file is replaced only with overwrite.
        /// </summary>
        public bool CopyFrom(FilesViewModel.Info file, string destination, bool overwrite)
        {
            MediaDevice device = SelectedDevice;
            if (device == null || file == null)
            {
                return false;
            }
            try
            {
                if (File.Exists(destination))
                {
                    if (!overwrite)
                    {
                        return false;
                    }
                    File.Delete(destination);
                }
                using (FileStream stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
                {
                    device.DownloadFile(file.FullName, stream);
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"CopyFrom {file.FullName} -> {destination}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Waits up to ten seconds for a local file to exist and be free to read; null when it never does.
        /// </summary>
        public FileInfo WaitForFile(string path, int timeoutMs = 10000)
        {
            for (int waited = 0; waited <= timeoutMs; waited += 100)
            {
                if (File.Exists(path))
                {
                    try
                    {
                        using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            return new FileInfo(path);
                        }
                    }
                    catch (IOException) { }
                }
                Thread.Sleep(100);
            }
            return null;
        }
    }
}
