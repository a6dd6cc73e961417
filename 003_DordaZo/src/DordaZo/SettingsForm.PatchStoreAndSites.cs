/*
 * Manages the patch store, app store, schedule task, site and reference file parts of the settings
 * form. It clears entry fields, saves schedule tasks and patch version lists through DBUtility,
 * deletes patch and app rows from grid button columns, and refreshes the grids. The cloud update
 * flow runs in a fixed order. A check stores the found archive in Program.appArchiveDownloadable,
 * and setLastFileInfo shows it. The download button then queues that archive on fdh and binds its
 * temp path, and the completion handler loads the file if it is an authorized app. Download
 * progress passes through ReportProgress into the Progress property, which raises PropertyChanged.
 */
using ICSharpCode.SharpZipLib.Zip;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.Properties;
using DordaZo.Services;
using DordaZo.Services.Interfaces;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebSocketSharp;

namespace DordaZo
{
    public partial class SettingsForm : Form
    {
        private void buttonPatchFileAdd_Click(object sender, EventArgs e)
        {
            this.ClearPatchFileEntry();
        }

        /// <summary>
        /// Puts the patch entry area into its blank new-entry state. The load button and both
        /// pickers are enabled, while the Android version list and the update button are disabled
        /// until a patch is loaded.
        /// </summary>
        private void ClearPatchFileEntry()
        {
            this.textBoxRowId.Text = null;
            this.textBoxPatchFileName.Text = null;
            this.textBoxPatchVersion.Text = null;
            // FindStringExact(null) gives -1, so no device model stays selected.
            this.comboBoxDeviceModel.SelectedIndex = this.comboBoxDeviceModel.FindStringExact(null);
            // Clearing the Android version before the loop below matters: with no selected
            // version, checkedListBoxAndroidVersions_ItemCheck returns early, so it does not force
            // the patch's own version back to checked.
            this.comboBoxAndroidVer.SelectedItem = null;
            this.textBoxPatchArchiveDate.Text = null;
            this.textBoxPatchHashCode.Text = null;
            this.buttonPatchFileLoad.Enabled = true;
            this.comboBoxDeviceModel.Enabled = true;
            this.comboBoxAndroidVer.Enabled = true;
            this.textBoxManufacturer.Text = null;
            this.textBoxBuildName.Text = null;
            for (int index = 0; index < this.checkedListBoxAndroidVersions.Items.Count; index++)
                this.checkedListBoxAndroidVersions.SetItemChecked(index, false);
            this.checkedListBoxAndroidVersions.Enabled = false;
            this.buttonUpdatePatchSettings.Enabled = false;
        }

        /// <summary>
        /// New sites start out enabled and watched.
        /// </summary>
        private void ClearSiteEntry()
        {
            this.textBox_SiteId.Text = null;
            this.textBox_SiteName.Text = null;
            this.textBox_SiteShortName.Text = null;
            this.textBox_SiteDownloadPath.Text = null;
            this.textBox_SiteUploadPath.Text = null;
            this.checkBox_SiteIsEnabled.Checked = true;
            this.checkBox_SiteWatchPath.Checked = true;
        }

