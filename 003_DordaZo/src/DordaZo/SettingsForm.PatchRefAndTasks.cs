/*
 * Event handlers on the settings form that load a patch archive, change the optional flag on a
 * reference file, save server and network settings, and create scheduled tasks. A patch zip is
 * checked by PatchFileResolveService, copied into the PatchPath folder, recorded with
 * DBUtility.SavePatchSettings, and then shown by refreshing the patch grid. The settings and task
 * handlers run inside a do/while(false) block, so each break ends the handler and skips every
 * later step. Saving settings ends by resetting the services and restarting the application. Task
 * times are stored as yyyyMMddHHmmss strings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FontAwesome.Sharp;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.Properties;
using DordaZo.Services;
using QRCoder;
using System.Globalization;
using System.Net;
using System.Text;

namespace DordaZo
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// This is an async void handler, so its own catch block is the only place errors are
        /// handled. A file that fails any check is reported to the user and is neither copied nor
        /// saved.
        /// </summary>
        private async void buttonPatchFileLoad_Click(object sender, EventArgs e)
        {
            Utility.Log("buttonPatchFileLoad clicked.");
            String destFile = String.Empty, filePath = String.Empty;
            StringBuilder errorMsg = new StringBuilder();
            string outFile = string.Empty;
            string destPath = string.Empty, fileName = String.Empty;
            // Patch files are kept in PatchPath, the folder the file service and the USB copy read them from.
            destPath = Utility.getSettings("appSettings", "PatchPath");
            try
            {
                using (OpenFileDialog openFileDialog = new OpenFileDialog())
                {
                    openFileDialog.Filter = "Zip file (*.zip)|*.zip|All files (*.*)|*.*";
                    // FilterIndex counts from 1, so "All files" is selected when the dialog opens.
                    // That is why the extension is checked again after the user picks a file.
                    openFileDialog.FilterIndex = 2;
                    openFileDialog.RestoreDirectory = true;

                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        Utility.Log($"buttonPatchFileLoad: User selects file:" + openFileDialog.FileName);
                        //Get the path of specified file
                        filePath = openFileDialog.FileName;

                        FileInfo fileInfo = new FileInfo(filePath);
                        // String.Equals compares ordinally, so a file ending in ".ZIP" is rejected
                        // as well.
                        if (!fileInfo.Extension.Equals(".zip"))
                        {
                            Utility.Log($"buttonPatchFileLoad: file was invalid.");
                            this.ShowOwnedMessageBox("Wrong file selected, Only patch zip are allowed", "Error", MessageBoxButtons.OK, MessageBoxIcon.None);
                        }
                        else
                        {
                            fileName = fileInfo.Name;
                            // destPath now holds the full target path: the patch folder plus the
                            // name of the selected file. The source file keeps its own name in the
                            // folder.
                            destPath = Path.Combine(destPath, fileName);

                            //Parse file & validate
                            PatchArchive pa = await new PatchFileResolveService().ResolvePatchFile(filePath);
                            // The archive is accepted only if the resolver returns an object with
                            // a non-empty device model.
                            if (pa != null && pa.DeviceModel.Length > 0)
                            {
                                if (MessageBox.Show($"The selected patch file is for [{pa.DeviceModel}] Android Version [{pa.AndroidVer}],\n any existing file exist for this will be removed.\n Do you want to load it?", "Valid Patch File", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                {                                  
                                    // FindStringExact returns -1 when the model or version is not
                                    // in the list, and a SelectedIndex of -1 clears the combo box.
                                    comboBoxDeviceModel.SelectedIndex = comboBoxDeviceModel.FindStringExact(pa.DeviceModel);
                                    comboBoxAndroidVer.SelectedIndex = comboBoxAndroidVer.FindStringExact(pa.AndroidVer);
                                    // File.Copy without overwrite fails when the target already
                                    // exists, so the old copy is deleted first. The path
                                    // comparison keeps the source from being deleted when the user
                                    // picked the file that is already in the patch folder.
                                    if (filePath != destPath && File.Exists(destPath))
                                        File.Delete(destPath);

                                    File.Copy(filePath, destPath);
                                    // The database record is written only after the copy succeeds,
                                    // so a failed copy leaves no patch entry without its file.
                                    await DBUtility.SavePatchSettings(pa);
                                    // Loading stays disabled after a successful load, and the grid
                                    // is reloaded to show the new patch.
                                    buttonPatchFileLoad.Enabled = false;
                                    gridPatchFile_DataRefresh();
                                    Utility.Log($"buttonPatchFileLoad: file saved:" + openFileDialog.FileName);
                                    this.ShowOwnedMessageBox(
                                         "Patch file loaded successfully and available for install from devices via the \"About\" Menu or Installation Task can be Scheduled from \"Task Scheduler Tab\" to install automatically.",
                                        "Patch File Loaded",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Information);
                                }
                                else
                                {
                                    Utility.Log($"buttonPatchFileLoad: file save canceled:" + openFileDialog.FileName);
                                }
                            }
                            else
                            {
                                Utility.Log($"buttonPatchFileLoad: invalid patch file, not accepted");
                                this.ShowOwnedMessageBox("The file is not accepted, either not for the accepted models or wrong patch file!", "Patch File Error", MessageBoxButtons.OK, MessageBoxIcon.Question);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
                this.ShowOwnedMessageBox("Unable to load file,\n please contact Contoso Support", "Error", MessageBoxButtons.OK, MessageBoxIcon.None);
            }
        }

        /// <summary>
        /// Sets IsNotRequired on the reference-file record whose site and name match, then saves
        /// the whole list back as XML. The stored FileName is compared with the lowercased text box
        /// value. If no record matches, the unchanged list is still saved and the grid refreshed.
        /// </summary>
        private async void addRefSettingsButton_Click(object sender, EventArgs e)
        {
            int siteId = comboBoxRefFileSite_getSelected();
            if (textBoxRefFileName.Text != null)
            {
                List<SettingsRefFiles> refFiles = await DBUtility.GetRefFileSettings();
                for (int index = 0; index < refFiles.Count; index++)
                {
                    if (refFiles[index].SiteId == siteId && refFiles[index].FileName.Equals(textBoxRefFileName.Text.ToLower()))
                    {
                        if (checkBoxRefOptional.Checked)
                        { refFiles[index].IsNotRequired = 1; }
                        else
                        { refFiles[index].IsNotRequired = 0; }
                        // Only the first matching record is updated.
                        break;
                    }
                }
                // .Result waits synchronously for the XML serialization. The whole list, not just
                // the changed record, is passed to SaveRefFileSettings.
                await DBUtility.SaveRefFileSettings(Utility.ObjToXML(refFiles).Result.InnerXml);
                gridRefSettings_DataRefresh();
            }
            else
            {
                MessageBox.Show("Please select a record from the list below.");
            }
        }

        /// <summary>
        /// Each step saves its setting as soon as that step passes. If the user declines the Upload
        /// path after the Download path was saved, DownloadPath stays changed and nothing after it
        /// is saved.
        /// </summary>
        private async void Button1_Click_1(object sender, EventArgs e)
        {
            Utility.Log("Save all settings button clicked.");
            // Reference Data Path
            do
            {
                try
                {
                    // The paths are converted to UNC form before the existence check, and the text
                    // boxes are updated, so the stored value is the converted path.
                    downloadFolder_TextBox.Text = Utility.GetUNCPath(downloadFolder_TextBox.Text);
                    uploadFolder_TextBox.Text = Utility.GetUNCPath(uploadFolder_TextBox.Text);
                    if (Directory.Exists(downloadFolder_TextBox.Text))
                    {
                        SaveSettings("DownloadPath", downloadFolder_TextBox.Text);
                    }
                    else
                    {
                        if (MessageBox.Show("The selected path for Download is NOT accessible,\nDo you want to use it?", "Access denied", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            SaveSettings("DownloadPath", downloadFolder_TextBox.Text);
                        }
                        else
                        {
                            break;
                        }
                    }

                    //Transaction Files Path
                    if (Directory.Exists(uploadFolder_TextBox.Text))
                    {
                        SaveSettings("UploadPath", uploadFolder_TextBox.Text);
                    }
                    else
                    {
                        if (MessageBox.Show("The selected path for Upload is NOT accessible,\nDo you want to use it?", "Accees denied", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            SaveSettings("UploadPath", uploadFolder_TextBox.Text);
                        }
                        else
                        {
                            break;
                        }
                    }

                    // Domain, user and password are required only when credentials are turned on
                    // for download or upload. Otherwise empty fields are accepted.
                    if (checkBoxNetworkDownloadCredentials.Checked || checkBoxNetworkUploadCredentials.Checked)
                    {
                        if (textBoxNetCredDomain.Text == null || textBoxNetCredDomain.Text.Length == 0 || textBoxNetCredUser.Text == null || textBoxNetCredUser.Text.Length == 0 || textBoxNetCredPass.Text == null || textBoxNetCredPass.Text.Length == 0)
                        {
                            Utility.Log("Invalid UNC Access Credentials!");
                            this.ShowOwnedMessageBox("All fields required for UNC Access Settings!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            break;
                        }
                    }

                    // Disabling the service needs a second confirmation. Answering No ends the
                    // save before the credential record is written.
                    if (checkBoxDisableService.Checked)
                    {
                        if (MessageBox.Show("Disabling Service option should only be chosen when Upload/Download paths having access problems.\nBackground service will no longer handle Reference and Transaction data.\nAdmin Console application must always be running to handle reference and transaction data.\nDo you want to disable service?", "Service Disabled", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                        {
                            break;
                        }
                    }

                    // The three checkbox states are stored as 1 or 0. An empty domain is stored as
                    // an empty string.
                    SettingsNetCredentials def = new SettingsNetCredentials()
                    {
                        IsActiveDownload = checkBoxNetworkDownloadCredentials.Checked ? 1 : 0,
                        IsActiveUpload = checkBoxNetworkUploadCredentials.Checked ? 1 : 0,
                        IsDHServiceDisabled = checkBoxDisableService.Checked ? 1 : 0,
                        DomainName = textBoxNetCredDomain.Text == null ? "" : textBoxNetCredDomain.Text,
                        Username = textBoxNetCredUser.Text,
                        Password = textBoxNetCredPass.Text,
                    };
                    // The credential settings are serialized to XML and saved as a single record.
                    DBUtility.SaveNetCredSettings(Utility.ObjToXML(def).Result.InnerXml);

                    // Messaging Server Port
                    SaveSettings("MsgPort", portNoMsg_TextBox.Text);

                    // The IP address is taken from the combo box's SelectedValue, not from its
                    // display text.
                    string? ipAddress_split = (string)IPAddress_ComboBox.SelectedValue;
                    SaveSettings("IPAddress", ipAddress_split);
                    //Update MsgServer if any
                    MainForm main = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                    // When the main form is open, it gets the new address right away. When it is
                    // not open, only the stored setting changes.
                    if (main != null)
                    {
                        main.setIPAddress(ipAddress_split);
                    }

                    // The transaction file writer reloads its credential settings so that it picks
                    // up the record saved above.
                    QueueTransFileWriter.loadCredSettings(false);

                    MessageBox.Show("Settings have been saved,\nplease restart all services and admin console!");

                    Utility.Log("Server Settings has been saved.");
                    // All services are reset before the application restarts itself.
                    await Utility.AllServiceResetAsync(true);
                    MainForm.restartApp(true);
                }
                catch (Exception)
                {
                    // Any exception in the block, whatever its cause, is reported as a locked
                    // database, and no further steps run.
                    MessageBox.Show("Unable to save settings this time, database is locked.\nIf reference data is being loaded then please let it finish and try again.");
                    break;
                }
            }
            while (false);
        }

        /// <summary>
        /// Device model, Android version and task type must all be selected, or the handler stops
        /// with a message. The task is saved under the id in textBoxTaskId, or under a new GUID
        /// when that box is empty.
        /// </summary>
        private async void AddTaskButton_Click(object sender, EventArgs e)
        {
            do
            {
                if (comboBoxTaskDeviceModel.SelectedItem == null)
                {
                    MessageBox.Show("Please select Device Model before proceeding!");
                    break;
                }
                if (comboBoxTaskAndroidVer.SelectedItem == null)
                {
                    MessageBox.Show("Please select Android Version before proceeding!");
                    break;
                }
                if (comboBoxTaskType.SelectedItem == null)
                {
                    MessageBox.Show("Please select Task Type before proceeding!");
                    break;
                }

                if (textBoxTaskId.Text == null || textBoxTaskId.Text.Length == 0)
                {
                    // The new GUID is written back into the text box, so clicking again saves with
                    // the same id.
                    Guid taskId = Guid.NewGuid();
                    textBoxTaskId.Text = taskId.ToString();
                }

                ScheduleTask task = new ScheduleTask()
                {
                    TaskId = textBoxTaskId.Text,
                    TaskDeviceModel = comboBoxTaskDeviceModel.Text,
                    TaskAndroidVer = comboBoxTaskAndroidVer.Text,
                    TaskType = comboBoxTaskType.Text
                };
                DateTime dateR = default(DateTime);
                DateTime dateSel = dateTimePickerTaskScheduleDate.Value;
                DateTime timeSel = dateTimePickerTaskScheduleTime.Value;
                // The selected date plus the selected time of day. A selected time of "2:07:09 PM"
                // ends in "140709" after formatting.
                dateR = dateSel.Date + timeSel.TimeOfDay;
                task.TaskDateTime = dateR.ToString("yyyyMMddHHmmss");
                task.TaskRemarks = textBoxTaskRemarks.Text;
                // The status shown in the combo box is turned into its dictionary key before it is
                // stored.
                task.TaskStatus = Constants.GetTaskStatusDictKey(comboBoxTaskStatus.SelectedItem.ToString());
                task.IsRestrictTimeApplied = checkBoxTaskTimeRestrict.Checked ? 1 : 0;
                // Both ends of the time restriction use the task's scheduled date. A window from
                // 22:00 to 06:00 therefore gets an end value that is earlier than its begin value.
                dateR = dateSel.Date + dateTimePickerTaskTimeRestBegin.Value.TimeOfDay;
                task.TaskRestrictTimeBegin = dateR.ToString("yyyyMMddHHmmss");
                dateR = dateSel.Date + dateTimePickerTaskTimeRestEnd.Value.TimeOfDay;
                task.TaskRestrictTimeEnd = dateR.ToString("yyyyMMddHHmmss");

                await DBUtility.SaveScheduleTask(task);

                // The message reminds the user that devices sync only tasks whose status is
                // active.
                this.ShowOwnedMessageBox("Schedule Task has been created successfully.\nRemember Status must be active, so devices can sync the task.", "Schedule Task", MessageBoxButtons.OK, MessageBoxIcon.None);
                // The task grid is reloaded after the save so that the new task appears.
                gridScheduleTask_DataRefresh();
            }
            while (false);
        }
    }
}
