/*
 * Holds one device's ids, app name and MTP flag as strings, stamped with its creation time.
 */
using System;


namespace MTPControl.Models
{
    public class MTPOutDeviceModel
    {
        public string GuId { get; set; }

        public string DeviceId { get; set; }
        public string AppName { get; set; }

        public string MTPEnabled { get; set; }

        public string TimeStamp { get; set; }

        public bool IsValidAppInstalled { get; set; } = false;

        public MTPOutDeviceModel()
        {
            // Uses local time as a 14-digit year-to-second string, so string order matches time
            // order.
            this.TimeStamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        }
    }
}
