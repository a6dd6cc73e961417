using DordaZo.Helpers;
using MediaDevices;
using MTPControl.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MTPControl.Helpers
{
    /// <summary>
    /// File list helpers the sync form calls on the selected device.
    /// </summary>
    public static class MediaDeviceExtensions
    {
        /// <summary>
        /// The files of a device folder as list entries (name and device path); empty when the folder is missing.
        /// </summary>
        public static List<MTPOutFileList> GetFileList(this MediaDevice device, string path)
        {
            if (!device.DirectoryExists(path))
            {
                return new List<MTPOutFileList>();
            }
            return device.GetFiles(path, "*")
                .Select(f => new MTPOutFileList { FileName = f.Substring(f.LastIndexOf('\\') + 1), FilePath = f })
                .ToList();
        }

        /// <summary>
        /// Deletes the numbered copies ("name (1).ext", "name(2).ext") that a repeated copy leaves in the shared
        /// folder the console writes to, where the file itself ("name.ext") is there too.
        /// </summary>
        public static void DuplicateFileDelete(this MediaDevice device)
        {
            List<MTPOutFileList> files = device.GetFileList(Constants.MTPSharedOutboxLocation);
            HashSet<string> names = new HashSet<string>(files.Select(f => f.FileName));
            Regex copy = new Regex(@"^(.*?) ?\(\d+\)(\.[^.]*)?$");
            foreach (MTPOutFileList file in files)
            {
                Match match = copy.Match(file.FileName);
                if (match.Success && names.Contains(match.Groups[1].Value + match.Groups[2].Value))
                {
                    device.DeleteFile(file.FilePath);
                }
            }
        }
    }
}
