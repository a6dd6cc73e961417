/*
 * A Windows Forms settings dialog that fills its tabs from stored application settings, encrypted
 * WiFi data, supported-device lists and a site table, and mirrors an active file download on a
 * progress bar. The constructor builds the controls, binds the progress bar to this form's own
 * Progress property and starts LoadSettings without waiting for it. When the form loads, and a
 * download handler exists on the shared UpdateDownloadService, it subscribes to that handler's
 * completion event and rebinds the progress bar and location box to the handler. FormClosing
 * removes that subscription again. Selecting a row in the site grid clears the site fields and
 * reloads them for that row's Id.
 */
using FontAwesome.Sharp;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.Services;
using DordaZo.Services.Interfaces;
using Microsoft.WindowsAPICodePack.Shell;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using TimeZoneConverter;
using System.Management;

namespace DordaZo
{
    public partial class SettingsForm : Form, INotifyPropertyChanged
    {
        Models.Settings_Orders settings_Orders;
        Models.Settings_Imprest settings_Imprest;
        /// <summary>
        /// Private double value, kept next to the two module settings objects created in the
        /// constructor.
        /// </summary>
        private double _progress;

        #region Controls
        /// <summary>
        /// Controls and columns that the designer part of this partial class builds in
        /// InitializeComponent; their layout and events are set there.
        /// </summary>
        private IContainer components;
        private Button buttonCloseSettings;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private Button uploadFolderSave_Button;
        private TextBox uploadFolder_TextBox;
        private Button uploadFolder_Button;
        private Button downloadFolderSave_Button;
        private TextBox downloadFolder_TextBox;
        private Button downloadFolder_Button;
        private GroupBox groupBox2;
        private TabPage tabPage2;
        private GroupBox groupBox4;
        private CheckBox checkBoxOrders_Enabled;
        private CheckBox checkBoxOrders_LoadDefault;
        private GroupBox groupBox5;
        private CheckBox checkBoxImprest_LoadDefault;
        private CheckBox checkBoxImprest_Enabled;
        private Button buttonModules_Save;
        private GroupBox groupBox9;
        private CheckBox checkBoxReceipts_LoadDefault;
        private CheckBox checkBoxReceipts_Enabled;
        private GroupBox groupBox8;
        private CheckBox checkBoxReturns_LoadDefault;
        private CheckBox checkBoxReturns_Enabled;
        private GroupBox groupBox7;
        private CheckBox checkBoxRequest_LoadDefault;
        private CheckBox checkBoxRequest_Enabled;
        private GroupBox groupBox6;
        private CheckBox checkBoxStocktake_LoadDefault;
        private CheckBox checkBoxStocktake_Enabled;
        private TabPage tabPage3;
        private GroupBox groupBox3;
        private Label label10;
        private TextBox appHashCode;
        private Label label9;
        private Label label8;
        private TextBox appArhiveDate;
        private Button apkLoad_Button;
        private TextBox appVersion;
        private GroupBox groupBox10;
        private Label label11;
        private TextBox textBoxSSID;
        private CheckBox checkBoxReceipts_ZeroAllowed;
        private CheckBox checkBoxReturns_ZeroAllowed;
        private CheckBox checkBoxRequest_ZeroAllowed;
        private CheckBox checkBoxStocktake_ZeroAllowed;
        private CheckBox checkBoxImprest_ZeroAllowed;
        private CheckBox checkBoxOrders_ZeroAllowed;
        private SplitContainer splitContainer1;
        private PictureBox pboxSettingsQRCode;
        private Label label12;
        private Label label13;
        private TextBox textBoxPassword;
        private Label label14;
        private ComboBox WIFISecurity_ComboBox;
        private Button buttonGenWIFIQRCode;
        private SplitContainer splitContainer2;
        private PictureBox pboxWifiQRCode;
        private Label label15;
        private Button buttonSaveAllSettings;
        private Button buttonWifiSave;
        private TabPage tabPage4;
        private GroupBox groupBox11;
        private TextBox textBoxPatchFileName;
        private Label label16;
        private TextBox textBoxPatchHashCode;
        private Label label17;
        private Label label18;
        private TextBox textBoxPatchArchiveDate;
        private Button buttonPatchFileLoad;
        private TextBox textBoxPatchVersion;
        private Label label20;
        private Label label19;
        private SplitContainer splitContainer3;
        private Panel panel1;
        private DataGridView dataGridViewPatchFiles;
        private Label label21;
        private ComboBox comboBoxAndroidVer;
        private ComboBox comboBoxDeviceModel;
        private Button buttonPatchFileAdd;
        private TextBox textBoxRowId;
        private TabPage tabPage5;
        private SplitContainer splitContainer4;
        private Panel panel3;
        private Label label28;
        private DateTimePicker dateTimePickerTaskScheduleTime;
        private ComboBox comboBoxTaskType;
        private Button button1;
        private ComboBox comboBoxTaskDeviceModel;
        private ComboBox comboBoxTaskAndroidVer;
        private Label label22;
        private Label label23;
        private Label label24;
        private Label label25;
        private TextBox textBoxTaskId;
        private Label label26;
        private Label label27;
        private TextBox textBoxTaskRemarks;
        private DataGridView dataGridViewScheduleTask;
        private DateTimePicker dateTimePickerTaskScheduleDate;
        private ComboBox comboBoxTaskStatus;
        private Button buttonTaskSave;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn3;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn4;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn7;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn8;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn9;
        private DateTimePicker dateTimePickerTaskTimeRestEnd;
        private DateTimePicker dateTimePickerTaskTimeRestBegin;
        private Label label30;
        private CheckBox checkBoxTaskTimeRestrict;
        private GroupBox groupBox12;
        private TabPage tabPage6;
        private GroupBox groupBox13;
        private SplitContainer splitContainer5;
        private Panel panel4;
        private CheckBox checkBoxRefOptional;
        private Button buttonRefSave;
        private Label label31;
        private TextBox textBoxRefFileName;
        private DataGridView dataGridViewRefFileSettings;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn6;
        private DataGridViewCheckBoxColumn dataGridViewTextBoxColumn10;
        private SplitContainer splitContainer6;
        private Button buttonZoomNetQRCode;
        private GroupBox groupBox14;
        private CheckBox checkBoxQRCodeScanning;
        private SplitContainer splitContainer7;
        private DataGridView gridViewAppStoreFiles;
        private Label label29;
        private GroupBox groupBox15;
        private ComboBox comboBoxApps;
        private Button buttonCheckUpdateCloud;
        private Label label35;
        private Label label34;
        private Label label33;
        private Label label32;
        private Label label37;
        private Label label36;
        private DataGridViewTextBoxColumn App_RowId;
        private DataGridViewTextBoxColumn App_AppName;
        private DataGridViewTextBoxColumn App_FileName;
        private DataGridViewTextBoxColumn App_PackageName;
        private DataGridViewTextBoxColumn App_VersionName;
        private DataGridViewTextBoxColumn App_ArchiveDate;
        private DataGridViewTextBoxColumn App_FileSize;
        private DataGridViewTextBoxColumn App_HashCode;
        private DataGridViewImageColumn DeleteApp;
        private Label labelMessage;
        private TextBox textBoxCUFileDate;
        private TextBox textBoxCUFileSize;
        private TextBox textBoxCUFileName;
        private TextBox textBoxCUVersion;
        private TextBox textBoxCUAppName;
        private TextBox textBoxCUHashCode;
        private Button buttonDownloadUpdates;
        private ProgressBar progressBarDownloadFile;
        private TextBox textBoxDownloadLocation;
        private Label label38;
        private TextBox textBoxCUPlatform;
        private Label label39;
        private Button SettingsQCBttn;
        private Button buttonUploadPathTest;
        private Button buttonDownloadPathTest;
        private ToolTip toolTip1;
        private TextBox textBoxManufacturer;
        private Label label44;
        private Label label45;
        private TextBox textBoxBuildName;
        private CheckedListBox checkedListBoxAndroidVersions;
        private Label label46;
        private Button buttonUpdatePatchSettings;
        private DataGridViewTextBoxColumn RowId;
        private DataGridViewTextBoxColumn FileName;
        private DataGridViewTextBoxColumn DeviceModel;
        private DataGridViewTextBoxColumn AndroidVer;
        private DataGridViewTextBoxColumn VersionCode;
        private DataGridViewTextBoxColumn VersionName;
        private DataGridViewTextBoxColumn PatchCreateTime;
        private DataGridViewTextBoxColumn ArchiveTime;
        private DataGridViewTextBoxColumn FileSize;
        private DataGridViewImageColumn DeletePatch;
        private TabPage tabPage7;
        private GroupBox groupBox18;
        private SplitContainer splitContainer8;
        private CheckBox checkBox_SiteIsEnabled;
        private TextBox textBox_SiteName;
        private Label label47;
        private Button button_SiteUploadPath;
        private TextBox textBox_SiteUploadPath;
        private Button button_SiteDownloadPath;
        private Label label48;
        private TextBox textBox_SiteDownloadPath;
        private Label label49;
        private Button button_SiteSettingNew;
        private Button button_SiteSettingSave;
        private Label label50;
        private DataGridView dataGridView_Site;
        private Label label51;
        private TextBox textBox_SiteId;
        private CheckBox checkBox_SiteWatchPath;
        private Label label52;
        private ComboBox comboBoxRefFileSite;
        private GroupBox groupBox19;
        private TextBox textBox_SiteShortName;
        private Label label53;
        private Button buttonTestUNC;
        private DataGridViewTextBoxColumn Id;
        private DataGridViewTextBoxColumn SiteName;
        private DataGridViewTextBoxColumn ShortName;
        private DataGridViewCheckBoxColumn IsEnabled;
        private DataGridViewTextBoxColumn DownloadPath;
        private DataGridViewTextBoxColumn UploadPath;
        private DataGridViewCheckBoxColumn WatchPath;
        private DataGridViewTextBoxColumn CreateOn;
        private DataGridViewTextBoxColumn UpdateOn;
        private GroupBox groupBox16;
        private Label label42;
        private CheckBox checkBoxNetworkUploadCredentials;
        private TextBox textBoxNetCredPass;
        private CheckBox checkBoxNetworkDownloadCredentials;
        private Label label41;
        private TextBox textBoxNetCredUser;
        private Label label40;
        private TextBox textBoxNetCredDomain;
        private GroupBox groupBox1;
        private Label label3;
        private ComboBox IPAddress_ComboBox;
        private Label label7;
        private Button IPAddressSave_Button;
        private TextBox portNoFT_TextBox;
        private TextBox portNoMsg_TextBox;
        private Label label4;
        private Label label6;
        private Button portNoSave_Button;
        private TextBox portNoData_TextBox;
        private TextBox portNoSrvr_TextBox;
        private Label label5;
        private Panel panel2;
        private Label labelAppStatus;
        private GroupBox groupBox17;
        private Label label43;
        private CheckBox checkBoxDisableService;
        #endregion

