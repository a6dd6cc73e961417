/*
 * Loads stored application settings into the settings form's controls, saves them back, and sets
 * up the data grids for patch files, app store files, scheduled tasks, reference files and sites.
 * Each module checkbox holds its setting key in its Tag. Loading and saving both find these
 * checkboxes by a name built from a module name, so SetSettings must assign the Tags before the
 * save handler reads them. The file also writes local time zone details to the console, passes a
 * file chosen in a dialog to AppVerifyAndLoad, and starts a download through fdh whose progress
 * goes to a shared static IProgress.
 */
namespace DordaZo
{
    using Google.Protobuf.WellKnownTypes;
    using DordaZo.Database;
    using DordaZo.Helpers;
    using DordaZo.Models;
    using DordaZo.Services.Interfaces;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using TimeZoneConverter;
    using Application = System.Windows.Forms.Application;
    using Control = System.Windows.Forms.Control;
    using DataName = System.Windows.Forms.DataGridViewColumn;
    using Directory = System.IO.Directory;
    using File = System.IO.File;

    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Fills the controls from the database, maps grid columns to bound properties, subscribes
        /// selection handlers and then refreshes the grids. Because it is async void, callers
        /// cannot await it, and the grid refresh at the end runs only after every awaited settings
        /// lookup has finished.
        /// </summary>
        public async void SetSettings()
        {
            // Controls may only be touched on the thread that created them, so a call from another
            // thread re-enters through Invoke and returns. Invoke waits only until the re-entered
            // call reaches its first await.
            if (this.InvokeRequired)
            {
                Console.WriteLine("Unable to call SetSettings******");
                Invoke(new MethodInvoker(() => { SetSettings(); }));

                return;
            }

            // All settings are cached in AppSettingsList, but the checkbox values below are still
            // read one key at a time through FindAppSettings.
            this.AppSettingsList = await DBUtility.LoadAllAppSettings();

            // Tags hold "Section.Key" setting keys. Both loading and saving read the key from the
            // Tag, so without these assignments Tag is null and Tag.ToString() throws.
            this.checkBoxOrders_Enabled.Tag = "Settings_Application.Module_Orders";
            this.checkBoxOrders_LoadDefault.Tag = "Settings_Orders.LoadDefault";
            this.checkBoxOrders_ZeroAllowed.Tag = "Settings_Orders.ZeroAllowed";

            this.checkBoxImprest_Enabled.Tag = "Settings_Application.Module_Imprest";
            this.checkBoxImprest_LoadDefault.Tag = "Settings_Imprest.LoadDefault";
            this.checkBoxImprest_ZeroAllowed.Tag = "Settings_Imprest.ZeroAllowed";

            this.checkBoxStocktake_Enabled.Tag = "Settings_Application.Module_Stocktake";
            this.checkBoxStocktake_LoadDefault.Tag = "Settings_Stocktake.LoadDefault";
            this.checkBoxStocktake_ZeroAllowed.Tag = "Settings_Stocktake.ZeroAllowed";

            this.checkBoxRequest_Enabled.Tag = "Settings_Application.Module_Request";
            this.checkBoxRequest_LoadDefault.Tag = "Settings_Request.LoadDefault";
            this.checkBoxRequest_ZeroAllowed.Tag = "Settings_Request.ZeroAllowed";

            this.checkBoxReturns_Enabled.Tag = "Settings_Application.Module_Returns";
            this.checkBoxReturns_LoadDefault.Tag = "Settings_Returns.LoadDefault";
            this.checkBoxReturns_ZeroAllowed.Tag = "Settings_Returns.ZeroAllowed";

            this.checkBoxReceipts_Enabled.Tag = "Settings_Application.Module_Receipts";
            this.checkBoxReceipts_LoadDefault.Tag = "Settings_Receipts.LoadDefault";
            this.checkBoxReceipts_ZeroAllowed.Tag = "Settings_Receipts.ZeroAllowed";

            this.checkBoxQRCodeScanning.Tag = "Settings_Server.UploadQRCodeReq";
            this.textBoxSSID.Tag = "Settings_WIFI.SSID";

            // Each name must match the middle of a checkbox name, e.g. "Orders" gives
            // "checkBoxOrders_Enabled". Controls.Find with true also searches nested containers
            // such as tab pages.
            var moduleNames = new string[] { "Imprest", "Orders", "Receipts", "Request", "Returns", "Stocktake" };

            foreach (var moduleName in moduleNames)
            {
                var checkBoxEnabled = this.Controls.Find("checkBox" + moduleName + "_Enabled", true).FirstOrDefault() as CheckBox;
                // Only a stored "1" checks the box; "0" or any other value leaves it unchecked. If
                // no control has the built name, FirstOrDefault yields null and the Tag access
                // throws.
                checkBoxEnabled.Checked = (await DBUtility.FindAppSettings(checkBoxEnabled.Tag.ToString())).SettingValue == "1";

                var checkBoxLoadDefault = this.Controls.Find("checkBox" + moduleName + "_LoadDefault", true).FirstOrDefault() as CheckBox;
                checkBoxLoadDefault.Checked = (await DBUtility.FindAppSettings(checkBoxLoadDefault.Tag.ToString())).SettingValue == "1";

                var checkBoxZeroAllowed = this.Controls.Find("checkBox" + moduleName + "_ZeroAllowed", true).FirstOrDefault() as CheckBox;
                checkBoxZeroAllowed.Checked = (await DBUtility.FindAppSettings(checkBoxZeroAllowed.Tag.ToString())).SettingValue == "1";
            }

            // The QR scanning option is outside the module loop, so it is read on its own with the
            // key from its Tag.
            checkBoxQRCodeScanning.Checked = (await DBUtility.FindAppSettings(checkBoxQRCodeScanning.Tag.ToString())).SettingValue == "1";

            // With auto-generation off, the designer's columns stay and each is bound by index, so
            // this mapping depends on the designer's column order.
            dataGridViewPatchFiles.AutoGenerateColumns = false;
            this.dataGridViewPatchFiles.Columns[0].DataPropertyName = "RowId";
            this.dataGridViewPatchFiles.Columns[1].DataPropertyName = "FileName";
            this.dataGridViewPatchFiles.Columns[2].DataPropertyName = "DeviceModel";
            this.dataGridViewPatchFiles.Columns[3].DataPropertyName = "AndroidVer";
            this.dataGridViewPatchFiles.Columns[4].DataPropertyName = "VersionCode";
            this.dataGridViewPatchFiles.Columns[5].DataPropertyName = "VersionName";
            this.dataGridViewPatchFiles.Columns[6].DataPropertyName = "PatchCreateTime";
            this.dataGridViewPatchFiles.Columns[7].DataPropertyName = "ArchiveTime_Date";
            this.dataGridViewPatchFiles.Columns[8].DataPropertyName = "FileSize";
            this.dataGridViewPatchFiles.Columns[9].DataPropertyName = "DeletePatch";
            this.dataGridViewPatchFiles.Columns[0].MinimumWidth = 150;

            dataGridViewPatchFiles.SelectionChanged += dataGridViewPatchFiles_SelectionChanged;
            dataGridViewPatchFiles.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.Blue;
            dataGridViewPatchFiles.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.White;

            this.gridViewAppStoreFiles.AutoGenerateColumns = false;
            this.gridViewAppStoreFiles.Columns[0].DataPropertyName = "RowId";
            this.gridViewAppStoreFiles.Columns[1].DataPropertyName = "AppName";
            this.gridViewAppStoreFiles.Columns[2].DataPropertyName = "FileName";
            this.gridViewAppStoreFiles.Columns[3].DataPropertyName = "PackageName";
            this.gridViewAppStoreFiles.Columns[4].DataPropertyName = "VersionName";
            this.gridViewAppStoreFiles.Columns[5].DataPropertyName = "ArchiveTime";
            this.gridViewAppStoreFiles.Columns[6].DataPropertyName = "FileSize";
            this.gridViewAppStoreFiles.Columns[7].DataPropertyName = "HashCode";
            this.gridViewAppStoreFiles.Columns[8].DataPropertyName = "DeleteApp";

            dataGridViewScheduleTask.AutoGenerateColumns = false;
            this.dataGridViewScheduleTask.Columns[0].DataPropertyName = "TaskId";
            this.dataGridViewScheduleTask.Columns[1].DataPropertyName = "TaskType";
            this.dataGridViewScheduleTask.Columns[2].DataPropertyName = "TaskDeviceModel";
            this.dataGridViewScheduleTask.Columns[3].DataPropertyName = "TaskAndroidVer";
            this.dataGridViewScheduleTask.Columns[4].DataPropertyName = "TaskDateTime_Date";
            this.dataGridViewScheduleTask.Columns[5].DataPropertyName = "TaskStatus";
            this.dataGridViewScheduleTask.Columns[0].MinimumWidth = 200;
            // The date column at index 4 is forced visible whatever the designer set.
            this.dataGridViewScheduleTask.Columns[4].Visible = true;

            dataGridViewScheduleTask.SelectionChanged += dataGridScheduleTask_SelectionChanged;

            dataGridViewRefFileSettings.AutoGenerateColumns = false;
            this.dataGridViewRefFileSettings.Columns[0].DataPropertyName = "FileName";
            this.dataGridViewRefFileSettings.Columns[1].DataPropertyName = "Optional";

            dataGridViewRefFileSettings.SelectionChanged += dataGridViewRefFileSettings_SelectionChanged;

            this.dataGridView_Site.AutoGenerateColumns = false;
            this.dataGridView_Site.Columns[0].DataPropertyName = "Id";
            this.dataGridView_Site.Columns[1].DataPropertyName = "SiteName";
            this.dataGridView_Site.Columns[2].DataPropertyName = "ShortName";
            this.dataGridView_Site.Columns[3].DataPropertyName = "IsEnabled";
            this.dataGridView_Site.Columns[4].DataPropertyName = "DownloadPath";
            this.dataGridView_Site.Columns[5].DataPropertyName = "UploadPath";
            this.dataGridView_Site.Columns[6].DataPropertyName = "WatchPath";
            this.dataGridView_Site.Columns[7].DataPropertyName = "CreateOn";
            this.dataGridView_Site.Columns[8].DataPropertyName = "UpdateOn";

            dataGridView_Site.SelectionChanged += this.dataGridView_Site_SelectionChanged;

            // The refreshes run after the DataPropertyName mappings so the rows bind to the
            // columns set above; the site grid gets no refresh here.
            this.gridPatchFile_DataRefresh();
            this.gridScheduleTask_DataRefresh();
            this.gridRefSettings_DataRefresh();
            this.gridViewAppStoreFiles_DataRefresh();
        }

