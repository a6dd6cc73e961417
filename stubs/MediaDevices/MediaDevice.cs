// Stand-in for the MediaDevices package (MTP devices through the Windows Portable Devices API, which Mono lacks).
// A device is a folder under the folder that the environment variable MTP_STUB_DIR names; each subfolder of a
// device folder is one of its storages (drives), e.g. "Internal shared storage". An optional file "device.ini"
// in the device folder holds "Key=Value" lines (Description, Manufacturer, Model, SerialNumber). Device paths are
// MTP style ("\Internal shared storage\Android\..."), '\' or '/' separated. Only the members 003_DordaZo calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MediaDevices
{
    public enum MediaDeviceAccess
    {
        Default = 0
    }

    public enum MediaDeviceShare
    {
        Default = 0
    }

    public class MediaDevice
    {
        public const string RootVariable = "MTP_STUB_DIR";

        private readonly string folder;
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private MediaDevice(string folder)
        {
            this.folder = folder;
            string ini = Path.Combine(folder, "device.ini");
            if (File.Exists(ini))
            {
                foreach (string line in File.ReadAllLines(ini))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                    {
                        properties[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
        }

        /// <summary>Every device folder under MTP_STUB_DIR; none when the variable is unset or the folder is missing.</summary>
        public static IEnumerable<MediaDevice> GetDevices()
        {
            string root = Environment.GetEnvironmentVariable(RootVariable);
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                return Enumerable.Empty<MediaDevice>();
            }
            return Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal).Select(d => new MediaDevice(d)).ToList();
        }

        public string DeviceId => folder;
        public string FriendlyName => Path.GetFileName(folder);
        public string Description => Property("Description") ?? FriendlyName;
        public string Manufacturer => Property("Manufacturer");
        public string Model => Property("Model");
        public string SerialNumber => Property("SerialNumber");
        public bool IsConnected { get; private set; }

        private string Property(string name)
        {
            return properties.TryGetValue(name, out string value) ? value : null;
        }

        /// <summary>Connects when the device folder is still there (a removed device stays disconnected).</summary>
        public void Connect(MediaDeviceAccess access = MediaDeviceAccess.Default, MediaDeviceShare share = MediaDeviceShare.Default, bool enableCache = false)
        {
            IsConnected = Directory.Exists(folder);
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        public MediaDriveInfo[] GetDrives()
        {
            NotConnectedException.ThrowIfNot(this);
            return Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal).Select(d => new MediaDriveInfo(Path.GetFileName(d))).ToArray();
        }

        /// <summary>Maps a device path to its place in the device folder.</summary>
        private string Local(string path)
        {
            NotConnectedException.ThrowIfNot(this);
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            string[] parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? folder : Path.Combine(folder, Path.Combine(parts));
        }

        public bool DirectoryExists(string path) => Directory.Exists(Local(path));

        public bool FileExists(string path) => File.Exists(Local(path));

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(Local(path));
        }

        public void DeleteFile(string path)
        {
            string local = Local(path);
            if (!File.Exists(local))
            {
                throw new FileNotFoundException($"File {path} not found.", path);
            }
            File.Delete(local);
        }

        /// <summary>Like MTP, an existing file is not replaced and the folder must exist.</summary>
        public void UploadFile(Stream source, string path)
        {
            string local = Local(path);
            if (!Directory.Exists(Path.GetDirectoryName(local)))
            {
                throw new DirectoryNotFoundException($"Directory of {path} not found.");
            }
            if (File.Exists(local))
            {
                throw new IOException($"File {path} already exists.");
            }
            using (FileStream target = new FileStream(local, FileMode.CreateNew, FileAccess.Write))
            {
                source.CopyTo(target);
            }
        }

        public void DownloadFile(string path, Stream target)
        {
            string local = Local(path);
            if (!File.Exists(local))
            {
                throw new FileNotFoundException($"File {path} not found.", path);
            }
            using (FileStream source = File.OpenRead(local))
            {
                source.CopyTo(target);
            }
        }

        public MediaFileInfo GetFileInfo(string path)
        {
            string local = Local(path);
            if (!File.Exists(local))
            {
                throw new FileNotFoundException($"File {path} not found.", path);
            }
            return new MediaFileInfo(new FileInfo(local), path);
        }

        /// <summary>Device paths of the files in a folder that match the pattern ('*' and '?' wildcards).</summary>
        public string[] GetFiles(string path, string searchPattern)
        {
            string local = Local(path);
            if (!Directory.Exists(local))
            {
                throw new DirectoryNotFoundException($"Directory {path} not found.");
            }
            string devicePath = path.TrimEnd('\\', '/');
            return Directory.GetFiles(local, searchPattern).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => devicePath + "\\" + Path.GetFileName(f)).ToArray();
        }

        /// <summary>A folder has no vendor extension operations.</summary>
        public IEnumerable<int> VendorOpcodes()
        {
            NotConnectedException.ThrowIfNot(this);
            return Enumerable.Empty<int>();
        }

        public string VendorExtentionDescription()
        {
            NotConnectedException.ThrowIfNot(this);
            return Property("VendorExtension") ?? string.Empty;
        }
    }

    public class MediaDriveInfo
    {
        internal MediaDriveInfo(string label)
        {
            VolumeLabel = label;
            Name = "\\" + label;
        }

        /// <summary>The drive's root path on the device, e.g. "\Internal shared storage".</summary>
        public string Name { get; }
        public string VolumeLabel { get; }
    }

    public class MediaFileInfo
    {
        internal MediaFileInfo(FileInfo file, string path)
        {
            Name = file.Name;
            FullName = path;
            Length = (ulong)file.Length;
        }

        public string Name { get; }
        public string FullName { get; }
        public ulong Length { get; }
    }

    public class NotConnectedException : Exception
    {
        public NotConnectedException(string message) : base(message) { }

        internal static void ThrowIfNot(MediaDevice device)
        {
            if (!device.IsConnected)
            {
                throw new NotConnectedException("Not connected");
            }
        }
    }
}
