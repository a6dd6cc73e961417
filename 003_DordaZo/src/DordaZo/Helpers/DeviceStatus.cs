/*
 * Holds one device's id and numeric status. It raises StatusChanged only when set receives a value
 * different from the current one, so repeated identical updates stay silent.
 */
using System;

namespace DordaZo.Helpers
{
    public class DeviceStatus
    {
        private string DeviceId;
        private int Status;
        public DeviceStatus(string deviceid, int stts)
        {
            DeviceId = deviceid;
            Status = stts;
        }

        public void set(int stts)
        {
            if (Status != stts)
            {
                Status = stts;
                OnStatusChanged(EventArgs.Empty);
            }
        }

        public event EventHandler StatusChanged;

        protected virtual void OnStatusChanged(EventArgs e)
        {
            StatusChanged?.Invoke(this, e);
        }

    }
}
