/*
 * Each loader reads one record through DBUtility and copies its fields into the settings form's
 * controls, or clears that editor when no record comes back. Every loader first checks
 * InvokeRequired and, when called off the UI thread, re-runs itself through Invoke and returns;
 * the lambda discards the re-run's Task, so the first caller's task can finish before the controls
 * are filled. Stored integer flags count as true only when they equal 1. Timestamps are stored as
 * yyyyMMddHHmmss text and parsed with the invariant culture, so parsing does not depend on the
 * machine's regional settings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FontAwesome.Sharp;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebSocketSharp;

namespace DordaZo
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Loads the stored ref-file settings list, serializes it with ObjToXML and saves the
        /// resulting InnerXml string back through DBUtility; reading .Result blocks until the
        /// serialization task completes.
        /// </summary>
        async void buttonRefFile_Save_Click(string tid)
        {
            List<SettingsRefFiles> t = await DBUtility.GetRefFileSettings();
            await DBUtility.SaveRefFileSettings(Utility.ObjToXML(t).Result.InnerXml);

        }


        /// <summary>
        /// A null result resets every credential control to unchecked or empty, so values from an
        /// earlier load do not remain on screen.
        /// </summary>
        async Task LoadUNCCredSettings()
        {
            if (this.InvokeRequired)
            {
                System.Console.WriteLine("Unable to call LoadUNCCredSettings******");
                // The call queued through Invoke is not awaited, so the Task returned from this
                // path completes without waiting for the database read.
                this.Invoke(new MethodInvoker(() => this.LoadUNCCredSettings()));
                return;
            }
            else
            {
                var nc_credentials = await DBUtility.GetNetCredSettings();
                if (nc_credentials != null)
                {
                    // Only a stored value of exactly 1 checks the box; 0 or any other number
                    // leaves it unchecked.
                    this.checkBoxNetworkDownloadCredentials.Checked = nc_credentials.IsActiveDownload == 1 ? true : false;
                    this.checkBoxNetworkUploadCredentials.Checked = nc_credentials.IsActiveUpload == 1 ? true : false;
                    this.checkBoxDisableService.Checked = nc_credentials.IsDHServiceDisabled == 1 ? true : false;
                    this.textBoxNetCredDomain.Text = nc_credentials.DomainName;
                    this.textBoxNetCredUser.Text = nc_credentials.Username;
                    this.textBoxNetCredPass.Text = nc_credentials.Password;
                }
                else
                {
                    this.checkBoxNetworkDownloadCredentials.Checked = false;
                    this.checkBoxNetworkUploadCredentials.Checked = false;
                    this.checkBoxDisableService.Checked = false;

                    this.textBoxNetCredDomain.Text = string.Empty;
                    this.textBoxNetCredUser.Text = string.Empty;
                    this.textBoxNetCredPass.Text = string.Empty;
                }

            }

        }



        /// <summary>
        /// Fills the scheduled-task editor for one task id, or clears it when the record has no
        /// TaskId. Any exception raised while filling, such as a date string that does not match
        /// the format, is logged. Controls assigned before the failure keep their new values.
        /// </summary>
        async Task LoadScheduleTasks(string tid)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => this.LoadScheduleTasks(tid)));
                return;
            }
            else
            {
                ScheduleTask _schedTask = await DBUtility.LoadScheduleTask(tid);

                try
                {
                    // The loaded object itself is used without a null check; only a null TaskId
                    // selects the clear branch.
                    if (_schedTask.TaskId != null)
                    {
                        this.textBoxTaskId.Text = _schedTask.TaskId;
                        // FindStringExact returns -1 when the stored text matches no entry, and
                        // setting SelectedIndex to -1 leaves the combo with no selection rather
                        // than throwing.
                        this.comboBoxTaskDeviceModel.SelectedIndex = this.comboBoxTaskDeviceModel.FindStringExact(_schedTask.TaskDeviceModel);
                        this.comboBoxTaskAndroidVer.SelectedIndex = this.comboBoxTaskAndroidVer.FindStringExact(_schedTask.TaskAndroidVer);
                        this.comboBoxTaskType.SelectedIndex = this.comboBoxTaskType.FindStringExact(_schedTask.TaskType);
                        DateTime dt = DateTime.ParseExact(_schedTask.TaskDateTime, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                        this.dateTimePickerTaskScheduleDate.Value = dt;
                        // Both pickers receive the same DateTime, one for the schedule date and
                        // one for the time of day.
                        this.dateTimePickerTaskScheduleTime.Value = dt;
                        this.textBoxTaskRemarks.Text = _schedTask.TaskRemarks;
                        // The stored status code is turned into its display text through
                        // Constants.GetTaskStatusDictVal before it is matched against the combo
                        // entries.
                        this.comboBoxTaskStatus.SelectedIndex = this.comboBoxTaskStatus.FindStringExact(Constants.GetTaskStatusDictVal(_schedTask.TaskStatus));

                        this.checkBoxTaskTimeRestrict.Checked = _schedTask.IsRestrictTimeApplied == 1 ? true : false;
                        dt = DateTime.ParseExact(_schedTask.TaskRestrictTimeBegin, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                        // The parsed begin value is formatted back to yyyyMMddHHmmss, passed as
                        // the ReplaceIfNull fallback, and the result is parsed again.
                        dt = DateTime.ParseExact( Utility.ReplaceIfNull(_schedTask.TaskRestrictTimeBegin, dt.ToString("yyyyMMddHHmmss"), true), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                        this.dateTimePickerTaskTimeRestBegin.Value = dt;

                        dt = DateTime.ParseExact(_schedTask.TaskRestrictTimeEnd, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                        dt = DateTime.ParseExact(Utility.ReplaceIfNull(_schedTask.TaskRestrictTimeEnd, dt.ToString("yyyyMMddHHmmss"), true), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                        this.dateTimePickerTaskTimeRestEnd.Value = dt;

            
                    }
                    else
                    {
                        this.ClearScheduleTaskEntry();
                    }

                }
                catch (Exception ex)
                {
                    // Errors are logged only; the method returns normally, and the user sees no
                    // message.
                    await Utility.LogError(ex);
                }
            }
        }

        /// <summary>
        /// Looks up ref-file attributes by task id together with the site currently selected in the
        /// ref-file site combo, so that selection must be set before this runs.
        /// </summary>
        async Task LoadRefSettings(string tid)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => this.LoadRefSettings(tid)));
                return;
            }
            else
            {
                var _sitId = this.comboBoxRefFileSite_getSelected();

                var _ = await DBUtility.CheckRefFileAttr(tid, _sitId);

                try
                {
                   
                        // When FileName is null nothing is cleared, so the name and optional flag
                        // keep whatever values they held before.
                        if (_.FileName != null)
                        {

                            this.textBoxRefFileName.Text = _.FileName;
                            // IsNotRequired equal to 1 marks the reference file as optional.
                            this.checkBoxRefOptional.Checked = _.IsNotRequired == 1 ? true : false;
                        }

                
                }
                catch (Exception ex)
                {
                    await Utility.LogError(ex);
                }
            }
        }



        async Task LoadSiteSettings(int id)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => this.LoadSiteSettings(id)));
                return;
            }
            else
            {
                SiteModel site = await DBUtility.GetSiteById(id);
                // An Id greater than zero is taken to mean the site exists; zero or a negative Id
                // clears the site entry fields.
                if (site.Id > 0)
                {
                   
                    this.textBox_SiteId.Text = site.Id.ToString();
                    
                    this.textBox_SiteName.Text = site.SiteName;
                    this.textBox_SiteShortName.Text = site.ShortName;
                    this.textBox_SiteDownloadPath.Text = site.DownloadPath;
                    this.textBox_SiteUploadPath.Text = site.UploadPath;

                    this.checkBox_SiteIsEnabled.Checked = site.IsEnabled == 1 ? true : false;
                    this.checkBox_SiteWatchPath.Checked = site.WatchPath == 1 ? true : false;
                

                }
                else
                { this.ClearSiteEntry(); }
            }
        }

        /// <summary>
        /// Fills the patch editor for one archive row. When a record is found, the file-load button
        /// and the model and Android version combos are disabled, and the update button is enabled.
        /// </summary>
        async Task LoadPatchSettings(int rowid)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(()=> this.LoadPatchSettings(rowid) ));
                return;
            }
            else
            {
                PatchArchive patch = await DBUtility.LoadPatchSettings(rowid);
              
                    if (patch.FileName != null)
                    {
                        this.buttonPatchFileLoad.Enabled = false;
                        this.comboBoxDeviceModel.Enabled = false;
                    this.comboBoxAndroidVer.Enabled = false;
                    this.textBoxRowId.Text = rowid.ToString();
                        this.textBoxPatchFileName.Text = patch.FileName;
                        this.textBoxManufacturer.Text = patch.Manufacturer;
                        this.textBoxBuildName.Text = patch.BuildName;
                        this.textBoxPatchVersion.Text = patch.VersionName;
                        this.comboBoxDeviceModel.SelectedIndex = this.comboBoxDeviceModel.FindStringExact(patch.DeviceModel);
                        // AndroidVer holds comma-separated versions, for example "10,11,12".
                        // FindMaxVer picks one value, which is selected in the single-version
                        // combo, while the checked list below reflects every version in the
                        // string.
                        string[] avers = patch.AndroidVer.Split(',');
                        string maxver = Utility.FindMaxVer(avers.ToList<string>());
                        this.comboBoxAndroidVer.SelectedIndex = this.comboBoxAndroidVer.FindStringExact(maxver);
                        try
                        {
                            string sv = string.Empty;

                            // Every item in the checked list is visited, so items that are not in
                            // the stored list are explicitly unchecked rather than keeping earlier
                            // check marks. An item is checked when FindVersion returns a non-empty
                            // result for it.
                            for (int i = 0; i < this.checkedListBoxAndroidVersions.Items.Count; i++)
                            {
                                sv = this.checkedListBoxAndroidVersions.Items[i].ToString();
                                var x = Utility.FindVersion(avers.ToList<string>(), sv);
                                if (x.IsNullOrEmpty())
                                {
                                    this.checkedListBoxAndroidVersions.SetItemChecked(i, false);
                                }
                                else
                                {
                                    this.checkedListBoxAndroidVersions.SetItemChecked(i, true);
                                }
                            }
                            this.checkedListBoxAndroidVersions.Enabled = true;

                            DateTime dt = DateTime.ParseExact(patch.ArchiveTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                            // The parsed archive time is shown using DateTime.ToString with the
                            // current culture, not in the stored yyyyMMddHHmmss form.
                            this.textBoxPatchArchiveDate.Text = dt.ToString();
                            this.textBoxPatchHashCode.Text = patch.Hashcode;
                        }
                        catch (Exception ex)
                        {
                            // LogError is not awaited here, so the error message box can appear
                            // before logging finishes.
                            Utility.LogError(ex);

                            this.ShowOwnedMessageBox("Something went wrong, unable to fetch record.\nPlease delete the invalid record and try to add again!", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        // This runs after the try/catch, so updating stays enabled even when
                        // reading part of the record failed.
                        this.buttonUpdatePatchSettings.Enabled = true;
                    }
                    else
                    {
                        this.ClearPatchFileEntry();
                    }
                

            }
        }


    }
}