        #region Constructor
        public SettingsForm()
        {
            // Must run first: every later line in the constructor, and LoadSettings, reads or
            // binds controls that only exist after this call.
            InitializeComponent();
            //Load Settings for Modules + Main Menu
            settings_Orders = new();
            settings_Imprest = new();
            // Creates the shared archive object only when none exists, so an instance left by an
            // earlier settings window is reused rather than replaced.
            if (Program.appArchiveDownloadable == null)
            {
                Program.appArchiveDownloadable = new AppArchive();
            }
            // Binds the bar's Value to the "Progress" member of this form, with formatting on and
            // updates pushed as soon as the property changes; the form raises PropertyChanged to
            // refresh it. SettingsForm_Load swaps this binding for one on the download handler
            // when a handler exists.
            progressBarDownloadFile.DataBindings.Add("Value", this, "Progress", true,
                   DataSourceUpdateMode.OnPropertyChanged);
            // LoadSettings is async void, so the constructor returns once the first await inside
            // it yields, and the rest of the loading may finish after construction.
            LoadSettings();
            //Remove TabPage5, for dev use only
            tabControl1.TabPages.Remove(tabPage5);
        }
        #endregion

        #region Binding Settings
        /// <summary>
        /// Holds SettingsModel entries; it starts empty for each new form.
        /// </summary>
        List<SettingsModel> AppSettingsList = new List<SettingsModel>();
        #endregion

