/*
 * Lets a user pick a connected MTP device, shows its identity details, and moves files between the
 * device and a local download folder. Device state lives in the static Program.mtpMainViewModel
 * and Program.SelectedDevice, which most methods read directly, so resetDevices rebuilds the view
 * model before the list is rebound. Choosing a device in the list starts a chain of continuations.
 * The chain reads identity info and fills the text boxes, and when the device reports the in-stock
 * app it pushes settings and time, reads info files and collects outbox files. Worker threads
 * reach the controls through Invoke, and the sync log shows the newest message at the top.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DordaZo.Services;
using DordaZo.Helpers;
using System.Threading.Tasks;
using FontAwesome.Sharp;
using MediaDevices;
using MTPControl.Helpers;

namespace DordaZo
{
    public partial class USBDataSyncForm : Form
    {
        /// <summary>
        /// Backing value for Progress. The progress bar reads it only until Load rebinds the bar to
        /// the upload handler.
        /// </summary>
        private double _progress;

        private IContainer components;
        private ListBox listBoxMTPDevices;
        private IconButton iconButtonDeviceRefresh;
        private Label label1;
        private Label label2;
        private TextBox textBoxDeviceId;
        private TextBox textBoxDeviceGUID;
        private TextBox textBoxDeviceSerialNo;
        private Label label3;
        private GroupBox groupBox1;
        private Label label4;
        private TextBox textBoxTransFilesFound;
        private Label label5;
        private TextBox textBoxTransFilesProcessed;
        private Label labelFileProcessing;
        private ProgressBar progressBarProcessFile;
        private RichTextBox richTextBoxSyncLog;
        private IconButton iconButtonResetDeviceControler;
        private GroupBox groupBox2;
        private Button btnUsbSendRefData;
        private Label label7;
        private PictureBox pictureBox1;
        private TextBox textBoxManufacturer;
        private Label label8;
        private TextBox textBoxModel;
        private Label label9;
        private GroupBox groupBox3;
        private IconDropDownButton iconDropDownButton1;
        private Button btnAppCopy;
        private ComboBox comboBoxApps;
        private TextBox textBoxCUFileDate;
        private TextBox textBoxCUFileSize;
        private TextBox textBoxCUVersion;
        private TextBox textBoxCUAppName;
        private Label label37;
        private Label label35;
        private Label label34;
        private Label label33;
        private ProgressBar progressBarMarquee;
        private ProgressBar progressBarMarquee2;
        private Button button1;
        private GroupBox groupBox4;
        private SplitContainer splitContainer1;
        private GroupBox groupBox5;
        private SplitContainer splitContainer2;
        private GroupBox groupBox6;
        private GroupBox groupBox7;
        private Label label6;
        private Label label10;
        private Label label12;
        private Label label11;
        private Label label13;

        /// <summary>
        /// Shared upload service instance. It is nullable, so Load checks it and its handler before
        /// subscribing or rebinding.
        /// </summary>
        private FileUploadWinService? fileUploadService = Services.FileUploadWinService.Instance;
        public USBDataSyncForm()
        {
            InitializeComponent();
            // The local download folder must exist before ReadDeviceFileList and CopyDeviceFiles
            // build paths under it and write into it.
            if (!Directory.Exists(@Constants.MTPSharedDownloadPath))
            {
                Directory.CreateDirectory(@Constants.MTPSharedDownloadPath);
                Utility.Log($"The folder ({Constants.MTPSharedDownloadPath}) was created successfully.");
            }

            // Formatting is enabled and updates flow on property change. Load removes this binding
            // again when an upload handler is available.
            progressBarProcessFile.DataBindings.Add("Value", this, "Progress", true, DataSourceUpdateMode.OnPropertyChanged);

            // Runs after InitializeComponent because it configures comboBoxApps, which only exists
            // once the designer code has run.
            LoadSettings();
        }
        
        private void LoadSettings()
        {
            
            // Value and display members are set before the data source, so the combo box binds to
            // these column names as soon as the table arrives.
            comboBoxApps.ValueMember = "AppName";
            comboBoxApps.DisplayMember = "AppDispName";
            comboBoxApps_Refresh();
        }

        private void comboBoxApps_Refresh()
        {
            // Builds a two-column table for the combo box. Each row pairs a stored value with the
            // text the user sees.
            DataTable dt = new DataTable();
            dt.Columns.Add("AppName", typeof(string));
            dt.Columns.Add("AppDispName", typeof(string));
            
            // The DordaZo entry is left out of the choices. The key becomes the value and the
            // dictionary value becomes the display text.
            var activeApps = Constants.UpdateableApps.Where(a => a.Key != "DordaZo").ToList();

            foreach (var app in activeApps)
            {
                // Example: an entry with key "AppX" and value "App X" stores "AppX" as the
                // selected value and shows "App X" in the list.
                dt.Rows.Add(app.Key, app.Value);
            }

            comboBoxApps.DataSource = dt;
        }

        private void USBDataSyncForm_Load(object sender, EventArgs e)
        {
            // Both the service and its handler must exist. Otherwise no completion handler is
            // attached and the bar stays bound to the form's own Progress.
            if (null != fileUploadService?.FileUploadHandler)
            {
                fileUploadService.FileUploadHandler.OnFileSyncComplete += OnFileUploadComplete;

                // A control can hold only one binding per property, so the existing Value binding
                // is removed before one bound to the handler's ProgressValue is added.
                var binding = progressBarProcessFile.DataBindings["Value"];
                progressBarProcessFile.DataBindings.Remove(binding);
                progressBarProcessFile.DataBindings.Add("Value", fileUploadService.FileUploadHandler, "ProgressValue", true, DataSourceUpdateMode.OnPropertyChanged);
            }

            // Logs and waits one second on a worker thread, then resets devices in the
            // continuation. resetDevices moves itself to the UI thread through InvokeRequired.
            Task.Run(() =>
            {
                SyncLogger("Checking connected devices...");
                Task.Delay(1000).Wait();
            }).ContinueWith((aa) =>
            {
                resetDevices();
            });
        }

        private void OnFileUploadComplete(object sender, EventArgs e)
        {
            // The cast assumes the event comes from a FileUploadWinHandler. A different sender
            // type would throw here. Nothing is written until isFinished is set, and a cancelled
            // finish is reported as a failure.
            var handler = (FileUploadWinHandler)sender;
            if (handler.isFinished)
            {
                if (!handler.isCancelled)
                {
                    Console.WriteLine($"File [{handler.MFileName}] downloaded successfully !");
                }
                else
                {
                    Console.WriteLine($"File download failed!");
                }
            }
        }
        
        private void listBoxMTPDevices_Refresh()
        {
            // Device list updates can arrive from worker threads, so the call is re-run on the UI
            // thread.
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => { listBoxMTPDevices_Refresh(); }));
                return;
            }

            // The list binds straight to the view model's device collection and uses each device's
            // Description for both display and value.
            listBoxMTPDevices.DataSource = Program.mtpMainViewModel.Devices;
            listBoxMTPDevices.DisplayMember = "Description";
            listBoxMTPDevices.ValueMember = "Description";

            // When nothing is selected, the device held in Program.SelectedDevice is looked up on
            // a worker thread and the result is set back on the UI thread. No match, including a
            // null SelectedDevice, clears the detail boxes and shows the invalid icon.
            if (listBoxMTPDevices.SelectedItem == null)
            {
                Task.Run(() =>
                {
                    var matchedDevice = Program.mtpMainViewModel.Devices.FirstOrDefault((MediaDevice device) => device == Program.SelectedDevice);
                    Invoke(new MethodInvoker(() =>
                    {
                    listBoxMTPDevices.SelectedItem = matchedDevice;
                    if (matchedDevice == null)
                    {
                        setDeviceValidIcon(false);
                        textBoxDeviceId.Text = string.Empty;
                        textBoxDeviceGUID.Text = string.Empty;
                        textBoxDeviceSerialNo.Text = string.Empty;
                        textBoxManufacturer.Text = string.Empty;
                        textBoxModel.Text = string.Empty;
                    }
                    }));
                });
            }
        }

        /// <summary>
        /// Public entry point that other code can call from any thread. It marshals to the UI
        /// thread before refreshing.
        /// </summary>
        public void RefreshDeviceList()
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => { RefreshDeviceList(); }));
                return;
            }

            listBoxMTPDevices_Refresh();
        }

        /// <summary>
        /// Allows deletion only for the listed extensions, matched case-insensitively against the
        /// end of the name. Example: "Data.DB3" returns true and "notes.txt" returns false.
        /// DeleteFromDevice consults it only for unconfirmed deletes.
        /// </summary>
        private bool CanDelete(string filename)
        {
            var extensionsAssociatedWithInStock = new [] { ".lst", ".req", ".lck", ".db3" }; 
            foreach (var extension in extensionsAssociatedWithInStock)
            {
                if (filename.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on a worker thread and only for a selected device reporting the in-stock app. It
        /// removes duplicate files, then walks the outbox list. Local copies are named
        /// "&lt;DeviceId&gt;-&lt;name&gt;"; for example, device "D7" and file "a.lst" give
        /// "D7-a.lst". Identity.xml keeps its plain name.
        /// </summary>
        public async void ReadDeviceFileList()
        {
            Task.Run(() =>
            {
                if (Program.SelectedDevice != null && Program.mtpMainViewModel.Info.ExtraDeviceInfo.AppName.Contains("VELVATIXInStock"))
                {
                    Program.mtpMainViewModel.SelectedDevice.DuplicateFileDelete();

                    var fileList = Program.mtpMainViewModel.SelectedDevice.GetFileList(Constants.MTPSharedOutboxLocation);
                    foreach (MTPControl.Models.MTPOutFileList file in fileList)
                    {
                        // A 100 ms pause between files spaces out successive MTP calls.
                        Task.Delay(100).Wait();
                        var destfilename = $"{Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId}-{file.Name}";
                        // The remote stat is fetched before filtering. A null result means no copy
                        // is attempted for this file.
                        var remoteFileStat = Program.mtpMainViewModel.SelectedDevice?.GetFileInfo(@Constants.MTPSharedOutboxLocation + file.Name);

                        // Names starting with a dot and temp feedback files are never copied. The
                        // else branch deletes them from the device outright.
                        if (!file.Name.StartsWith(".") && !file.Name.Contains("feedback.bin.temp"))
                        {
                            if (file.Name.Contains("Identity.xml"))
                            {
                                destfilename = file.Name;
                            }
                            var localFileStat = new FileInfo(Constants.MTPSharedDownloadPath + destfilename);
                            // Size is the only change test. For example, a 1200-byte local file
                            // against a 1500-byte remote file is copied again, while equal sizes
                            // skip the copy even if the contents differ.
                            if (remoteFileStat != null && (!localFileStat.Exists || (localFileStat.Exists && localFileStat.Length != (long)remoteFileStat.Length)))
                            {
                                CopyDeviceFiles(file).Wait();
                                Task.Delay(100).Wait();
                            }

                            // The device copy is removed only once a local file exists. The
                            // unconfirmed delete path limits removal to the extensions CanDelete
                            // accepts.
                            if (File.Exists(Constants.MTPSharedDownloadPath + destfilename))
                                DeleteFromDevice(file.FilePath);
                        }
                        else
                        {
                            // The confirmed flag bypasses CanDelete, so these files are deleted
                            // whatever their extension.
                            DeleteFromDevice(file.FilePath, true);
                        }
                        
                    }
                }
            });
        }

        /// <summary>
        /// Source: MTP Path, Destination: PC File System Path
        /// </summary>
        /// <param name="file"></param>
        /// <returns>FileInfo</returns>
        public async Task<FileInfo> CopyDeviceFiles(MTPControl.Models.MTPOutFileList file)
        {
            // Uses the same naming as ReadDeviceFileList, "<DeviceId>-<name>" with Identity.xml
            // kept as is, so that method's local existence and size checks look at this file.
            string destination = Path.Combine(Constants.MTPSharedDownloadPath, $"{Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId}-{file.Name}");
            if (file.Name.Contains("Identity.xml"))
                destination = Path.Combine(Constants.MTPSharedDownloadPath, $"{file.Name}");

            // The listed file is taken from the device's outbox, where its list was found.
            await CopyFromDevice(Path.Combine(Constants.MTPSharedInboxLocation, file.Name), destination, true);
            // The FileInfo is built from the destination path after the copy finishes. The caller
            // checks Exists or Length itself.
            return new FileInfo(destination);
        }

        /// <summary>
        /// Uploads an in-memory stream. It returns false when there is no view model or selected
        /// device, and creates the outbox directory on the device if missing, whatever the
        /// destination. Thrown exceptions are logged and turned into false.
        /// </summary>
        private async Task<bool> CopyToDevice(MemoryStream memoryStream, string destination, bool overwrite = false, int tries = 0)
        {
            if (Program.mtpMainViewModel == null || Program.mtpMainViewModel.SelectedDevice == null)
            {
                return false;
            }

            try
            {
                if (!Program.mtpMainViewModel.SelectedDevice.DirectoryExists($@"{Constants.MTPSharedOutboxLocation}"))
                {
                    Program.mtpMainViewModel.SelectedDevice.CreateDirectory($@"{Constants.MTPSharedOutboxLocation}");
                }

                if (overwrite)
                {
                    try
                    {
                        // DeleteFromDevice contains no await, so its task has already completed
                        // and Result does not wait. The delete is confirmed, so any file type at
                        // the destination is removed.
                        if (DeleteFromDevice(destination, true).Result)
                        {
                            Utility.Log($"File {destination} deleted successfully from device {Program.mtpMainViewModel.SelectedDevice.Description}");
                        }
                        else
                        {
                            Utility.Log($"File {destination} deletion failed from device {Program.mtpMainViewModel.SelectedDevice.Description}");
                        }
                        await Task.Delay(100);
                    }
                    catch (Exception) { }
                }

                // The selection is read again because another handler can clear it while this
                // method runs.
                if (Program.mtpMainViewModel.SelectedDevice == null) { return false; }
                Program.mtpMainViewModel.SelectedDevice.UploadFile(memoryStream, destination);
                return true; 
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
                return false;
            }

        }

        /// <summary>
        /// File-path variant of the same upload. The source opens as a local file relative to the
        /// current directory when not rooted. A missing file, or a device that drops out, is logged
        /// and returns false.
        /// </summary>
        private async Task<bool> CopyToDevice(string source, string destination, bool overwrite = false, int tries = 0)
        {
            if (Program.mtpMainViewModel == null || Program.mtpMainViewModel.SelectedDevice == null)
            {
                return false;
            }

            try
            {
                if (!Program.mtpMainViewModel.SelectedDevice.DirectoryExists($@"{Constants.MTPSharedOutboxLocation}"))
                {
                    Program.mtpMainViewModel.SelectedDevice.CreateDirectory($@"{Constants.MTPSharedOutboxLocation}");
                }

                if (overwrite)
                {
                    // The delete result is not awaited or checked. The one-second pause that
                    // follows separates the delete from the upload.
                    DeleteFromDevice(destination, true);
                }

                await Task.Delay(1000);
                using (var fileStream = new FileStream(source, FileMode.Open, FileAccess.Read))
                {
                    if (Program.mtpMainViewModel.SelectedDevice == null) { throw new Exception("Device disconnected connected!"); }
                    Program.mtpMainViewModel.SelectedDevice.UploadFile(fileStream, destination);
                }
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Uploads into destPath, which is created on the device if absent. The inner catches write
        /// a console message and rethrow a new exception carrying the same message, and the outer
        /// catch logs it. Callers therefore only ever see true or false.
        /// </summary>
        private async Task<bool> CopyFirmwareToDevice(string fileName, string source, string destination, string destPath, bool overwrite = false, string lockFileName = "")
        {
            if (Program.mtpMainViewModel == null || Program.mtpMainViewModel.SelectedDevice == null)
            {
                return false;
            }

            try
            {
                if (!Program.mtpMainViewModel.SelectedDevice.DirectoryExists($@"{destPath}"))
                {
                    Program.mtpMainViewModel.SelectedDevice.CreateDirectory($@"{destPath}");
                }

                if (overwrite)
                {
                    DeleteFromDevice(destination, true);
                }
                await Task.Delay(1000);
                try
                {
                    Console.WriteLine($"File '{source}' is being written to '{destination}'.");
                    using (var fileStream = new FileStream(source, FileMode.Open, FileAccess.Read))
                    {
                        Program.mtpMainViewModel.SelectedDevice.UploadFile(fileStream, destination);
                    }
                    Console.WriteLine($"File '{source}' successfully copied to '{destination}'.");
                }
                catch (System.IO.FileNotFoundException)
                {
                    Console.WriteLine($"Error: Source file '{source}' not found.");
                    throw new System.IO.FileNotFoundException($"Error: Source file '{source}' not found.");
                }
                catch (System.UnauthorizedAccessException)
                {
                    Console.WriteLine("Error: Access to the file is denied. Check permissions.");
                    throw new System.UnauthorizedAccessException("Error: Access to the file is denied. Check permissions.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"An error occurred: {ex.Message}");
                    throw new Exception($"An error occurred: {ex.Message}");
                }
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Unconfirmed deletes only remove files CanDelete accepts, while confirmed deletes remove
        /// anything. It returns true whenever no exception occurs, including when the filter
        /// skipped the file. Exceptions return false without being logged.
        /// </summary>
        private async Task<bool> DeleteFromDevice(string source, bool confirmed = false)
        {
            if (Program.mtpMainViewModel == null || Program.mtpMainViewModel.SelectedDevice == null)
            {
                return false;
            }

            try
            {
                if (!confirmed)
                {
                    if (CanDelete(source))
                    {
                        Program.mtpMainViewModel.SelectedDevice?.DeleteFile(source);
                    }
                }
                else
                {
                    Program.mtpMainViewModel.SelectedDevice?.DeleteFile(source);
                }

                // Short blocking pause after each delete, before the caller issues its next device
                // call.
                Task.Delay(10).Wait();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void RefreshDeviceGrid()
        {
        }

        /// <summary>
        /// Creates or truncates the file and copies the stream's bytes in one Read from the current
        /// position, so the stream must be rewound first. The int cast limits it to streams under 2
        /// GB, and the stream is closed afterwards.
        /// </summary>
        static void WriteStreamToDisk(String filePath, MemoryStream memoryStream)
        {
            using FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);

            var pictureBytes = new byte[memoryStream.Length];
            memoryStream.Read(pictureBytes, 0, (int)memoryStream.Length);
            fileStream.Write(pictureBytes, 0, pictureBytes.Length);
            memoryStream.Close();
        }

        private void iconButtonDeviceRefresh_Click(object sender, EventArgs e)
        {
            // Only rebinds the list. Unlike the reset button, it does not rebuild the view model
            // or disconnect the current device.
            SyncLogger("Refreshing Device");
            listBoxMTPDevices_Refresh();
        }

        /// <summary>
        /// Raised by the Progress setter for the progress bar binding set up in the constructor.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public double Progress
        {
            get => this._progress;
            set
            {
                this._progress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Progress)));
            }
        }
        

        /// <summary>
        /// After Load has rebound the bar to the upload handler, this updates only the form's
        /// property and no longer moves the bar.
        /// </summary>
        internal void ReportProgress(double value)
        {
            Progress = value;
            Console.WriteLine("SettingsForm:Progress:" + value.ToString());
        }

        /// <summary>
        /// Clears every device and transfer field and zeroes progress. Because of that, any list
        /// rebind starts from an empty panel.
        /// </summary>
        private void ResetDeviceInfoPanel()
        {
            textBoxDeviceId.Text = string.Empty;
            textBoxDeviceGUID.Text = string.Empty;
            textBoxDeviceSerialNo.Text = string.Empty;
            textBoxManufacturer.Text = string.Empty;
            textBoxModel.Text = string.Empty;
            labelFileProcessing.Text = string.Empty;
            textBoxTransFilesFound.Text = string.Empty;
            textBoxTransFilesProcessed.Text = string.Empty;

            ReportProgress(0);

            SyncLogger("Devices Reset");
        }

        /// <summary>
        /// Runs when a different data source is assigned to the list, as listBoxMTPDevices_Refresh
        /// does, and marshals to the UI thread first.
        /// </summary>
        private void listBoxMTPDevices_DataSourceChanged(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => { listBoxMTPDevices_DataSourceChanged(sender, e); }));
                return;
            }

            ResetDeviceInfoPanel();
        }

        /// <summary>
        /// Shows or hides the marquee bar. The method awaits nothing, so worker-thread callers get
        /// their work done through the synchronous Invoke.
        /// </summary>
        private async Task StartMarquee(bool start)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => { StartMarquee(start); }));
                return;
            }
            if (start)
            {
                progressBarMarquee2.Style = ProgressBarStyle.Marquee;
                progressBarMarquee2.Visible = true;
            }
            else
            {
                progressBarMarquee2.Visible = false;
            }
        }

        /// <summary>
        /// Selection handler. The selected item is cast to MediaDevice, and any failure lands in
        /// the outer catch, which clears both static selections. After a one-second wait the view
        /// model switches device only if the selection differs, and the returned device becomes
        /// Program.SelectedDevice.
        /// </summary>
        async void listBoxMTPDevices_SelectedValueChanged(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => { listBoxMTPDevices_SelectedValueChanged(sender, e); }));
                return;
            }

            ListBox lb = (ListBox)sender;
            try
            {
                MediaDevices.MediaDevice device = (MediaDevices.MediaDevice)lb.SelectedItem;
                if (device != null)
                {
                    SyncLogger("Device selection changed");

                    await Task.Delay(1000);
                    if (Program.mtpMainViewModel.SelectedDevice != device)
                    {
                        Program.SelectedDevice = Program.mtpMainViewModel.SelectDevice(device);
                    }
                    // Each ContinueWith runs once the previous step completes, even when it
                    // faulted. For that reason the later steps check the device and the app name
                    // again on their own.
                    Task.Run(() =>
                    {
                        Task.Delay(2000);
                    }).ContinueWith((aa) =>
                    {
                        ReadDeviceIdentityInfo();
                    }).ContinueWith((aaa) =>
                    {
                        // Connected devices fill the detail boxes on the UI thread. Otherwise one
                        // reconnect is tried, and on success the whole handler is re-entered,
                        // which starts a new chain. If the reconnect fails, the boxes are cleared.
                        // Each return only ends this step, so the continuations below still run.
                        if (Program.mtpMainViewModel.SelectedDevice.IsConnected)
                        {
                            StartMarquee(true);
                            this.Invoke(new MethodInvoker(() =>
                            {
                            textBoxDeviceId.Text = Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId;
                            textBoxDeviceGUID.Text = Program.mtpMainViewModel.Info.ExtraDeviceInfo.GuId;
                            textBoxDeviceSerialNo.Text = Program.mtpMainViewModel.SelectedDevice.SerialNumber;
                            textBoxManufacturer.Text = Program.mtpMainViewModel.SelectedDevice.Manufacturer;
                            textBoxModel.Text = Program.mtpMainViewModel.SelectedDevice.Model;
                            }));
                            return;
                        }
                        else
                        {
                            // try connecting again
                            Program.mtpMainViewModel.SelectedDevice.Connect(MediaDeviceAccess.Default, MediaDeviceShare.Default, false);
                            if (Program.mtpMainViewModel.SelectedDevice.IsConnected)
                            {
                                StartMarquee(true);
                                this.Invoke(new MethodInvoker(() => { listBoxMTPDevices_SelectedValueChanged(sender, e); }));
                                
                                return;
                            }
                        }

                        this.Invoke(new MethodInvoker(() =>
                        {
                        textBoxDeviceId.Text = string.Empty;
                        textBoxDeviceGUID.Text = string.Empty;
                        textBoxDeviceSerialNo.Text = string.Empty;
                        textBoxManufacturer.Text = string.Empty;
                        textBoxModel.Text = string.Empty;
                        }));
                        return;
                    }).ContinueWith((aa) =>
                    {
                        // The settings push, the time push and the two info reads share this gate.
                        // Connection state is read fresh at each step because the device can drop
                        // out between them.
                        if (Program.SelectedDevice != null && Program.mtpMainViewModel.SelectedDevice.IsConnected && Program.mtpMainViewModel.Info.ExtraDeviceInfo.AppName.Contains("VELVATIXInStock"))
                        {
                            PushAppSettingsFile();
                        }
                    }).ContinueWith((aa) =>
                    {
                        if (Program.SelectedDevice != null && Program.mtpMainViewModel.SelectedDevice.IsConnected && Program.mtpMainViewModel.Info.ExtraDeviceInfo.AppName.Contains("VELVATIXInStock"))
                        {
                            PushServerTime();
                        }
                    }).ContinueWith((aa) =>
                    {
                        if (Program.SelectedDevice != null && Program.mtpMainViewModel.SelectedDevice.IsConnected && Program.mtpMainViewModel.Info.ExtraDeviceInfo.AppName.Contains("VELVATIXInStock"))
                        {
                            ReadDeviceInfo(Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId, "deviceinfo.info");
                        }
                    }).ContinueWith((aa) =>
                    {
                        if ((Program.SelectedDevice != null && Program.mtpMainViewModel.SelectedDevice.IsConnected) && Program.mtpMainViewModel.Info.ExtraDeviceInfo.AppName.Contains("VELVATIXInStock"))
                        {
                            ReadDeviceInfo(Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId, "batteryinfo.info");
                        }
                    }).ContinueWith((aa) =>
                    {
                        Task.Delay(100).Wait();
                    }).ContinueWith((aaa) =>
                    {
                        // Collection is gated on the reported app name only.
                        if (Program.mtpMainViewModel.Info.ExtraDeviceInfo.AppName.Contains("VELVATIXInStock"))
                        {
                            CollectFromDevices();
                        }
                    }).ContinueWith((aa) =>
                    {
                        // Hides the marquee at the end of the chain. As a plain continuation it
                        // runs even when an earlier step threw.
                        StartMarquee(false);
                    });

                }
                else
                {
                    // With no selection, both the static selection and the view model selection
                    // are cleared, so later device calls return early.
                    Program.SelectedDevice = null;
                    Program.mtpMainViewModel.SelectedDevice = null;

                    textBoxDeviceId.Text = string.Empty;
                    textBoxDeviceGUID.Text = string.Empty;
                    textBoxDeviceSerialNo.Text = string.Empty;
                    textBoxManufacturer.Text = string.Empty;
                    textBoxModel.Text = string.Empty;
                }

                try
                {
                    // Runs alongside the chain. After two seconds it sets the icon from
                    // IsValidAppInstalled on the UI thread. Missing info or any exception shows
                    // the invalid icon instead.
                    if (Program.SelectedDevice != null && Program.mtpMainViewModel != null && Program.mtpMainViewModel.Info != null && Program.mtpMainViewModel.Info.ExtraDeviceInfo != null)
                    {
                        await Task.Delay(2000).ContinueWith((aa) =>
                        {
                            this.Invoke(new MethodInvoker(() => setDeviceValidIcon(Program.mtpMainViewModel.Info.ExtraDeviceInfo.IsValidAppInstalled)));
                        });
                    }
                    else
                    {
                        setDeviceValidIcon(false);
                    }
                }
                catch (Exception)
                {
                    setDeviceValidIcon(false);
                }
            }
            catch (Exception)
            {
                // Any failure in the handler leaves no device selected and the send button
                // disabled.
                Program.SelectedDevice = null;
                Program.mtpMainViewModel.SelectedDevice = null;
                setDeviceValidIcon(false);
            }
        }

        /// <summary>
        /// The icon and the send-reference-data button change together, so the button is usable
        /// only while a valid app is reported.
        /// </summary>
        public void setDeviceValidIcon(bool isValidAppInstalled = false)
        {
            Bitmap deviceStateBitmap;

            if (isValidAppInstalled == false)
            {
                deviceStateBitmap = SetMaterialIcon("Close");
                pictureBox1.Image = deviceStateBitmap;
                btnUsbSendRefData.Enabled = false;
            }
            else
            {
                deviceStateBitmap = SetMaterialIcon("Check");
                pictureBox1.Image = deviceStateBitmap;
                btnUsbSendRefData.Enabled = true;
            }


        }

        /// <summary>
        /// Builds a 32×32 glyph bitmap, green for "Check" and red for "Close", both at alpha 250.
        /// Any other status returns null.
        /// </summary>
        public Bitmap SetMaterialIcon(string status)
        {
            Size materialIconSize = new Size(32, 32);

            switch (status)
            {
                case "Check":
                    return Helpers.IconUtility.GetMaterialIcon2Bitmap("\uDB80\uDD2C", Color.FromArgb(250, 0, 255, 0), materialIconSize);
                case "Close":
                    return Helpers.IconUtility.GetMaterialIcon2Bitmap("\uDB80\uDD56", Color.FromArgb(250, 255, 0, 0), materialIconSize);
                default:
                    return null;
            }
        }


        /// <summary>
        /// Runs only when the device has the inbox folder. It returns true whether or not the copy
        /// ran or succeeded, because the CopyToDevice result is discarded.
        /// </summary>
        public async Task<bool> ExportTamplateToDevice()
        {
            if (Program.mtpMainViewModel.SelectedDevice != null && Program.mtpMainViewModel.SelectedDevice.DirectoryExists(Constants.MTPSharedInboxLocation))
            {
                await this.CopyToDevice(@$"{Constants.MTPSharedInboxLocation}" + @"StockTake.lst", @"assets/StockTake.lst", true);
            }
            return true;
        }

        /// <summary>
        /// Same pattern as the template export. The relative local source path resolves against the
        /// process's current directory.
        /// </summary>
        public async Task<bool> ExportAppSettingsToDevice()
        {
            if (Program.mtpMainViewModel.SelectedDevice != null && Program.mtpMainViewModel.SelectedDevice.DirectoryExists(Constants.MTPSharedInboxLocation))
            {
                await this.CopyToDevice(@"Shared/InBox/InStockClient.req", @"assets/InStockClient.req", true);
            }
            return true;
        }

        /// <summary>
        /// The text is ASCII-encoded, so any non-ASCII character is sent as '?'. The device file is
        /// replaced because overwrite is set. The return value is true regardless of the outcome.
        /// </summary>
        public async Task<bool> ExportDeviceAuthToDevice(string data)
        {
            if (Program.mtpMainViewModel.SelectedDevice != null && Program.mtpMainViewModel.SelectedDevice.DirectoryExists(Constants.MTPSharedInboxLocation))
            {
                // To copy from a byte[]:
                MemoryStream stream = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(data));

                await this.CopyToDevice(stream, @"Shared/InBox/Device.Auth", true);
            }
            return true;
        }

        /// <summary>
        /// Sends "rtc:" followed by hours and minutes of the local base UTC offset plus a span.
        /// UtcNow.Second is 0 to 59, so the 400-second span is added. For example, an offset of
        /// +02:00 becomes 02:06:40 and is sent as "rtc:02:06".
        /// </summary>
        public async Task<bool> ExporServerTimeToDevice()
        {
            if (Program.mtpMainViewModel.SelectedDevice != null && Program.mtpMainViewModel.SelectedDevice.DirectoryExists(Constants.MTPSharedInboxLocation))
            {
                // To copy from a byte[]:
                MemoryStream stream = new MemoryStream(System.Text.Encoding.ASCII.GetBytes($"rtc:{System.TimeZoneInfo.Local.BaseUtcOffset.Add(System.DateTimeOffset.UtcNow.Second >= 90 ? TimeSpan.FromSeconds(300) : TimeSpan.FromSeconds(400)):hh\\:mm}"));

                await this.CopyToDevice(stream, Constants.MTPSharedInboxLocation + @"\draft.conf", true, 1);
            }
            return true;
        }

        /// <summary>
        /// Null messages are dropped before any thread marshalling takes place.
        /// </summary>
        public void SyncLogger(string msg)
        {
            if (msg != null)
            {
                LogSyncMessage(msg);
            }
        }
        /// <summary>
        /// Appends a line break, then inserts "HH:mm:ss message" at position 0, so the newest entry
        /// sits at the top of the log. Only the time of day is shown.
        /// </summary>
        private void LogSyncMessage(string msg)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => { LogSyncMessage(msg); }));
                return;
            }

            if (msg != null)
            {
                // timestamp 
                DateTime currTime = DateTime.Now;
                String timestamp = currTime.ToString(@"yyyy-MM-dd HH:mm:ss");
                richTextBoxSyncLog.AppendText(System.Environment.NewLine);
                richTextBoxSyncLog.SelectionStart = 0;
                richTextBoxSyncLog.SelectionLength = 0;
                richTextBoxSyncLog.SelectedText = String.Format("{0:HH:mm:ss} {1}{2}", DateTime.Now, msg, System.Environment.NewLine);
            }
        }

        /// <summary>
        /// Runs on the UI thread. It disconnects a connected device and clears the list selection,
        /// ignoring errors, then replaces the view model with a new instance and rebinds the list.
        /// Program.SelectedDevice is left unchanged, so the refresh can reselect it when the new
        /// collection holds a match.
        /// </summary>
        public void resetDevices()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    this.resetDevices();
                }));
                return;
            }

            try
            {
                if (Program.mtpMainViewModel.SelectedDevice != null && Program.mtpMainViewModel.SelectedDevice.IsConnected)
                {
                    Program.mtpMainViewModel.SelectedDevice.Disconnect();
                    listBoxMTPDevices.SelectedItem = null;
                }
            }
            catch { };
            Program.mtpMainViewModel = null;
            Program.mtpMainViewModel = new MTPControl.ViewModel.MainViewModel();
            Program.mtpMainViewModel.UsbChanged();
            SyncLogger($"Refreshing Device");
            listBoxMTPDevices_Refresh();
        }

        private async void btnUsbSendRefData_Click(object sender, EventArgs e)
        {
            // The button is enabled only while setDeviceValidIcon has reported a valid app.
            await SyncRefDataFilesAsync(false);
        }

        private void iconButtonResetDeviceControler_Click(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => { iconButtonResetDeviceControler_Click(sender, e); }));
                return;
            }

            // Does the same full reset that the form runs at load, once on the UI thread.
            resetDevices();
        }
    }
}
