/*
 * Runs the main form's startup and handles the grid and toolbar events that follow it. On load it
 * sizes the splitter to the logo, checks folders, logs in, verifies tables, settles the IP address
 * and binds status labels to the view model. It then fills the device grid, shows the licence
 * state and, if no site exists yet, seeds a default site and moves existing rows onto it through a
 * chain of continuations. Selection changes in the file and log grids go through FillRichText,
 * which shows either an image in the capture box or the file's text in the given rich text box.
 * Most handlers first re-run themselves on the UI thread with Invoke or BeginInvoke. Device-grid
 * clicks are dispatched by column name to send requests to a device, show its info, delete it,
 * toggle it or recheck its authorisation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.Properties;
using DordaZo.Services;
using Message = DordaZo.Models.Message;
using MethodInvoker = System.Windows.Forms.MethodInvoker;
using System.Reflection.Emit;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace DordaZo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Performs the startup steps in a fixed order: folders and login come before table checks,
        /// and the IP setting is settled before the labels are bound. It is async only so it can
        /// await the short delay in the default-site branch, so everything before that await runs
        /// synchronously on the UI thread.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            // Fixing Panel1 keeps the logo panel the same size when the form is resized, so only
            // Panel2 grows or shrinks.
            this.splitContainerFullForm.FixedPanel = FixedPanel.Panel1;

            // The splitter distance is set to the image width when the panels sit side by side, or
            // to its height when they are stacked. A 200-pixel-wide logo in a vertical split gives
            // a 200-pixel first panel.
            if (pictureBox1.Image != null)
            {
                if (splitContainerFullForm.Orientation == Orientation.Vertical)
                {
                    splitContainerFullForm.SplitterDistance = pictureBox1.Image.Width;
                }
                else
                {
                    splitContainerFullForm.SplitterDistance = pictureBox1.Image.Height;
                }
            }

            richTextBox2.LanguageOption = RichTextBoxLanguageOptions.UIFonts;

            Utility.VerifyFolders(this);

            WSClientService2.DoLogin();

            setFontCollection();

            setToolbars();

            DBUtility.VerifyTables();

            // The saved address is read first so it can be checked against the addresses the
            // machine actually has.
            ipAddress = Utility.getSettings("appSettings", "IPAddress");

            var localIps = Utility.GetLocalIPAddresses();

            // ipTest is non-null only when the saved address equals one of the local addresses, so
            // a stale address left after a network change counts the same as a missing one.
            string? ipTest = localIps.Where(i => i == ipAddress).FirstOrDefault();

            if (ipAddress == null || ipTest == null)
            {
                // With exactly one local address there is no choice to make, so it is saved and
                // applied automatically. With none or several, the user is told to set one, and
                // ipAddress keeps its unmatched or null value.
                if (localIps.Count == 1)
                {
                    SaveSettings("IPAddress", localIps[0]);
                    setIPAddress(localIps[0]);
                } else
                {
                    this.ShowOwnedMessageBox("Ip Address needs to be set and save in the settings!", "Settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                
            }

            // The bindings use OnPropertyChanged, so later writes to the view model's IPAddress,
            // RegisteredName and RegistrationStatus update the labels at once. IPAddress is
            // assigned before binding so the label starts with the current value.
            if (viewModel != null)
            {
                viewModel.IPAddress = ipAddress;
                LIpAddress.DataBindings.Add("Text", viewModel, "IPAddress", true, DataSourceUpdateMode.OnPropertyChanged);
                LabelRegisteredName.DataBindings.Add("Text", viewModel, "RegisteredName", true, DataSourceUpdateMode.OnPropertyChanged);
                LabelRegisterationStatus.DataBindings.Add("Text", viewModel, "RegistrationStatus", true, DataSourceUpdateMode.OnPropertyChanged);
            }
            // The label is also set directly, which covers the case where there is no view model
            // and so no binding.
            LIpAddress.Text = ipAddress;

            Utility.GetAppStatus();

            FlowLayoutPanel panelMyUserControls = new FlowLayoutPanel
            {
               Dock = DockStyle.Top,
               AutoSize = true,
            };

            gridDevices_AuthStatusCheck();
            PopulateDataGridView();

            SetAuthOptions();

            // These defaults apply when no licence is loaded. The result "UnRegistered" matches no
            // case in the switch below and so falls to the default branch.
            string result = "UnRegistered";
            string status = "OK";
            string registeredName = string.Empty;
            if (Program.ApplicationLicence != null)
            {
                var currProcId = Utility.GetProcessorID();
                viewModel.RegisteredName = Program.ApplicationLicence.registeredname;
                viewModel.RegistrationStatus = Program.ApplicationLicence.licencetype;
                LabelRegisteredName.Text = Program.ApplicationLicence.registeredname;
                LabelRegisterationStatus.Text = Program.ApplicationLicence.licencetype;
                result = Program.ApplicationLicence.licencetype;
                status = Program.ApplicationLicence.Status;
                registeredName = Program.ApplicationLicence.registeredname;

                // A licence whose serverid differs from this machine's processor id is marked
                // "Invalid", both locally and on Program.ApplicationLicence.Status for later
                // readers. "Invalid" matches no switch case, so the unregistered message is shown.
                if (currProcId != Program.ApplicationLicence.serverid) 
                {
                    result = "Invalid";
                    Program.ApplicationLicence.Status = result;
                    LabelRegisterationStatus.Text = Program.ApplicationLicence.licencetype;
                }
            } else
            {
                viewModel.RegisteredName = "UnRegistered";
                viewModel.RegistrationStatus = "UnRegistered";
                LabelRegisteredName.Text = "UnRegistered";
                LabelRegisterationStatus.Text = "UnRegistered";
            } 

            string msg = "";
            // The switch picks the status message and the label colour. Trial with an empty
            // authkey, or one containing "Free", counts as unregistered. Otherwise Trial, Standard
            // and Enterprise show black "Registered To" text only when the status contains "OK",
            // and red text carrying the status when it does not.
            switch (result)
            {
                case "Trial":
                    // Program.ApplicationLicence is non-null in this case, because result can only
                    // become "Trial" by being copied from the licence.
                    if (Program.ApplicationLicence.authkey.Length == 0 || Program.ApplicationLicence.authkey.Contains("Free"))
                    {
                        msg += "NOT Registered or NOT Activated, please contact Contoso Systems.\n If you have already registered then use the Activate button.";
                        unregisteredMessage.Text = "UnRegistered Copy  (" + status + ")";
                        unregisteredMessage.ForeColor = Color.Red;
                    }
                    else
                    {
                        if (status.Contains("OK"))
                        {
                            msg += "Licence type " + Program.ApplicationLicence.licencetype + ".\n for support, please contact Contoso Systems.";
                            unregisteredMessage.Text = "Registered To " + registeredName;
                            unregisteredMessage.ForeColor = Color.Black;
                        }
                        else
                        {
                            msg += "Licence type " + Program.ApplicationLicence.licencetype + ".\n for support, please contact Contoso Systems.";
                            unregisteredMessage.Text = "Registered Copy (" + status + ")";
                            unregisteredMessage.ForeColor = Color.Red;
                        }

                    }
                    break;
                case "Standard":
                case "Enterprise":
                    if (status.Contains("OK"))
                    {
                        msg += "Licence type " + Program.ApplicationLicence.licencetype + ".\n for support, please contact Contoso Systems.";
                        unregisteredMessage.Text = "Registered To " + registeredName;
                        unregisteredMessage.ForeColor = Color.Black;
                    }
                    else
                    {
                        msg += "Licence type " + Program.ApplicationLicence.licencetype + ".\n for support, please contact Contoso Systems.";
                        unregisteredMessage.Text = "Registered Copy (" + status + ")";
                        unregisteredMessage.ForeColor = Color.Red;
                    }
                    break;
                default:
                    msg += "NOT Registered or NOT Activated, please contact Contoso Systems.\n If you have already registered then use the Activate button.";
                    unregisteredMessage.Text = "UnRegistered Copy";
                    unregisteredMessage.ForeColor = Color.Red;
                    break;

            }


            labelAppStatus.Text = msg;

            // Seeding runs only while SiteDataChecked is false. The flag is set after the check
            // whether or not a site was added, so the site table is queried once.
            if (!SiteDataChecked)
            {
                // Reading Result blocks until the site list has loaded. An empty list triggers the
                // seeding.
                if (DBUtility.GetAllSites().Result.Count == 0)
                {
                    // Resetting the Site entry in sqlite_sequence makes SQLite hand out 1 as the
                    // next AUTOINCREMENT id. That is why the updates below can hard-code SiteId =
                    // 1 for the default site.
                    var qry = "UPDATE sqlite_sequence SET seq = 0 WHERE NAME = 'Site'";

                    DBUtility.ExecuteQry("SERVER", qry);

                    await Task.Delay(10);
  
                   
                    // The default site takes its download and upload paths from the current
                    // appSettings values and is created enabled, with WatchPath set to 1.
                    DBUtility.SaveSiteSetting(new SiteModel
                    {
                        Id = 0,
                        SiteName = "Default Site",
                        ShortName = "DFLT",
                        DownloadPath = Utility.getSettings("appSettings", "DownloadPath"),
                        UploadPath = Utility.getSettings("appSettings", "UploadPath"),
                        IsEnabled = 1,
                        WatchPath = 1
                    });

                    Utility.Log($"Default site added");

                    // The chain runs on the thread pool, each step starting after the one before
                    // it has finished. It moves devices, sync history and device transactions to
                    // site 1, empties fileinfo, and then refreshes the UI. Continuations created
                    // with plain ContinueWith run even if an earlier step threw. The chain is not
                    // awaited, so the load handler carries on while it runs.
                    Task task = Task.Run(() =>
                    {
                        
                        qry = $"update devices set SiteId = 1";
                        DBUtility.ExecuteQry("SERVER", qry);

                    }).ContinueWith(aa => {
                        qry = $"update synchistory set SiteId = 1";
                        DBUtility.ExecuteQry("SERVER", qry);
                    }).ContinueWith(aa => {
                        qry = $"update DeviceTrans set SiteId = 1";
                        DBUtility.ExecuteQry("SERVER", qry);
                    }).ContinueWith(aa => {
                        qry = $"delete from fileinfo";
                        DBUtility.ExecuteQry("SERVER", qry);
                    }).ContinueWith(aa => {
                        // The new site is offered in the reference-file site picker, and the
                        // devices show under it.
                        InvokeSiteComboBoxRefresh();
                        gridDevices_DataRefresh(true);
                    });




                }
                SiteDataChecked = true;
            }

            var logPath = Utility.getSettings("appSettings", "LogPath");

            var deviceFilePath = Utility.getSettings("appSettings", "DeviceFilePath");


        }

        /// <summary>
        /// Opens the file behind the selected sync batch row by joining the SBH_FilePath folder
        /// with the SBH_TempFileName name; for example "C:\sync" and "b1.tmp" give
        /// "C:\sync\b1.tmp". Invoke is used here, so a call from a worker thread waits until the UI
        /// has updated.
        /// </summary>
        private void gridSyncBatchHist_SelectionChanged(object? sender, EventArgs e)
        {
            if (this.InvokeRequired)
            { // this is worker thread
                this.Invoke(new MethodInvoker(() => gridSyncBatchHist_SelectionChanged(sender, e)));
                return;
            }

            int i = 0;

            // When no data source is bound nothing changes, and the text box keeps whatever it
            // showed before.
            if (gridSyncBatchHist.DataSource != null)
            {
                if (gridSyncBatchHist.CurrentRow != null && gridSyncBatchHist.CurrentRow.Index != -1)
                {
                    i = gridSyncBatchHist.CurrentRow.Index;

                    DataGridViewRow row = gridSyncBatchHist.Rows[i];

                    // Convert.ToString turns a null or DBNull cell into an empty string. An empty
                    // file name then leaves only the folder path, which File.Exists rejects, so
                    // the text box is cleared.
                    string filepath = Convert.ToString(row.Cells["SBH_FilePath"].Value);
                    string filename = Convert.ToString(row.Cells["SBH_TempFileName"].Value);


                    string? fileToOpen = Path.Combine(filepath, filename);

                    FillRichText(ref richTextBoxSyncBatch, fileToOpen);

                }
                else
                {
                    // With no current row, passing null clears the text box.
                    FillRichText(ref richTextBoxSyncBatch, null);
                }
            }

        }


        private void splitContainer1_Panel1_Paint(object sender, PaintEventArgs e)
        {

        }

        private void gridLogFiles_CellContentClick_1(object sender, DataGridViewCellEventArgs e)
        {

        }

        /// <summary>
        /// Shows the selected server log file, whose full path is in the FullName column, in
        /// richTextBox3. With no current row the box is cleared.
        /// </summary>
        private void gridServerLogFiles_SelectionChanged(object sender, EventArgs e)
        {
            if (gridServerLogFiles.DataSource != null)
            {
                if (gridServerLogFiles.CurrentRow != null && gridServerLogFiles.CurrentRow.Index != -1)
                    FillRichText(ref richTextBox3, Convert.ToString(gridServerLogFiles.CurrentRow.Cells["FullName"].Value));
                else
                    FillRichText(ref richTextBox3, null);
            }
        }

        /// <summary>
        /// Shows the selected client data file, taken from the row's FullName column, in
        /// richTextBox2. With no current row the box is cleared.
        /// </summary>
        private void gridClientDataFiles_SelectionChanged(object sender, EventArgs e)
        {
            int i = 0;

            if (gridClientDataFiles.DataSource != null)
            {
                if (gridClientDataFiles.CurrentRow != null && gridClientDataFiles.CurrentRow.Index != -1)
                {
                    i = gridClientDataFiles.CurrentRow.Index;
                    string? fileToOpen = Convert.ToString(gridClientDataFiles.Rows[i].Cells["FullName"].Value);
                    FillRichText(ref richTextBox2, fileToOpen);

                }
                else
                {
                    FillRichText(ref richTextBox2, null);
                }
            }


        }

        /// <summary>
        /// Files whose extension is in the image list are loaded into DeviceCapturedImage and the
        /// text box is emptied. Any other existing file clears the picture and is read whole as
        /// text. A null or missing path leaves content null, so the text box is cleared while the
        /// picture keeps its last image. The box is passed by ref, so the one routine serves every
        /// grid's text pane.
        /// </summary>
        private void FillRichText(ref RichTextBox rtb, string? aPath)
        {
            // The extension is upper-cased with ToUpperInvariant before the lookup, so ".png" and
            // ".PNG" both match these upper-case entries.
            List<string> imgExt = new List<string>() { ".JPG", ".JPE", ".BMP", ".GIF", ".PNG" };
            string? content = null;

            if (aPath != null && File.Exists(aPath))
            {

                FileInfo fileinfo = new FileInfo(aPath);

                if (imgExt.Contains(fileinfo.Extension.ToUpperInvariant()))
                {
                    DeviceCapturedImage.Image = new Bitmap(aPath);
                }
                else
                {
                    DeviceCapturedImage.Image = null;
                    // FileShare.ReadWrite lets the file be opened even while another process holds
                    // it open for writing, such as a log that is still being appended to.
                    using (FileStream fs = new FileStream(aPath,
                                                            FileMode.Open,
                                                            FileAccess.Read,
                                                            FileShare.ReadWrite))
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        content = sr.ReadToEnd();
                    }
                }
            }

            rtb.Text = content;

        }

        /// <summary>
        /// Refreshes the sync history grid when the user commits a choice in this combo. The
        /// refresh is skipped while _isDeviceComboBoxUpdating is true, so changes to the combo made
        /// while that flag is set do not trigger it.
        /// </summary>
        private void toolStripComboBox1_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            { // this is worker thread
                this.BeginInvoke(new MethodInvoker(() => toolStripComboBox1_SelectionChangeCommitted(sender, e)));
                return;
            }

            if (!_isDeviceComboBoxUpdating)
            {
                gridSyncHist_Refresh();
            }
        }

        /// <summary>
        /// Refreshes the client data file grid on a committed combo choice. It is guarded by the
        /// same _isDeviceComboBoxUpdating flag as the sync history combo.
        /// </summary>
        private void toolStripComboBox2_SelectionChangeCommitted(object? sender, EventArgs e)
        {
            if (this.InvokeRequired)
            { // this is worker thread
                this.BeginInvoke(new MethodInvoker(() => toolStripComboBox2_SelectionChangeCommitted(sender, e)));
                return;
            }

            if (!_isDeviceComboBoxUpdating)
            {
                gridClientDataFiles_Refresh();
            }
        }

        private void gridClientLogFiles_CellContentClick(object? sender, DataGridViewCellEventArgs e)
        {

        }

        /// <summary>
        /// Brings bindingServiceList in line with viewModel.BackendServiceColl, matching on
        /// WinServiceName, and then sets each grid row's status icons. If the source count differs
        /// from the number of grid rows, the list is cleared and rebuilt from scratch. Otherwise
        /// stale names are removed, new ones are added and display names are copied. For example,
        /// source {A,B} and list {A,C} with two grid rows end as {A,B}.
        /// </summary>
        private void gridServiceDataFile_Refresh()
        {
            if (this.InvokeRequired)
            { // this is worker thread
                this.BeginInvoke(new MethodInvoker(() => gridServiceDataFile_Refresh()));
                return;
            }

            try
            {
                Task task = Task.Run(async () =>
                {

                    // ToList takes a snapshot, so the loops below enumerate a fixed copy rather
                    // than the live collection.
                    var mainBindingSrc = viewModel.BackendServiceColl.ToList();

                    if (mainBindingSrc.Count != gridServices.Rows.Count)
                    {
                        bindingServiceList.Clear();
                    }

                    // Remove unneeded BackendServices
                    for (var i = bindingServiceList.Count - 1; i >= 0; i--)
                    {
                        // Walking backwards lets RemoveAt(i) run without shifting the entries that
                        // are still to be checked.
                        if (!mainBindingSrc.Any(x => x.WinServiceName == bindingServiceList[i].WinServiceName))
                        {
                            bindingServiceList.RemoveAt(i);
                        }
                    }

                    // Update list
                    foreach (BackendServices s in mainBindingSrc) 
                    {
                        if (!bindingServiceList.Any(x => x.WinServiceName == s.WinServiceName))
                        {
                            bindingServiceList.Add(s);
                        }
                    }

                    // Update Properties
                    foreach (BackendServices s in mainBindingSrc)
                    {
                        // First always finds a match here, because the previous loop added every
                        // source name that was missing.
                        bindingServiceList.First(x => x.WinServiceName == s.WinServiceName).WinServiceDisplayName = s.WinServiceDisplayName;
                    }

                }).ContinueWith(a => {

                    // Runs after the reconciliation task finishes, so the grid is redrawn from the
                    // updated list before each row's status is read.
                    this.gridServices.Refresh();
                    Task.Delay(100);

                    // Update Status & Bitmaps from shared list rows
                    foreach (DataGridViewRow datarow in gridServices.Rows)
                    {

                        if (!datarow.IsNewRow)
                        {
                            // The service status is looked up by the name in the row's
                            // WinServiceName cell.
                            var status = viewModel.GetServiceStatus(datarow.Cells["WinServiceName"].Value as string);

                            try
                            {
                                // Each row starts with the "ServiceUp" bitmap. Any exception below
                                // switches it to "ServiceDown" and the action icon to
                                // "ServiceOff".
                                SetBitmapToCell(datarow.Cells, "ServiceStatus", "ServiceUp");

                                // A stopped service gets the off icon and "Stopped". Any other
                                // status gets the on icon and a stability check, which is told
                                // whether the service is currently Running; its Result is read
                                // synchronously to pick "Stable" or "Restart required".
                                if (status == ServiceControllerStatus.Stopped )
                                {
                                    SetImageToCell(datarow.Cells, "ServiceAction", "ServiceOff");
                                    datarow.Cells["ServiceStable"].Value = "Stopped";
                                }
                                else
                                {
                                    SetImageToCell(datarow.Cells, "ServiceAction", "ServiceOn");
                                    datarow.Cells["ServiceStable"].Value = viewModel.IsServiceStable(datarow.Cells["WinServiceName"].Value as string, (status == ServiceControllerStatus.Running)).Result ? "Stable" : "Restart required";

                                }
                            }
                            catch (Exception ex)
                            {
                                SetBitmapToCell(datarow.Cells, "ServiceStatus", "ServiceDown");
                                SetImageToCell(datarow.Cells, "ServiceAction", "ServiceOff");
                            }

                        }
                    }



                });


            }
            catch (Exception ex)
            {
                // Only exceptions raised while starting the task reach this handler. Failures
                // inside the task or its continuation stay with those tasks.
                Utility.LogError(ex);
            }
        }



        /// <summary>
        /// Runs the same login call made during form load, on the UI thread.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            { // this is worker thread
                this.BeginInvoke(new MethodInvoker(() => button2_Click(sender, e)));
                return;
            }

            WSClientService2.DoLogin();
        }

        /// <summary>
        /// Dispatches a click on the device grid by the clicked column's name. The row is taken
        /// from the first selected cell rather than from e.RowIndex. The log, database and screen
        /// requests each send a Message from "Admin" to the row's device id and report whether
        /// sending succeeded. Any exception is logged along with the clicked column index.
        /// </summary>
        private void gridDevices_CellContentClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (this.gridDevices.InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() => gridDevices_CellContentClick(sender, e)));
                return;
            }

            try
            {
                if (gridDevices.CurrentRow != null && gridDevices.CurrentRow.Index >= 0)
                {
                    if (gridDevices.Columns[e.ColumnIndex].Name == "DV_ReqLogAction")
                    {
                        var selectedRowIndex = gridDevices.SelectedCells[0].RowIndex;

                        var selectedRow = gridDevices.Rows[selectedRowIndex];

                        if (selectedRow != null)
                        {
                            var devId = Convert.ToString(selectedRow.Cells["DV_DeviceId"].Value) ?? "";
                            // Only an exact "Offline" value blocks the request. An empty status
                            // cell converts to an empty string, which is not "Offline", so the
                            // request is still sent.
                            var deviceStatus = Convert.ToString(selectedRow.Cells["DV_VirtualStatus"].Value) ?? "Offline";

                            if (deviceStatus != null && deviceStatus.Equals("Offline"))
                            {
                                this.ShowOwnedMessageBox("Device is Offline!", "Service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return;
                            }

                            Message mess = new Message();
                            mess.From = "Admin";
                            mess.To = devId;
                            // Type carries the enum member's integer value as a decimal string
                            // rather than its name.
                            mess.Type = ((int)MessageTypes.GETLOGFILE).ToString();
                            mess.Content = "Send Log file";


                            // Send's Result is read as the success flag, which makes the click
                            // handler wait until sending has finished.
                            var ret = MessageHandler.Send(mess);

                            var devicePath = Utility.getSettings("appSettings", "DeviceFilePath");

                            // The shown folder is DeviceFilePath joined with the device id. It is
                            // only a hint for the user and is not checked here.
                            var devicefile = Path.Combine(devicePath, mess.To);

                            if (ret.Result)
                            {
                                this.ShowOwnedMessageBox("Request for Log file has been sent!\nYou can find the file in the [" + devicefile + "] folder when it is received.", "Request", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            else
                            {
                                this.ShowOwnedMessageBox("Unable to send the request, Message service not running or disconnected!", "Request", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }

                        }


                    }
                    else
                    if (gridDevices.Columns[e.ColumnIndex].Name == "DV_ReqDBAction")
                    {
                        var selectedRowIndex = gridDevices.SelectedCells[0].RowIndex;

                        var selectedRow = gridDevices.Rows[selectedRowIndex];

                        if (selectedRow != null)
                        {
                            var devId = Convert.ToString(selectedRow.Cells["DV_DeviceId"].Value) ?? "";
                            var deviceStatus = Convert.ToString(selectedRow.Cells["DV_VirtualStatus"].Value) ?? "Offline";

                            if (deviceStatus != null && deviceStatus.Equals("Offline"))
                            {
                                this.ShowOwnedMessageBox("Device is Offline!", "Service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return;
                            }

                            Message mess = new Message();
                            mess.From = "Admin";
                            mess.To = devId;
                            mess.Type = ((int)MessageTypes.GETDATABASE).ToString();
                            mess.Content = "Send Database file";


                            var ret = MessageHandler.Send(mess);
                            var devicePath = Utility.getSettings("appSettings", "DeviceFilePath");

                            var devicefile = Path.Combine(devicePath, mess.To);
                            Thread.Sleep(50);
                            if (ret.Result)
                            {
                                this.ShowOwnedMessageBox("Request for Database file has been sent!\nYou can find the file in the [" + devicefile + "] folder when it is received.", "Request", MessageBoxButtons.OK, MessageBoxIcon.Information);

                            } else
                            {
                                this.ShowOwnedMessageBox("Unable to send the request, Message service not running or disconnected!", "Request", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }

                        }


                    }
                    else
                    if (gridDevices.Columns[e.ColumnIndex].Name == "DV_ReqScreenAction")
                    {
                        var selectedRowIndex = gridDevices.SelectedCells[0].RowIndex;

                        var selectedRow = gridDevices.Rows[selectedRowIndex];

                        if (selectedRow != null)
                        {
                            var devId = Convert.ToString(selectedRow.Cells["DV_DeviceId"].Value) ?? "";

                            var devVirtualStatus = Convert.ToString(selectedRow.Cells["DV_VirtualStatus"].Value) ?? "Offline";

                            // Screen capture is stricter than the log and database requests: it
                            // needs the status to be exactly "Online", so an empty or unknown
                            // status is refused as offline.
                            if (devVirtualStatus.Equals("Online"))
                            {
                                Message mess = new Message();
                                mess.From = "Admin";
                                mess.To = devId;
                                mess.Type = ((int)MessageTypes.SENDSCREENCAPTURE).ToString();
                                mess.Content = "Screen Capture request";
                                var devicePath = Utility.getSettings("appSettings", "DeviceFilePath");

                                var devicefile = Path.Combine(devicePath, mess.To);


                                var ret = MessageHandler.Send(mess);
                                if (ret.Result) 
                                {
                                    this.ShowOwnedMessageBox("Request to send Screen capture file has been sent!\nYou can find the file in the [" + devicefile + "] folder when it is received.", "Request", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                else
                                {
                                    this.ShowOwnedMessageBox("Unable to send the request, Message service not running or disconnected!", "Request", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }


                            }
                            else
                            {
                                this.ShowOwnedMessageBox("Device is Offline!", "Request", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return;

                            }
                        }



                    }
                    else
                    if (gridDevices.Columns[e.ColumnIndex].Name == "DV_ShowInfoAction")
                    {

                        var selectedRowIndex = gridDevices.SelectedCells[0].RowIndex;

                        var selectedRow = gridDevices.Rows[selectedRowIndex];

                        if (selectedRow != null)
                        {


                            var devId = Convert.ToString(selectedRow.Cells["DV_DeviceId"].Value) ?? "";


                            var guid = Convert.ToString(selectedRow.Cells["DV_GUID"].Value) ?? "";

                            bool isOnline = false;

                            // Online state is found by scanning the grid for the first row with
                            // the same DV_GUID and checking that its status is "Online".
                            foreach (DataGridViewRow row in gridDevices.Rows)
                            {
                                if (row.Cells["DV_GUID"].Value.ToString().Equals(guid))
                                {
                                    isOnline = row.Cells["DV_VirtualStatus"].Value.ToString() == "Online";
                                    break;
                                }
                            }
                            try
                            {
                                // The info dialog is modal and owned by this form. Any exception
                                // while building or showing it is reported as a busy database.
                                var f = new DeviceInfoDlg();

                                f.setDeviceId(devId, isOnline);
                                f.ShowDialog(this);

                            }
                            catch (Exception)
                            {

                                this.ShowOwnedMessageBox("Database is busy, please try again later.", "Busy", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }


                        }



                    }
                    else
                    if (gridDevices.Columns[e.ColumnIndex].Name == "DV_DelDeviceAction")
                    {

                        // Asks for confirmation first. Only on Yes are the row's GUID, device id
                        // and status passed to gridDevices_DeleteRec, and any failure there is
                        // shown as a busy database.
                        var Result = MessageBox.Show("Do you want to REMOVE this Device from the database?", "REMOVE", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (Result == DialogResult.Yes)
                        {
                            try
                            {
                                var selectedRowIndex = gridDevices.SelectedCells[0].RowIndex;

                                var selectedRow = gridDevices.Rows[selectedRowIndex];

                                if (selectedRow != null)
                                {
                                    var devId = Convert.ToString(selectedRow.Cells["DV_DeviceId"].Value) ?? "";

                                    var guid = Convert.ToString(selectedRow.Cells["DV_GUID"].Value) ?? "";

                                    var vstatus = Convert.ToString(selectedRow.Cells["DV_VirtualStatus"].Value) ?? "";

                                    gridDevices_DeleteRec(guid, devId, vstatus);

                                }
                            }
                            catch (Exception ex)
                            {

                                this.ShowOwnedMessageBox("Database is busy, please try again later.", "Busy", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                    else
                    if (gridDevices.Columns[e.ColumnIndex].Name == "DV_IsActive")
                    {
                        var selectedRowIndex = gridDevices.SelectedCells[0].RowIndex;

                        var selectedRow = gridDevices.Rows[selectedRowIndex];

                        if (selectedRow != null)
                        {
                            // devGuid holds the DV_DeviceId cell value. The IsActive cell is
                            // converted to an int before both are passed to
                            // gridDevices_ActiveDeactive.
                            var devGuid = Convert.ToString(selectedRow.Cells["DV_DeviceId"].Value) ?? "";
                            var isActive = Convert.ToInt32(selectedRow.Cells["DV_IsActive"].Value);

                            gridDevices_ActiveDeactive(devGuid, isActive);
                        }

                    }
                    else
                    if (gridDevices.Columns[e.ColumnIndex].Name == "DV_Authenticate")
                    {
                        var selectedRowIndex = gridDevices.SelectedCells[0].RowIndex;

                        var selectedRow = gridDevices.Rows[selectedRowIndex];

                        if (selectedRow != null)
                        {
                            var devId = Convert.ToString(selectedRow.Cells["DV_DeviceId"].Value) ?? "";

                            var devGUID = Convert.ToString(selectedRow.Cells["DV_GUID"].Value) ?? "";

                            var devVer = Convert.ToString(selectedRow.Cells["DV_AppVersion"].Value) ?? "";

                            var isAuthorized = Convert.ToInt32(selectedRow.Cells["DV_IsAuthorized"].Value);

                            // Only rows whose DV_IsAuthorized is not 1 prompt the user. On Yes,
                            // Utility.CheckDeviceAuth runs with the id, GUID and app version;
                            // clicking an authorised row does nothing.
                            if (isAuthorized != 1)
                            {
                                var Result = MessageBox.Show("Device is Not Authorised, Please contact Contoso to authorize this device and Refresh here, Do you want to Refresh Now?", "Device", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                                if (Result == DialogResult.Yes)
                                {
                                    Utility.CheckDeviceAuth(devId, devGUID, devVer);
                                }
                                Thread.Sleep(100);

                            }


                        }
                    }
                    else
                    {
                        // Clicks in any other column change nothing and are only logged.
                        Utility.Log("gridDevices_CellContentClick: Index was out of bounds: " + e.ColumnIndex.ToString());
                    }

                }
            }
            catch (Exception ex)
            {
                Utility.Log("gridDevices_CellContentClick: Index was out of bounds: " + e.ColumnIndex.ToString());
                Utility.LogError(ex);
            }


        }


        /// <summary>
        /// Committing the edit as soon as the cell becomes dirty makes check-box style cells raise
        /// CellValueChanged immediately, instead of waiting until focus leaves the cell.
        /// </summary>
        private void gridDevices_CurrentCellDirtyStateChanged(object? sender, EventArgs e)
        {
            if (this.InvokeRequired)
            { // this is worker thread
                this.BeginInvoke(new MethodInvoker(() => gridDevices_CurrentCellDirtyStateChanged(sender, e)));
                return;
            }

            var rowIndex = devicesBinding.Position;

            if (rowIndex >= 0)
            {
                var selectedRow = gridDevices.Rows[rowIndex];
            }


            if (gridDevices.CurrentRow != null &&
                gridDevices.IsCurrentCellDirty == true)
            {
                gridDevices.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void gridDevices_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {
            if (this.InvokeRequired)
            { // this is worker thread
                this.BeginInvoke(new MethodInvoker(() => gridDevices_CellValueChanged(sender, e)));
                return;
            }

            var rowIndex = e.RowIndex;
        }

        private void gridServices_CurrentCellDirtyStateChanged(object? sender, EventArgs e)
        {
            if (this.gridServices.InvokeRequired)
            { // this is worker thread
                this.BeginInvoke(new MethodInvoker(() => gridServices_CurrentCellDirtyStateChanged(sender, e)));
                return;
            }


            // Same immediate commit as the device grid, so edits to service grid cells take effect
            // as soon as they are made.
            if (this.gridServices.IsCurrentCellDirty == true)
            {
                this.gridServices.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void gridServices_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {

        }
    }
}
