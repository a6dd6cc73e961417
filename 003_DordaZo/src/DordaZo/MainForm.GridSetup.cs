/*
 * Sets up the form's data grids for devices, services, reference files, sync history and sync
 * batches: which bound property each column shows, which columns are visible, and the icons placed
 * in cells. Each Prepare method runs once to set up its columns. With init set, it schedules that
 * grid's first refresh 500 ms later on a pool thread. Refresh and status methods that can be
 * called from any thread re-post themselves to the UI thread with BeginInvoke before touching
 * controls. Icons come from SetMaterialIcon, which draws through IconUtility; setFontCollection
 * fills that helper's font collection, and a null bitmap is replaced with a blank image. The
 * device grid shares two pieces of state: gridDevicesBusy stops reloads from overlapping, and
 * _deviceCombosKey keeps the three device pickers from being refilled when the device set is
 * unchanged.
 */
using FontAwesome.Sharp;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static DordaZo.Helpers.Utility;

namespace DordaZo
{
    public partial class MainForm : Form
	{
        /// <summary>
        /// Handles data errors in the services grid by context. PreferredSize errors are cancelled.
        /// Commit, Parsing and ClipboardContent errors are logged with their exception message. Any
        /// other context without a ConstraintException passes through untouched.
        /// </summary>
        private void gridServices_DataError(object sender, DataGridViewDataErrorEventArgs anError)
        {
            if (anError.Context == DataGridViewDataErrorContexts.PreferredSize)
            {
                anError.Cancel = true;

            }
            if (anError.Context == DataGridViewDataErrorContexts.Commit)
            {
                DordaZo.Helpers.Utility.Log("gridServices_DataError: " + anError.Exception.Message);
            }
            if (anError.Context == DataGridViewDataErrorContexts.Parsing)
            {
                DordaZo.Helpers.Utility.Log("gridServices_DataError: " + anError.Exception.Message);

            }
            if (anError.Context == DataGridViewDataErrorContexts.ClipboardContent)
            {
                DordaZo.Helpers.Utility.Log("gridServices_DataError: " + anError.Exception.Message);
            }
            // This test does not depend on the context, so a constraint failure raised while
            // parsing is both logged above and marked here.
            if (anError.Exception is ConstraintException)
            {
                DataGridView view = (DataGridView)sender;
                // The event's row and column indexes are used directly, so the error glyph appears
                // on both the row header and the offending cell.
                view.Rows[anError.RowIndex]
                    .ErrorText = "an error";
                view.Rows[anError.RowIndex]
                    .Cells[anError.ColumnIndex].ErrorText = "an error";

                // Suppresses the exception so a constraint violation is only shown, not thrown.
                anError.ThrowException = false;

            }
        }
  