        /// <summary>
        /// One adapter for the whole form, passed by ref to DBUtility.GetDataTable, so each query
        /// reuses the same object.
        /// </summary>
        SQLiteDataAdapter dataAdapter = new SQLiteDataAdapter();

        /// <summary>
        /// Reference to the process-wide singleton, so this form sees a download that is already
        /// running when it opens.
        /// </summary>
        public UpdateDownloadService fdh = UpdateDownloadService.Instance;

        public List<string> SettingChangedList = new List<string>();

        #region event listener
        /// <summary>
        /// Raised so WinForms bindings on this form's properties, such as the progress bar's
        /// Progress binding, pick up new values.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        /// <summary>
        /// Runs after construction, so the constructor's progress bar binding already exists when
        /// this handler replaces it.
        /// </summary>
        private void SettingsForm_Load(object sender, EventArgs e)
        {
            //File Download event handler
            if (fdh.fileDownloadHandler != null)
            {
                // Subscribing here and unsubscribing in SettingsForm_FormClosing keeps the
                // long-lived singleton from calling back into a closed form.
                fdh.fileDownloadHandler.OnFileSyncComplete += OnFileDownloadComplete;
                // The constructor's "Value" binding always exists, so it is fetched and removed
                // without a null check. WinForms throws if two bindings target the same property,
                // so the old one must go before the new one is added.
                Binding bindItemCount = progressBarDownloadFile.DataBindings["Value"];
                progressBarDownloadFile.DataBindings.Remove(bindItemCount);
                // From now on the bar follows the handler's ProgressValue instead of this form's
                // Progress property.
                progressBarDownloadFile.DataBindings.Add("Value", fdh.fileDownloadHandler, "ProgressValue", true, DataSourceUpdateMode.OnPropertyChanged);

                // The ControlBindingsCollection indexer returns null when no Text binding exists
                // yet, as on a first load, hence the null check before removal.
                Binding bindItemCountStr = textBoxDownloadLocation.DataBindings["Text"];
                if (bindItemCountStr != null)
                    textBoxDownloadLocation.DataBindings.Remove(bindItemCountStr);
                textBoxDownloadLocation.DataBindings.Add("Text", fdh.fileDownloadHandler, "TempFilePath", true, DataSourceUpdateMode.OnPropertyChanged);

            }

            // Members are set before DataSource so the combo shows SiteName and returns Id as soon
            // as the table is attached.
            comboBoxRefFileSite.ValueMember = "Id";
            comboBoxRefFileSite.DisplayMember = "SiteName";
            DataTable dtSite = new();
            // Loads every site ordered by Id; the two selected columns match the ValueMember and
            // DisplayMember names set above.
            dtSite = DBUtility.GetDataTable(ref dataAdapter, "select Id, SiteName from site order by Id", null, null);

            comboBoxRefFileSite.DataSource = dtSite;

            // Forces anything typed into the short name box to upper case.
            textBox_SiteShortName.CharacterCasing = CharacterCasing.Upper;
            // Program.SitesEnabled gates both adding a new site and editing the short name; when
            // it is false, existing short names can only be viewed.
            button_SiteSettingNew.Visible = Program.SitesEnabled;
            textBox_SiteShortName.ReadOnly = !Program.SitesEnabled;


        }
        /// <summary>
        /// Undoes the event subscription made in SettingsForm_Load; when there is no handler,
        /// nothing was subscribed and nothing is removed.
        /// </summary>
        private void SettingsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (fdh.fileDownloadHandler != null)
            {
                fdh.fileDownloadHandler.OnFileSyncComplete -= OnFileDownloadComplete;
            }
        }


