/*
 * Saves a site's settings and refreshes the settings form's grids. The save handler checks that
 * the site name and short name are present and not used by another site Id. It converts both
 * folders to UNC form, asks before keeping a folder that can't be reached, and writes the site
 * row. It then refreshes the site grid, deletes file records when an existing site's download
 * folder changes, and calls InvokeSiteComboBoxRefresh on an open MainForm. The other handlers
 * re-run themselves on the UI thread when called from another thread, then load the selected row's
 * first cell or rebind a grid.
 */
using System.Data.OleDb;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static WebSocketSharp.Ext;

namespace DordaZo
{
    public partial class SettingsForm : Form
    {

        #region Site Setting Form events
        /// <summary>
        /// Any validation failure returns before anything is written. Any exception thrown inside
        /// the try, whatever its cause, ends in the database-locked message below.
        /// </summary>
        private async void btn_Site_Save_Click(object sender, EventArgs e)
        {
            Utility.Log("Save all settings button clicked.");
            try
            {
                // IsNullOrEmpty lets a name of only spaces through.
                if (string.IsNullOrEmpty(textBox_SiteName.Text))
                {
                    ShowOwnedMessageBox("Site name cannot be empty!", "Site Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (string.IsNullOrEmpty(textBox_SiteShortName.Text))
                {
                    ShowOwnedMessageBox("Site Short name cannot be empty!", "Site Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                bool isUpdated = false;
                // A name match is allowed only when it is the site being edited. For example, a
                // new site has an empty Id box, which counts as 0. If the name already belongs to
                // Id 3, then 3 != 0 and the save is rejected; editing Id 3 under its own name
                // passes.
                var siteModel = await DBUtility.GetSiteByName(textBox_SiteName.Text);
                if (siteModel != null)
                {
                    int siteId = 0;
                    if (!string.IsNullOrEmpty(textBox_SiteId.Text))
                    {
                        // Non-numeric Id text makes Convert.ToInt32 throw, and the catch below
                        // handles it.
                        siteId = Convert.ToInt32(textBox_SiteId.Text);
                    }

                    if (siteModel.Id != siteId)
                    {
                        ShowOwnedMessageBox("Site name already exists, please choose different name!", "Site Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                // A site being edited under a new name is not found by that name, so it is read by
                // its Id for the change checks below.
                if (siteModel == null && !string.IsNullOrEmpty(textBox_SiteId.Text))
                    siteModel = await DBUtility.GetSiteById(Convert.ToInt32(textBox_SiteId.Text));

                // Same rule as the name check: the short name may match only the site whose Id is
                // in the Id box.
                var siteModelShortName = await DBUtility.GetSiteByShortName(textBox_SiteShortName.Text);
                if (siteModelShortName != null)
                {
                    int siteId = 0;
                    if (!string.IsNullOrEmpty(textBox_SiteId.Text))
                    {
                        siteId = Convert.ToInt32(textBox_SiteId.Text);
                    }

                    if (siteModelShortName.Id != siteId)
                    {
                        ShowOwnedMessageBox("Site Short name already exists, please choose different name!", "Site Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                // The folders are converted before the existence checks and before the change
                // comparison, so both the stored values and the comparison use the UNC form.
                textBox_SiteDownloadPath.Text = Utility.GetUNCPath(textBox_SiteDownloadPath.Text);
                textBox_SiteUploadPath.Text = Utility.GetUNCPath(textBox_SiteUploadPath.Text);
                // Directory.Exists is false both for a missing folder and for one that can't be
                // accessed. Answering No returns before the site row is saved.
                if (!Directory.Exists(textBox_SiteDownloadPath.Text))
                {
                    if (MessageBox.Show("The selected path for Download is NOT accessible,\nDo you want to use it?", "Access denied", MessageBoxButtons.YesNo) != DialogResult.Yes)
                        return;
                }
                if (!Directory.Exists(textBox_SiteUploadPath.Text))
                {
                    if (MessageBox.Show("The selected path for Upload is NOT accessible,\nDo you want to use it?", "Accees denied", MessageBoxButtons.YesNo) != DialogResult.Yes)
                        return;
                }

                if (siteModel != null)
                {
                    // isUpdated is set only for an existing site where any of these six fields
                    // differ. The check boxes are mapped to 1/0 to match the integer fields.
                    if (siteModel.ShortName != textBox_SiteShortName.Text || siteModel.SiteName != textBox_SiteName.Text || siteModel.DownloadPath != textBox_SiteDownloadPath.Text || siteModel.UploadPath != textBox_SiteUploadPath.Text || siteModel.IsEnabled != (checkBox_SiteIsEnabled.Checked ? 1 : 0) || siteModel.WatchPath != (checkBox_SiteWatchPath.Checked ? 1 : 0))
                    {
                        isUpdated = true;
                    };
                }

                //save data to site table
                SiteModel siteDtls = new SiteModel();
                // An empty Id box gives Id 0, the same value the duplicate checks above use for a
                // new site.
                siteDtls.Id = string.IsNullOrEmpty(textBox_SiteId.Text) ? 0 : Convert.ToInt32(textBox_SiteId.Text);
                siteDtls.SiteName = textBox_SiteName.Text;
                siteDtls.ShortName = textBox_SiteShortName.Text;
                siteDtls.IsEnabled = checkBox_SiteIsEnabled.Checked ? 1 : 0;
                siteDtls.DownloadPath = textBox_SiteDownloadPath.Text;
                siteDtls.UploadPath = textBox_SiteUploadPath.Text;
                siteDtls.WatchPath = checkBox_SiteWatchPath.Checked ? 1 : 0;
                // Local time written as 14 digits, from year down to seconds.
                siteDtls.UpdateOn = DateTime.Now.ToString("yyyyMMddHHmmss");
                DBUtility.SaveSiteSetting(siteDtls);

                //refresh the site grid data
                await Task.Delay(50).ContinueWith((aa) => dataGridView_Site_DataRefresh());

                // File records are cleared only when an existing site, found by the entered name
                // or by its Id, is saved with a different download folder. Both sides are in UNC
                // form, so the same folder written as a mapped drive doesn't count as a change.
                if (isUpdated && siteModel.DownloadPath != siteDtls.DownloadPath)
                {
                    var dbType = "SERVER";
                    DBUtility.ExecuteQry(dbType, $"delete from fileinfo where SiteId = {siteModel?.Id} ", 1);
                }

                //refresh ref files grid
                AddRefFileSetting();

                // Only the first open MainForm is used; if none is open, this step is skipped.
                var refForm = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                if(refForm != null)
                {
                    refForm.InvokeSiteComboBoxRefresh();
                }

                siteModel = null;
                siteDtls = null;
            }
            catch (Exception ex)
            {
                // The exception itself isn't logged, and every failure gets this one message.
                ShowOwnedMessageBox($"Unable to save settings this time, database is locked.\nIf reference data is being loaded then please let it finish and try again.", "Site Settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region Common Functions
        /// <summary>
        /// When called off the UI thread, Invoke blocks until the nested call starts on the UI
        /// thread, and this call then returns without loading anything itself. The first cell of
        /// the current row is passed to LoadRefSettings as the file name.
        /// </summary>
        public async void dataGridViewRefFileSettings_SelectionChanged(object sender, EventArgs e)
        {
            var rowId = 0;
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    dataGridViewRefFileSettings_SelectionChanged(sender, e);
                }));
                return;
            }

            // DataSource is null before the first bind, and CurrentRow is null when there is no
            // current row, so nothing is loaded in either case.
            if (dataGridViewRefFileSettings.DataSource != null && dataGridViewRefFileSettings.CurrentRow != null && dataGridViewRefFileSettings.CurrentRow.Index != -1)
            {
                rowId = this.dataGridViewRefFileSettings.CurrentRow.Index;
                var selectFile = Convert.ToString(this.dataGridViewRefFileSettings.Rows[rowId].Cells[0].Value);

                await LoadRefSettings(selectFile);
            }
        }

        /// <summary>
        /// Same pattern as the reference-file handler: when called off the UI thread it writes a
        /// console line and re-runs on the UI thread, then passes the first cell of the current
        /// task row to LoadScheduleTasks.
        /// </summary>
        public async void dataGridScheduleTask_SelectionChanged(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                Console.WriteLine("Unable to call dataGridScheduleTask_SelectionChanged******");
                this.Invoke(new MethodInvoker(() =>
                {
                    dataGridScheduleTask_SelectionChanged(sender, e);
                }));
                return;
            }

            var rowId = 0;
            if (dataGridViewScheduleTask.DataSource != null && dataGridViewScheduleTask.CurrentRow != null && dataGridViewScheduleTask.CurrentRow.Index != -1)
            {
                rowId = this.dataGridViewScheduleTask.CurrentRow.Index;
                var selectTask = Convert.ToString(this.dataGridViewScheduleTask.Rows[rowId].Cells[0].Value);

                await LoadScheduleTasks(selectTask);
            }
        }

        #endregion

        #region Reference File

        /// <summary>
        /// Rebuilds the reference-file table for the site chosen in the site combo box and binds it
        /// to the grid, which replaces any earlier rows.
        /// </summary>
        public async void gridRefSettings_DataRefresh()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    gridRefSettings_DataRefresh();
                }));
                return;
            }

            try
            {
                var siteId = comboBoxRefFileSite_getSelected();
                var refFiles = await DBUtility.GetRefFileSetting(siteId);

                DataTable dtRefFiles = new DataTable();
                dtRefFiles.Columns.Add("FileName", typeof(string));
                // Optional holds each file's IsNotRequired value.
                dtRefFiles.Columns.Add("Optional", typeof(int));
                foreach (var refFile in refFiles)
                {
                    // Only records whose SiteId equals the selected site's Id are added to the
                    // table.
                    if (refFile.SiteId == siteId)
                    {
                        dtRefFiles.Rows.Add(refFile.FileName, refFile.IsNotRequired);
                    }
                }

                foreach (DataRow row in dtRefFiles.Rows)
                {
                    if (Convert.ToInt32(row["Optional"]) == 1)
                    {
                        row["Optional"] = true;
                    }
                }

                dataGridViewRefFileSettings.DataSource = dtRefFiles;
                dataGridViewRefFileSettings.Refresh();
            }
            catch (Exception ex)
            {
                // On failure the error is logged, and the grid keeps whatever data source it had
                // before.
                await Utility.LogError(ex);
            }
        }

        #endregion

        #region App Store

        public async void gridViewAppStoreFiles_DataRefresh()
        {
            try
            {
                // Unlike the other refresh method, the thread check sits inside the try, so an
                // exception from Invoke is logged as well.
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(() =>
                    {
                        gridViewAppStoreFiles_DataRefresh();
                    }));
                    return;
                }

                // FileSize is filesize in bytes converted to megabytes and rounded to a whole
                // number; the *1.0 keeps the division from being integer division. For example,
                // 7,500,000 bytes / 1024 / 1024 ≈ 7.15, which rounds to 7. Rows are listed newest
                // RowId first. The form's dataAdapter field is passed by ref into GetDataTable.
                DataTable dtAppFiles = DBUtility.GetDataTable(ref dataAdapter, "select RowId, AppName, FileName, PackageName, VersionCode, VersionName, PackageCreateTime, ArchiveTime, HashCode, round(((filesize*1.0)/1024)/1024,0) FileSize from App_Archive order by RowId desc", "ArchiveTime", null);
                gridViewAppStoreFiles.DataSource = dtAppFiles;
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
        }

        #endregion
    }
}
