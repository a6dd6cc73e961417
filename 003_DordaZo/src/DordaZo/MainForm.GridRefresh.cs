/*
 * Reloads and redraws four grids on the main form (reference files, server log files, sync batch
 * history and sync history) and handles clicks that toggle a service in the services grid. Each
 * refresh method first re-queues itself onto the UI thread when called from another thread. It
 * then reloads data through viewModel, rebinds, and reapplies the sort the user had. The log grid
 * restores its selection by file name and its scroll position. The history grids restore the
 * binding source's current DeviceModel. The reference and history refreshes catch exceptions and
 * pass them to Utility.LogError.
 */
using ICSharpCode.SharpZipLib.Zip;
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.Properties;
using Microsoft.WindowsAPICodePack.Dialogs;
using MediaDevices;
using QRCoder;
using System.ComponentModel;
using System.Data;
using System.Management;

namespace DordaZo
{
    public partial class MainForm : Form
    {

        #region - Posting Devices Tab -

        private async Task gridFileInfo_Refresh()
        {
            if (this.InvokeRequired)
            {
                // BeginInvoke queues the call and returns at once. The Task of the queued call is
                // discarded, so a caller awaiting an off-thread call resumes before the grid is
                // actually refreshed.
                this.BeginInvoke((MethodInvoker)(() => { gridFileInfo_Refresh(); }));
                return;
            }

            try
            {
                // The sort column name and order are captured before the reload so they can be
                // reapplied to the reloaded rows.
                var savedSortCol = gridFileInfo.SortedColumn?.Name;
                var savedSortOrder = gridFileInfo.SortOrder;

                int selectedSiteId = 0;
                if (toolStripComboBoxRefSite.ComboBox.SelectedValue != null)
                {
                    // selectedSiteId stays 0 both when nothing is selected and when the value is
                    // not an integer. In either case LoadRefFilesAsync receives 0.
                    int.TryParse(toolStripComboBoxRefSite.ComboBox.SelectedValue.ToString(), out selectedSiteId);
                }

                await viewModel.LoadRefFilesAsync(selectedSiteId);

                if (savedSortCol != null)
                {
                    DataGridViewColumn sortCol = gridFileInfo.Columns[savedSortCol] as DataGridViewColumn;
                    if (sortCol != null)
                    {
                        // Only Ascending maps to Ascending, and every other SortOrder maps to
                        // Descending. A saved Ascending on a column yields Sort(col, Ascending).
                        ListSortDirection sortOrder = savedSortOrder == SortOrder.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
                        gridFileInfo.Sort(sortCol, sortOrder);
                        // The header glyph is set explicitly so the arrow matches the reapplied
                        // order.
                        sortCol.HeaderCell.SortGlyphDirection = savedSortOrder;
                    }
                }

                // Presentation is applied last, after the rows are loaded and sorted.
                RefreshRefFileGridPresentation();
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
        }

        #endregion

        #region - Log Files Tab -
        private async void gridServerLogFiles_Refresh()
        {
            if (this.InvokeRequired)
            {
                Console.WriteLine("Unable to refresh Device Files******");
                this.BeginInvoke((MethodInvoker)(async () => { gridServerLogFiles_Refresh(); }));
                return;
            }

            var savedSortCol = gridServerLogFiles.SortedColumn?.Name;
            var savedSortOrder = gridServerLogFiles.SortOrder;

            var selectedRowFileName = "";
            int scrollingRow = 0;
            // Cell 0 of the selected row holds the key used later to find the same row again. The
            // scroll position is recorded only when a row is selected.
            var currentLastRow = gridServerLogFiles.SelectedRows;
            if (currentLastRow.Count > 0 && currentLastRow[0].Cells[0] != null)
            {
                scrollingRow = gridServerLogFiles.FirstDisplayedScrollingRowIndex;
                selectedRowFileName = (string)currentLastRow[0].Cells[0].Value;
            }
            this.gridServerLogFiles.Cursor = System.Windows.Forms.Cursors.WaitCursor;
            // The log folder comes from the "LogPath" entry of the "appSettings" section.
            var logFilePath = Utility.getSettings("appSettings", "LogPath");
            await viewModel.LoadServerLogFilesAsync(logFilePath);

            serverLogsBinding.DataSource = viewModel.ServerLogFiles;
            // ResetBindings(true) tells the grid the schema may have changed, so columns can be
            // regenerated. The header and visibility setup below must therefore come after it.
            serverLogsBinding.ResetBindings(true);

            // The guard skips column setup when fewer than four columns were generated. Column 0
            // is hidden, yet its cells still supply the key used to restore the selection.
            if (gridServerLogFiles.Columns.Count >= 4)
            {
                gridServerLogFiles.Columns[0].Visible = false;
                gridServerLogFiles.Columns[1].HeaderText = "File Name";
                gridServerLogFiles.Columns[2].HeaderText = "Date Time";
                gridServerLogFiles.Columns[3].HeaderText = "File Size (KB)";
                gridServerLogFiles.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }

            this.gridServerLogFiles.Cursor = System.Windows.Forms.Cursors.Arrow;

            if (savedSortCol != null)
            {
                DataGridViewColumn sortCol = gridServerLogFiles.Columns[savedSortCol];
                if (sortCol != null)
                {
                    ListSortDirection sortOrder = savedSortOrder == SortOrder.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
                    gridServerLogFiles.Sort(sortCol, sortOrder);
                    sortCol.HeaderCell.SortGlyphDirection = savedSortOrder;
                }
            }

            if(selectedRowFileName != "")
            {
                // Rows are matched by comparing cell 0 with the saved file name. Only the first
                // match is selected.
                var selectedRow = gridServerLogFiles.Rows.OfType<DataGridViewRow>().Where(r => r.Cells[0].Value.Equals(selectedRowFileName)).ToArray(); 

                if(selectedRow.Length > 0)
                {
                    selectedRow[0].Selected = true;
                    // FirstDisplayedScrollingRowIndex is -1 when no row was displayed. For
                    // example, if row 12 was the first visible row before the reload, it becomes
                    // the first visible row again.
                    if (scrollingRow != -1)
                    {
                        //Set the first scrolled row in the grid to be the last known scrolled location
                        gridServerLogFiles.FirstDisplayedScrollingRowIndex = scrollingRow;
                    }
                }
            }
        } 
        #endregion

        /// <summary>
        /// Acts only on clicks in the "ServiceAction" column. Cell 0 supplies the service name and
        /// the WinServiceDisplayName cell the name the question shows.
        /// </summary>
        private async void gridServices_CellContentClick_1(object sender, DataGridViewCellEventArgs e)
        {
            if (this.InvokeRequired)
            {
                // Unlike the refresh methods, this uses Invoke, which waits for the UI thread to
                // run the handler.
                this.Invoke((MethodInvoker)(() =>
                {
                    gridServices_CellContentClick_1(sender, e);
                }));
            }
            else
            {
                // The column is checked before the row. Header clicks, with RowIndex -1, get past
                // this check and are stopped by the next one.
                if (gridServices.Columns[e.ColumnIndex].Name == "ServiceAction")
                {
                    if (e.RowIndex >= 0 && sender is DataGridView dataGridView)
                    {
                        string serviceName = dataGridView.Rows[e.RowIndex].Cells[0].Value.ToString();
                        // serviceStatus is read from the WinServiceDisplayName cell and passed to
                        // PowerToggleAsync as its second argument.
                        string serviceStatus = dataGridView.Rows[e.RowIndex].Cells["WinServiceDisplayName"].Value.ToString();

                        bool isRefreshScreen = await Utility.PowerToggleAsync(serviceName, serviceStatus, silent: false);
                        // Thread.Sleep blocks the UI thread for two seconds after the toggle and
                        // before any refresh.
                        System.Threading.Thread.Sleep(2000);
                        if (isRefreshScreen)
                            gridServiceDataFile_Refresh();
                    }
                }
            }
        }

        #region - Sync History Tab -

        private async void gridSyncBatchHist_Refresh()
        {
            if (this.InvokeRequired)
            {
                Console.WriteLine("Unable to call gridSyncBatchHist_Refresh******");
                this.BeginInvoke((MethodInvoker)(() => { gridSyncBatchHist_Refresh(); }));
                return;
            }
            try
            {
                // The current DeviceModel is remembered before the reload so the same item can be
                // reselected afterward.
                var device = bindingSyncBatchHistSource.Current as DeviceModel;

                var deviceFilter = (string)this.toolStripComboBoxSyncBatch.ComboBox.SelectedValue;

                // With no selection in the filter combo, the query uses "<All Devices>".
                if (deviceFilter == null) deviceFilter = "<All Devices>";

                // The data service is refreshed first so that the filtered query below reads the
                // new data.
                await viewModel.SyncBatchHistoryDataService.RefreshData();

                await viewModel.GetSyncBatchHistoryData(deviceFilter);

                // ResetBindings(false) reports value changes only, so existing columns are kept.
                bindingSyncBatchHistSource.ResetBindings(false);

                if (gridSyncBatchHist.SortedColumn != null)
                {
                    var sortOrder = gridSyncBatchHist.SortOrder == SortOrder.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
                    // The column the grid already reports as sorted is sorted again in its current
                    // direction, so the order covers the reloaded rows.
                    gridSyncBatchHist.Sort(gridSyncBatchHist.SortedColumn, sortOrder);
                }

                #region Set Device selection
                if (device != null)
                {
                    // IndexOf returns -1 when the remembered item is no longer in the list. In
                    // that case Position is left where the reload put it.
                    var rowIndex = bindingSyncBatchHistSource.IndexOf(device);

                    if (rowIndex >= 0)
                    {
                        bindingSyncBatchHistSource.Position = rowIndex;
                    }
                } 
                #endregion

            }
            catch (Exception ex)
            {
                // LogError is not awaited here, so the handler returns before logging completes.
                Utility.LogError(ex);
            }
        }
        /// <summary>
        /// Does the same as gridSyncBatchHist_Refresh, but uses the sync history service, combo
        /// box, binding source and grid.
        /// </summary>
        private async void gridSyncHist_Refresh()
        {
            if (this.InvokeRequired)
            {
                Console.WriteLine("Unable to call gridSyncHist_Refresh******");
                this.BeginInvoke((MethodInvoker)(() => { gridSyncHist_Refresh(); }));
                return;
            }
            try
            {
                var device = bindingSyncHistSource.Current as DeviceModel;

                var deviceFilter = (string)this.toolStripComboBoxSyncHist.ComboBox.SelectedValue;

                if (deviceFilter == null) deviceFilter = "<All Devices>";

                await viewModel.SyncHistoryDataService.RefreshData();

                await viewModel.GetSyncHistoryData(deviceFilter);

                bindingSyncHistSource.ResetBindings(false);

                if (gridSyncHist.SortedColumn != null)
                {
                    var sortOrder = gridSyncHist.SortOrder == SortOrder.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
                    gridSyncHist.Sort(gridSyncHist.SortedColumn, sortOrder);
                }

                #region Set Device selection
                if (device != null)
                {
                    var rowIndex = bindingSyncHistSource.IndexOf(device);

                    if (rowIndex >= 0)
                    {
                        bindingSyncHistSource.Position = rowIndex;
                    }
                }
                #endregion

            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
        } 
        #endregion
    }
}