        /// <summary>
        /// The three combo boxes are checked in order, and only the first empty one is reported.
        /// Otherwise a ScheduleTask is built from the form, saved, and the grid is refreshed.
        /// </summary>
        private async void buttonTaskSave_Click(object sender, EventArgs e)
        {
            SettingsForm settingsForm = this;
            if (settingsForm.comboBoxTaskDeviceModel.SelectedItem == null)
            {
                MessageBox.Show("Please select Device Model before proceeding!");
            }
            else if (settingsForm.comboBoxTaskAndroidVer.SelectedItem == null)
            {
                MessageBox.Show("Please select Android Version before proceeding!");
            }
            else if (settingsForm.comboBoxTaskType.SelectedItem == null)
            {
                MessageBox.Show("Please select Task Type before proceeding!");
            }
            else
            {
                // An empty id marks a new task. The new GUID is written back to the text box, so
                // saving again passes the same id instead of a fresh one.
                if (settingsForm.textBoxTaskId.Text == null || settingsForm.textBoxTaskId.Text.Length == 0)
                    settingsForm.textBoxTaskId.Text = Guid.NewGuid().ToString();
                ScheduleTask task = new ScheduleTask()
                {
                    TaskId = settingsForm.textBoxTaskId.Text,
                    TaskDeviceModel = settingsForm.comboBoxTaskDeviceModel.Text,
                    TaskAndroidVer = settingsForm.comboBoxTaskAndroidVer.Text,
                    TaskType = settingsForm.comboBoxTaskType.Text
                };
                DateTime dateTime1 = new DateTime();
                DateTime date1 = settingsForm.dateTimePickerTaskScheduleDate.Value;
                date1 = date1.Date;
                // The schedule date is combined with the time of day from the time picker. For
                // example, a time of 2:07:09 PM ends in 140709 in the stored yyyyMMddHHmmss
                // value.
                DateTime exact1 = date1.Date + settingsForm.dateTimePickerTaskScheduleTime.Value.TimeOfDay;
                task.TaskDateTime = exact1.ToString("yyyyMMddHHmmss");
                task.TaskRemarks = settingsForm.textBoxTaskRemarks.Text;
                // The status combo's display text is turned into its stored key through Constants.
                task.TaskStatus = Constants.GetTaskStatusDictKey(settingsForm.comboBoxTaskStatus.SelectedItem.ToString());
                // The checkbox is stored as an integer flag, 1 when checked and 0 otherwise.
                task.IsRestrictTimeApplied = settingsForm.checkBoxTaskTimeRestrict.Checked ? 1 : 0;
                DateTime date2 = date1.Date;
                // Only the time of day is taken from the restriction pickers, and it is joined to
                // the schedule date. Both bounds are always stored, even when the restriction is
                // off. For example, 22:00 and 06:00 on the same schedule day give a begin value
                // ending in 220000 and an end value ending in 060000.
                dateTime1 = date2 + settingsForm.dateTimePickerTaskTimeRestBegin.Value.TimeOfDay;
                task.TaskRestrictTimeBegin = dateTime1.ToString("yyyyMMddHHmmss");
                DateTime date3 = date1.Date;
                dateTime1 = date3 + settingsForm.dateTimePickerTaskTimeRestEnd.Value.TimeOfDay;
                task.TaskRestrictTimeEnd = dateTime1.ToString("yyyyMMddHHmmss");
                // The save is awaited before the message and the refresh, so the grid reloads
                // after the row is written.
                await DBUtility.SaveScheduleTask(task);
                settingsForm.ShowOwnedMessageBox("Schedule Task has been created successfully.\nRemember Status must be active, so devices can sync the task.", "Schedule Task");
                settingsForm.gridScheduleTask_DataRefresh();
            }
        }

        /// <summary>
        /// Resets the task entry to the "ALL" device model and Android version, with the current
        /// date and time.
        /// </summary>
        private void ClearScheduleTaskEntry()
        {
            this.textBoxTaskId.Text = null;
            this.comboBoxTaskDeviceModel.SelectedItem = "ALL";
            this.comboBoxTaskAndroidVer.SelectedItem = "ALL";
            this.comboBoxTaskType.SelectedItem = null;
            this.dateTimePickerTaskScheduleDate.Value = DateTime.Now;
            this.dateTimePickerTaskScheduleTime.Value = DateTime.Now;
            this.textBoxTaskRemarks.Text = null;
            this.comboBoxTaskStatus.SelectedItem = 0;
        }

        /// <summary>
        /// Resets the schedule task entry fields.
        /// </summary>
        private void button1_Click(object sender, EventArgs e) => this.ClearScheduleTaskEntry();

        /// <summary>
        /// The restriction pickers can be edited only while the checkbox is ticked. Their values
        /// are still saved when it is unticked, with IsRestrictTimeApplied set to 0.
        /// </summary>
        private void checkBoxTaskTimeRestrict_CheckedChanged(object sender, EventArgs e)
        {
            if (this.checkBoxTaskTimeRestrict.Checked)
            {
                this.dateTimePickerTaskTimeRestBegin.Enabled = true;
                this.dateTimePickerTaskTimeRestEnd.Enabled = true;
            }
            else
            {
                this.dateTimePickerTaskTimeRestBegin.Enabled = false;
                this.dateTimePickerTaskTimeRestEnd.Enabled = false;
            }
        }

