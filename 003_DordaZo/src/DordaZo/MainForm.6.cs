using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Text.Json;
using FontAwesome.Sharp;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.Services;
using Microsoft.Win32;
using static DordaZo.Database.Connection;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;


namespace DordaZo
{
    public partial class MainForm :  Form
    {
        
        private async void MainForm_Load(object sender, EventArgs e)
        {
            // Fixing Panel1 keeps the logo panel's size on resize; the splitter is matched to the
            // logo's width or height depending on the orientation.
            splitContainerFullForm.FixedPanel = FixedPanel.Panel1;
            if (pictureBox1.Image != null)
            {
                if (splitContainerFullForm.Orientation == Orientation.Vertical)
                {
                    splitContainerFullForm.SplitterDistance = pictureBox1.Image.Width;  // Adjust the panel width based on the logo width
                }
                else
                {
                    splitContainerFullForm.SplitterDistance = pictureBox1.Image.Height;  // Adjust the panel height based on the logo height
                }
            }
            richTextBox2.LanguageOption = RichTextBoxLanguageOptions.UIFonts;

            Utility.VerifyFolders(this);
            
            WSClientService2.DoLogin();

            setFontCollection();
            setToolbars();

            // Tables are verified before the grid, licence and site code below queries them.
            DBUtility.VerifyTables();
            
            ipAddress = Utility.getSettings("appSettings", "IPAddress");;
            List<string> localIP = Utility.GetLocalIPAddresses();
            string foundIp = localIP.Where(i => i == ipAddress).FirstOrDefault();
            // The saved address is kept only if it matches one of this machine's addresses.
            // Otherwise it is saved automatically when there is exactly one local address, and the
            // user is asked to set it when there are none or several.
            if ( (ipAddress == null) || (foundIp == null))
            {
                if (localIP.Count == 1)
                {
                    SaveSettings("IPAddress", localIP[0]);
                    setIPAddress(ipAddress);
                }
                else
                {
                    ShowOwnedMessageBox("Ip Address needs to be set and save in the settings!", "Settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            if (viewModel != null)
            {
                viewModel.IPAddress = ipAddress;
                LIpAddress.DataBindings.Add("Text", this.viewModel, "IPAddress", true, DataSourceUpdateMode.OnPropertyChanged);
                LabelRegisteredName.DataBindings.Add("Text", this.viewModel, "RegisteredName", true, DataSourceUpdateMode.OnPropertyChanged);
                LabelRegisterationStatus.DataBindings.Add("Text", this.viewModel, "RegistrationStatus", true, DataSourceUpdateMode.OnPropertyChanged);
            }
            this.LIpAddress.Text = ipAddress;

            var Status = Utility.GetAppStatus();
            FlowLayoutPanel myPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true
            };


            gridDevices_AuthStatusCheck();

            var bindingSource = PopulateDataGridView();

            SetAuthOptions();

            
            string StatusMessage;
            // These defaults apply when no licence is loaded and lead to the default branch of the
            // switch.
            String RegisterationType = "UnRegistered";
            String RegisterationStatus = "OK";
            String RegisteredName = string.Empty;
            if (Program.ApplicationLicence is not null)
            {
                string ProcessorID = Utility.GetProcessorID();
                viewModel.RegisteredName = Program.ApplicationLicence.registeredname;
                viewModel.RegistrationStatus = Program.ApplicationLicence.licencetype;

                LabelRegisteredName.Text = Program.ApplicationLicence.registeredname;
                LabelRegisterationStatus.Text = Program.ApplicationLicence.licencetype;
                RegisterationType = Program.ApplicationLicence.licencetype;
                RegisterationStatus = Program.ApplicationLicence.Status;
                RegisteredName = Program.ApplicationLicence.registeredname;
                // A licence bound to a different processor becomes "Invalid" and falls to the
                // default branch below, so it shows as unregistered while the status label keeps
                // the licence type.
                if (ProcessorID != Program.ApplicationLicence.serverid)
                {
                    RegisterationType = "Invalid";
                    Program.ApplicationLicence.Status = RegisterationType;
                    LabelRegisterationStatus.Text = Program.ApplicationLicence.licencetype;
                }
            }
            else
            {
                viewModel.RegisteredName = "UnRegistered";
                viewModel.RegistrationStatus = "UnRegistered";
                LabelRegisteredName.Text = "UnRegistered";
                LabelRegisterationStatus.Text = "UnRegistered";
            }
            StatusMessage = "";
            switch (RegisterationType)
            {
                // Reached only when a licence is loaded, because RegisterationType stays
                // "UnRegistered" otherwise, so ApplicationLicence is not null here.
                case "Trial":
                    // A trial counts as not activated when its auth key is empty or contains
                    // "Free".
                    if (Program.ApplicationLicence.authkey.Length == 0 || Program.ApplicationLicence.authkey.Contains("Free"))
                    {
                        StatusMessage = StatusMessage + "NOT Registered or NOT Activated, please contact Example Vendor Inc." + "\n If you have already registered then use the Activate button.";
                        unregisteredMessage.Text = $"UnRegistered Copy  ({RegisterationStatus})";
                        unregisteredMessage.ForeColor = Color.Red;
                    }
                    else
                    {
                        // The status is matched by substring, so any status containing "OK" is
                        // treated as valid.
                        if (RegisterationStatus.Contains("OK"))
                        {
                            StatusMessage = StatusMessage +  "Licence type " + Program.ApplicationLicence.licencetype + ".\n for support, please contact Example Vendor Inc.";
                            unregisteredMessage.Text = $"Registered To {RegisteredName}";
                            unregisteredMessage.ForeColor = Color.Black;
                        }
                        else
                        {
                            StatusMessage = StatusMessage +  "Licence type " + Program.ApplicationLicence.licencetype + ".\n for support, please contact Example Vendor Inc.";
                            unregisteredMessage.Text = $"Registered Copy ({RegisterationStatus})";
                            unregisteredMessage.ForeColor = Color.Red;
                        }
                    }
                    break;
                case "Standard":
                case "Enterprise":
                    if (RegisterationStatus.Contains("OK"))
                    {
                        StatusMessage = StatusMessage +  "Licence type " + Program.ApplicationLicence.licencetype + ".\n for support, please contact Example Vendor Inc.";
                        unregisteredMessage.Text = $"Registered To {RegisteredName}";
                        unregisteredMessage.ForeColor = Color.Black;
                    }
                    else
                    {
                        StatusMessage = StatusMessage +  "Licence type " + Program.ApplicationLicence.licencetype + ".\n for support, please contact Example Vendor Inc.";
                        unregisteredMessage.Text = $"Registered Copy ({RegisterationStatus})";
                        unregisteredMessage.ForeColor = Color.Red;
                    }
                    break;
                default:
                    StatusMessage = StatusMessage + "NOT Registered or NOT Activated, please contact Example Vendor Inc." + "\n If you have already registered then use the Activate button.";
                    unregisteredMessage.Text = "UnRegistered Copy";
                    unregisteredMessage.ForeColor = Color.Red;
                    break;
            }

            labelAppStatus.Text = StatusMessage;
            // Default-site seeding is attempted only while SiteDataChecked is false, so it runs
            // once for this form.
            if (!SiteDataChecked)
            {
                // Waits synchronously for the site list; only an empty list triggers seeding.
                if (DBUtility.GetAllSites().Result.Count == 0)
                {
                    // Resetting the Site sequence to 0 while the table is empty makes the next
                    // inserted site get Id 1, which the device update below depends on.
                    string qry = "UPDATE sqlite_sequence SET seq = 0 WHERE NAME = 'Site'";
                    DBUtility.ExecuteQry("SERVER", qry);
                    await Task.Delay(10);
                    DBUtility.SaveSiteSetting(new SiteModel
                    {
                        Id = 0
                        ,
                        SiteName = "Default Site"
                        ,
                        ShortName = "DFLT"
                        ,
                        DownloadPath = Utility.getSettings("appSettings", "DownloadPath")
                        ,
                        UploadPath = Utility.getSettings("appSettings", "UploadPath")
                        ,
                        IsEnabled = 1
                        ,
                        WatchPath = 1
                    });
                    Utility.Log("Default site added");
                    // Every existing device is attached to the default site, assuming it received
                    // Id 1 from the sequence reset above.
                    string qry2 = "update devices set SiteId = 1";
                    // The device update runs on a background task, then the log, the site combo
                    // refresh and the grid refresh follow in that order; a plain ContinueWith runs
                    // whether or not the step before it failed.
                    Task.Run(() => { DBUtility.ExecuteQry2("SERVER", qry2).Wait(); }).ContinueWith(t2 => Utility.Log("added missing sites")).ContinueWith(t2 => PopulateSiteListComboBox()).ContinueWith(t2 => gridDevices_Refresh());

                }
                SiteDataChecked = true;
            }
            string logPath = Utility.getSettings("appSettings", "LogPath");
            string DevicePath = Utility.getSettings("appSettings", "DeviceFilePath");
            return;
        }

        private async void button4_Click(object sender, EventArgs e)
        {
            // When called from another thread, the handler re-posts itself to the UI thread so the
            // settings read and message box run there.
            if(InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    button4_Click(sender, e);

                }));
            }
            else
            {
                DordaZo.Models.Message message = new();
                message.From = "Admin";
                message.To = "Device-0002";
                // The request always goes to the fixed device in To, not to a selected one.
                message.Type = "21";
                message.Content = "Send Log file";
                // The folder shown to the user is DeviceFilePath combined with the target device
                // id, e.g. DeviceFilePath\Device-0002.
                string downloadFolder = Path.Combine(Utility.getSettings("appSettings", "DeviceFilePath"), message.To);
                if (await MessageHandler.Send(message))
                {
                    ShowOwnedMessageBox($"Request to send log file has been sent!\nYou can find the file in the [{downloadFolder}] folder when it is received.", "Request", MessageBoxButtons.OK, MessageBoxIcon.Information);

                }
                else
                    ShowOwnedMessageBox("Unable to send the request, Message service not running or disconnected!", "Request", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void button5_Click(object sender, EventArgs e)
        {
            if(InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    button5_Click(sender, e);

                }));
            }
            else
            {
                DordaZo.Models.Message message = new();
                message.From = "Admin";
                message.To = "Device-0004";
                message.Type = "24";
                message.Content = "Send Screen Capture request";
                string downloadFolder = Path.Combine(Utility.getSettings("appSettings", "DeviceFilePath"), message.To);
                if (await MessageHandler.Send(message))
                {
                    ShowOwnedMessageBox($"Request to send Screen capture file has been sent!\nYou can find the file in the [{downloadFolder}] folder when it is received.", "Request", MessageBoxButtons.OK, MessageBoxIcon.Information);

                }
                else
                    ShowOwnedMessageBox("Unable to send the request, Message service not running or disconnected!", "Request", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /* Data Source Grids (Devices for this site)*/
        private async void gridDevices_RefreshAsync(bool apiCall = false)
        {
            if (this.gridDevices.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() => gridDevices_RefreshAsync(apiCall)));
                return;
            }

            // Prevent reentrancy
            await _semaphore.WaitAsync();
            gridDevicesBusy = true;
            try
            {
                try
                {
                    // Start a background task for processing
                    Task.Run(() =>
                    {
                        PopulateDataGridView();
                        return Task.CompletedTask;
                    }).ContinueWith(t =>
                    {
                        // Process any errors from the task
                        if (t.Exception != null)
                        {
                            // Task exceptions arrive wrapped in an AggregateException, so the
                            // inner exception is the one logged.
                            Utility.LogError(t.Exception.InnerException);
                        }
                    });
                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                }
            }
            finally
            {
                _semaphore.Release();
                // Mark UI update state
                gridDevicesBusy = false;

                await Task.Run(() => Console.WriteLine($"Refreshed Devices (api call: {apiCall})"));
            }
        }

