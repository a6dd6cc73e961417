/*
 * Lets the user edit and save this form's general server settings, load Android app packages into
 * an archive, and build QR codes for network and Wi-Fi setup. Two refresh methods fill the
 * patch-archive and scheduled-task grids from database queries. Both re-run themselves on the UI
 * thread when called from another thread. Path, port and IP values go through SaveSettings into
 * the appSettings section, and MainForm is told the new IP address. The two full-save handlers
 * check the folders before writing anything, and they end by resetting the services and restarting
 * the app. An APK is loaded only after its manifest package name is found in the authorized list;
 * it is then copied into the AppPath folder and recorded through DBUtility.
 */
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Shell;
using QRCoder;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DordaZo
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Reads the RowId of the current row, clears the entry fields and loads that patch's
        /// settings. When raised off the UI thread, it re-runs itself through Invoke, which waits
        /// for that run, and then returns.
        /// </summary>
        private async void dataGridViewPatchFiles_SelectionChanged(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                Console.WriteLine("Unable to call dataGridViewPatchFiles_SelectionChanged******");
                Invoke(new MethodInvoker(delegate { dataGridViewPatchFiles_SelectionChanged(sender, e); }));
                return;
            }
            int rowIndx = 0;
            // DataSource is null before the first refresh binds a table. CurrentRow is null when
            // the grid has no rows, so an empty archive loads nothing.
            if (dataGridViewPatchFiles.DataSource != null && dataGridViewPatchFiles.CurrentRow != null && dataGridViewPatchFiles.CurrentRow.Index != -1)
            {
                rowIndx = dataGridViewPatchFiles.CurrentRow.Index;
                // Depends on the RowId column that gridPatchFile_DataRefresh selects.
                int tid = Convert.ToInt32(dataGridViewPatchFiles.Rows[rowIndx].Cells["RowId"].Value);
                // Clearing comes before the await, so the previous row's values are gone while the
                // new ones load.
                ClearPatchFileEntry();
                await LoadPatchSettings(tid);
            }
        }

        /// <summary>
        /// Rebinds the patch grid to a fresh table of Patch_Archive rows, newest RowId first. Any
        /// failure is logged and the grid keeps its old data.
        /// </summary>
        public async void gridPatchFile_DataRefresh()
        {
            try
            {
                if (this.InvokeRequired)
                {
                    Invoke(new MethodInvoker(delegate { gridPatchFile_DataRefresh(); }));
                    return;
                }
                DataTable patchFilesTable = new DataTable();
                // FileSize is shown in whole megabytes: 1,572,864 bytes / 1024 / 1024 = 1.5, which
                // rounds to 2. The 1.0 factor makes the division fractional, so the value is
                // rounded rather than cut down by integer division.
                patchFilesTable = DordaZo.Database.DBUtility.GetDataTable(ref dataAdapter, "select RowId, FileName, DeviceModel, AndroidVer, Versioncode, VersionName, PatchCreateTime, ArchiveTime, round(((filesize*1.0)/1024)/1024,0) FileSize from Patch_Archive order by RowId desc", "ArchiveTime");
                dataGridViewPatchFiles.DataSource = patchFilesTable;
            }
            catch (Exception e)
            {
                await Utility.LogError(e);
            }
        }

        /// <summary>
        /// Rebinds the scheduled-task grid, newest TaskDateTime first. It adds a text Status column
        /// that is filled from each row's numeric status code.
        /// </summary>
        public async void gridScheduleTask_DataRefresh()
        {
            if (this.InvokeRequired)
            {
                Invoke(new MethodInvoker(delegate { gridScheduleTask_DataRefresh(); }));
                return;
            }
            try
            {
                DataTable gridTable = new DataTable();
                gridTable = DordaZo.Database.DBUtility.GetDataTable(ref dataAdapter, "select TaskId, TaskType, TaskDeviceModel, TaskAndroidVer, TaskDateTime, taskStatus from ScheduleTask order by TaskDateTime desc", "TaskDateTime");
                DataColumn dc = new DataColumn("Status", typeof(string));
                gridTable.Columns.Add(dc);
                foreach (DataRow dr in gridTable.Rows)
                {
                    // The query returns the column as taskStatus. DataTable falls back to a
                    // case-insensitive name lookup, so "TaskStatus" still finds it. A null status
                    // makes Convert.ToInt32 throw, and the catch then logs it and leaves the grid
                    // unchanged.
                    string status = Constants.GetTaskStatusDictVal(Convert.ToInt32(dr["TaskStatus"]));
                    dr["Status"] = status;
                }
                dataGridViewScheduleTask.DataSource = gridTable;
            }
            catch (Exception e)
            {
                await Utility.LogError(e);
            }
        }
        /// <summary>
        /// Returns the selected site id, or 0 when nothing is selected, the value is not an
        /// integer, or it is not positive. For example, "3" gives 3, and "-1" or "abc" gives 0.
        /// </summary>
        public int comboBoxRefFileSite_getSelected()
        {
            int siteId;
            if (comboBoxRefFileSite.SelectedValue != null && int.TryParse(comboBoxRefFileSite.SelectedValue.ToString(), out siteId) && siteId > 0)
            {
                return siteId;
            }
            return 0;
        }
        /// <summary>
        /// Lists the machine's local IP addresses and preselects the saved one. If the saved
        /// address is not in the list, FindStringExact returns -1, which leaves nothing selected.
        /// The save handlers then fall back to the stored address.
        /// </summary>
        private void IPAddress_ComboBox_Refresh()
        {
            var ipSetting = Utility.getSettings("appSettings", "IPAddress");
            try
            {
                IPAddress_ComboBox.DataSource = Utility.GetLocalIPAddresses();
                IPAddress_ComboBox.SelectedIndex = IPAddress_ComboBox.FindStringExact(ipSetting);
            }
            catch (Exception ex)
            {
                ShowOwnedMessageBox(ex.Message, "IP Address Settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Only fills the text box. The path is stored when one of the save buttons is used.
        /// </summary>
        private void downloadFolder_Button_Click(object sender, EventArgs e)
        {
            CommonOpenFileDialog openFileDialog1 = new CommonOpenFileDialog();
            openFileDialog1.InitialDirectory = Utility.getSettings("appSettings", "DownloadPath");
            openFileDialog1.IsFolderPicker = true;
            if (openFileDialog1.ShowDialog() == CommonFileDialogResult.Ok)
            {
                downloadFolder_TextBox.Text = openFileDialog1.FileName;
            }
        }

        private void buttonCloseSettings_Click(object sender, EventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Writes one key of the appSettings section. A failure is shown in a message box and
        /// swallowed, so callers go on as if the value was saved.
        /// </summary>
        private void SaveSettings(string k, string v)
        {
            try
            {
                Utility.setSettings("appSettings", k, v);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }
        private void downloadFolderSave_Button_Click(object sender, EventArgs e)
        {
            // This button saves only a folder that exists at the time of the click. The full-save
            // handlers ask the user instead.
            if (Directory.Exists(downloadFolder_TextBox.Text))
            {
                SaveSettings("DownloadPath", downloadFolder_TextBox.Text);
            }
            else
            {
                MessageBox.Show("Select a valid Download path!");
            }
        }

        private void uploadFolder_Button_Click(object sender, EventArgs e)
        {
            CommonOpenFileDialog openFileDialog1 = new CommonOpenFileDialog();
            openFileDialog1.InitialDirectory = Utility.getSettings("appSettings", "UploadPath");
            openFileDialog1.IsFolderPicker = true;
            if (openFileDialog1.ShowDialog() == CommonFileDialogResult.Ok)
            {
                uploadFolder_TextBox.Text = openFileDialog1.FileName;
            }
        }

        private void uploadFolderSave_Button_Click(object sender, EventArgs e)
        {
            if (Directory.Exists(uploadFolder_TextBox.Text))
            {
                SaveSettings("UploadPath", uploadFolder_TextBox.Text);
            }
            else
            {
                MessageBox.Show("Select a valid path!");
            }
        }

        /// <summary>
        /// Saves both paths, the message port and the IP address. If any of them differs from its
        /// stored value, it resets the services and restarts the app.
        /// </summary>
        private void IPAddressSave_Button_Click(object sender, EventArgs e)
        {
            bool needRestart = false;
            // Each field is compared with its stored value before anything below is saved. Once
            // the values are saved, these comparisons would always match and no restart would be
            // triggered.
            // With no address selected (the saved one is not among the local addresses), the
            // saved address is kept.
            if (IPAddress_ComboBox.SelectedValue != null && IPAddress_ComboBox.SelectedValue.ToString() != Utility.getSettings("appSettings", "IPAddress")) needRestart = true;
            if (portNoMsg_TextBox.Text != Utility.getSettings("appSettings", "MsgPort")) needRestart = true;
            if (downloadFolder_TextBox.Text != Utility.getSettings("appSettings", "DownloadPath")) needRestart = true;
            if (uploadFolder_TextBox.Text != Utility.getSettings("appSettings", "UploadPath")) needRestart = true;
            //Test accessible path.....
            if (Directory.Exists(downloadFolder_TextBox.Text))
            {
                SaveSettings("DownloadPath", downloadFolder_TextBox.Text);
            }
            else
            {
                // Answering No returns before anything is saved.
                if (MessageBox.Show("The selected path for Download is NOT accessible,\nDo you want to use it?", "Accees denied", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    SaveSettings("DownloadPath", downloadFolder_TextBox.Text);
                else return;
            }
            if (Directory.Exists(uploadFolder_TextBox.Text))
            {
                SaveSettings("UploadPath", uploadFolder_TextBox.Text);
            }
            else
            {
                // Answering No here returns after the download path has already been saved. The
                // port and IP address stay unchanged.
                if (MessageBox.Show("The selected path for Upload is NOT accessible,\nDo you want to use it?", "Accees denied", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    SaveSettings("UploadPath", uploadFolder_TextBox.Text);
                else return;
            }

            SaveSettings("MsgPort", portNoMsg_TextBox.Text);

            string ipadress = (string)IPAddress_ComboBox.SelectedValue ?? Utility.getSettings("appSettings", "IPAddress");
            SaveSettings("IPAddress", ipadress);
            // Updates an open MainForm right away. If none is open, only the stored setting
            // changes.
            var mf = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            if (mf != null) mf.setIPAddress(ipadress);
            if (needRestart)
            {
                MessageBox.Show("Server settings have been changed, all services and admin console will restart.");
                // The reset task is started without being awaited. The UI thread then blocks for
                // 2000 ms before restartApp runs.
                Utility.AllServiceResetAsync(false);
                System.Threading.Thread.Sleep(2000);
                MainForm.restartApp(true);
            }
        }
        /// <summary>
        /// Saves only the port and does not trigger the restart check.
        /// </summary>
        private void portNoSave_Button_Click(object sender, EventArgs e)
        {
            SaveSettings("MsgPort", portNoMsg_TextBox.Text);
        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {

        }

        private void groupBox3_Enter(object sender, EventArgs e)
        {

        }

        private void loadAPKbutton_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// FilterIndex 2 preselects "All files", so any file can be picked. AppVerifyAndLoad
        /// rejects anything that is not .apk. Its exceptions, such as a failed copy or manifest
        /// read, are logged here and a generic error is shown.
        /// </summary>
        private async void apkLoad_Button_Click(object sender, EventArgs e)
        {
            try
            {
                using (OpenFileDialog openFileDialog = new OpenFileDialog())
                {
                    openFileDialog.Filter = "apk file (*.apk)|*.apk|All files (*.*)|*.*";
                    openFileDialog.FilterIndex = 2;
                    openFileDialog.RestoreDirectory = true;
                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        FileInfo fileInfo = new FileInfo(openFileDialog.FileName);
                        AppVerifyAndLoad(fileInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
                ShowOwnedMessageBox("Unable to load file,\n please contact VELVATIX", "Error");
            }
        }

        /// <summary>
        /// Checks the file, reads its manifest and asks the user for confirmation. It then copies
        /// the file into the AppPath folder and saves an AppArchive record. The result is false on
        /// rejection or refusal.
        /// </summary>
        private bool AppVerifyAndLoad(FileInfo fileInfo)
        {
            string apkPath = string.Empty;
            string apkFileName = string.Empty;
            string apkVersionCode = string.Empty;
            string apkVersionName = string.Empty;
            string apkPackage = string.Empty;
            string apkLastWriteTime = string.Empty;
            long apkFileSize;
            string fileHashCode = string.Empty;
            string destination = Utility.getSettings("appSettings", "AppPath");
            // The comparison is case-sensitive, so "app.APK" is rejected along with non-APK files.
            if (!fileInfo.Extension.Equals(".apk"))
            {
                ShowOwnedMessageBox("Wrong file selected, Only Apps [.apk] are allowed", "Error");
                return false;
            }
            apkFileName = fileInfo.Name;
            apkPath = fileInfo.FullName;
            apkFileSize = fileInfo.Length;
            // The hash and the last-write time are taken from the source file before any copy. The
            // time format gives a 14-digit string, year first, so these strings sort in time
            // order.
            fileHashCode = Utility.GetFileHash(apkPath);
            apkLastWriteTime = fileInfo.LastWriteTime.ToString("yyyyMMddHHmmss");

            // .Result blocks the UI thread until the manifest is read. A failure arrives as an
            // AggregateException and is caught by the click handler.
            Dictionary<string, string> apkDetails = Utility.GetApkManifest(apkPath).Result;
            foreach (string tag in apkDetails.Keys)
            {
                Console.WriteLine("{0}:{1}", tag, apkDetails[tag]);
                // A key missing from the manifest leaves its field as the empty string it started
                // with.
                if (tag == "packageName") apkPackage = apkDetails[tag];
                if (tag == "versionName") apkVersionName = apkDetails[tag];
                if (tag == "versionCode") apkVersionCode = apkDetails[tag];
            }
            // An authorized entry matches when it is the package name, ignoring case.
            var apkFound = Constants.GetAuthorizedApps().Where(x => x.Equals(apkPackage, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (apkFound != null)
            {
                string appName = Constants.GetAppNameFromPackage(apkPackage);
                if (System.Windows.Forms.MessageBox.Show($"Selected app [{appName}], version is [{apkVersionName}].\nDo you want to load it?", "Yes", MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                {
                    destination = Path.Combine(destination, apkFileName);
                    // File.Copy without overwrite throws if the target exists, so an archived file
                    // with the same name is removed first and replaced. An APK picked from the
                    // archive folder itself is already in place and is neither removed nor copied.
                    if (!string.Equals(Path.GetFullPath(destination), apkPath, StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(destination)) File.Delete(destination);
                        File.Copy(apkPath, destination);
                    }

                    // ArchiveTime uses local time in the same 14-digit format as
                    // PackageCreateTime.
                    DateTime dt = DateTime.Now;
                    AppArchive appSettings = new AppArchive()
                    {
                        AppName = appName,
                        FileName = apkFileName,
                        Platform = "ANDROID",
                        PackageName = apkPackage,
                        VersionCode = apkVersionCode,
                        VersionName = apkVersionName,
                        PackageCreateTime = apkLastWriteTime,
                        ArchiveTime = dt.ToString("yyyyMMddHHmmss"),
                        FileSize = apkFileSize,
                        Hashcode = fileHashCode
                    };
                    // The continuation runs after the database save, off the UI thread. The
                    // refresh method marshals itself through InvokeRequired. A failed save is
                    // reported instead of the success message. The returned flag is true only if
                    // the save task had already finished at the moment it is read, and the click
                    // handler does not use it.
                    return DBUtility.SaveApkSettings(appSettings).ContinueWith(aaa =>
                    {
                        if (aaa.IsFaulted)
                        {
                            ShowOwnedMessageBox("Unable to save the app to the database!", "App Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        gridViewAppStoreFiles_DataRefresh();
                        ShowOwnedMessageBox("New version successfully loaded\n and available from the device", "App Loaded");
                    }).IsCompleted;
                }
                // The user declined, so nothing is copied or saved.
                return false;
            }
            // The package from the manifest is not in the authorized list.
            ShowOwnedMessageBox($"App [{apkPackage}] cannot be added here!", "App Error");
            return false;
        }

        private void groupBox4_Enter(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Each of these four handlers stores its checkbox as 1 or 0 on an in-memory settings
        /// object. Nothing is written to storage here.
        /// </summary>
        private void checkBoxOrders_Enabled_CheckedChanged(object sender, EventArgs e)
        {
            settings_Orders.IsEnabled = checkBoxOrders_Enabled.Checked ? 1 : 0; ;
        }

        private void checkBoxOrders_LoadDefault_CheckedChanged(object sender, EventArgs e)
        {
            settings_Orders.UseDefaults = checkBoxOrders_LoadDefault.Checked ? 1 : 0;
        }

        private void checkBoxImprest_Enabled_CheckedChanged(object sender, EventArgs e)
        {
            settings_Imprest.IsEnabled = checkBoxImprest_Enabled.Checked ? 1 : 0;
        }

        private void checkBoxImprest_LoadDefault_CheckedChanged(object sender, EventArgs e)
        {
            settings_Imprest.UseDefaults = checkBoxImprest_LoadDefault.Checked ? 1 : 0;
        }
        /// <summary>
        /// Encodes the server name, the selected IP and the four port boxes as comma-separated
        /// Key:Value pairs in one QR code. With no IP selected, the IPAddress value is empty.
        /// </summary>
        private void SettingsQCBttn_Click(object sender, EventArgs e)
        {
            string fqdn = Utility.GetFQDN();
            var ip = (string)IPAddress_ComboBox.SelectedValue;
            var msgPort = portNoMsg_TextBox.Text;
            var authPort = portNoSrvr_TextBox.Text;
            var dataPort = portNoData_TextBox.Text;
            var ftPort = portNoFT_TextBox.Text;

            string aData = $"App:InStock,Setting:Network,ServerName:{fqdn},IPAddress:{ip}, MsgPort:{msgPort}, AuthPort:{authPort}, DataPort:{dataPort}, FTPort:{ftPort}";
            var image = GenerateQRCode(aData, 4);
            // A new Bitmap is drawn from the generated one before it is shown.
            pboxSettingsQRCode.Image = new System.Drawing.Bitmap(image);
            // Zoom is enabled only once a network code has been generated.
            buttonZoomNetQRCode.Enabled = true;
        }
        /// <summary>
        /// Error-correction level Q lets about a quarter of the code's data be damaged and still
        /// read. pixel is the side length of each module, so with 4 a 21-module code is 84 px
        /// across, not counting any quiet zone.
        /// </summary>
        private Bitmap GenerateQRCode(string data, int pixel = 4)
        {
            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(data, QRCodeGenerator.ECCLevel.Q);
            QRCode qrCode = new QRCode(qrCodeData);
            var qrCodeAsBitmap = qrCode.GetGraphic(pixel);

            return qrCodeAsBitmap;
        }
        /// <summary>
        /// Encodes the bitmap as PNG and returns the bytes. The stream is disposed after ToArray
        /// copies its contents.
        /// </summary>
        private static byte[] BitmapToBytes(Bitmap img)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                img.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
        /// <summary>
        /// Shows an image file in the network QR box, but only if the file exists and its extension
        /// is listed. The extension is upper-cased first, so ".png" matches and ".jpeg" is ignored.
        /// A Bitmap built from a path keeps that file open while the image is alive.
        /// </summary>
        private void DisplaySettingsQR(string aPath)
        {
            List<String> permittedExtensions = new List<String> { ".JPG", ".JPE", ".BMP", ".GIF", ".PNG" };
            if (aPath != null && File.Exists(aPath))
            {
                FileInfo fi = new FileInfo(aPath);
                if (permittedExtensions.Contains(fi.Extension.ToUpperInvariant()))
                {
                    pboxSettingsQRCode.Image = new Bitmap(aPath);
                }
            }
        }
        private void WIFISecurity_ComboBox_Refresh()
        {
            // A fixed list of security types, with WPA preselected.
            List<String> wsecList = new List<String> { "WPA", "WPA2", "WPA/WPA2", "WEP" };
            try
            {
                WIFISecurity_ComboBox.DataSource = wsecList;
                WIFISecurity_ComboBox.SelectedIndex = WIFISecurity_ComboBox.FindStringExact("WPA");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        private void buttonGenWIFIQRCode_Click(object sender, EventArgs e)
        {
            // Reads the Wi-Fi string that buttonWifiSave_Click stored, already AES-encrypted. A
            // length of 0 means none has been saved.
            var wifiFmt = Program.ApplicationControl.Wifi_Settings;
            if (wifiFmt.Length == 0)
            {
                MessageBox.Show("Wi-fi setting is empty or Not saved!");
                return;
            }
            // The QR code carries the encrypted text behind an "Encrypted:" prefix, not the plain
            // settings.
            string aData = "Encrypted:" + wifiFmt;
            var image = GenerateQRCode(aData, 4);
            pboxWifiQRCode.Image = new Bitmap(image);
        }
        /// <summary>
        /// Saves the paths, the network-access credentials, the port and the IP address. It then
        /// awaits a full service reset and restarts the app. Each check that returns early leaves
        /// the settings saved before it in place.
        /// </summary>
        private async void buttonSaveAllSettings_Click(object sender, EventArgs e)
        {
            Utility.Log("Save all settings button clicked.");
            try
            {
                // Both paths are converted to UNC form before they are tested and saved. The
                // converted text is written back into the boxes.
                downloadFolder_TextBox.Text = Utility.GetUNCPath(downloadFolder_TextBox.Text);
                uploadFolder_TextBox.Text = Utility.GetUNCPath(uploadFolder_TextBox.Text);

                //Test accessible path.....
                if (Directory.Exists(downloadFolder_TextBox.Text))
                {
                    SaveSettings("DownloadPath", downloadFolder_TextBox.Text);
                }
                else
                {
                    // Answering No returns before anything is saved. Answering No for the upload
                    // path returns after the download path has been saved.
                    if (MessageBox.Show("The selected path for Download is NOT accessible,\nDo you want to use it?", "Access denied", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        SaveSettings("DownloadPath", downloadFolder_TextBox.Text);
                    else return;
                }
                if (Directory.Exists(uploadFolder_TextBox.Text))
                {
                    SaveSettings("UploadPath", uploadFolder_TextBox.Text);
                }
                else
                {
                    if (MessageBox.Show("The selected path for Upload is NOT accessible,\nDo you want to use it?", "Accees denied", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        SaveSettings("UploadPath", uploadFolder_TextBox.Text);
                    else return;
                }

                // If either path uses credentials, the domain, user and password must all be
                // filled in. Otherwise nothing further is saved.
                if ((checkBoxNetworkDownloadCredentials.Checked || checkBoxNetworkUploadCredentials.Checked))
                {
                    if (textBoxNetCredDomain.Text == null || textBoxNetCredDomain.Text.Length == 0 || textBoxNetCredUser.Text == null || textBoxNetCredUser.Text.Length == 0
                        || textBoxNetCredPass.Text == null || textBoxNetCredPass.Text.Length == 0)
                    {
                        Utility.Log("Invalid UNC Access Credentials!");
                        ShowOwnedMessageBox("All fields required for UNC Access Settings!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                // Turning the service off needs a second confirmation. Declining returns before
                // the credentials are saved.
                if (checkBoxDisableService.Checked)
                {
                    if (MessageBox.Show("Disabling Service option should only be chosen when Upload/Download paths having access problems." +
                        "\nBackground service will no longer handle Reference and Transaction data." +
                        "\nAdmin Console application must always be running to handle reference and transaction data." +
                        "\nDo you want to disable service?",
                        "Service Disabled", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                }

                // The credential object is serialized to XML, and its InnerXml is stored. .Result
                // blocks the UI thread until serialization finishes.
                DordaZo.Database.DBUtility.SaveNetCredSettings(Utility.ObjToXML(new SettingsNetCredentials()
                {
                    IsActiveDownload = checkBoxNetworkDownloadCredentials.Checked ? 1 : 0,
                    IsActiveUpload = checkBoxNetworkUploadCredentials.Checked ? 1 : 0,
                    IsDHServiceDisabled = checkBoxDisableService.Checked ? 1 : 0,
                    DomainName = textBoxNetCredDomain.Text == null ? "" : textBoxNetCredDomain.Text,
                    Username = textBoxNetCredUser.Text,
                    Password = textBoxNetCredPass.Text
                }).Result.InnerXml);

                SaveSettings("MsgPort", portNoMsg_TextBox.Text);
                string ipadress = (string)IPAddress_ComboBox.SelectedValue ?? Utility.getSettings("appSettings", "IPAddress");
                SaveSettings("IPAddress", ipadress);
                var mf = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                if (mf != null) mf.setIPAddress(ipadress);
                // Runs after the credentials are saved, so QueueTransFileWriter reloads the values
                // just written.
                DordaZo.Helpers.QueueTransFileWriter.loadCredSettings(false);
                MessageBox.Show("Settings have been saved,\nplease restart all services and admin console!");
                Utility.Log("Server Settings has been saved.");
                // Unlike IPAddressSave_Button_Click, this reset is awaited before the restart.
                await Utility.AllServiceResetAsync(true);
                MainForm.restartApp(true);
            }
            catch (Exception ex)
            {
                // Every exception in the block leads to this same database-locked message.
                MessageBox.Show("Unable to save settings this time, database is locked.\nIf reference data is being loaded then please let it finish and try again.");
            }
        }

        private void buttonWifiSave_Click(object sender, EventArgs e)
        {
            try
            {
                Utility.Log("Wifi Settings save button clicked.");
                // Both SSID and password are required. The security type comes from the combo box.
                if (textBoxSSID.Text.Length != 0 && textBoxPassword.Text.Length != 0)
                {
                    // Built in the same comma-separated Key:Value form as the network QR data. It
                    // is AES-encrypted before being stored, and buttonGenWIFIQRCode_Click later
                    // reads it back in encrypted form.
                    var wifiSettings = $"App:InStock,Setting:WiFi,SSID:{textBoxSSID.Text},Password:{textBoxPassword.Text},Security:{WIFISecurity_ComboBox.SelectedItem}";
                    var encryptedSettings = Utility.EncryptStringAES(wifiSettings);
                    DBUtility.SaveAppControlWifiSetting(encryptedSettings);
                    MessageBox.Show("Wifi settings saved!");
                    Utility.Log("Wifi Settings has been saved.");

                }
                else
                {
                    MessageBox.Show("Please fill all the fields!");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to save settings this time, database is locked.\nIf reference data is being loaded then please let it finish and try again.");
            }
        }
    }
}
