/*
 * Runs the setting tab and device-selection handlers of the USB sync form. They look up app
 * archives in the database so they can be shown in the form or copied to the connected MTP device.
 * They pull a patch request file from the device inbox and hand it to the patch-copy routine. They
 * also read device or battery info files into the database and any open info dialog, and they
 * refresh the device details after a selection changes. Each handler first re-invokes itself on
 * the UI thread and then works through the shared Program.mtpMainViewModel and
 * Program.SelectedDevice, so a device must be selected before any file operation does anything.
 * Temporary copies go to the shared download path and are named by device GUID plus the device
 * file name.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using DordaZo.Properties;
using MediaDevices;
using Microsoft.Win32;
using MTPControl.ViewModel;
using DordaZo.Services;
using DordaZo.Helpers;
using System.ComponentModel;
using System.Runtime.InteropServices;
using InStockgRPCServiceCore.Protos;
using WebSocketSharp;
using DordaZo.Models;
using DordaZo.Database;

namespace DordaZo
{
    public partial class USBDataSyncForm : Form
    {
        #region Setting Tab methods
        private async void comboBoxApps_SelectedIndexChanged(object sender, EventArgs e)
        {
            // When raised off the UI thread, the handler calls itself again through Invoke and
            // returns, so the text boxes are only touched on the UI thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => comboBoxApps_SelectedIndexChanged(sender, e)));
                return;
            }

            // The archive list is fetched again on every selection change rather than cached.
            List<AppArchive> apks = await DBUtility.GetApkSettings();
            bool isFound = false;
            if (apks != null && apks.Count > 0)
            {
                var selectedApp = comboBoxApps.SelectedValue;
                if (selectedApp != null)
                {
                    // The match is a substring test, so a selected value "Scan" would also match
                    // an archive named "ScanPro". The first match in the order returned by
                    // GetApkSettings wins.
                    var points = apks.Where(x => x.AppName.Contains((string)selectedApp));
                    var point = points.FirstOrDefault();
                    if (point != null)
                    {
                        isFound = true;
                        textBoxCUAppName.Text = point.AppName;
                        textBoxCUVersion.Text = point.VersionName;
                        // Integer division truncates: 5,500,000 bytes / 1,048,576 gives 5, shown
                        // as "5MB", and anything under 1 MB shows "0MB".
                        textBoxCUFileSize.Text = $"{point.FileSize / (1024 * 1024)}MB";
                        textBoxCUFileDate.Text = point.FormatedBuildDateTime;
                    }
                }
            }

            // The fields are cleared when there are no archives, no selection or no match, so
            // values from an earlier selection do not stay on screen.
            if (!isFound)
            {
                textBoxCUAppName.Text = string.Empty;
                textBoxCUVersion.Text = string.Empty;
                textBoxCUFileSize.Text = string.Empty;
                textBoxCUFileDate.Text = string.Empty;
            }
        }

        private async void button1_Click(object sender, EventArgs e)
        {
            string tempFileName = string.Empty;
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => button1_Click(sender, e)));
                return;
            }

            // The GUID is read before the device check and only prefixes the temporary copy's file
            // name.
            string deviceid = Program.mtpMainViewModel.Info.ExtraDeviceInfo.GuId;
            if (Program.mtpMainViewModel.SelectedDevice != null)
            {
                // If several files match the request name, only the first one is used.
                List<FilesViewModel.Info> fileInfos = Program.mtpMainViewModel.GetFileList(Constants.MTPSharedInboxLocation, "patchinfo.req");
                if(fileInfos != null && fileInfos.Count > 0)
                {
                    // For example, GUID "ABC" gives "<download path>\ABC_patchinfo.req", so
                    // requests from different devices do not overwrite each other.
                    tempFileName = $"{Constants.MTPSharedDownloadPath}\\{deviceid}_{fileInfos[0].Name}";
                    if (await this.CopyFromDevice(fileInfos[0].FullName, tempFileName, true))
                    {
                        string content = string.Empty;
                        using (FileStream fileStream = new FileStream(tempFileName, FileMode.Open, FileAccess.Read))
                        using (StreamReader reader = new StreamReader(fileStream))
                        {
                            content = reader.ReadToEnd();
                            fileStream.Close();
                        }
                        
                        // An empty request file is only logged, and no message box is shown to the
                        // user.
                        if(content.IsNullOrEmpty())
                        {
                            Utility.Log("Request file not found!");
                            return;
                        }

                        // The parse is asynchronous, but .Result waits for it on the UI thread.
                        PatchInfoRequest? patchInfoRequest = Utility.XMLToObjPatchReq(content).Result;
                        if(patchInfoRequest == null)
                        {
                            MessageBox.Show("Request file is not valid!", "Invalid Request", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        // The lock file name is passed along with the parsed request to the
                        // routine that copies the patch to the device.
                        await this.TryCopyPatchToDevice(patchInfoRequest, "patchfile.lck");
                    }
                    else
                        MessageBox.Show("Request file [patchinfo.req] was not found on the device!", "File Not Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                    MessageBox.Show("Request file [patchinfo.req] was not found on the device!", "File Not Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                
            }
        }

        private async void btnCopyUpdateApp_Click(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => btnCopyUpdateApp_Click(sender, e)));
                return;
            }

            var selectedApp = comboBoxApps.SelectedValue;
            List<AppArchive> apks = await DBUtility.GetApkSettings();
            if (Program.mtpMainViewModel.SelectedDevice != null)
            {
                // The "select the App" message appears only when the archive list is null or
                // empty. A null selection or a selection with no match ends the handler silently.
                if (apks != null && apks.Count > 0)
                {
                    if(selectedApp != null)
                    {
                        var points = apks.Where(x => x.AppName.Contains((string)selectedApp));
                        var point = points.FirstOrDefault();
                        if (point != null)
                        {
                            // Nothing is copied unless the user confirms with Yes.
                            if (MessageBox.Show($"Do you want to copy [{point.AppName}] to the device?", "Copy App", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            {
                                await this.CopyAppToDevice(point);
                            }
                        }
                    }
                }
                else
                    MessageBox.Show("Please select the App first!", "App Not Selected", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
                MessageBox.Show("Please select the device first!", "Device Not Selected", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        #endregion Setting Tab methods

        #region Private methods
        /// <summary>
        /// Because this is async void, callers cannot await it. Every exception is swallowed by the
        /// outer catch, so a failed read leaves no trace beyond the log lines already written.
        /// </summary>
        private async void ReadDeviceInfo(string deviceid, string fileName)
        {
            // A null name becomes empty so that it is caught by the "not found" check below. The
            // normalized name is also what the Invoke re-entry passes on.
            string filename = fileName ?? string.Empty;
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() => ReadDeviceInfo(deviceid, filename)));
                    return;
                }

                // The GUID names the temporary file, while the deviceid parameter is the key for
                // the database update.
                string deviceGuid = Program.mtpMainViewModel.Info.ExtraDeviceInfo.GuId;
                if (filename == string.Empty)
                {
                    SyncLogger($"Device {Program.mtpMainViewModel.Info.Description} info [{filename}] not found!");
                    return;
                }

                List<FilesViewModel.Info> fileInfos = Program.mtpMainViewModel.GetFileList(Constants.MTPSharedInboxLocation, filename);
                if (fileInfos != null && fileInfos.Count > 0)
                {
                    SyncLogger($"Device {Program.mtpMainViewModel.Info.Description} is connected, reading Device info [{filename}]");
                    string tempFileName = $"{Constants.MTPSharedDownloadPath}\\{deviceGuid}_{fileInfos[0].Name}";
                    bool isCopied = false;
                    // Every matching file is copied to the same temporary path, so later copies
                    // overwrite earlier ones and isCopied reflects only the last copy.
                    foreach (FilesViewModel.Info fileInfo in fileInfos)
                    {
                        isCopied = await this.CopyFromDevice(fileInfo.FullName, tempFileName, true);
                    }

                    if (isCopied)
                    {
                        string content = string.Empty;
                        using (FileStream fileStream = new FileStream(tempFileName, FileMode.Open, FileAccess.Read))
                        using (StreamReader reader = new StreamReader(fileStream))
                        {
                            content = reader.ReadToEnd();
                            fileStream.Close();
                        }

                        if (content != string.Empty)
                        {
                            // Only these two file names are stored and displayed. For any other
                            // name the content is read and then dropped.
                            switch (filename)
                            {
                                case "deviceinfo.info":
                                    DBUtility.UpdateDeviceInfo(deviceid, "DeviceInfo", content);
                                    // Only the first open DeviceInfoDlg, if there is one, is
                                    // refreshed. When no dialog is open, the data is only saved.
                                    Application.OpenForms.OfType<DeviceInfoDlg>().FirstOrDefault()?.ShowDeviceInfo(deviceid, content);
                                    break;
                                case "batteryinfo.info":
                                    DBUtility.UpdateDeviceInfo(deviceid, "BatteryInfo", content);
                                    Application.OpenForms.OfType<DeviceInfoDlg>().FirstOrDefault()?.ShowDeviceInfo(deviceid, content);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// When a device and its extra info are present, the method waits two seconds and then sets
        /// the icon from IsValidAppInstalled. Otherwise, or on any exception, the icon is set to
        /// not valid.
        /// </summary>
        private async void UpdateDeviceValidIcon()
        {
            try
            {
                if (Program.SelectedDevice != null && Program.mtpMainViewModel != null &&
                    Program.mtpMainViewModel.Info != null && Program.mtpMainViewModel.Info.ExtraDeviceInfo != null)
                    await Task.Delay(2000).ContinueWith((antecedente) => setDeviceValidIcon(Program.mtpMainViewModel.Info.ExtraDeviceInfo.IsValidAppInstalled));
                else
                    setDeviceValidIcon(false);
            }
            catch (Exception)
            {
                setDeviceValidIcon(false);
            }
        }

        #region Event Methods
        private async void comboBoxDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() => comboBoxDevices_SelectedIndexChanged(sender, e)));
                    return;
                }

                // The sender is cast to a ListBox whose items are MediaDevice objects. A null item
                // means the selection was cleared.
                var selectedDevice = (MediaDevice)((ListBox)sender).SelectedItem;
                if (selectedDevice != null)
                {
                    SyncLogger("Device selection changed");
                    // The handler waits one second before acting on the new selection.
                    await Task.Delay(1000);

                    // SelectDevice is only called when the device actually changed, and its return
                    // value becomes the shared Program.SelectedDevice.
                    if (Program.mtpMainViewModel.SelectedDevice != selectedDevice)
                        Program.SelectedDevice = Program.mtpMainViewModel.SelectDevice(selectedDevice);
                    // The first continuation lists the root of internal shared storage and then
                    // the shared download subfolder. The second one loads the inbox list and fills
                    // the device detail boxes. Both check again that a device is still selected,
                    // because the selection may have been cleared in the meantime.
                    _ = Task.Run(() => { _ = Task.Delay(2000); })
                                .ContinueWith((antecedente) =>
                                {
                                    if (Program.mtpMainViewModel.SelectedDevice != null)
                                    {
                                        // The drive is picked by its volume label, so if no drive
                                        // has this exact label, null is passed as the item.
                                        Program.mtpMainViewModel.GetFileList(item: Program.mtpMainViewModel.SelectedDevice.GetDrives().FirstOrDefault(x=> x.VolumeLabel == "Internal shared storage"), path: "");
                                        Thread.Sleep(100);
                                        Program.mtpMainViewModel.GetFileList(item: Program.mtpMainViewModel.SelectedDevice.GetDrives().FirstOrDefault(x=> x.VolumeLabel == "Internal shared storage"), path: $"download/{Constants.InStockSharedDownloadFolder}");
                                    }
                                })
                                .ContinueWith((antecedente) =>
                                {
                                    _ = Task.Delay(50);

                                    if (Program.mtpMainViewModel.SelectedDevice != null)
                                    {
                                        Program.mtpMainViewModel.GetInboxFileList();
                                        textBoxDeviceGUID.Text = Program.mtpMainViewModel.Info.ExtraDeviceInfo.GuId;
                                        textBoxDeviceSerialNo.Text = Program.mtpMainViewModel.Info.SerialNumber;
                                        textBoxManufacturer.Text = Program.mtpMainViewModel.Info.Manufacturer;
                                        textBoxModel.Text = Program.mtpMainViewModel.Info.Model;
                                    }

                                    _ = Task.Delay(50);
                                });
                }
                else
                {
                    // Set SelectedDevice to null and clean the UI
                    Program.SelectedDevice = null;
                    // Both the program-wide and the view-model selections are cleared so that
                    // later handlers see that no device is selected.
                    Program.mtpMainViewModel.SelectedDevice = null;

                    textBoxDeviceId.Text = string.Empty;
                    textBoxDeviceGUID.Text = string.Empty;
                    textBoxDeviceSerialNo.Text = string.Empty;
                    textBoxManufacturer.Text = string.Empty;
                    textBoxModel.Text = string.Empty;
                }

                try
                {
                    // This repeats the logic of UpdateDeviceValidIcon: wait two seconds, then show
                    // IsValidAppInstalled, or show not valid when any part of the device info is
                    // missing.
                    if (Program.SelectedDevice != null && Program.mtpMainViewModel != null &&
                        Program.mtpMainViewModel.Info != null && Program.mtpMainViewModel.Info.ExtraDeviceInfo != null)
                        await Task.Delay(2000).ContinueWith((antecedente) => setDeviceValidIcon(Program.mtpMainViewModel.Info.ExtraDeviceInfo.IsValidAppInstalled));
                    else
                        setDeviceValidIcon(false);
                }
                catch (Exception)
                {
                    setDeviceValidIcon(false);
                }
            }
            catch (Exception) 
            {
                // Any failure while switching devices resets both selections and marks the device
                // as not valid.
                Program.SelectedDevice = null;
                Program.mtpMainViewModel.SelectedDevice = null;
                setDeviceValidIcon(false);
            }
        }



        #endregion Event Methods
        #endregion Private methods
    }
}