        /// <summary>
        /// Maps a status keyword to a small bitmap. Each known keyword picks a glyph, an ARGB
        /// colour and a size: 14x14 for grid status and action icons, 17x17 for service and toolbar
        /// icons. Matching is exact and case-sensitive. An unknown keyword or null returns null,
        /// and a drawing exception is logged and also returns null, so callers must fall back, as
        /// the refresh methods do with Properties.Resources.Blank.
        /// </summary>
        public System.Drawing.Bitmap SetMaterialIcon(string status)
        {
            try
            {
                // Shared size for the 14-pixel icons; some branches below build an equal or larger
                // Size of their own.
                Size sz = new Size(14, 14);
                if (status == "Online")
                {
                    // Color.FromArgb takes alpha first. Here alpha 250 gives a nearly opaque blue,
                    // while Offline below uses alpha 50 and so draws faint.
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F04A2", Color.FromArgb(250, 0, 0, 255), sz);
                }
                else if (status == "Offline")
                {
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F0783", Color.FromArgb(50, 0, 0, 0), sz);
                }
                else if (status == "Camera")
                {
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F0100", Color.FromArgb(200, 0, 0, 0), sz);
                }
                else if (status == "LogFile")
                {
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F0219", Color.FromArgb(200, 0, 0, 0), sz);
                }
                else if (status == "Database")
                {
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F163B", Color.FromArgb(200, 0, 0, 0), sz);
                }
                else if (status == "Info")
                { 
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F02FC", Color.FromArgb(200, 0, 0, 0), sz); 
                }
                else if (status == "Delete")
                {
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F0A79", Color.FromArgb(200, 255, 0, 0), sz);
                }
                else if (status == "NoAuth")
                {
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F0158", Color.FromArgb(250,102,38,18), new Size(14, 14));
                }
                else if (status == "Auth")
                {
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F0134", Color.FromArgb(250, 38,102,18), new Size(14,14));
                }
                else if (status == "Syncable")
                {
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F0453", Color.FromArgb(250, 0, 0, 255), sz);
                }
                else if (status == "NotSyncable")
                {
                    // The same blue as Syncable but at alpha 50 instead of 250, so the two states
                    // differ only in strength.
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F044F", Color.FromArgb(50, 0, 0, 255), sz);
                }
                else if (status == "ServiceUp")
                {
                    // The service and toolbar icons use 17x17, three pixels larger than the grid
                    // icons.
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F012C", Color.FromArgb(255,143,240,17), new Size(17, 17));
                }
                else if (status == "ServiceDown")
                {
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F0156", Color.FromArgb(255, 77, 16, 5), new Size(17, 17));
                }
                else if (status == "Refresh")
                {
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F13A0", Color.FromArgb(200, 0,0,0), new Size(17, 17));
                }
                else if (status == "Download")
                {
                    return IconUtility.GetMaterialIcon2Bitmap("\U000F01DA", Color.FromArgb(200, 0, 0, 0), new Size(17, 17));
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
            // Reached for any keyword not listed above, or after a drawing error.
            return null;
        }
        /// <summary>
        /// Maps "ServiceOn" and "ServiceOff" to the embedded PowerOn and PowerOff images; any other
        /// value, null included, gives null.
        /// </summary>
        public Image SetImage(String image)
        {
            if (image == "ServiceOn")
            {
                return Properties.Resources.PowerOn;
            }
            else if (image == "ServiceOff")
            {
                return Properties.Resources.PowerOff;
            }
            return null;
        }
        /// <summary>
        /// Writes a device's status word into the hidden DV_VirtualStatus cell and passes it to
        /// SetBitmapToCell for the DV_Status cell, on every row whose device id equals deviceid.
        /// The special id "ALL" updates every row that has an id. When called off the UI thread it
        /// posts itself and returns at once, so the update happens later. Errors are logged twice,
        /// once as a message and once with the full exception.
        /// </summary>
        public void  SetDeviceStatus(String deviceid,string status)
          {
            // "Admin" is dropped before any marshalling, so no UI work is queued for it.
            if (deviceid == "Admin") return;
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(delegate ()
                {
                    SetDeviceStatus(deviceid,status);
                }));
                return;
            }
            bool hasdevice = false;
            try 
            {
                foreach (DataGridViewRow row in gridDevices.Rows)
                {
                    // Rows without a device id are skipped; for "ALL" this is the only filter.
                    if (row.Cells["DV_DeviceId"].Value != null)
                    {
                        // The comparison is an exact, case-sensitive string match on the cell
                        // text.
                        if (row.Cells["DV_DeviceId"].Value.ToString().Equals(deviceid) || (deviceid == "ALL"))
                        {
                            DeviceModel device = deviceBindingList.FirstOrDefault(d => d.DV_DeviceId == row.Cells["DV_DeviceId"].Value.ToString());
                            row.Cells["DV_VirtualStatus"].Value = status;
                            SetBitmapToCell(row.Cells, "DV_Status", status);

                            hasdevice = true;
                        }
                    }

                }
                // A reload is requested only for a named device that matched no row; "ALL" never
                // triggers one. The one-second pause comes before InvokeRefreshDeviceGrid.
                if (!hasdevice && deviceid != "ALL")

                {
                    Thread.Sleep(1000);
                    InvokeRefreshDeviceGrid();
                }
            }
            catch(Exception ex)
            {
                Utility.Log("Error in SetDeviceStatus: " + ex.Message);
                Utility.LogError(ex);
            }
        }
        
        /// <summary>
        /// Handles data errors in the devices grid, first re-posting to the UI thread if needed.
        /// ThrowException is cleared before anything else, so no context ends in a thrown
        /// exception. Each message is logged once unconditionally at the end. Commit,
        /// InitialValueRestoration, Parsing and ClipboardContent errors are therefore logged twice.
        /// </summary>
        private void gridDevices_DataError(object sender, DataGridViewDataErrorEventArgs anError)
        {
            if (gridDevices.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(delegate ()
                {
                    gridDevices_DataError(sender, anError);
                }));
                return;
            }
            try
            {
                // Cleared first so that even if a later step fails into the catch, the grid still
                // does not throw.
                anError.ThrowException = false;
                if (anError.Context == DataGridViewDataErrorContexts.PreferredSize)
                {
                    anError.Cancel = true;
                }
                if (anError.Context == DataGridViewDataErrorContexts.Commit)
                {
                    DordaZo.Helpers.Utility.Log("gridDevices_DataError: " + anError.Exception.Message);
                }
                if (anError.Context == DataGridViewDataErrorContexts.InitialValueRestoration)
                {
                    DordaZo.Helpers.Utility.Log("gridDevices_DataError: " + anError.Exception.Message);
                }
                if (anError.Context == DataGridViewDataErrorContexts.Parsing)
                {
                    DordaZo.Helpers.Utility.Log("gridDevices_DataError: " + anError.Exception.Message);
                }
                if (anError.Context == DataGridViewDataErrorContexts.ClipboardContent)
                {
                    DordaZo.Helpers.Utility.Log("gridDevices_DataError: " + anError.Exception.Message);
                }
                // Marks both the row and the cell so the user can see which value broke the
                // constraint.
                if (anError.Exception is ConstraintException)
                {
                    DataGridView view = (DataGridView)sender;
                    view.Rows[anError.RowIndex].ErrorText = "an error";
                    view.Rows[anError.RowIndex].Cells[anError.ColumnIndex].ErrorText = "an error";
                }
                DordaZo.Helpers.Utility.Log("gridDevices_DataError: " + anError.Exception.Message);

            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
        }
        /// <summary>
        /// Binds the designer's device columns by position, 0 to 14, to DeviceModel property names,
        /// so the designer column order must match this list. It then shows only the listed columns
        /// and makes every column read-only. With init, the first device load runs 500 ms later,
        /// with the pickers refreshed, followed by marking every row Offline.
        /// </summary>
        private void gridDevices_Prepare(bool init = false)
        {
            if (gridDevices.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(delegate ()
                {
                    gridDevices_Prepare(init);
                }));
                return;
            }

