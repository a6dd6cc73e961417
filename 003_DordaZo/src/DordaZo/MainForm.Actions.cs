/*
 * Handles the main admin window's toolbar, button and grid actions. These open the registration,
 * settings and USB sync dialogs, restart the process, reload a site's reference files, re-enable a
 * sync batch, and sort and color the history grids. Most handlers check InvokeRequired and repost
 * themselves with BeginInvoke, so their body runs on the UI thread and background tasks can call
 * them. A timer tick reloads credential settings, starts queue work in background tasks and
 * refreshes the grids. Reference reloads remove the stored file record for the site whose path is
 * in labelRefDownloadPath, then ask that site's watcher to copy the file again. A single USB sync
 * form instance is kept in a field, hidden on user close and rebuilt when stale.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using MediaDevices;
using DordaZo.Helpers;
using DordaZo.Models;
using System.Data;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Management;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using DordaZo.Services;
using FontAwesome.Sharp;
using System.Data.SqlClient;
using DordaZo.Database;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.ServiceProcess;
using System.Windows.Forms;
using DordaZo.ViewModel;


namespace DordaZo
{
#pragma warning disable CS8618, CS8602, CS8604, CS8625, CS8600, CS8601, CS8603, CS8618, CS1998, CS0168, CS0162, CS0169
    public partial class MainForm : Form
    {
        private static Boolean Closing = false;

        #region CLASS LEVEL DECLARATIONS
        #region "Register Device"
        /// <summary>
        /// One shared Arial 8-point font, public and static, so other forms and every MainForm
        /// instance use the same Font object.
        /// </summary>
        public static Font FontContent = new Font("Arial", 8);
        #endregion "Register Device"
        #endregion CLASS LEVEL
        /// <summary>
        /// Opens the file for reading with FileShare.None, which fails while any other handle has
        /// it open. Any IOException, including FileNotFoundException, counts as locked. Other
        /// exceptions, such as UnauthorizedAccessException, are not caught and reach the caller.
        /// Virtual, so a derived form can replace the check.
        /// </summary>
        protected virtual bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                // The stream is non-null only if the open succeeded. Closing it releases the
                // exclusive hold, so the check itself leaves no handle that would make the next
                // check report locked.
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }


        private void splitContainer13_Panel1_Paint(object sender, PaintEventArgs e)
        {

        }

        /// <summary>
        /// Reposts itself to the UI thread when needed, then shows the registration request form
        /// modally, owned by this window, so the main form takes no input until it closes.
        /// </summary>
        private void buttonAppActivate_Click(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    buttonAppActivate_Click(sender, e);
                }));
                return;
            }
            RegistrationReqForm RF = new RegistrationReqForm();
            RF.ShowDialog(this);
        }

        /// <summary>
        /// Captures the arguments and path before Application.Exit, then pumps messages for one
        /// second so the current forms can close before the new process is started. The static
        /// Closing flag is set first so code reacting to the exit can read it; the default is
        /// false. This process then ends itself: under Mono, Application.Exit only posts one quit
        /// message, which the pumping swallows (and which ends only the Settings dialog's loop when
        /// called from there), so Application.Run would never return.
        /// </summary>
        public static void restartApp(bool closing = false)
        {
            string commandLineArgs = getCommandLineArgs();
            string executablePath = Application.ExecutablePath;

            try
            {
                Closing = closing;
                Application.Exit();
                wait_allowingEvents(1000);
            }
            catch (ArgumentException)
            {
                // Rethrows unchanged, so an ArgumentException from exiting or pumping escapes
                // before the new process is started.
                throw;
            }

            Process.Start(executablePath, commandLineArgs);
            Environment.Exit(0);
        }

        /// <summary>
        /// Element 0 of Environment.GetCommandLineArgs is the program itself, so it is dequeued and
        /// the rest are joined with single spaces. Example: {"DordaZo.exe", "/x", "1"} gives "/x
        /// 1"; with no arguments the result is an empty string.
        /// </summary>
        private static string getCommandLineArgs()
        {
            Queue<string> args = new Queue<string>(Environment.GetCommandLineArgs());
            args.Dequeue();                                     
            return string.Join(" ", args.ToArray());
        }

        /// <summary>
        /// Busy-waits by wall clock while pumping the message queue with DoEvents, so windows keep
        /// handling messages during the wait. Because it is a do-while, a zero or negative duration
        /// still pumps once. Example: 1000 keeps looping until DateTime.Now is at least 1000 ms
        /// past the start.
        /// </summary>
        private static void wait_allowingEvents(int durationMS)
        {
            DateTime start = System.DateTime.Now;
            TimeSpan diff;

            do
            {
                Application.DoEvents();
                diff = System.DateTime.Now.Subtract(start);
            }
            while (diff.TotalMilliseconds < durationMS);
        }

        /// <summary>
        /// Any exception while building or showing the settings form is logged and reported to the
        /// user as a busy database, whatever its actual cause.
        /// </summary>
        private void buttonSettings_Click(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    buttonSettings_Click(sender, e);
                }));
                return;
            }
            try
            {
                var f = new SettingsForm();
                // Start the form as a modal dialog.
                f.ShowDialog(this);
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
                this.ShowOwnedMessageBox("Database is busy, please try later.", "Busy", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks for confirmation and restarts with the default closing value of false; answering No
        /// does nothing.
        /// </summary>
        private void restartButton_Click(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    restartButton_Click(sender, e);
                }));
                return;
            }
            var result = MessageBox.Show("Do you want to Restart Admin Console?", "Restart", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                restartApp();
            }
        }
        /// <summary>
        /// Static 0/1 toggle read and flipped by timer_Tick. While the service-disabled setting is
        /// 1, StartPrSetTasks starts on ticks where the toggle was 0, which is every other tick.
        /// Example: ticks 1, 3 and 5 start it; ticks 2 and 4 only reset the toggle.
        /// </summary>
        private static int TimerProcessAlternate = 0;
        /// <summary>
        /// Each tick reloads credential settings and branches on IsDHServiceDisabled. When it is 1,
        /// this process does the queue work: StartPrSetTasks on alternate ticks, plus a refresh of
        /// every watcher's manual transaction queue. Otherwise it starts clearing the
        /// reference-file queue. In both cases a background task then refreshes the grids and logs
        /// in to the message service. None of the started tasks is awaited, so a slow run can
        /// overlap the next tick.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            // .Result blocks the tick's thread until the settings task completes.
            if(QueueTransFileWriter.loadCredSettings(silent: true).Result.IsDHServiceDisabled == 1){
                if( TimerProcessAlternate == 0)
                {
                    TimerProcessAlternate = 1;
                    Task.Run(() => Program.Refworker.StartPrSetTasks());
                }
                else
                {
                    TimerProcessAlternate = 0;
                }
                Task.Run(async () =>
                {
                    // Watchers are refreshed one after another; an exception from one stops the
                    // loop, so the rest are skipped for this tick.
                    foreach (var d in Program.RefFileWatcherService.RefFileWatcherServices)
                    {
                        await d.fileHandler.RefreshManualTransQueue();
                    }
                });
                
            }
            else
            {
                Task.Run(()=> Program.Refworker.StartClearRefFilesQueueAsync());
            }
            
            Task.Run(async () =>
            {
                // The file info refresh is awaited first. The other grid refreshes then run in
                // order on the same background task.
                await gridFileInfo_Refresh();
                
                gridDevices_DataRefresh(true);
                gridClientDataFiles_Refresh();
                
                gridSyncHist_Refresh();
                
                gridSyncBatchHist_Refresh();
                Task.Delay(1000);

                // Login is attempted on every tick, from the background task.
                WSClientService2.DoLogin();
            });
        }
        /// <summary>
        /// Runs the message service login on a pool thread, so the UI thread is not blocked while
        /// it connects.
        /// </summary>
        private void messageServiceButton_Click(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    messageServiceButton_Click(sender, e);
                }));
                return;
            }
            Task.Run(() =>
            {
                WSClientService2.DoLogin();
            });
            
        }

        #region Cross-thread Invokes
        /// <summary>
        /// When called from a non-UI thread, posts setMessageServiceStatus to the UI thread with
        /// the given flag.
        /// </summary>
        public void messageServiceStatus(Boolean loggedin)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    setMessageServiceStatus(loggedin);
                }));
                return;
            }
        }

        /// <summary>
        /// Sets the button caption to show the connection state; touches a control, so it must run
        /// on the UI thread.
        /// </summary>
        private void setMessageServiceStatus(Boolean loggedin)
        {
            if (loggedin)
            {
                messageServiceButton.Text = "Message Service Connected";
            }
            else
            {
                messageServiceButton.Text = "Message Service Disconnected";
            }
        }

        /// <summary>
        /// Adds a time-stamped line to the message log box; can be called from any thread.
        /// </summary>
        public void MsgLogger(string msg)
        {
            // Once the form is disposed, the message is dropped, since neither posting to nor
            // updating the disposed controls is possible.
            if (this.IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    MsgLogger(msg);
                }));
                return;
            }
            // Each line is the local time as yyyy-MM-dd HH:mm:ss (24-hour), a space, the message
            // and a newline.
            richTextBox1.AppendText($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}");
            // AppendText leaves the caret at the end, so scrolling to it keeps the newest line in
            // view.
            richTextBox1.ScrollToCaret();
        }

        #endregion Cross-thread Invokes

        /// <summary>
        /// Refreshes the device grid by raising iconToolStripButton6's Click through PerformClick,
        /// so the same handler runs as for a user click.
        /// </summary>
        public void InvokeRefreshDeviceGrid()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    iconToolStripButton6.PerformClick();
                }));
                return;
            }
            // SetDeviceStatus calls this on the UI thread.
            iconToolStripButton6.PerformClick();
        }
        /// <summary>
        /// Writes the key and value into the appSettings section. A failure is shown in an error
        /// box, not thrown, so callers cannot tell whether the save worked.
        /// </summary>
        private void SaveSettings(String k, String v)
        {
            try
            {
                Utility.Log("*****Saving new IP to the setting file");
                Utility.setSettings("appSettings", k, v);
            }
            catch (Exception e)
            {
                this.ShowOwnedMessageBox(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Awaits the reset of all services, so the UI stays responsive meanwhile. The handler is
        /// async void, so an exception from the reset is raised on the UI thread, not returned.
        /// </summary>
        private async void iconButton1_Click(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    iconButton1_Click(sender, e);
                }));
                return;
            }
            await Utility.AllServiceResetAsync();
        }



        /// <summary>
        /// Acts only on the RF_ReloadFileAction column of a data row. It finds the site from the
        /// path in labelRefDownloadPath and refuses if that file is already loading. After a Yes,
        /// it removes the stored record and then has the site's watcher copy the file again.
        /// </summary>
        private async void gridFileInfo_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    gridFileInfo_CellContentClick(sender, e);
                }));
                return;
            }

            // Header cells report RowIndex -1.
            if (e.RowIndex < 0)
            {
                return;
            }


            if (gridFileInfo.Columns[e.ColumnIndex].Name == "RF_ReloadFileAction")
            {
                // Returns a task; each site.Result below blocks until the lookup finishes.
                var site = DBUtility.GetSiteByDownloadPath(labelRefDownloadPath.Text);
                DataGridView? senderGrid = sender as DataGridView;
                if (senderGrid == null) return;

                var filename = senderGrid.Rows[e.RowIndex].Cells["RF_FileName"].Value.ToString();

                Utility.Log($"User pressed Reload Site:{site.Result.Id}, File:{filename} Reference Files button");

                // True means a load of this site and file is already under way, so a second reload
                // is refused.
                if (DBUtility.CheckRefFilesLoadStatus(site.Result.Id,filename))
                {
                    Utility.Log($"Data is already being loaded!");
                    this.ShowOwnedMessageBox($"Data is already being loaded!", "Reference File", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    var result = MessageBox.Show($"Do you want to reload reference file: [{filename}]?", "Reference File", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes)
                    {
                        Utility.Log($"User chose [Yes] to Reload {filename} Reference File!");
                        var ret = DBUtility.RemoveRefFile(site.Result.Id,filename);
                        try
                        {
                            // The continuation runs on a pool thread once the removal task ends,
                            // whether it succeeded or not. It scans the watchers for the one whose
                            // site id matches and starts CopyFiles there without awaiting it.
                            // .Wait() holds the UI thread until this lambda returns.
                            ret.ContinueWith(aaa => {
                                gridFileInfo_Refresh();
                                foreach (var d in Program.RefFileWatcherService.RefFileWatcherServices)
                                {
                                    if (d.fileHandler.siteModel.Id == site.Result.Id)
                                    {
                                        gridFileInfo_Refresh();
                                        return d.fileHandler.CopyFiles(filename).IsCompleted;
                                    }
                                }
                                // Reached when no watcher serves this site, so no file is copied.
                                return false;
                            }).Wait();

                        }
                        catch (Exception exc)
                        {
                            Utility.LogError(exc);
                        }

                    }
                    else
                    {
                        Utility.Log($"User chose [No] to Reload All Reference Files!");
                    }
                }
            }
        }

        /// <summary>
        /// Delegates to ReloadAllReferenceData, which does its own thread check and confirmation.
        /// </summary>
        private async void toolStripButton1_Click(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    toolStripButton1_Click(sender, e);
                }));
                return;
            }
            ReloadAllReferenceData();
        }

        /// <summary>
        /// Same flow as the single-file reload, but for the whole site. It checks the load status
        /// with "ALL" and removes the site's records with no file name. It then passes
        /// "manual.trigger" to CopyFiles on the matching watcher.
        /// </summary>
        void ReloadAllReferenceData()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    ReloadAllReferenceData();
                }));
                return;
            }
            var site = DBUtility.GetSiteByDownloadPath(labelRefDownloadPath.Text);
            Utility.Log($"User pressed Reload All Reference Files button for site:{site.Result.ShortName}");

            // "ALL" is passed as the file name to ask about a load of the whole site.
            if (DBUtility.CheckRefFilesLoadStatus(site.Result.Id, "ALL"))
            {
                Utility.Log($"Data is already being loaded!");
                this.ShowOwnedMessageBox($"Data is already being loaded!", "Reference File", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            var result = MessageBox.Show("Do you want to reload ALL reference files?", "Reference File", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                Utility.Log("User chose [Yes] to Reload All Reference Files!");
                var ret = DBUtility.RemoveRefFile(site.Result.Id);
                try
                {
                    // The grid is refreshed once right away, possibly before removal finishes, and
                    // again inside the continuation when a matching watcher is found.
                    gridFileInfo_Refresh();
                    ret.ContinueWith(aaa => {
                        foreach (var d in Program.RefFileWatcherService.RefFileWatcherServices)
                        {
                            if (d.fileHandler.siteModel.Id  == site.Result.Id)
                            {
                                gridFileInfo_Refresh();
                                return d.fileHandler.CopyFiles("manual.trigger").IsCompleted;
                            }
                        }
                        return false;
                    }).Wait();

                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                }
            }
            else
            {
                Utility.Log("User chose [No] to Reload All Reference Files!");
            }
        }

        /// <summary>
        /// Toolbar refresh of the batch history grid.
        /// </summary>
        private void iconToolStripButton1_Click_2(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    iconToolStripButton1_Click_2(sender, e);
                }));
                return;
            }
            gridSyncBatchHist_Refresh();
        }


        /// <summary>
        /// Acts only on the SBH_ReSyncAction column. The batch id is read from cell index 1 of the
        /// row holding the first selected cell, not from e.RowIndex.
        /// </summary>
        private void gridSyncBatchHist_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (gridSyncBatchHist.Columns[e.ColumnIndex].Name == "SBH_ReSyncAction")
            {
                int index = gridSyncBatchHist.SelectedCells[0].RowIndex;
                // Convert.ToInt32 returns 0 for a null value and throws FormatException for
                // non-numeric text.
                int batchId = Convert.ToInt32(gridSyncBatchHist.Rows[index].Cells[1].Value);
                var result = MessageBox.Show("Do you want to re-sync this batch?", "Batch", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    
                    // Each ContinueWith runs when the task before it ends, on a pool thread. The
                    // tasks returned by the lambdas are not unwrapped, so each next step starts
                    // once the previous lambda has returned. The last step hands the grid refresh
                    // back to the UI thread. The handler does not wait, so the log line below is
                    // written before the chain finishes.
                    DBUtility.ResyncDataEnable(batchId).ContinueWith(a => {
                        return Task.Delay(100);
                    }).ContinueWith(aa => {
                        return viewModel.SyncBatchHistoryDataService.RefreshData();
                    }).ContinueWith(aa=>{ InvokeRefreshBatchHistGrid(); });
                    Utility.Log($"Batch #[{batchId}] Re-Synced by user***");
                    return;
                }
            }
        }
    
        /// <summary>
        /// Callable from any thread; reposts to the UI thread before refreshing the batch history
        /// grid.
        /// </summary>
        public void InvokeRefreshBatchHistGrid()
        {
            
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    InvokeRefreshBatchHistGrid();
                }));
                return;
            }
            gridSyncBatchHist_Refresh();
        }

        #region Usb Device
        /// <summary>
        /// Does nothing while no USB form instance exists.
        /// </summary>
        public void RefreshUSBDevices()
        {
            if (_USBDeviceFormInstance != null)
            {
                _USBDeviceFormInstance.RefreshDeviceList();
            }
        }
        /// <summary>
        /// Keeps one USB sync form in _USBDeviceFormInstance. With no instance, it builds one,
        /// makes user closes hide it, and shows it modally. If the instance is visible, it brings
        /// it forward and later resets and refreshes its devices. If it exists but is hidden, it is
        /// disposed and the call is reposted, so a fresh instance is built. mainfrm is only passed
        /// on to the reposted calls.
        /// </summary>
        public void ShowUSBDeviceForm(Form? mainfrm)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    ShowUSBDeviceForm(mainfrm);
                }));
                return;
            }
            try
            {
                if (_USBDeviceFormInstance == null)
                {
                    _USBDeviceFormInstance = new USBDataSyncForm();
                    _USBDeviceFormInstance.FormClosing += (s, e) =>
                    {
                        // Closes for other reasons, such as application exit, go ahead normally
                        // and end the instance.
                        if (e.CloseReason != CloseReason.UserClosing) return;
                        e.Cancel = true;
                        _USBDeviceFormInstance.Hide();
                    };
                }
                else if (_USBDeviceFormInstance.Visible)
                {
                    _USBDeviceFormInstance.BringToFront();
                    // After one second, resetDevices runs and then RefreshDeviceList, both on pool
                    // threads rather than the UI thread.
                    Task.Delay(1000).ContinueWith(aa => {
                        {
                            _USBDeviceFormInstance.resetDevices();
                            Task.Delay(1000);
                            return;
                        }
                    }).ContinueWith(aa => { _USBDeviceFormInstance.RefreshDeviceList(); });
                    return;
                }
                else
                {
                    // Drops the hidden instance; the reposted call then takes the first branch and
                    // builds a new form.
                    _USBDeviceFormInstance.Dispose();
                    _USBDeviceFormInstance = null;
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        ShowUSBDeviceForm(mainfrm);
                    }));
                    return;
                    
                }
                // Shown modally with no owner; this call returns only when the form is hidden or
                // closed.
                _USBDeviceFormInstance.ShowDialog();
            }
            catch (IndexOutOfRangeException ie)
            {
                // An IndexOutOfRangeException is handled like a stale instance: discarded and
                // rebuilt on the next message-loop pass.
                _USBDeviceFormInstance.Dispose();
                _USBDeviceFormInstance = null;
                BeginInvoke(new MethodInvoker(() =>
                {
                    ShowUSBDeviceForm(mainfrm);
                }));
                return;
            }
            catch (Exception ex)
            {
                // Any other exception only refreshes the device list of the existing instance, if
                // there is one.
                RefreshUSBDevices();
                return;
            }
            
        }
        #endregion Usb Device

        private void iconToolStripButton8_Click(object sender, EventArgs e)
        {

            ShowUSBDeviceForm(this);
            
        }

        private void splitContainerBodyLeft3_SplitterMoved(object sender, SplitterEventArgs e)
        {

        }

        /// <summary>
        /// Parses the selected site id; if parsing fails, siteId stays 0 and site 0 is looked up.
        /// The site's download path goes into labelRefDownloadPath. The reload handlers later read
        /// that label to find the site again.
        /// </summary>
        private void toolStripComboBoxRefSite_SelectedIndexChanged(object sender, EventArgs e)
        {
            int siteId = 0;
            if (toolStripComboBoxRefSite.ComboBox.SelectedValue != null)
            {
                Int32.TryParse(toolStripComboBoxRefSite.ComboBox.SelectedValue.ToString(), out siteId);
                Task<SiteModel?> site = DBUtility.GetSiteById(siteId);
                labelRefDownloadPath.Text = site.Result.DownloadPath;
                gridFileInfo_Refresh();
            }
        }

        private void toolStripComboBoxSyncHist_SelectedIndexChanged(object sender, EventArgs e)
        {
               
        }

        /// <summary>
        /// Colors RF_Status cells by their trimmed text, with case-sensitive matches. Error and
        /// Not-loaded are red, Loading orange-red, Pending yellow and Ready white. Any other value
        /// keeps the default style.
        /// </summary>
        private void gridFileInfo_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            
            if (gridFileInfo.Columns[e.ColumnIndex].Name.Equals("RF_Status"))
            {
                if (e.Value != null)
                {
                    var status = e.Value.ToString().Trim();
                    if (status == "Ready")
                    {
                        e.CellStyle.BackColor = Color.White;
                    }
                    if (status == "Error")
                    {
                        e.CellStyle.BackColor = Color.Red;
                    }
                    if (status == "Loading")
                    {
                        e.CellStyle.BackColor = Color.OrangeRed;
                    }
                    if (status == "Not-loaded")
                    {
                        e.CellStyle.BackColor = Color.Red;
                    }
                    if (status == "Pending")
                    {
                        e.CellStyle.BackColor = Color.Yellow;
                    }
                    
                }
            }
            
        }
        /// <summary>
        /// Builds the icon bitmap with SetMaterialIcon and puts it in the named cell on the UI
        /// thread. Any exception, such as an unknown field name, is ignored and leaves the cell
        /// unchanged.
        /// </summary>
        private void SetBitmapToCell(DataGridViewCellCollection cell, string field, string imgName)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    SetBitmapToCell(cell, field, imgName);
                }));
                return;
            }
            try
            {
                Bitmap bmp = SetMaterialIcon(imgName);
                cell[field].Value = bmp;
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Same as SetBitmapToCell, but the image comes from SetImage; errors again leave the cell
        /// unchanged.
        /// </summary>
        private void SetImageToCell(DataGridViewCellCollection cell, string field, string imgName)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    SetImageToCell(cell, field, imgName);
                }));
                return;
            }
            try
            {
                Image bmp = SetImage(imgName);
                cell[field].Value = bmp;
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// Refreshes the service data file grid.
        /// </summary>
        private void iconButton2_Click(object sender, EventArgs e)
        {
            this.gridServiceDataFile_Refresh();
        }

        private void gridDevices_RowEnter(object sender, DataGridViewCellEventArgs e)
        {
            // Header rows report -1 and are ignored.
            if (e.RowIndex < 0)
            {
                return;
            }
            if (gridDevices.Rows[e.RowIndex].IsNewRow)
            {
            }
        }
        /// <summary>
        /// Shows a message box owned by this form. From a non-UI thread it posts the box and
        /// returns at once, without waiting for the user's answer. On the UI thread it blocks until
        /// the box closes. Once the form is disposed, nothing is shown.
        /// </summary>
        private void ShowOwnedMessageBox(string text,
                string caption,
                MessageBoxButtons buttons = MessageBoxButtons.OK,
                MessageBoxIcon icon = MessageBoxIcon.None)
        {
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(delegate()
                {
                    MessageBox.Show(this, text, caption, buttons, icon);
                }));
            }
            else
            {
                MessageBox.Show(this, text, caption, buttons, icon);
            }
        }
        /// <summary>
        /// Passes the status text to the view model on the UI thread; the returned task is not
        /// awaited.
        /// </summary>
        public void UpdateRefFileStatus(string content)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    UpdateRefFileStatus(content);
                }));
                return;
            }
            viewModel.RefreshRefFilesLoadingStatusAsync(content);
        }

        /// <summary>
        /// The sort direction comes from the column's current glyph. Ascending sorts ASC; None or
        /// Descending sorts DESC. The glyph is then set to match. A BindingSource is used only when
        /// the column has a DataPropertyName; otherwise a DataView source, if present, is sorted.
        /// The chosen column and order are written to the console.
        /// </summary>
        private void gridSyncHist_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {

            DataGridViewColumn column = gridSyncHist.Columns[e.ColumnIndex];
            var bindingSource = gridSyncHist.DataSource as BindingSource;
            string sortedOrder = string.Empty;

            if (bindingSource != null && !string.IsNullOrEmpty(column.DataPropertyName))
            {
                bool isAscending = column.HeaderCell.SortGlyphDirection == System.Windows.Forms.SortOrder.Ascending;
                sortedOrder = isAscending ? "ASC" : "DESC";
                bindingSource.Sort = column.DataPropertyName + " " + (isAscending ? "ASC" : "DESC");
                column.HeaderCell.SortGlyphDirection = isAscending ? System.Windows.Forms.SortOrder.Ascending : System.Windows.Forms.SortOrder.Descending;
            }
            else
            {
                var dataView = gridSyncHist.DataSource as DataView;
                if (dataView != null)
                {
                    bool isAscending = column.HeaderCell.SortGlyphDirection == System.Windows.Forms.SortOrder.Ascending;
                    sortedOrder = isAscending ? "ASC" : "DESC";
                    dataView.Sort = column.DataPropertyName + " " + (isAscending ? "ASC" : "DESC");
                    column.HeaderCell.SortGlyphDirection = isAscending ? System.Windows.Forms.SortOrder.Ascending : System.Windows.Forms.SortOrder.Descending;
                }
            }
            Console.WriteLine($"Column=[{column.DataPropertyName}], Order=[{sortedOrder}]");
        }

        /// <summary>
        /// Same header-click sorting as gridSyncHist_ColumnHeaderMouseClick, applied to the batch
        /// history grid.
        /// </summary>
        private void gridSyncBatchHist_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {

            DataGridViewColumn column = gridSyncBatchHist.Columns[e.ColumnIndex];
            var bindingSource = gridSyncBatchHist.DataSource as BindingSource;
            string sortedOrder = string.Empty;

            if (bindingSource != null && !string.IsNullOrEmpty(column.DataPropertyName))
            {
                bool isAscending = column.HeaderCell.SortGlyphDirection == System.Windows.Forms.SortOrder.Ascending;
                sortedOrder = isAscending ? "ASC" : "DESC";
                bindingSource.Sort = column.DataPropertyName + " " + (isAscending ? "ASC" : "DESC");
                column.HeaderCell.SortGlyphDirection = isAscending ? System.Windows.Forms.SortOrder.Ascending : System.Windows.Forms.SortOrder.Descending;
            }
            else
            {
                var dataView = gridSyncBatchHist.DataSource as DataView;
                if (dataView != null)
                {
                    bool isAscending = column.HeaderCell.SortGlyphDirection == System.Windows.Forms.SortOrder.Ascending;
                    sortedOrder = isAscending ? "ASC" : "DESC";
                    dataView.Sort = column.DataPropertyName + " " + (isAscending ? "ASC" : "DESC");
                    column.HeaderCell.SortGlyphDirection = isAscending ? System.Windows.Forms.SortOrder.Ascending : System.Windows.Forms.SortOrder.Descending;
                }
            }
            Console.WriteLine($"Column=[{column.DataPropertyName}], Order=[{sortedOrder}]");
        }

        /// <summary>
        /// On an explicit dispose, the components container and everything in it are disposed
        /// first, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