        #region Settings Function
        /// <summary>
        /// Sets button icons, copies appSettings values into the text boxes, fills the device and
        /// version lists, then awaits the database loaders in order before SetSettings, the apk
        /// fields and the last-file info are filled. The site grid is refreshed last.
        /// </summary>
        private async void LoadSettings()
        {
            // Shown every time settings load, as a reminder that saved changes only take effect
            // after the services and console restart.
            labelAppStatus.Text = "WARNING:\n\nAll Services and Admin Console require restart if you change settings.\n";

            // Renders the FolderOpen glyph at 18 pixels in black, turns it into an icon handle and
            // back into a Bitmap. The one bitmap is then shared by all six browse buttons.
            Bitmap downloadIcon = Icon.FromHandle(FontAwesome.Sharp.IconChar.FolderOpen.ToBitmap(Color.Black, 18).GetHicon()).ToBitmap();
            downloadFolder_Button.Image = (Image)downloadIcon;
            uploadFolder_Button.Image = (Image)downloadIcon;
            apkLoad_Button.Image = (Image)downloadIcon;
            buttonPatchFileLoad.Image = (Image)downloadIcon;
            button_SiteDownloadPath.Image = (Image)downloadIcon;
            button_SiteUploadPath.Image = (Image)downloadIcon;

            // The same conversion is used for the test and save glyphs; each bitmap is shared by
            // its group of buttons.
            Bitmap testIcon = Icon.FromHandle(FontAwesome.Sharp.IconChar.Stethoscope.ToBitmap(Color.Black, 18).GetHicon()).ToBitmap();
            buttonDownloadPathTest.Image = (Image)testIcon;
            buttonUploadPathTest.Image = (Image)testIcon;
            Bitmap saveIcon = Icon.FromHandle(FontAwesome.Sharp.IconChar.Save.ToBitmap(Color.Black, 18).GetHicon()).ToBitmap();
            downloadFolderSave_Button.Image = (Image)saveIcon;
            uploadFolderSave_Button.Image = (Image)saveIcon;
            IPAddressSave_Button.Image = (Image)saveIcon;
            portNoSave_Button.Image = (Image)saveIcon;

            #region management

            // Values come back as strings from the "appSettings" section; the ports are shown as
            // raw text and are not parsed or range-checked here.
            downloadFolder_TextBox.Text = Utility.getSettings("appSettings", "DownloadPath");
            uploadFolder_TextBox.Text = Utility.getSettings("appSettings", "UploadPath");
            portNoMsg_TextBox.Text = Utility.getSettings("appSettings", "MsgPort");
            portNoSrvr_TextBox.Text = Utility.getSettings("appSettings", "AuthPort");
            portNoData_TextBox.Text = Utility.getSettings("appSettings", "DataPort");
            portNoFT_TextBox.Text = Utility.getSettings("appSettings", "FTPort");
            // Set before IPAddress_ComboBox_Refresh fills the list, so items display their
            // IPAddress member.
            IPAddress_ComboBox.DisplayMember = "IPAddress";
            // comboBoxApps returns AppName as its value but shows AppDispName; both are set before
            // comboBoxApps_Refresh binds the data.
            comboBoxApps.ValueMember = "AppName";
            comboBoxApps.DisplayMember = "AppDispName";
            comboBoxDeviceModel.DataSource = Constants.SupportedDeviceModelsList();
            comboBoxAndroidVer.DataSource = Constants.SupportedandroidVersions();
            // Cleared first so repeated loads do not add the versions twice. The list is then
            // disabled and only shows the supported versions.
            checkedListBoxAndroidVersions.Items.Clear();
            foreach (string item in Constants.SupportedandroidVersions())
            {
                checkedListBoxAndroidVersions.Items.Add(item);
            }
            checkedListBoxAndroidVersions.Enabled = false;

            // The task combos use the overloads that take "ALL", while the patch combos above call
            // them with no argument.
            comboBoxTaskDeviceModel.DataSource = Constants.SupportedDeviceModelsList("ALL");
            comboBoxTaskAndroidVer.DataSource = Constants.SupportedandroidVersions("ALL");

            comboBoxTaskStatus.DataSource = Constants.TaskStatusList();

            comboBoxApps_Refresh();

            IPAddress_ComboBox_Refresh();
            WIFISecurity_ComboBox_Refresh();
            // The order matters: the stored database values are loaded before SetSettings runs.
            // LoadApkSettings runs once inside LoadSettingsFromDB and again on the next line,
            // clearing the apk boxes both times.
            await LoadSettingsFromDB();
            SetSettings();
            await LoadApkSettings();
            setLastFileInfo();

            #endregion

            //Sites
            dataGridView_Site_DataRefresh();
        }
        /// <summary>
        /// Runs the apk, WiFi and network credential loaders one after another; each is awaited
        /// before the next starts.
        /// </summary>
        private async Task LoadSettingsFromDB()
        {

            await LoadApkSettings();

            //wifi
            await LoadWifiSettings();

            //network credential
            await LoadUNCCredSettings();
        }
        /// <summary>
        /// Gathers local time zone details and writes them to the console; it changes no control
        /// and no setting. The zone label is the text between the first '(' and the next ')' of the
        /// display name. For example "(UTC+08:00) Perth" becomes "UTC+08:00", so the display name
        /// must contain a ')'.
        /// </summary>
        private async Task TimeZoneSetting()
        {
            TimeZoneInfo localZone = TimeZoneInfo.Local;

            List<CultureInfo> cultures = CultureInfo.GetCultures(CultureTypes.AllCultures).ToList();
            List<TimeZoneInfo> timezones = TimeZoneInfo.GetSystemTimeZones().ToList();

            DateTime now = DateTime.Now;
            DateTime utcDate = TimeZoneInfo.ConvertTimeToUtc(now);

            TimeZoneInfo myZone = TimeZoneInfo.FindSystemTimeZoneById(localZone.Id);

            // Maps the fixed Windows zone name to its IANA id through TimeZoneConverter, using the
            // "001" territory.
            String culture = TZConvert.WindowsToIana("W. Australia Standard Time", "001");

            String timezoneName = myZone.DisplayName;
            timezoneName = timezoneName.Substring(timezoneName.IndexOf('(') + 1);
            timezoneName = timezoneName.Substring(0, timezoneName.IndexOf(')'));

            DateTime now2 = DateTime.Now;

            var date1 = utcDate.ToString("yyyy-MM-dd");
            var time1 = utcDate.ToString("HH:mm:ss");
            // Formatting utcDate to the second and parsing it back with the invariant culture
            // gives the same time without fractional seconds. The parsed value has
            // DateTimeKind.Unspecified.
            var received = DateTime.ParseExact($"{date1} {time1}", "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            // The daylight or standard zone name is picked by whether the current local time falls
            // in daylight saving time.
            Console.WriteLine("At {0}, {1}, the local time is {2} {3}.",
                                          utcDate,
                                          timezoneName,
                                          now2,
                                          TimeZoneInfo.Local.IsDaylightSavingTime(now2) ?
                                                                TimeZoneInfo.Local.DaylightName :
                                                                TimeZoneInfo.Local.StandardName);


            Console.WriteLine("Local Time Zone ID: {0}", localZone.Id);
            Console.WriteLine("   Display Name is: {0}.", localZone.DisplayName);
            Console.WriteLine("   Standard name is: {0}.", localZone.StandardName);
            Console.WriteLine("   Daylight saving name is: {0}.", localZone.DaylightName);
        }
        /// <summary>
        /// Decrypts Program.ApplicationControl.Wifi_Settings and splits it on commas into
        /// "key:value" entries. It only fills the form when there are more than two entries, the
        /// first is App:InStock and the second is Setting:WiFi. It then scans all entries for SSID,
        /// Password and Security. For example "App:InStock,Setting:WiFi,SSID:Shop,Password:abc"
        /// sets the SSID box to "Shop" and the password to "abc". A null or empty setting leaves
        /// the WiFi fields as they were.
        /// </summary>
        private async Task LoadWifiSettings()
        {
            string wifiSetting = Program.ApplicationControl.Wifi_Settings;

            string[] settings = Array.Empty<string>();
            string value = string.Empty;

            if (wifiSetting != null && wifiSetting.Length > 0)
            {
                settings = Utility.DecryptStringAES(wifiSetting).Split(new[] { ',' }, System.StringSplitOptions.None);
                if (settings.Count() > 2)
                {
                    string[] check = settings[0].Split(':');
                    if (check.Count() > 1 && check[0].Trim().Equals("App") && check[1].Trim().Equals("InStock"))
                    {
                        check = settings[1].Split(':');
                        if (check[0].Trim().Equals("Setting") && check[1].Trim().Equals("WiFi"))
                        {
                            for (int i = 0; i < settings.Count(); i++)
                            {
                                // Only the text between the first and second ':' is kept, so a
                                // value containing ':' is cut short. For example "Password:a:b"
                                // yields "a".
                                string[] temps = settings[i].Split(':');
                                switch (temps[0].Trim())
                                {
                                    case "SSID":
                                        textBoxSSID.Text = temps[1].Trim();
                                        break;
                                    case "Password":
                                        textBoxPassword.Text = temps[1].Trim();
                                        break;
                                    case "Security":
                                        // FindStringExact returns -1 when no item matches, which
                                        // leaves the security combo with no selection.
                                        WIFISecurity_ComboBox.SelectedIndex = (WIFISecurity_ComboBox.FindStringExact(temps[1].Trim()));
                                        break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only clears the version, archive date and hash boxes; nothing is read back into them
        /// here.
        /// </summary>
        private async Task LoadApkSettings()
        {
            appVersion.Text = string.Empty;
            appArhiveDate.Text = string.Empty;
            appHashCode.Text = string.Empty;


        }
        #endregion

        /// <summary>
        /// Loads the details of the site in the grid's current row into the edit fields.
        /// </summary>
        private async void dataGridView_Site_SelectionChanged(object sender, EventArgs e)
        {
            // When raised off the UI thread, the handler re-invokes itself on the UI thread.
            // Invoke blocks until that call returns, and the second call takes the else branch.
            if (this.InvokeRequired)
            {
                Console.WriteLine("Unable to call dataGridView_Site_SelectionChanged******");
                this.Invoke(new System.Windows.Forms.MethodInvoker(delegate
                {
                    dataGridView_Site_SelectionChanged(sender, e);
                }));
            }
            else
            {
                int siteIdx = 0;
                // The guard skips the load when the grid has no data source, no current row or an
                // index of -1, as can happen while the grid is being rebound.
                if (dataGridView_Site.DataSource != null && dataGridView_Site.CurrentRow != null && dataGridView_Site.CurrentRow.Index != -1)
                {
                    siteIdx = dataGridView_Site.CurrentRow.Index;
                    // The site key is read from the "Id" column of the current row, not from a
                    // fixed position, so column order in the grid does not matter.
                    int Id = Convert.ToInt32(dataGridView_Site.Rows[siteIdx].Cells["Id"].Value);

                    // The fields are cleared before LoadSiteSettings runs, so values from the
                    // previously selected site are not left showing.
                    ClearSiteEntry();
                    await LoadSiteSettings(Id);
                }
            }
        }
    }

}