           // Puts the site column first on screen whatever its collection position; the bindings
           // below still go by collection index.
           gridDevices.Columns["DV_SiteShortName"].DisplayIndex = 0;
            // Without this, binding a list would add a column for every public property. Only
            // columns given a DataPropertyName receive data.
            gridDevices.AutoGenerateColumns = false;
            gridDevices.Columns[0].DataPropertyName = "DV_SiteShortName";
            gridDevices.Columns[1].DataPropertyName = "DV_RowId";
            gridDevices.Columns[2].DataPropertyName = "DV_DeviceId";
            gridDevices.Columns[3].DataPropertyName = "DV_GUID";
            gridDevices.Columns[4].DataPropertyName = "DV_AppVersion";
            gridDevices.Columns[5].DataPropertyName = "DV_IsActive";
            gridDevices.Columns[6].DataPropertyName = "DV_IsAuthorized";
            gridDevices.Columns[7].DataPropertyName = "DV_SiteId";
            gridDevices.Columns[8].DataPropertyName = "DV_VirtualStatus";
            gridDevices.Columns[9].DataPropertyName = "DV_Authenticate";
            gridDevices.Columns[10].DataPropertyName = "DV_ReqScreenAction";
            gridDevices.Columns[11].DataPropertyName = "DV_ReqLogAction";
            gridDevices.Columns[12].DataPropertyName = "DV_ReqDBAction";
            gridDevices.Columns[13].DataPropertyName = "DV_ShowInfoAction";
            gridDevices.Columns[14].DataPropertyName = "DV_DelDeviceAction";

            List<String> toUnHide = new()
                { "DV_DeviceId", "DV_GUID", "DV_AppVersion","DV_Authenticate",
                    "DV_Status", "DV_ReqScreenAction", "DV_ReqLogAction", "DV_ReqDBAction","DV_ShowInfoAction","DV_DelDeviceAction","DV_SiteShortName"
                };
            // This pass decides the final visibility of every column. DV_VirtualStatus, for one,
            // is hidden: it holds the status word while DV_Status is visible.
            foreach (DataGridViewColumn col in gridDevices.Columns)
            {
                if (toUnHide.Contains(col.Name))
                    col.Visible = true;
                else
                    col.Visible = false;
                col.ReadOnly = true;
            }

            if (init)
            {
                // Delay until the UI shows up
                Task.Delay(500).ContinueWith((t) =>
                {
                    gridDevices_DataRefresh(true);
                }).ContinueWith((t) => { return Task.Delay(100); })
                .ContinueWith((t)=>
                {
                    // "ALL" sets every row that has an id to Offline.
                    SetDeviceStatus("ALL", "Offline");
                });
            }
        }