        private async void gridClientDataFiles_Refresh()
        {
            if ( InvokeRequired)
            {
                Console.WriteLine("Unable to refresh Device Files******");
                this.BeginInvoke(new MethodInvoker(() => {
                    gridClientDataFiles_Refresh();
                }) ); 
                return;
            }
            try
            {
                gridClientDataFiles.Cursor = Cursors.WaitCursor;
                var filesDir = Utility.getSettings("appSettings", "DeviceFilePath");
                // Sort column, sort order, selected row key and scroll position are captured here
                // so they can be restored after the list is rebound.
                var currentSortColumn = gridClientDataFiles.SortedColumn?.Name;
                var currentsortOrder = gridClientDataFiles.SortOrder;
                string selectedRowIndex = "";
                var firstDisplayedRowIndex = 0;
                if (gridClientDataFiles.SelectedRows.Count > 0 && gridClientDataFiles.SelectedRows[0].Cells[0] != null)
                {
                    firstDisplayedRowIndex = gridClientDataFiles.FirstDisplayedScrollingRowIndex;
                    // Cells[0] holds the key that is matched against InternalId after the reload.
                    selectedRowIndex = (string)gridClientDataFiles.SelectedRows[0].Cells[0].Value;
                }
                string deviceid = (string)toolStripComboBoxDeviceFiles.ComboBox.SelectedValue;
                // Files for a device are read from DeviceFilePath\<deviceid>. A missing folder
                // loads an empty list and clears the preview.
                string folderToLoad = filesDir + @"\" + deviceid;
                if (Directory.Exists(folderToLoad))
                { 
                    await viewModel.LoadClientFilesAsync(folderToLoad);
                    clientFilesBinding.DataSource = viewModel.ClientFiles;
                    clientFilesBinding.ResetBindings(matchingItemFound: true);
                    gridClientDataFiles.Columns[0].Visible = false;
                    gridClientDataFiles.Columns[1].HeaderText = "File Name";
                    gridClientDataFiles.Columns[2].HeaderText = "Date Time";
                    gridClientDataFiles.Columns[3].HeaderText = "File Size (KB)";
                    gridClientDataFiles.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
                else
                {

                    await viewModel.LoadClientFilesAsync(string.Empty);
                    clientFilesBinding.DataSource = viewModel.ClientFiles;
                    clientFilesBinding.ResetBindings(matchingItemFound: true);
     
                    FillRichText(ref richTextBox2, null);

                }
                Console.WriteLine("Refreshed Device Files******");
                gridClientDataFiles.Cursor = Cursors.Arrow;
                if (currentSortColumn != null)
                {
                    DataGridViewColumn column = gridClientDataFiles.Columns[currentSortColumn];
                    if (column != null)
                    {
                        // Any order other than Ascending is restored as Descending.
                        var sortDirection = (currentsortOrder == SortOrder.Ascending) ? ListSortDirection.Ascending : ListSortDirection.Descending;
                        gridClientDataFiles.Sort(column, sortDirection);
                        column.HeaderCell.SortGlyphDirection = currentsortOrder;
                    }
                }
                if (selectedRowIndex != "")
                {
                    var matchedRows = gridClientDataFiles.Rows.OfType<DataGridViewRow>().Where((DataGridViewRow r) => r.Cells["InternalId"].Value.ToString() == selectedRowIndex).ToArray();
                    if (matchedRows.Length != 0)
                    {
                        matchedRows[0].Selected = true;
                        // -1 means no row was displayed and cannot be assigned back to the grid.
                        if (firstDisplayedRowIndex != -1)
                        {
                            gridClientDataFiles.FirstDisplayedScrollingRowIndex = firstDisplayedRowIndex;
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // The cursor is also reset here so an exception does not leave the wait cursor
                // showing.
                gridClientDataFiles.Cursor = Cursors.Arrow;
            }
        }

        private async void gridFileInfo_CellContentClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    gridFileInfo_CellContentClick(sender, e);
                }));
                return;
            }
            // Header clicks give RowIndex -1 and are ignored.
            if (e.RowIndex >= 0)
            {
                if (gridFileInfo.Columns[e.ColumnIndex].Name == "RF_ReloadFileAction")
                {
                    // The site is looked up from the download path shown in the label; site.Result
                    // waits for that lookup.
                    var site = DBUtility.GetSiteByDownloadPath(labelRefDownloadPath.Text);
                    if (sender is not DataGridView grid)
                    {
                        return;
                    }
                    var filename = grid.Rows[e.RowIndex].Cells["RF_FileName"].Value.ToString();
                    Utility.Log($"User pressed Reload Site:{site.Result.Id}, File:{filename} Reference Files button");
                    // A reload is refused while the same file is still loading for this site.
                    if ( DBUtility.CheckRefFilesLoadStatus(site.Result.Id, filename!))
                    {
                        Utility.Log($"Data is already being loaded!");
                        ShowOwnedMessageBox("Data is already being loaded!", "Reference File", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    DialogResult result = MessageBox.Show($"Do you want to reload reference file: [" + filename + "]?", "Reference File", MessageBoxButtons.YesNo,MessageBoxIcon.Question);
                    if (result == DialogResult.Yes)
                    {
                        Utility.Log($"User chose [Yes] to Reload {filename} Reference File!");
                        // The file's load record is removed first. The continuation then refreshes
                        // the grid and asks the watcher for the matching site to copy the file
                        // again.
                        var ret = DBUtility.RemoveRefFile(site.Result.Id, filename);
                        try
                        {
                             ret.ContinueWith(r =>
                            {
                               gridFileInfo_Refresh();
                                foreach (var item in Program.RefFileWatcherService.RefFileWatcherServices)
                                {
                                    if (item.fileHandler.siteModel.Id == site.Result.Id)
                                    {
                                        gridFileInfo_Refresh();
                                        // Only the first watcher whose site Id matches is used;
                                        // the value reports whether the copy task had already
                                        // completed.
                                        return (item.fileHandler.CopyFiles(filename, copy: false)).IsCompleted;
                                    }
                                }
                                // No watcher exists for this site, so nothing is copied.
                                return false;
                            }).Wait();
                          
                            return;
                        }
                        catch (Exception e2)
                        {
                            Utility.LogError(e2);
                            return;

                        }
                       
                    }
                    Utility.Log($"User chose [No] to Reload All Reference Files!");
                    return;

                }
            }
        }
    }
}