        /// <summary>
        /// Writes the local time zone's names and current time to the console; several values
        /// computed here are not used in the output.
        /// </summary>
        private static async Task ShowTimeZoneInfo()
        {
            TimeZoneInfo localZone = TimeZoneInfo.Local;
            var cultures = CultureInfo.GetCultures(CultureTypes.AllCultures).ToList();
            var systemTimeZones = TimeZoneInfo.GetSystemTimeZones().ToList();
            DateTime now = DateTime.Now;
            TimeZoneInfo.ConvertTimeToUtc(now);
            TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(localZone.Id);
            TZConvert.WindowsToIana("W. Australia Standard Time", "001");

            string zoneName = zone.DisplayName;
            // Keeps the text between the first '(' and the next ')', e.g. "(UTC+08:00) Perth"
            // gives "UTC+08:00". With no '(' IndexOf returns -1 and the whole string is kept; with
            // no ')' Substring(0, -1) throws.
            zoneName = zoneName.Substring(zoneName.IndexOf('(') + 1);
            zoneName = zoneName.Substring(0, zoneName.IndexOf(')'));

            DateTime localTime = DateTime.Now;
            string datePart = now.ToString("yyyy-MM-dd");
            string timePart = now.ToString("HH:mm:ss");
            DateTime.ParseExact(datePart + " " + timePart, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            // The time zone label is DaylightName when localTime falls in daylight saving time,
            // otherwise StandardName.
            Console.WriteLine("At {0}, {1}, the local time is {2} {3}.", now, zoneName, localTime,
                TimeZoneInfo.Local.IsDaylightSavingTime(localTime) ? TimeZoneInfo.Local.DaylightName : TimeZoneInfo.Local.StandardName);
            Console.WriteLine("Local Time Zone ID: {0}", localZone.Id);
            Console.WriteLine("   Display Name is: {0}.", localZone.DisplayName);
            Console.WriteLine("   Standard name is: {0}.", localZone.StandardName);
            Console.WriteLine("   Daylight saving name is: {0}.", localZone.DaylightName);
        }

        /// <summary>
        /// For each module, fetches the stored record for each of the three keys, overwrites only
        /// its value with "1" or "0" and saves it, then saves the QR scanning setting.
        /// </summary>
        private async void btn_SaveSettings_Click(object sender, EventArgs e)
        {
            try
            {
                var moduleNames = new string[] { "Imprest", "Orders", "Receipts", "Request", "Returns", "Stocktake" };

                foreach (var moduleName in moduleNames)
                {
                    var checkBoxEnabled = this.Controls.Find("checkBox" + moduleName + "_Enabled", true).FirstOrDefault() as CheckBox;
                    var checkBoxLoadDefault = this.Controls.Find("checkBox" + moduleName + "_LoadDefault", true).FirstOrDefault() as CheckBox;
                    var checkBoxZeroAllowed = this.Controls.Find("checkBox" + moduleName + "_ZeroAllowed", true).FirstOrDefault() as CheckBox;

                    // The existing record is loaded first so its other fields stay as stored and
                    // only SettingValue changes.
                    var settingsModelEnabled = await DBUtility.FindAppSettings(checkBoxEnabled.Tag.ToString());
                    settingsModelEnabled.SettingValue = checkBoxEnabled.Checked ? "1" : "0";
                    DBUtility.SaveAppSettings(settingsModelEnabled);

                    var settingsModelLoadDefault = await DBUtility.FindAppSettings(checkBoxLoadDefault.Tag.ToString());
                    settingsModelLoadDefault.SettingValue = checkBoxLoadDefault.Checked ? "1" : "0";
                    DBUtility.SaveAppSettings(settingsModelLoadDefault);

                    var settingsModelZeroAllowed = await DBUtility.FindAppSettings(checkBoxZeroAllowed.Tag.ToString());
                    settingsModelZeroAllowed.SettingValue = checkBoxZeroAllowed.Checked ? "1" : "0";
                    DBUtility.SaveAppSettings(settingsModelZeroAllowed);
                }

                // Unlike the module settings, this record is built new with type "bool". Its key
                // literal must equal the Tag set in SetSettings.
                DBUtility.SaveAppSettings(new SettingsModel()
                {
                    SettingKey = "Settings_Server.UploadQRCodeReq",
                    SettingValueType = "bool",
                    SettingValue = checkBoxQRCodeScanning.Checked ? "1" : "0"
                });

                MessageBox.Show("Settings saved!");
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as a busy database. Modules saved earlier in
                // the loop stay saved, so a failure partway through can leave some settings
                // changed and others not.
                Utility.LogError(ex);
                MessageBox.Show("Database is busy, please try later.");
            }
        }

        /// <summary>
        /// Lets the user pick a file and hands it to AppVerifyAndLoad. Exceptions thrown before
        /// that call returns are logged and shown in an owned message box.
        /// </summary>
        private async void Load_App(object sender, EventArgs e)
        {
            try
            {
                using OpenFileDialog ofd = new OpenFileDialog();

                ofd.Filter = "apk file (*.apk)|*.apk|All files (*.*)|*.*";
                // FilterIndex is 1-based, so 2 preselects "All files" rather than the apk filter.
                ofd.FilterIndex = 2;
                // Restores the process's current directory after the dialog closes.
                ofd.RestoreDirectory = true;

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    var fileInfo = new FileInfo(ofd.FileName);
                    AppVerifyAndLoad(fileInfo);
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
                this.ShowOwnedMessageBox("Unable to load file,\n please contact VELVATIX", "Error");
            }
        }

        /// <summary>
        /// The progress instance is shared by every SettingsForm and created on the first download.
        /// Progress&lt;T&gt; captures the synchronization context at creation, so ReportProgress
        /// runs on the UI thread of the form that created it.
        /// </summary>
        public static IProgress<double> UpdatesFileDownloadProgress;
        private async void buttonDownload_Click(object sender, EventArgs e)
        {
            // Does nothing when no downloadable archive or path has been set.
            if (Program.appArchiveDownloadable != null && Program.appArchiveDownloadable.FullPath != null)
            {
                if (SettingsForm.UpdatesFileDownloadProgress == null)
                    SettingsForm.UpdatesFileDownloadProgress = new Progress<double>(ReportProgress);

                // A false return from AddFile is treated as a download already running.
                // Convert.ToInt32 throws OverflowException when the file size exceeds the Int32
                // range.
                if (fdh.AddFile(Program.appArchiveDownloadable.FullPath, Program.appArchiveDownloadable.FileName, Convert.ToInt32(Program.appArchiveDownloadable.FileSize)))
                {
                    // The completion handler is subscribed each time a download starts
                    // successfully.
                    fdh.fileDownloadHandler.OnFileSyncComplete += OnFileDownloadComplete;

                    // Any existing Text binding is removed first, because adding a second binding
                    // for the same property throws ArgumentException.
                    var textBinding = textBoxDownloadLocation.DataBindings["Text"];
                    if (textBinding != null)
                    {
                        this.textBoxDownloadLocation.DataBindings.Remove(textBinding);
                    }
                    // The text box follows the handler's TempFilePath as the property changes,
                    // with formatting enabled.
                    textBoxDownloadLocation.DataBindings.Add("Text", fdh.fileDownloadHandler, "TempFilePath", true, DataSourceUpdateMode.OnPropertyChanged);
                    // Awaits the whole download; progress values reach ReportProgress through the
                    // shared instance.
                    await fdh.StartAsync(SettingsForm.UpdatesFileDownloadProgress);
                }
                else
                {
                    MessageBox.Show("Unable to start download, a file is already being download.");
                }
            }
        }
    }
}