        /// <summary>
        /// Appends three unbound columns: a text status column and two image columns, for status
        /// and action. It then shows only those plus WinServiceDisplayName, all read-only. Unlike
        /// the device version it does not marshal, so it must be called on the UI thread. With
        /// init, gridServiceDataFile_Refresh runs 500 ms later on a pool thread.
        /// </summary>
        private void gridServices_Prepare(bool init = false)
        {


            DataGridViewTextBoxColumn serviceStable = new()
            {
                HeaderText = "Status",
                Name = "ServiceStable",
                ReadOnly = true,
                Resizable = DataGridViewTriState.False,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 80,
                MinimumWidth = 6
            };

            gridServices.Columns.Add(serviceStable);


            DataGridViewImageColumn serviceStatus = new()
            {
                HeaderText = "",
                Name = "ServiceStatus",
                ReadOnly = true,
                Resizable = DataGridViewTriState.False,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 40,
                MinimumWidth = 6
            };
            gridServices.Columns.Add(serviceStatus);

            // Reuses the variable for a second image column. The first one is already in the
            // Columns collection, so reassigning the variable leaves it in place.
            serviceStatus = new()
            {
                HeaderText = "",
                Name = "ServiceAction",
                ReadOnly = true,
                Resizable = DataGridViewTriState.False,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 40,
                MinimumWidth = 6
            };
            gridServices.Columns.Add(serviceStatus);

            List<String> toUnHide = new()
                { "WinServiceDisplayName","ServiceStatus","ServiceAction","ServiceStable" };
            foreach (DataGridViewColumn col in gridServices.Columns)
            {
                if (toUnHide.Contains(col.Name))
                    col.Visible = true;
                else
                    col.Visible = false;
                col.ReadOnly = true;
            }
            if (init)
            {
                Task.Delay(500).ContinueWith((t) =>
                {
                    gridServiceDataFile_Refresh();
                });
            }
        }
        /// <summary>
        /// Appends the RF_Status text column and the RF_ReloadFileAction image column, then binds
        /// columns 0 to 9 by position. The two new columns go at the end, so those positions
        /// address designer columns only while the designer defines at least ten.
        /// RefreshRefFileGridPresentation fills both added columns and returns early until they
        /// exist. With init, the list is loaded 500 ms later on a pool thread.
        /// </summary>
        private void gridFileInfo_Prepare(bool init = false)
        {
            DataGridViewTextBoxColumn serviceStable = new()
            {
                HeaderText = "Status",
                Name = "RF_Status",
                ReadOnly = true,
                Resizable = DataGridViewTriState.False,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 40,
                MinimumWidth = 6
            };
            gridFileInfo.Columns.Add(serviceStable);

            DataGridViewImageColumn serviceStatus = new()
            {
                HeaderText = "Reload",
                Name = "RF_ReloadFileAction",
                ReadOnly = true,
                Resizable = DataGridViewTriState.False,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = 40,
                MinimumWidth = 6
            };
            gridFileInfo.Columns.Add(serviceStatus);

            
            gridFileInfo.AutoGenerateColumns = false;
            gridFileInfo.Columns[0].DataPropertyName = "RF_SiteShortName";
            gridFileInfo.Columns[1].DataPropertyName = "RF_RowId";
            gridFileInfo.Columns[2].DataPropertyName = "RF_FileName";
            gridFileInfo.Columns[3].DataPropertyName = "RF_UpdateOnDateTime";
            gridFileInfo.Columns[4].DataPropertyName = "RF_HashCode";
            gridFileInfo.Columns[5].DataPropertyName = "RF_FileSize";
            // The "N0" format groups thousands with no decimals; 1234567 shows as 1,234,567 under
            // the current culture's separator.
            gridFileInfo.Columns[5].DefaultCellStyle.Format = "N0";
            gridFileInfo.Columns[5].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            gridFileInfo.Columns[6].DataPropertyName = "RF_Total_Records";
            gridFileInfo.Columns[6].DefaultCellStyle.Format = "N0";
            gridFileInfo.Columns[6].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            gridFileInfo.Columns[7].DataPropertyName = "RF_Loaded_Records";
            gridFileInfo.Columns[7].DefaultCellStyle.Format = "N0";
            gridFileInfo.Columns[7].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            gridFileInfo.Columns[8].DataPropertyName = "RF_DataStatus";
            gridFileInfo.Columns[9].DataPropertyName = "RF_SiteId";
            gridFileInfo.Columns[0].DataPropertyName = "RF_SiteShortName";

            gridFileInfo.Columns[0].Visible = false;
            gridFileInfo.Columns[4].MinimumWidth = 200;
            gridFileInfo.Columns[4].Visible = false;

            List<String> toUnHide = new()
                { "RF_FileName","RF_UpdateOnDateTime","RF_FileSize", "RF_Total_Records","RF_Loaded_Records","RF_Status","RF_ReloadFileAction" };
            // This loop overrides the per-column Visible settings above, so RF_SiteShortName and
            // the hash column end up hidden because they are not in the list.
            foreach (DataGridViewColumn col in gridFileInfo.Columns)
            {
                if (toUnHide.Contains(col.Name))
                    col.Visible = true;
                else
                    col.Visible = false;
                col.ReadOnly = true;
            }

            gridFileInfo.Columns["RF_SiteShortName"].HeaderText = "Site";
            gridFileInfo.Columns["RF_SiteShortName"].MinimumWidth = 100;
            gridFileInfo.Columns["RF_FileName"].HeaderText = "File Name";
            gridFileInfo.Columns["RF_FileName"].MinimumWidth = 150;
            gridFileInfo.Columns["RF_UpdateOnDateTime"].HeaderText = "Last Update";
            gridFileInfo.Columns["RF_UpdateOnDateTime"].Width = 100;
            // Only the header text changes; the number shown is the bound value as formatted by
            // "N0".
            gridFileInfo.Columns["RF_FileSize"].HeaderText = "File Size (KB)";
            gridFileInfo.Columns["RF_FileSize"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            gridFileInfo.Columns["RF_FileSize"].MinimumWidth = 80;
            gridFileInfo.Columns["RF_Total_Records"].HeaderText = "Total Records";
            gridFileInfo.Columns["RF_Total_Records"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            gridFileInfo.Columns["RF_Total_Records"].MinimumWidth = 80;
            gridFileInfo.Columns["RF_Loaded_Records"].HeaderText = "Loaded Records";
            gridFileInfo.Columns["RF_Loaded_Records"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            gridFileInfo.Columns["RF_Loaded_Records"].MinimumWidth = 80;
            gridFileInfo.Columns["RF_Status"].HeaderText = "Status";
            gridFileInfo.Columns["RF_Status"].Width = 60;
            gridFileInfo.Columns["RF_ReloadFileAction"].HeaderText = "Reload";
            gridFileInfo.Columns["RF_ReloadFileAction"].MinimumWidth = 60;
            if (init)
            {
                Task.Delay(500).ContinueWith((t) =>
                {
                    return gridFileInfo_Refresh();
                });
            }
        }
        /// <summary>
        /// Sets the on-screen order by column name, binds columns 0 to 8 by collection index, and
        /// makes every column sortable and read-only. SH_FileSize is bound and formatted but left
        /// hidden because it is missing from the visible list. With init, gridSyncHist_Refresh runs
        /// 500 ms later.
        /// </summary>
        private void gridSyncHist_Prepare(bool init = false)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(delegate ()
                {
                    gridSyncHist_Prepare(init);
                }));
                return;
            }
            // DisplayIndex affects only on-screen order. The bindings below use collection index,
            // so the designer's column order must match these names for each header to sit over
            // its own data.
            gridSyncHist.Columns["SH_RowId"].DisplayIndex = 0;
            gridSyncHist.Columns["SH_DeviceId"].DisplayIndex = 1;
            gridSyncHist.Columns["SH_GUID"].DisplayIndex = 2;
            gridSyncHist.Columns["SH_SiteShortName"].DisplayIndex = 3;
            gridSyncHist.Columns["SH_SyncType"].DisplayIndex = 4;
            gridSyncHist.Columns["SH_SyncDateTime"].DisplayIndex = 5;
            gridSyncHist.Columns["SH_FileName"].DisplayIndex = 6;
            gridSyncHist.Columns["SH_RowsCount"].DisplayIndex = 7;
            gridSyncHist.Columns["SH_FileSize"].DisplayIndex = 8;

            gridSyncHist.AutoGenerateColumns = false;
            gridSyncHist.Columns[0].DataPropertyName = "SH_RowId";
            gridSyncHist.Columns[1].DataPropertyName = "SH_DeviceId";
            gridSyncHist.Columns[2].DataPropertyName = "SH_GUID";
            gridSyncHist.Columns[3].DataPropertyName = "SH_SiteShortName";
            gridSyncHist.Columns[4].DataPropertyName = "SH_SyncType";
            gridSyncHist.Columns[5].DataPropertyName = "SH_SyncDateTime";
            gridSyncHist.Columns[6].DataPropertyName = "SH_FileName";
            gridSyncHist.Columns[7].DataPropertyName = "SH_RowsCount";
            gridSyncHist.Columns[7].DefaultCellStyle.Format = "N0";
            gridSyncHist.Columns[7].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            gridSyncHist.Columns[8].DataPropertyName = "SH_FileSize";
            gridSyncHist.Columns[8].DefaultCellStyle.Format = "N0";
            gridSyncHist.Columns[8].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            gridSyncHist.Columns["SH_RowId"].MinimumWidth = 60;
            gridSyncHist.Columns["SH_SiteShortName"].HeaderText = "Site";
            gridSyncHist.Columns["SH_SiteShortName"].MinimumWidth = 100;
            gridSyncHist.Columns["SH_FileName"].HeaderText = "File Name";
            gridSyncHist.Columns["SH_FileName"].MinimumWidth = 150;
            gridSyncHist.Columns["SH_SyncDateTime"].HeaderText = "Sync Time";
            gridSyncHist.Columns["SH_SyncDateTime"].Width = 100;
            gridSyncHist.Columns["SH_RowsCount"].HeaderText = "Total Records";
            gridSyncHist.Columns["SH_RowsCount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            gridSyncHist.Columns["SH_RowsCount"].MinimumWidth = 80;
            gridSyncHist.Columns["SH_FileSize"].HeaderText = "File Size (KB)";
            gridSyncHist.Columns["SH_FileSize"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            gridSyncHist.Columns["SH_FileSize"].MinimumWidth = 80;
            List<String> toUnHide = new()
                { "SH_RowId", "SH_DeviceId", "SH_GUID", "SH_SiteShortName", "SH_SyncType", "SH_SyncDateTime", "SH_FileName", "SH_RowsCount" };
            foreach (DataGridViewColumn col in gridSyncHist.Columns)
            {
                if (toUnHide.Contains(col.Name))
                    col.Visible = true;
                else
                    col.Visible = false;
                // Automatic header-click sorting needs a bound source that supports sorting, such
                // as a DataView or a sortable IBindingList.
                col.SortMode = DataGridViewColumnSortMode.Automatic;
                col.ReadOnly = true;
            }

            if (init)
            {
                Task.Delay(500).ContinueWith((t) =>
                {
                    gridSyncHist_Refresh();
                });
            }
        }

        /// <summary>
        /// Reloads the device list into the grid and sets each row's action icons. With
        /// refreshCombos the three device pickers are refilled as well, but only when the set of
        /// devices has changed, so a pick in progress is not disturbed. Can be called from any
        /// thread.
        /// </summary>
        public async void gridDevices_DataRefresh(bool refreshCombos = false)
        {
            // Checked before BeginInvoke, because posting to a disposed form throws.
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() => gridDevices_DataRefresh(refreshCombos)));
                return;
            }
            // Both the check and the flag run on the UI thread, so no lock is needed. A refresh
            // requested while another is still awaiting the load is dropped, not queued.
            if (gridDevicesBusy || viewModel == null) return;

