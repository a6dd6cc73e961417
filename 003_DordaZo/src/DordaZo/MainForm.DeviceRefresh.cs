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
using static System.Windows.Forms.VisualStyles.VisualStyleElement;


namespace DordaZo
{
    public partial class MainForm :  Form
    {
        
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
                    // Run the processing in the background and wait for it, so the semaphore
                    // keeps a second refresh out until this one has filled the grid.
                    await Task.Run(() =>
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
                    // Cells[0] (FullName) holds the key that is matched again after the reload.
                    selectedRowIndex = (string)gridClientDataFiles.SelectedRows[0].Cells[0].Value;
                }
                string deviceid = (string)toolStripComboBoxDeviceFiles.ComboBox.SelectedValue;
                // Files for a device are read from DeviceFilePath\<deviceid>. A missing folder
                // loads an empty list and clears the preview.
                string folderToLoad = Path.Combine(filesDir, deviceid ?? string.Empty);
                if (Directory.Exists(folderToLoad))
                { 
                    await viewModel.LoadClientFilesAsync(folderToLoad);
                    clientFilesBinding.DataSource = viewModel.ClientFiles;
                    clientFilesBinding.ResetBindings(true);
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
                    clientFilesBinding.ResetBindings(true);
     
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
                    var matchedRows = gridClientDataFiles.Rows.OfType<DataGridViewRow>().Where((DataGridViewRow r) => Convert.ToString(r.Cells[0].Value) == selectedRowIndex).ToArray();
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
    }
}