        private async void buttonRefSave_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Builds a network settings QR code from the FQDN, the selected IP address and four port
        /// text boxes, and draws the FQDN and IP under the code. It saves the image as a PNG in the
        /// temp folder and shows it in NetQRCodeForm.
        /// </summary>
        private void buttonZoomNetQRCode_Click(object sender, EventArgs e)
        {
            string fqdn = Utility.GetFQDN();
            // A random name keeps each saved image from overwriting an earlier one. GetFileName
            // keeps only the name part before ".png" is added.
            string fileName = System.IO.Path.GetRandomFileName();
            string safeFileName = System.IO.Path.GetFileName(fileName);
            string qrData = $"App:InStock,Setting:Network,ServerName:{fqdn},IPAddress:{this.IPAddress_ComboBox.SelectedValue}, MsgPort:{this.portNoMsg_TextBox.Text}, AuthPort:{this.portNoSrvr_TextBox.Text}, DataPort:{this.portNoData_TextBox.Text}, FTPort:{this.portNoFT_TextBox.Text}";
            string FilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), safeFileName + ".png");
            Bitmap newImg = GenerateQRCode(qrData, 6);

            var height = newImg.Height;
            var width = newImg.Width;
            // The caption area starts 70 px from the left edge and 25 px above the bottom of the
            // generated image.
            RectangleF RectTextArea = new RectangleF(70f, (float)(height - 25), (float)(height - 25), 50f);
            // The text is drawn on a copy, so the bitmap returned by GenerateQRCode is left
            // unchanged.
            using (Bitmap compressedImg = new Bitmap(newImg))
            {
                Graphics drawingArea = System.Drawing.Graphics.FromImage(compressedImg);
                drawingArea.SmoothingMode = SmoothingMode.HighQuality;
                drawingArea.InterpolationMode = InterpolationMode.High;
                drawingArea.PixelOffsetMode = PixelOffsetMode.HighQuality;
                drawingArea.DrawString($"{fqdn} {this.IPAddress_ComboBox.SelectedValue}", new Font("Tahoma", 12f), (Brush)Brushes.Black, RectTextArea);
                drawingArea.Flush();
                // The PNG is written before the dialog opens, because NetQRCodeForm receives the
                // file path rather than the bitmap.
                compressedImg.Save(FilePath, System.Drawing.Imaging.ImageFormat.Png);
                var imgform = new NetQRCodeForm(FilePath);
                imgform.ShowDialog(this);
            }
        }

        /// <summary>
        /// Acts only on clicks in the DeletePatch column. Cell 0 holds the numeric row id and cell
        /// 1 the file name. After a Yes, the outcome is reported and the grid is reloaded whether
        /// or not the delete worked.
        /// </summary>
        private void dataGridViewPatchFiles_CellContentClick(
          object sender,
          DataGridViewCellEventArgs e)
        {
            if (!(this.dataGridViewPatchFiles.Columns[e.ColumnIndex].Name == "DeletePatch") || !(sender is DataGridView dataGridView))
                return;
            // int.Parse needs the first cell to hold an integer id.
            int int32 = int.Parse(dataGridView.Rows[e.RowIndex].Cells[0].Value.ToString());
            string str = dataGridView.Rows[e.RowIndex].Cells[1].Value.ToString();
            if (MessageBox.Show("Do you want to remove  [" + str + "] from the Store?", "Patch Store", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            // .Result waits for the delete task to finish before the message is chosen.
            if (DBUtility.DeletePatchSetting(int32, str).Result)
                MessageBox.Show("Patch file [" + str + "] has been deleted from the store!");
            else
                MessageBox.Show("Unable to delete file [" + str + "] from the store!");
            this.gridPatchFile_DataRefresh();
        }

        /// <summary>
        /// Works like the patch delete. Cell 1 is only shown to the user, while cell 2 is what
        /// DeleteApkSetting receives together with the id.
        /// </summary>
        private void gridViewAppStoreFiles_CellContentClick(
          object sender,
          DataGridViewCellEventArgs e)
        {
            if (!(this.gridViewAppStoreFiles.Columns[e.ColumnIndex].Name == "DeleteApp") || !(sender is DataGridView dataGridView))
                return;
            int int32 = int.Parse(dataGridView.Rows[e.RowIndex].Cells[0].Value.ToString());
            string str1 = dataGridView.Rows[e.RowIndex].Cells[1].Value.ToString();
            string str2 = dataGridView.Rows[e.RowIndex].Cells[2].Value.ToString();
            if (MessageBox.Show("Do you want to remove  [" + str1 + "] from the Store?", "App Store", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            if (DBUtility.DeleteApkSetting(int32, str2).Result)
                MessageBox.Show("App [" + str1 + "] has been delete from the store!");
            else
                MessageBox.Show("Unable to delete App [" + str1 + "] from the store!");
            this.gridViewAppStoreFiles_DataRefresh();
        }

        /// <summary>
        /// Fills the apps combo from Constants.UpdateableApps, one row per entry, with the key in
        /// AppName and the value in AppDispName. buttonCheckUpdateCloud_Click reads SelectedValue
        /// as a string.
        /// </summary>
        private void comboBoxApps_Refresh()
        {
            List<KeyValuePair<string, string>> list = Constants.UpdateableApps.ToList<KeyValuePair<string, string>>();
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("AppName", typeof(string));
            dataTable.Columns.Add("AppDispName", typeof(string));
            foreach (KeyValuePair<string, string> keyValuePair in list)
                dataTable.Rows.Add(keyValuePair.Key, keyValuePair.Value);
            this.comboBoxApps.DataSource = dataTable;
        }

        private void buttonCheckUpdateCloud_Click(object sender, EventArgs e)
        {
            // A check is only allowed when no handler exists yet or the last download has
            // finished or failed.
            if (this.fdh == null || this.fdh.fileDownloadHandler == null || this.fdh.fileDownloadHandler.Finished || this.fdh.fileDownloadHandler.Cancelled)
            {
                // The selected app's update check is awaited through .Result, so the form waits
                // here until it returns.
                AppArchive result = Utility.CheckAppsUpdate((string)this.comboBoxApps.SelectedValue, false).Result;
                // A non-null FileName means an archive was found. It is stored in the shared
                // Program.appArchiveDownloadable, which the download and completion handlers read.
                if (result.FileName != null)
                {
                    Program.appArchiveDownloadable = result;
                    this.buttonDownloadUpdates.Enabled = true;
                }
                else
                    this.buttonDownloadUpdates.Enabled = false;
                // When nothing is found, the earlier archive stays in
                // Program.appArchiveDownloadable, so setLastFileInfo shows it again and re-enables
                // the download button.
                this.setLastFileInfo();
            }
            else
                MessageBox.Show("Please check updates when download is finished!");
        }

        /// <summary>
        /// Shows the shared archive's details, or blanks them and disables downloading when it has
        /// no file name.
        /// </summary>
        private void setLastFileInfo()
        {
            if (Program.appArchiveDownloadable.FileName != null)
            {
                this.labelMessage.Text = Program.appArchiveDownloadable.FullPath;
                this.textBoxCUAppName.Text = Program.appArchiveDownloadable.AppName;
                this.textBoxCUPlatform.Text = Program.appArchiveDownloadable.Platform;
                this.textBoxCUVersion.Text = Program.appArchiveDownloadable.VersionName;
                this.textBoxCUFileName.Text = Program.appArchiveDownloadable.FileName;
                // Integer division truncates to whole megabytes. For example, 5,767,168 bytes
                // shows "5MB" and 1,000,000 bytes shows "0MB".
                this.textBoxCUFileSize.Text = (Program.appArchiveDownloadable.FileSize / 1024L / 1024L).ToString() + "MB";
                this.textBoxCUFileDate.Text = Program.appArchiveDownloadable.FormatedBuildDateTime.ToString();
                this.textBoxCUHashCode.Text = Program.appArchiveDownloadable.Hashcode;
                this.buttonDownloadUpdates.Enabled = true;
            }
            else
            {
                this.buttonDownloadUpdates.Enabled = false;
                this.labelMessage.Text = string.Empty;
                this.textBoxCUAppName.Text = string.Empty;
                this.textBoxCUPlatform.Text = string.Empty;
                this.textBoxCUVersion.Text = string.Empty;
                this.textBoxCUFileName.Text = string.Empty;
                this.textBoxCUFileSize.Text = string.Empty;
                this.textBoxCUFileDate.Text = string.Empty;
                this.textBoxCUHashCode.Text = string.Empty;
            }
        }

        /// <summary>
        /// Does nothing unless an archive with a full path has been found.
        /// </summary>
        private async void buttonDownloadUpdates_Click(object sender, EventArgs e)
        {
            if (Program.appArchiveDownloadable != null && Program.appArchiveDownloadable.FullPath != null)
            {
                // The Progress<double> is created once on the UI thread and reused. Progress<T>
                // posts each report to the context it was created on, so ReportProgress runs on
                // the UI thread.
                if (UpdatesFileDownloadProgress == null)
                {
                    UpdatesFileDownloadProgress = new Progress<double>(new Action<double>(this.ReportProgress));
                }

                // AddFile returns false while another file is being downloaded. Convert.ToInt32
                // throws OverflowException for sizes over Int32.MaxValue bytes.
                if (this.fdh.AddFile(Program.appArchiveDownloadable.FullPath, Program.appArchiveDownloadable.FileName, Convert.ToInt32(Program.appArchiveDownloadable.FileSize)))
                {
                    ((ICloudFileHandler)this.fdh.fileDownloadHandler).FileSyncComplete += new EventHandler(this.OnFileDownloadComplete);
                    // The old Text binding is removed first, because adding a second binding for
                    // the same property throws.
                    Binding binding = this.textBoxDownloadLocation.DataBindings["Text"];
                    if (binding != null)
                        this.textBoxDownloadLocation.DataBindings.Remove(binding);
                    // The text box shows the current handler's TempFilePath.
                    this.textBoxDownloadLocation.DataBindings.Add("Text", this.fdh.fileDownloadHandler, "TempFilePath", true, DataSourceUpdateMode.OnPropertyChanged);
                    await this.fdh.StartAsync(UpdatesFileDownloadProgress);
                }
                else
                    MessageBox.Show("Unable to start download, a file is already being download.");
            }
        }

        /// <summary>
        /// Runs when the handler signals sync completion, with the handler as sender.
        /// </summary>
        private void OnFileDownloadComplete(object sender, EventArgs e)
        {
            // The event can arrive before the transfer ends, so nothing happens until isFinished
            // or, for a failed download, isCancelled is set.
            FileDownloadCloudHandler downloadCloudHandler = (FileDownloadCloudHandler)sender;
            if (!downloadCloudHandler.isFinished && !downloadCloudHandler.isCancelled)
                return;
            if (!downloadCloudHandler.isCancelled)
            {
                // The local file is found from the handler's target folder and file name.
                FileInfo fileInfo = new FileInfo(Path.Combine(downloadCloudHandler.MFilePath, downloadCloudHandler.MFileName));
                MessageBox.Show("File [" + fileInfo.FullName + "] downloaded successfully !");
                // "invalid" keeps a null package name from matching. An authorized entry must be
                // the package name, ignoring case.
                string apkPackage = Program.appArchiveDownloadable.PackageName != null ? Program.appArchiveDownloadable.PackageName : "invalid";
                // Only packages on the authorized list go to AppVerifyAndLoad. Any other download
                // is left on disk after the success message.
                if (((IEnumerable<string>)Constants.GetAuthorizedApps()).Where<string>((Func<string, bool>)(x => x.Equals(apkPackage, StringComparison.OrdinalIgnoreCase))).FirstOrDefault<string>() != null)
                    this.AppVerifyAndLoad(fileInfo);
            }
            else
            {
                MessageBox.Show("File download failed!");
            }
        }

        /// <summary>
        /// Raises PropertyChanged with the name "Progress" on each set, so bound controls follow
        /// the download.
        /// </summary>
        public double Progress
        {
            get => this._progress;
            set
            {
                this._progress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Progress"));
            }
        }

        /// <summary>
        /// This is the callback of UpdatesFileDownloadProgress. Each reported value is stored and
        /// also written to the console.
        /// </summary>
        internal void ReportProgress(double value)
        {
            this.Progress = value;
            Console.WriteLine("SettingsForm:Progress:" + value.ToString());
        }

        private void buttonTestUNC_Click(object sender, EventArgs e)
        {
            // A download path and a password are required. The user name and domain may be empty.
            if (this.textBox_SiteDownloadPath.Text == null || this.textBox_SiteDownloadPath.Text.Length == 0 || this.textBoxNetCredPass.Text == null || this.textBoxNetCredPass.Text.Length == 0)
            {
                MessageBox.Show("Please provide credentials to test the connection!");
            }
            else
            {
                using (UNCAccessWithCredentials accessWithCredentials = new UNCAccessWithCredentials())
                {
                    // Connects to the share with the given credentials. On failure, LastError is
                    // shown to the user.
                    if (accessWithCredentials.NetUseWithCredentials(this.textBox_SiteDownloadPath.Text, this.textBoxNetCredUser.Text, this.textBoxNetCredDomain.Text, this.textBoxNetCredPass.Text))
                    {
                        // The listing is not kept, it only reads the share to confirm access.
                        Directory.GetDirectories(this.textBox_SiteDownloadPath.Text);
                        this.ShowOwnedMessageBox("Successfully connect to " + this.textBox_SiteDownloadPath.Text, "Success", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        this.Cursor = Cursors.Default;
                    }
                    else
                    {
                        this.Cursor = Cursors.Default;
                        this.ShowOwnedMessageBox("Failed to connect to " + this.textBox_SiteDownloadPath.Text + "\r\nLastError = " + accessWithCredentials.LastError.ToString(), "Failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    accessWithCredentials.Dispose();
                }
                // The cursor is reset to default after either branch.
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Opens the path access test for the download path. The upload button below does the same
        /// for the upload path.
        /// </summary>
        private void buttonDownloadPathTest_Click(object sender, EventArgs e) => new PathAccessTestForm("DownloadPath").ShowDialog((IWin32Window)this);

        private void buttonUploadPathTest_Click(object sender, EventArgs e) => new PathAccessTestForm("UploadPath").ShowDialog((IWin32Window)this);

        /// <summary>
        /// The patch's own Android version is forced checked. Versions above it cannot be checked,
        /// and lower ones toggle freely. With version 11, item 11 stays checked, 12 stays
        /// unchecked, and 9 or 10 can change. Values come from the item being changed, and both
        /// sides must parse as integers.
        /// </summary>
        private void checkedListBoxAndroidVersions_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            CheckedListBox checkedListBox = (CheckedListBox)sender;
            // With no Android version selected, or a null item, the requested check state is kept.
            if (this.comboBoxAndroidVer.SelectedItem == null || checkedListBox.Items[e.Index] == null)
                return;
            if (int.Parse(checkedListBox.Items[e.Index].ToString()) == int.Parse(this.comboBoxAndroidVer.SelectedItem.ToString()))
                e.NewValue = CheckState.Checked;
            else
            {
                if (int.Parse(checkedListBox.Items[e.Index].ToString()) <= int.Parse(this.comboBoxAndroidVer.SelectedItem.ToString()))
                    return;
                e.NewValue = CheckState.Unchecked;
            }
        }

        /// <summary>
        /// Reloads the stored patch by file name and replaces its AndroidVer with the checked
        /// versions joined by commas. For example, checked 9, 10 and 11 become "9,10,11". It then
        /// saves the patch and refreshes the grid.
        /// </summary>
        private void buttonUpdatePatchSettings_Click(object sender, EventArgs e)
        {
            PatchArchive patchArchive = DBUtility.LoadPatchSettings(this.textBoxPatchFileName.Text).Result;
            // If no stored patch matches the file name, nothing is saved.
            if (patchArchive == null)
                return;
            string str = string.Empty;
            for (int index = 0; index < this.checkedListBoxAndroidVersions.CheckedItems.Count; ++index)
            {
                // A comma goes before every item except the first.
                if (!str.IsNullOrEmpty())
                    str += ",";
                str += this.checkedListBoxAndroidVersions.CheckedItems[index].ToString();
            }
            patchArchive.AndroidVer = str;
            DBUtility.SavePatchSettings(patchArchive);
            this.gridPatchFile_DataRefresh();
            this.ShowOwnedMessageBox("Saved!", "Patch Settings", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// A double-click reloads the patch grid from the store.
        /// </summary>
        private void dataGridViewPatchFiles_CellDoubleClick(object sender, DataGridViewCellEventArgs e) => this.gridPatchFile_DataRefresh();

        /// <summary>
        /// Opens a folder picker at the current download path. Cancelling leaves the text
        /// unchanged, and the upload picker below works the same way.
        /// </summary>
        private void button_SiteDownloadPath_Click(object sender, EventArgs e)
        {
            CommonOpenFileDialog commonOpenFileDialog = new CommonOpenFileDialog();
            commonOpenFileDialog.InitialDirectory = this.textBox_SiteDownloadPath.Text;
            commonOpenFileDialog.IsFolderPicker = true;
            if (commonOpenFileDialog.ShowDialog() != CommonFileDialogResult.Ok)
                return;
            this.textBox_SiteDownloadPath.Text = commonOpenFileDialog.FileName;
        }

        private void button_SiteUploadPath_Click(object sender, EventArgs e)
        {
            CommonOpenFileDialog commonOpenFileDialog = new CommonOpenFileDialog();
            commonOpenFileDialog.InitialDirectory = this.textBox_SiteUploadPath.Text;
            commonOpenFileDialog.IsFolderPicker = true;
            if (commonOpenFileDialog.ShowDialog() != CommonFileDialogResult.Ok)
                return;
            this.textBox_SiteUploadPath.Text = commonOpenFileDialog.FileName;
        }

        private async void AddRefFileSetting()
        {
            // The same job as buttonRefFile_Save_Click: every site's reference file entries,
            // those of a new site included, are stored; then the list of the selected site is shown.
            buttonRefFile_Save_Click(null);
            gridRefSettings_DataRefresh();
        }

        private void dataGridView_Site_CellDoubleClick(object sender, DataGridViewCellEventArgs e) => this.dataGridView_Site_DataRefresh();

        /// <summary>
        /// Reloads the site grid, ordered by Id. Errors are logged rather than shown.
        /// </summary>
        public async void dataGridView_Site_DataRefresh()
        {
            try
            {
                if (this.InvokeRequired)
                {
                    // Invoke re-runs this method on the UI thread and waits for it.
                    this.Invoke((Delegate)(System.Windows.Forms.MethodInvoker)(() => this.dataGridView_Site_DataRefresh()));
                }
                else
                {

                    DataTable dt = new DataTable();
                    // GetDataTable receives the form's dataAdapter by ref, and its returned table
                    // replaces the empty one created above.
                    dt = DBUtility.GetDataTable(ref dataAdapter, "select Id, SiteName, ShortName, IsEnabled, DownloadPath, UploadPath, WatchPath, CreateOn, UpdateOn from Site order by Id", "UpdateOn", null);
                    dataGridView_Site.DataSource = dt;
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
        }

        private void button_SiteSettingNew_Click(object sender, EventArgs e) => this.ClearSiteEntry();

        private void comboBoxRefFileSite_SelectedIndexChanged(object sender, EventArgs e) => this.gridRefSettings_DataRefresh();

        private void textBox_SiteShortName_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Typed whitespace is rejected, so short names are entered as single words.
        /// </summary>
        private void textBox_SiteShortName_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (char.IsWhiteSpace(e.KeyChar))
            {
                e.Handled = true; // Suppress whitespace input
            }
        }

        /// <summary>
        /// Shows a message box owned by this form. It does nothing once the form is disposed. From
        /// another thread, BeginInvoke queues the box on the UI thread and returns without waiting
        /// for it.
        /// </summary>
        private void ShowOwnedMessageBox(
          string text,
          string caption,
          MessageBoxButtons buttons = MessageBoxButtons.OK,
          MessageBoxIcon icon = MessageBoxIcon.None)
        {
            if (this.IsDisposed)
                return;
            if (this.InvokeRequired)
                this.BeginInvoke((Delegate)(System.Windows.Forms.MethodInvoker)(() => MessageBox.Show((IWin32Window)this, text, caption, buttons, icon)));
            else
                MessageBox.Show((IWin32Window)this, text, caption, buttons, icon);
        }

        /// <summary>
        /// Disposes the designer's component container before the base form cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }
    }
}
