using DordaZo.Database;
using DordaZo.Models;
using System.Data;

namespace DordaZo
{
    /// <summary>
    /// Shows what a device last reported about itself: the device and battery info stored in its
    /// devices row (LastInfo, LastBatteryInfo). The USB sync form refreshes an open dialog when it
    /// has read new info from the device.
    /// </summary>
    public class DeviceInfoDlg : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label labelDevice;
        private DataGridView gridDeviceInfo;

        private string _deviceId = string.Empty;

        public DeviceInfoDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the stored info of the device; a database failure is thrown to the caller.
        /// </summary>
        public void setDeviceId(string deviceId, bool isOnline)
        {
            _deviceId = deviceId ?? string.Empty;
            labelDevice.Text = $"Device: {_deviceId}   ({(isOnline ? "Online" : "Offline")})";
            LoadInfo();
        }

        /// <summary>
        /// Called after new info for deviceId has been stored; reloads it when this dialog shows
        /// that device.
        /// </summary>
        public void ShowDeviceInfo(string deviceId, string content)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() => ShowDeviceInfo(deviceId, content)));
                return;
            }
            if (!string.Equals(deviceId, _deviceId, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(content))
                return;
            LoadInfo();
        }

        private void LoadInfo()
        {
            DeviceModel device = DBUtility.GetDeviceByDeviceId(_deviceId).Result;

            DataTable table = new DataTable("DeviceInfo");
            table.Columns.Add("Info", typeof(string));
            table.Columns.Add("Value", typeof(string));
            if (device != null)
            {
                // DV_InfoToList holds the device entries followed by the battery entries.
                foreach (SettingsModel info in device.DV_InfoToList)
                {
                    table.Rows.Add(info.SettingKey, info.SettingValue);
                }
            }
            gridDeviceInfo.DataSource = table;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            labelDevice = new Label();
            gridDeviceInfo = new DataGridView();
            ((System.ComponentModel.ISupportInitialize)gridDeviceInfo).BeginInit();
            SuspendLayout();
            // 
            // labelDevice
            // 
            labelDevice.Dock = DockStyle.Top;
            labelDevice.Name = "labelDevice";
            labelDevice.Size = new Size(420, 24);
            labelDevice.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // gridDeviceInfo
            // 
            gridDeviceInfo.AllowUserToAddRows = false;
            gridDeviceInfo.AllowUserToDeleteRows = false;
            gridDeviceInfo.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gridDeviceInfo.Dock = DockStyle.Fill;
            gridDeviceInfo.Name = "gridDeviceInfo";
            gridDeviceInfo.ReadOnly = true;
            gridDeviceInfo.RowHeadersVisible = false;
            // 
            // DeviceInfoDlg
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(420, 460);
            Controls.Add(gridDeviceInfo);
            Controls.Add(labelDevice);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DeviceInfoDlg";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Device Info";
            ((System.ComponentModel.ISupportInitialize)gridDeviceInfo).EndInit();
            ResumeLayout(false);
        }
    }
}