            gridDevicesBusy = true;
            try
            {
                // The await resumes on the UI thread's synchronization context, so the cell writes
                // below run where the grid lives.
                await viewModel.LoadDevicesAsync();

                // An icon that cannot be drawn shows blank.
                Image auth = (Image)SetMaterialIcon("Auth") ?? Properties.Resources.Blank;
                // Each icon is drawn once per refresh, and the same Image instance is shared by
                // every row.
                Image noAuth = (Image)SetMaterialIcon("NoAuth") ?? Properties.Resources.Blank;
                Image camera = (Image)SetMaterialIcon("Camera") ?? Properties.Resources.Blank;
                Image logFile = (Image)SetMaterialIcon("LogFile") ?? Properties.Resources.Blank;
                Image database = (Image)SetMaterialIcon("Database") ?? Properties.Resources.Blank;
                Image info = (Image)SetMaterialIcon("Info") ?? Properties.Resources.Blank;
                Image delete = (Image)SetMaterialIcon("Delete") ?? Properties.Resources.Blank;
                foreach (DataGridViewRow row in gridDevices.Rows)
                {
                    // Rows not bound to a DeviceModel are skipped, including any row without a
                    // data item.
                    if (row.DataBoundItem is not DeviceModel device) continue;
                    // Only the value 1 counts as authorised; 0 or any other number gets the NoAuth
                    // icon.
                    row.Cells["DV_Authenticate"].Value = device.DV_IsAuthorized == 1 ? auth : noAuth;
                    row.Cells["DV_ReqScreenAction"].Value = camera;
                    row.Cells["DV_ReqLogAction"].Value = logFile;
                    row.Cells["DV_ReqDBAction"].Value = database;
                    row.Cells["DV_ShowInfoAction"].Value = info;
                    row.Cells["DV_DelDeviceAction"].Value = delete;
                    // A device that has not reported yet counts as offline.
                    if (row.Cells["DV_VirtualStatus"].Value == null)
                    {
                        row.Cells["DV_VirtualStatus"].Value = "Offline";
                        SetBitmapToCell(row.Cells, "DV_Status", "Offline");
                    }
                }

                if (refreshCombos)
                {
                    // Builds a key from GUID and id in list order: devices (a, D1) and (b, D2)
                    // give "a:D1|b:D2". The same devices in a different order give a different key
                    // and so trigger a refill.
                    string devicesKey = string.Join("|", deviceBindingList.Select(d => d.DV_GUID + ":" + d.DV_DeviceId));
                    if (devicesKey != _deviceCombosKey)
                    {
                        _deviceCombosKey = devicesKey;
                        toolStripComboBox1_Refresh(toolStripComboBoxDeviceFiles);
                        toolStripComboBox1_Refresh(toolStripComboBoxSyncHist);
                        toolStripComboBox1_Refresh(toolStripComboBoxSyncBatch);
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
            finally
            {
                gridDevicesBusy = false;
            }
        }
        /// <summary>
        /// Last device key used to fill the pickers. It starts null, and string.Join never returns
        /// null, so the first refresh with refreshCombos always refills.
        /// </summary>
        private string _deviceCombosKey;

        /// <summary>
        /// Fills a device picker with "&lt;All Devices&gt;" first and then every device (DeviceId
        /// shown, DeviceId or GUID as value, as the picker's ValueMember says), keeping the
        /// current pick when it is still there. The refill is flagged so the pickers' change
        /// handlers do not reload their grids for it.
        /// </summary>
        private void toolStripComboBox1_Refresh(ToolStripComboBox combo)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() => toolStripComboBox1_Refresh(combo)));
                return;
            }

            // The finally block clears this flag even when the load fails, so the pickers'
            // handlers are not left muted.
            _isDeviceComboBoxUpdating = true;
            try
            {
                // Captured before DataSource is replaced, because assigning a new source resets
                // the selection.
                var selected = combo.ComboBox.SelectedValue;

                DataTable data = new DataTable();
                data.Columns.Add("DeviceId", typeof(string));
                data.Columns.Add("GUID", typeof(string));
                data.Rows.Add("<All Devices>", "<All Devices>");
                // Devices are read from the database here, not from the grid's binding list.
                foreach (var device in DBUtility.LoadAllDeviceRec().Result)
                {
                    data.Rows.Add(device.DV_DeviceId, device.DV_GUID);
                }

                combo.ComboBox.DataSource = data;
                // Restores the previous pick by value. A value that no longer exists leaves
                // SelectedIndex at -1.
                if (selected != null)
                {
                    combo.ComboBox.SelectedValue = selected;
                }
                // The table always holds at least the "<All Devices>" row, so a lost pick falls
                // back to that first entry.
                if (combo.ComboBox.SelectedIndex < 0 && data.Rows.Count > 0)
                {
                    combo.ComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
            finally
            {
                _isDeviceComboBoxUpdating = false;
            }
        }

        /// <summary>
        /// Asks for the authorisation of every device that is not authorised yet. Runs in the
        /// background; Utility.CheckDeviceAuth decides (licence server when authorisation is
        /// required, else locally) and refreshes the grid.
        /// </summary>
        private void gridDevices_AuthStatusCheck()
        {
            // Devices are checked one at a time, each call awaited. The grid reloads once after
            // the loop. An exception ends the loop early, is logged, and skips the reload.
            Task.Run(async () =>
            {
                try
                {
                    foreach (var device in await DBUtility.LoadAllDeviceRec())
                    {
                        if (device.DV_IsAuthorized != 1)
                        {
                            await Utility.CheckDeviceAuth(device.DV_DeviceId, device.DV_GUID, device.DV_AppVersion);
                        }
                    }
                    // Called from a pool thread; the method posts itself to the UI thread.
                    gridDevices_DataRefresh(false);
                }
                catch (Exception ex)
                {
                    await Utility.LogError(ex);
                }
            });
        }

        /// <summary>
        /// Removes the device record (matched by GUID) and reloads the grid.
        /// </summary>
        private void gridDevices_DeleteRec(string guid, string devId, string vstatus)
        {
            // On failure the user sees a busy message. The grid and pickers are reloaded either
            // way.
            if (DBUtility.DeleteDeviceRecord(guid))
            {
                Utility.Log($"Device [{devId}] ({vstatus}) removed by user");
            }
            else
            {
                this.ShowOwnedMessageBox("Database is busy, please try again later.", "Busy", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            gridDevices_DataRefresh(true);
        }

        /// <summary>
        /// Switches the device between active and inactive (the stored value is the opposite of
        /// isActive) and reloads the grid.
        /// </summary>
        private void gridDevices_ActiveDeactive(string devId, int isActive)
        {
            // Example: isActive 1 logs "set inactive". On failure nothing is shown, but the grid
            // is still reloaded.
            if (DBUtility.ActiveDeactiveDevice(devId, isActive))
            {
                Utility.Log($"Device [{devId}] set {(isActive == 1 ? "inactive" : "active")} by user");
            }
            gridDevices_DataRefresh(false);
        }

        /// <summary>
        /// The manual refresh also refreshes the device pickers when the device set has changed.
        /// </summary>
        private void iconToolStripButton6_Click(object sender, EventArgs e)
        {
            gridDevices_DataRefresh(true);
        }

        /// <summary>
        /// Shows each reference file's load state (fileinfo.datastatus: 0 Ready, 1 Error,
        /// 2 Loading, 3 Pending, -1 Not-loaded) and its reload icon. Runs after every reload of
        /// the list.
        /// </summary>
        private void RefreshRefFileGridPresentation()
        {
            // Checked before marshalling, because posting to a disposed form throws.
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() => RefreshRefFileGridPresentation()));
                return;
            }
            // The status columns are added by gridFileInfo_Prepare on load.
            if (!gridFileInfo.Columns.Contains("RF_Status") || !gridFileInfo.Columns.Contains("RF_ReloadFileAction"))
                return;

            // One reload bitmap is shared by every row.
            Image reload = (Image)SetMaterialIcon("Refresh") ?? Properties.Resources.Blank;
            foreach (DataGridViewRow row in gridFileInfo.Rows)
            {
                if (row.DataBoundItem is not RefFileInfoModel file) continue;
                string status;
                // Example: RF_DataStatus 2 shows "Loading"; -1, or any value outside 0 to 3 such
                // as 7, shows "Not-loaded".
                switch (file.RF_DataStatus)
                {
                    case 0: status = "Ready"; break;
                    case 1: status = "Error"; break;
                    case 2: status = "Loading"; break;
                    case 3: status = "Pending"; break;
                    default: status = "Not-loaded"; break;
                }
                row.Cells["RF_Status"].Value = status;
                row.Cells["RF_ReloadFileAction"].Value = reload;
            }
        }

        /// <summary>
        /// Binds the batch columns by name and adds the re-sync action column. SBH_BatchId must
        /// stay the second column: the re-sync click reads the batch id from cell 1.
        /// </summary>
        private void gridSyncBatchHist_Prepare(bool init = false)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() => gridSyncBatchHist_Prepare(init)));
                return;
            }

            // The guard lets this method run more than once without adding a second re-sync
            // column.
            if (!gridSyncBatchHist.Columns.Contains("SBH_ReSyncAction"))
            {
                DataGridViewImageColumn reSync = new()
                {
                    HeaderText = "Re-Sync",
                    Name = "SBH_ReSyncAction",
                    ReadOnly = true,
                    Resizable = DataGridViewTriState.False,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                    Width = 60,
                    MinimumWidth = 6
                };
                // Image cells without a value would otherwise show the image column's default
                // missing-image glyph.
                reSync.DefaultCellStyle.NullValue = Properties.Resources.Blank;
                gridSyncBatchHist.Columns.Add(reSync);
            }

            gridSyncBatchHist.AutoGenerateColumns = false;
            // These bindings go by column name, so unlike the other grids they do not depend on
            // the designer's column order.
            gridSyncBatchHist.Columns["SBH_SiteShortName"].DataPropertyName = "SBH_SiteShortName";
            gridSyncBatchHist.Columns["SBH_BatchId"].DataPropertyName = "SBH_BatchId";
            gridSyncBatchHist.Columns["SBH_DeviceId"].DataPropertyName = "SBH_DeviceId";
            gridSyncBatchHist.Columns["SBH_GUID"].DataPropertyName = "SBH_GUID";
            gridSyncBatchHist.Columns["SBH_OrigFileName"].DataPropertyName = "SBH_OrigFileName";
            // Two columns are bound to the same property; only SBH_OrigFileName is in the visible
            // list.
            gridSyncBatchHist.Columns["SBH_OrgFileName"].DataPropertyName = "SBH_OrigFileName";
            gridSyncBatchHist.Columns["SBH_SyncDateTime"].DataPropertyName = "SBH_SyncDateTime";
            gridSyncBatchHist.Columns["SBH_ResyncDateTime"].DataPropertyName = "SBH_ResyncDateTime";
            gridSyncBatchHist.Columns["SBH_ResyncCount"].DataPropertyName = "SBH_ResyncCount";
            gridSyncBatchHist.Columns["SBH_ResyncEnabled"].DataPropertyName = "SBH_ResyncEnable";
            gridSyncBatchHist.Columns["SBH_FilePath"].DataPropertyName = "SBH_FilePath";
            gridSyncBatchHist.Columns["SBH_TempFileName"].DataPropertyName = "SBH_TempFileName";
            gridSyncBatchHist.Columns["SBH_SiteId"].DataPropertyName = "SBH_SiteId";

            List<String> toUnHide = new()
                { "SBH_SiteShortName", "SBH_BatchId", "SBH_DeviceId", "SBH_OrigFileName", "SBH_SyncDateTime", "SBH_ResyncDateTime", "SBH_ResyncCount", "SBH_ReSyncAction" };
            foreach (DataGridViewColumn col in gridSyncBatchHist.Columns)
            {
                col.Visible = toUnHide.Contains(col.Name);
                // The action column holds only an icon, so it is left out of sorting.
                if (col.Name != "SBH_ReSyncAction")
                    col.SortMode = DataGridViewColumnSortMode.Automatic;
                col.ReadOnly = true;
            }

            if (init)
            {
                Task.Delay(500).ContinueWith((t) =>
                {
                    gridSyncBatchHist_Refresh();
                });
            }
        }

        /// <summary>
        /// Offers the Activate button until the copy is registered, and again whenever the
        /// registration status changes.
        /// </summary>
        private void SetAuthOptions()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() => SetAuthOptions()));
                return;
            }
            // Every status except Registered enables the button.
            buttonAppActivate.Enabled = Program.AuthenticationStatusEventHandler.Status != EnumRegisterStatus.Registered;
            // The handler calls this method again, so subscribing on every call would add one more
            // handler per change. The flag keeps it to one. A change raised off the UI thread is
            // re-posted by the InvokeRequired branch.
            if (!_authOptionsWatched)
            {
                _authOptionsWatched = true;
                Program.AuthenticationStatusEventHandler.PropertyChanged += (_, _) => SetAuthOptions();
            }
        }
        private bool _authOptionsWatched;

        /// <summary>
        /// Loads the embedded icon fonts into IconUtility's collection in its order (0 Awesome,
        /// 1 Material, 2 RibbonIcon, 3 Ionic). A font that is not embedded is logged and skipped;
        /// the icons drawn from it then stay blank.
        /// </summary>
        private void setFontCollection()
        {
            // Returns at once when fonts are already loaded, so a second call does not add them
            // again.
            if (IconUtility.pfc.Families.Length > 0) return;
            string[] fonts = { "fontawesome-webfont.ttf", "materialdesignicons-webfont.ttf", "ribbonicons.ttf", "ionicons.ttf" };
            string[] embedded = GetType().Assembly.GetManifestResourceNames();
            foreach (var font in fonts)
            {
                // Matched by case-insensitive suffix, because manifest resource names carry a
                // prefix such as a namespace and folder. The first match is taken.
                string name = embedded.FirstOrDefault(n => n.EndsWith(font, StringComparison.OrdinalIgnoreCase));
                if (name == null)
                {
                    Utility.Log($"Icon font [{font}] is not embedded, its icons stay blank");
                    continue;
                }
                try
                {
                    // A failure for one font is logged and the loop goes on with the next.
                    IconUtility.setFontCollection(this, name);
                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                }
            }
        }

        /// <summary>
        /// Gives the toolbar buttons their icons; their text stays as the fallback.
        /// </summary>
        private void setToolbars()
        {
            // One bitmap instance is shared by all seven refresh buttons. If drawing fails, each
            // button keeps whatever image it already had.
            Bitmap refresh = SetMaterialIcon("Refresh");
            foreach (ToolStripItem button in new ToolStripItem[] { iconToolStripButton1, iconToolStripButton2, iconToolStripButton3,
                iconToolStripButton4, iconToolStripButton5, iconToolStripButton6, iconToolStripButton7 })
            {
                if (refresh != null) button.Image = refresh;
            }
            // The download icon is drawn once for both buttons. A null result leaves both
            // unchanged.
            Bitmap download = SetMaterialIcon("Download");
            if (download != null)
            {
                toolStripButton1.Image = download;
                toolStripSplitDropButton.Image = download;
            }
        }
    }
}
