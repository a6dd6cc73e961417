/*
 * The main window binds a set of DataGridViews and tool-strip combo boxes to collections exposed
 * by MainFormViewModel. The constructor creates the view model with the UI SynchronizationContext
 * and immediately asks it to load devices, backend services, reference files and both sync
 * histories. Grids reach their lists through BindingSource objects, except the reference-file
 * grid, which binds straight to the view model's list and is re-presented whenever the view model
 * raises ReferenceFilesRefreshed. PopulateDataGridView wires combo boxes and grid events and fills
 * the combo boxes from SQLite through DBUtility, using the form's single shared adapter. Handlers
 * that may run off the UI thread re-enter themselves through Invoke or BeginInvoke before touching
 * controls, a WinForms timer drives timer_Tick, and closing the form asks the view model to stop.
 */
using CommunityToolkit.Mvvm.Input;
using FontAwesome.Sharp;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.Services;
using DordaZo.ViewModel;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Security.Policy;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;
using static DordaZo.Helpers.Utility;
#nullable disable
namespace DordaZo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Single adapter shared by every query this form runs through DBUtility; it is passed by
        /// ref, so a call can swap in another adapter instance.
        /// </summary>
        SQLiteDataAdapter dataAdapter = new SQLiteDataAdapter();
        private Models.Message lastMsg = new Models.Message();

        private string ipAddress;
        /// <summary>
        /// Static, so this field is shared by all MainForm instances rather than held per window.
        /// </summary>
        static USBDataSyncForm _USBDeviceFormInstance;


        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so timer_Tick may touch controls
        /// directly.
        /// </summary>
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Two candidate tick intervals in milliseconds, 15000 (15 s) and 5000 (5 s); activeTimer
        /// starts equal to the long one and is the value the constructor applies.
        /// </summary>
        private int longTimer = 15000;
        private int shortTimer = 5000;
        private int activeTimer = 15000;
        private bool SiteDataChecked = false;

        /// <summary>
        /// Initial and maximum count of 1, so at most one caller holds it at a time; a second
        /// WaitAsync waits until the first releases.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        private bool gridDevicesBusy;

        private MainFormViewModel viewModel;

        /// <summary>
        /// These BindingSources sit between the grids and the view model lists; gridFileInfo skips
        /// this layer and binds to its list directly.
        /// </summary>
        BindingSource devicesBinding = new BindingSource();
        BindingSource servicesBinding = new BindingSource();
        BindingSource bindingSyncHistSource = new BindingSource();

        BindingSource clientFilesBinding = new BindingSource();
        BindingSource serverLogsBinding = new BindingSource();

        // The view model's lists behind the grids; the form refreshes and reconciles them.
        private BindingList<DeviceModel> deviceBindingList;
        private BindingList<BackendServices> bindingServiceList;
        private BindingList<RefFileInfoModel> bindingReFileList;
        private ThreadSafeSortableBindingList<SyncHistoryModel> bindingSyncHistList;
        private ThreadSafeSortableBindingList<SyncBatchHistoryModel> bindingSyncBatchHistList;

        /// <summary>
        /// While true, toolStripComboBoxSyncBatch_SelectionChangeCommitted returns without
        /// reloading, so changes made while the combo is being refilled don't trigger grid
        /// refreshes.
        /// </summary>
        private bool _isDeviceComboBoxUpdating;

        private IContainer components;
        private DataGridView gridSyncHist;
        private DataGridView gridFileInfo;
        private FolderBrowserDialog folderBrowserDialog1;
        private DataGridView gridServerLogFiles;
        private RichTextBox richTextBox1;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private TabPage tabPage2;
        private TabPage tabPage3;
        private TabPage tabPage4;
        private DataGridView gridClientDataFiles;
        private SplitContainer splitContainer2;
        private SplitContainer splitContainerFormBody;
        private DataGridView gridDevices;
        private SplitContainer splitContainer4;
        private RichTextBox richTextBox2;
        private SplitContainer splitContainer1;
        private SplitContainer splitContainer6;
        private SplitContainer splitContainerFullForm;
        private SplitContainer splitContainerTab1_1;
        private ToolStrip toolStrip1;
        private IconToolStripButton iconToolStripButton7;
        private ToolStrip toolStrip2;
        private IconToolStripButton iconToolStripButton2;
        private SplitContainer splitContainer10;
        private ToolStrip toolStrip3;
        private IconToolStripButton iconToolStripButton3;
        private ToolStrip toolStrip4;
        private IconToolStripButton iconToolStripButton4;
        private ToolStripComboBox toolStripComboBoxSyncHist;
        private ToolStrip toolStrip5;
        private ToolStripComboBox toolStripComboBoxDeviceFiles;
        private IconToolStripButton iconToolStripButton5;
        private ToolStripLabel toolStripLabel2;
        private ToolStripLabel toolStripLabel3;
        private ToolStripLabel toolStripLabel4;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripLabel toolStripLabel5;
        private ToolStripLabel toolStripLabel6;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripLabel toolStripLabel7;
        private Label VersionLabel;
        private SplitContainer splitContainer11;
        private PictureBox DeviceCapturedImage;
        private GroupBox groupBoxServices;
        private DataGridView gridServices;
        private ToolStripLabel toolStripLabel1;
        private IconToolStripButton iconToolStripButton6;
        private Label LIpAddress;
        private Label LabelRegisterationStatus;
        private Label LabelRegisteredName;
        private Label labelAppStatus;
        private RichTextBox richTextBox3;
        private Panel panel1;
        private Label unregisteredMessage;
        private ImageList imageList1;
        private IconButton iconButton1;
        private Panel panel3;
        private SplitContainer splitContainerTab1_2;
        private GroupBox groupBox2;
        private Panel panel2;
        private Button messageServiceButton;
        private Button restartButton;
        private Button buttonSettings;
        private Button buttonAppActivate;
        private SplitContainer splitContainer16;
        private SplitContainer splitContainerBodyLeft1;
        private SplitContainer splitContainerBodyLeft2Device;
        private SplitContainer splitContainer3;
        private GroupBox groupBoxMessageLog;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripButton toolStripButton1;
        private TabPage tabPage5;
        private SplitContainer splitContainer5;
        private ToolStrip toolStripSyncBatch;
        private IconToolStripButton iconToolStripButton1;
        private ToolStripLabel toolStripLabel8;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripLabel toolStripLabel9;
        private ToolStripComboBox toolStripComboBoxSyncBatch;
        private DataGridView gridSyncBatchHist;
        private SplitContainer splitContainerSyncBatch;
        private RichTextBox richTextBoxSyncBatch;
        private IconToolStripButton iconToolStripButton8;
        private ToolStripComboBox toolStripComboBoxRefSite;
        private SplitContainer splitContainer7;
        private Label labelRefDownloadPath;
        private Label label1;
        private ToolStripSplitButton toolStripSplitDropButton;
        private ToolStripMenuItem reloadAllReferenceDataToolStripMenuItem;
        private DataGridViewTextBoxColumn RF_SiteShortName;
        private DataGridViewTextBoxColumn RF_RowId;
        private DataGridViewTextBoxColumn RF_FileName;
        private DataGridViewTextBoxColumn RF_UpdateOnDateTime;
        private DataGridViewTextBoxColumn RF_HashCode;
        private DataGridViewTextBoxColumn RF_FileSize;
        private DataGridViewTextBoxColumn RF_Total_Records;
        private DataGridViewTextBoxColumn RF_Loaded_Records;
        private DataGridViewTextBoxColumn RF_DataStatus;
        private DataGridViewTextBoxColumn RF_SiteId;
        private SplitContainer splitContainerLeftBottom;
        private IconButton iconButton2;
        private DataGridViewTextBoxColumn DV_SiteShortName;
        private DataGridViewTextBoxColumn DV_RowId;
        private DataGridViewTextBoxColumn DV_DeviceId;
        private DataGridViewTextBoxColumn DV_GUID;
        private DataGridViewTextBoxColumn DV_AppVersion;
        private DataGridViewTextBoxColumn DV_IsActive;
        private DataGridViewTextBoxColumn DV_IsAuthorized;
        private DataGridViewTextBoxColumn DV_SiteId;
        private DataGridViewTextBoxColumn DV_VirtualStatus;
        private DataGridViewImageColumn DV_Authenticate;
        private DataGridViewImageColumn DV_Status;
        private DataGridViewImageColumn DV_ReqScreenAction;
        private DataGridViewImageColumn DV_ReqLogAction;
        private DataGridViewImageColumn DV_ReqDBAction;
        private DataGridViewImageColumn DV_ShowInfoAction;
        private DataGridViewImageColumn DV_DelDeviceAction;
        private DataGridViewTextBoxColumn SBH_OrgFileName;
        private DataGridViewTextBoxColumn SBH_SiteShortName;
        private DataGridViewTextBoxColumn SBH_BatchId;
        private DataGridViewTextBoxColumn SBH_DeviceId;
        private DataGridViewTextBoxColumn SBH_GUID;
        private DataGridViewTextBoxColumn SBH_OrigFileName;
        private DataGridViewTextBoxColumn SBH_SyncDateTime;
        private DataGridViewTextBoxColumn SBH_ResyncDateTime;
        private DataGridViewTextBoxColumn SBH_ResyncCount;
        private DataGridViewTextBoxColumn SBH_ResyncEnabled;
        private DataGridViewTextBoxColumn SBH_FilePath;
        private DataGridViewTextBoxColumn SBH_TempFileName;
        private DataGridViewTextBoxColumn SBH_SiteId;
        private BindingSource bindingSyncBatchHistSource;
        private DataGridViewTextBoxColumn SH_RowId;
        private DataGridViewTextBoxColumn SH_DeviceId;
        private DataGridViewTextBoxColumn SH_GUID;
        private DataGridViewTextBoxColumn SH_SiteShortName;
        private DataGridViewTextBoxColumn SH_SyncType;
        private DataGridViewTextBoxColumn SH_SyncDateTime;
        private DataGridViewTextBoxColumn SH_FileName;
        private DataGridViewTextBoxColumn SH_RowsCount;
        private DataGridViewTextBoxColumn SH_FileSize;
        private FlowLayoutPanel flowLayoutPanel1;
        private PictureBox pictureBox1;
        private TableLayoutPanel tableLayoutPanel1;
        private FlowLayoutPanel flowLayoutPanel2;
        private FlowLayoutPanel flowLayoutPanel3;

        public MainForm()
        {
            InitializeComponent();

            // Log the startup message
            Utility.LogStartupSign();

            // With an interval of 15000 ms, the first tick fires about 15 s after Start.
            timer.Interval = activeTimer;
             // Removing the handler before adding it keeps exactly one subscription, so timer_Tick
             // runs once per tick even if this code runs again on the same timer.
             timer.Tick -= new EventHandler(this.timer_Tick);
            timer.Tick += new EventHandler(this.timer_Tick);
            timer.Start();

            // Set visibility based on the active feature
            if (Program.IsUSBFeatureActive == true)
            {
                // Visibility follows Program.IsUSBFeatureActive as it stands at construction;
                // later changes to that flag are not applied here.
                iconToolStripButton8.Visible = true; // Show the button
            }
            else
            {
                iconToolStripButton8.Visible = false; // Hide the button
            }

            // The view model needs the UI context to post its updates back to this thread.
            // InitializeComponent has just created controls on this thread, which normally
            // installs the WinForms context; if Current is still null, construction fails with
            // InvalidOperationException.
            viewModel = new MainFormViewModel(SynchronizationContext.Current ?? throw new InvalidOperationException("A UI synchronization context is required."));
            if (viewModel!=null)
            {
          
                // Not awaited, so loading continues in the background; the grid binds to the list
                // instance read on the next line, and if the view model fills that same
                // BindingList, its change notifications make the rows appear.
                viewModel.LoadDevicesAsync();
                deviceBindingList = viewModel.DeviceListColl;


                devicesBinding.DataSource = deviceBindingList;
                gridDevices.AutoGenerateColumns = false;
                gridDevices.DataSource = devicesBinding;

                // Execute(null) runs the command with no parameter; gridServices then builds its
                // columns from the BackendServices properties because AutoGenerateColumns is true.
                viewModel.InitServiceListCommand.Execute(null);
                bindingServiceList = viewModel.BackendServiceColl;

                servicesBinding.DataSource = bindingServiceList;
                gridServices.AutoGenerateColumns = true;
                gridServices.DataSource = servicesBinding;

                // The returned task is discarded, so exceptions from this first load with site id
                // 0 are not observed here; loads for a chosen site go through
                // toolStripComboBoxSyncHist_SelectionChangeCommitted.
                _ = viewModel.LoadRefFilesAsync(0);
                bindingReFileList = viewModel.RefFileListColl;

           

                gridFileInfo.AutoGenerateColumns = false; // manual columns
                gridFileInfo.DataSource = bindingReFileList;
                // Every reload the view model announces re-runs RefreshRefFileGridPresentation, on
                // top of the explicit call made after a site change.
                viewModel.ReferenceFilesRefreshed += (_,_)=> RefreshRefFileGridPresentation();


                // Both sync history views start with the same "<All Devices>" filter value.
                viewModel.GetSyncHistoryDataCommand.Execute("<All Devices>");
                // Read right after Execute, so the grid binds to whatever list instance the view
                // model exposes at this point.
                bindingSyncHistList = viewModel.SyncHistoryListColl;

                bindingSyncHistSource.DataSource = bindingSyncHistList;
                gridSyncHist.AutoGenerateColumns = false;
                gridSyncHist.DataSource = bindingSyncHistSource;

                viewModel.GetSyncBatchHistoryDataCommand.Execute("<All Devices>");
                bindingSyncBatchHistList = viewModel.SyncBatchHistoryListColl;

                bindingSyncBatchHistSource.DataSource = bindingSyncBatchHistList;
                gridSyncBatchHist.AutoGenerateColumns = false;
                gridSyncBatchHist.DataSource = bindingSyncBatchHistSource;

                clientFilesBinding.DataSource = viewModel.ClientFiles;
                gridClientDataFiles.DataSource = clientFilesBinding;

                serverLogsBinding.DataSource = viewModel.ServerLogFiles;
                // No manual column setup for these two grids here; the server log headers are set
                // by column position in PopulateDataGridView.
                gridServerLogFiles.DataSource = serverLogsBinding;

                // Async lambda: the FormClosed event returns at the first await, so closing
                // completes without waiting for StopAsync to finish.
                FormClosed += async (_, __) => await viewModel.StopAsync();

            }


            // Sizes the banner to the image's own height and moves the splitter to match; for
            // example, an 80 px image gives an 80 px picture box and an 80 px top panel. This
            // requires pictureBox1.Image to be set, otherwise reading Height throws
            // NullReferenceException.
            int pictureBoxNewHeight = this.pictureBox1.Image.Height;
            this.pictureBox1.Height = pictureBoxNewHeight;
            this.splitContainerFullForm.SplitterDistance = this.pictureBox1.Height;

        }

        /// <summary>
        /// Runs after the form is first displayed, when the layout has its final size. groupBox2
        /// switches from docking to four-side anchoring here, because Dock and Anchor are exclusive
        /// and anchoring only takes effect once Dock is None.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Let Anchor/TableLayoutPanel fill its cell & stay snug:
            this.groupBox2.Dock = DockStyle.None;
            this.groupBox2.AutoSize = false;
            this.groupBox2.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        }
        /// <summary>
        /// Keeps the address in ipAddress and shows it on LIpAddress; it writes a control directly,
        /// so callers must be on the UI thread.
        /// </summary>
        public void setIPAddress(string ip)
        {
            this.ipAddress = ip;
            this.LIpAddress.Text = ipAddress;
        }

        #region"DataGridView Methods"
        /// <summary>
        /// Every handler here is attached with +=, so calling this more than once would run each
        /// handler once per call. Only SQLiteException is caught; any other exception goes up to the
        /// caller.
        /// </summary>
        private void PopulateDataGridView()
        {
            try
            {
                #region"Sync Batch Tab"
                // The device files combo uses DeviceId as both display and value, while the sync
                // batch and sync history combos use GUID as their value.
                toolStripComboBoxDeviceFiles.ComboBox.DisplayMember = "DeviceId";
                toolStripComboBoxDeviceFiles.ComboBox.ValueMember = "DeviceId";
                toolStripComboBoxDeviceFiles.ComboBox.SelectionChangeCommitted += this.toolStripComboBox2_SelectionChangeCommitted;
                // TextChanged goes to the same handler, so typed text reloads the grid as well as
                // committed selections.
                toolStripComboBoxDeviceFiles.ComboBox.TextChanged += this.toolStripComboBox2_SelectionChangeCommitted;

                // Handlers are attached before each combo is filled, so text changes caused by
                // filling already reach them.
                toolStripComboBox1_Refresh(toolStripComboBoxDeviceFiles);


                toolStripComboBoxSyncBatch.ComboBox.DisplayMember = "DeviceId";
                toolStripComboBoxSyncBatch.ComboBox.ValueMember = "GUID";
                toolStripComboBoxSyncBatch.ComboBox.SelectionChangeCommitted += this.toolStripComboBoxSyncBatch_SelectionChangeCommitted;
                toolStripComboBoxSyncBatch.ComboBox.TextChanged += this.toolStripComboBoxSyncBatch_SelectionChangeCommitted;
                toolStripComboBox1_Refresh(toolStripComboBoxSyncBatch);

                #endregion

                #region"Devices Tab"

                // Both edit events of gridDevices are wired before gridDevices_Prepare runs.
                gridDevices.CellValueChanged += this.gridDevices_CellValueChanged;
                gridDevices.CurrentCellDirtyStateChanged += this.gridDevices_CurrentCellDirtyStateChanged;

                gridDevices.DataError += this.gridDevices_DataError;
                gridDevices.DefaultCellStyle.SelectionBackColor = Color.LightGreen;
                gridDevices.DefaultCellStyle.SelectionForeColor = Color.Black;

                gridDevices_Prepare(true);

                #endregion

                #region"Services Tab"
                gridServices.ColumnHeadersVisible = false;
                gridServices.CellValueChanged += this.gridServices_CellValueChanged;
                gridServices.CurrentCellDirtyStateChanged += this.gridServices_CurrentCellDirtyStateChanged;

                gridServices.DataError += this.gridServices_DataError;


                gridServices_Prepare(true);
                #endregion
                #region"Sync History Tab"
                gridSyncHist.DataError += this.gridSyncHist_DataError;
                gridSyncHist_Prepare(true);

                toolStripComboBoxSyncHist.ComboBox.DisplayMember = "DeviceId";
                toolStripComboBoxSyncHist.ComboBox.ValueMember = "GUID";
                toolStripComboBoxSyncHist.ComboBox.SelectionChangeCommitted += this.toolStripComboBox1_SelectionChangeCommitted;
                toolStripComboBoxSyncHist.ComboBox.TextChanged += this.toolStripComboBox1_SelectionChangeCommitted;
                toolStripComboBox1_Refresh(toolStripComboBoxSyncHist);
                #endregion
                #region"Ref Files Tab"
                gridFileInfo.DataError += this.gridFileInfo_DataError;
                gridFileInfo_Prepare(true);
                toolStripComboBoxRefSite.ComboBox.ValueMember = "Id";
                toolStripComboBoxRefSite.ComboBox.DisplayMember = "SiteName";
                // The reference site combo is served by the handler named
                // toolStripComboBoxSyncHist_SelectionChangeCommitted, while the sync history combo
                // uses toolStripComboBox1_SelectionChangeCommitted.
                toolStripComboBoxRefSite.ComboBox.SelectionChangeCommitted += this.toolStripComboBoxSyncHist_SelectionChangeCommitted;
                toolStripComboBoxRefSite.ComboBox.TextChanged += this.toolStripComboBoxSyncHist_SelectionChangeCommitted;

                // Fills the site combo from the site table; the query's Id and SiteName columns
                // match the ValueMember and DisplayMember set just above.
                toolStripComboBoxRefSite_Refresh();

                #endregion

                #region"Sync Files Tab"
                this.gridSyncBatchHist.SelectionChanged += gridSyncBatchHist_SelectionChanged;
                this.gridSyncBatchHist.DataError += this.gridSyncBatchHist_DataError;
                this.gridSyncBatchHist.CellFormatting += this.gridSyncBatchHist_CellFormatting;
                // This grid's Prepare call gets false, while the other grids get true.
                gridSyncBatchHist_Prepare(false);
                #endregion

                #region "Log Tab"
                this.gridClientDataFiles.SelectionChanged += gridClientDataFiles_SelectionChanged;
                this.gridServerLogFiles_Refresh();
                // Header setup runs only if the refresh produced columns. Columns are addressed by
                // position 0 to 3, in the order the bound log items generate them: the first is
                // hidden, then come name, date time and size in KB, right-aligned.
                if (this.gridServerLogFiles.Columns.Count > 0)
                {
                    this.gridServerLogFiles.Columns[0].Visible = false;
                    this.gridServerLogFiles.Columns[1].HeaderText = "File Name";
                    this.gridServerLogFiles.Columns[2].HeaderText = "Date Time";
                    this.gridServerLogFiles.Columns[3].HeaderText = "File Size (KB)";
                    this.gridServerLogFiles.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
                this.gridServerLogFiles.SelectionChanged += gridServerLogFiles_SelectionChanged;
                #endregion
                toolStripButton1.Margin = new Padding(20, 0, 20, 0);
            }
            catch (SQLiteException e)
            {
                Utility.LogError(e);
                // The error is logged first, then the user sees a generic dialog; any wiring that
                // finished before the exception stays in place.
                ShowOwnedMessageBox("Something went wrong. Please contact Contoso Systems Inc.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void gridSyncBatchHist_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Any exception while formatting is swallowed, so a failed icon lookup leaves the cell
            // with its unformatted value instead of interrupting painting.
            try
            {
                // The name match plus RowIndex >= 0 limits this to data cells of the resync column
                // and leaves the header alone; every such cell shows the same "Syncable" icon,
                // whatever its bound value.
                if (this.gridSyncBatchHist.Columns[e.ColumnIndex].Name == "SBH_ReSyncAction" && e.RowIndex >= 0)
                {
                    Bitmap imgIcon = SetMaterialIcon("Syncable");
                    e.Value = imgIcon;
                    // FormattingApplied tells the grid to use e.Value as it is, with no further
                    // conversion.
                    e.FormattingApplied = true;
                }
            }
            catch { }
        }


        /// <summary>
        /// Setting ThrowException to false stops the grid from rethrowing the binding error or
        /// showing its default error dialog.
        /// </summary>
        private void gridSyncBatchHist_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // Prevent crashes for invalid cell values
            e.ThrowException = false;
        }

        /// <summary>
        /// Same handling as the batch grid: binding errors in the sync history grid are neither
        /// rethrown nor shown.
        /// </summary>
        private void gridSyncHist_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // Prevent crashes for invalid cell values
            e.ThrowException = false;
        }
        /// <summary>
        /// Handles background data-binding errors in the File Info grid.
        /// </summary>
private void gridFileInfo_DataError(object sender, DataGridViewDataErrorEventArgs anError)
{
    // The handler re-runs itself on the UI thread through Invoke, which blocks until it is done,
    // so ThrowException is already set when the raising code reads it back.
    if (this.InvokeRequired)
    {
        this.Invoke(new System.Windows.Forms.MethodInvoker(() => gridFileInfo_DataError(sender, anError)));
        return;
    }

    try
    {
        anError.ThrowException = false; // suppress the popup
    }
    catch (Exception)
    {
    }
}



        /// <summary>
        /// Wired to the reference site combo. The selected value is parsed as an int site id; a
        /// null value or one that doesn't parse leaves the grid as it is. The reload is awaited
        /// before RefreshRefFileGridPresentation runs, so presentation sees the new rows.
        /// </summary>
        private async void toolStripComboBoxSyncHist_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (this.toolStripComboBoxRefSite.ComboBox.SelectedValue != null && int.TryParse(toolStripComboBoxRefSite.ComboBox.SelectedValue.ToString(), out int siteId))
            {
                await viewModel.LoadRefFilesAsync(siteId);
                RefreshRefFileGridPresentation();
            }
        }

        /// <summary>
        /// Public entry for refreshing the site combo from any thread; Invoke blocks the caller
        /// until the UI thread has reloaded the combo.
        /// </summary>
        public void InvokeSiteComboBoxRefresh()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new System.Windows.Forms.MethodInvoker(() => InvokeSiteComboBoxRefresh()));
            }
            else
            {
                this.toolStripComboBoxRefSite_Refresh();
            }
        }

        private void toolStripComboBoxRefSite_Refresh()
        {
            System.Data.DataTable data = new System.Data.DataTable();
            string sql;

            // ShortName is aliased to SiteName so the column matches the combo's DisplayMember;
            // ordering by Id keeps the list in the same order on every refresh.
            sql = "select Id, ShortName as SiteName from site order by Id";
            // The empty DataTable created above is replaced by this result; the adapter goes by
            // ref, so DBUtility may replace the shared one.
            data = DBUtility.GetDataTable(ref this.dataAdapter, sql, null, null);
            // Assigning a new DataSource rebinds the combo, which changes its text and so can
            // raise TextChanged, reaching the handler wired in PopulateDataGridView.
            this.toolStripComboBoxRefSite.ComboBox.DataSource = data;
        }


        /// <summary>
        /// Also wired to TextChanged. BeginInvoke posts the call to the UI thread and returns at
        /// once, unlike the blocking Invoke used by the other marshalling methods in this form.
        /// </summary>
        private void toolStripComboBoxSyncBatch_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => toolStripComboBoxSyncBatch_SelectionChangeCommitted(sender, e)));
                return;
            }

            // Ignore selection changes caused by internal updates
            if (_isDeviceComboBoxUpdating)
            {
                return;
            }

            // Only changes that are not internal updates get this far; they reload the batch
            // history grid.
            gridSyncBatchHist_Refresh();
        }

        /// <summary>
        /// Posts itself to the UI thread if needed, then has DBUtility check the database tables.
        /// That check runs synchronously on the UI thread, so the window does not respond until it
        /// returns.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => button1_Click(sender, e)));
                return;
            }

            DBUtility.VerifyTables();

        }

        private void ReloadButton_Click(object sender, EventArgs e)
        {
        }
        #endregion
    }
}
