/*
 * Pushes reference data, mobile app packages, firmware and patch archives from the desktop to the
 * connected MTP mobile device, reporting each step through SyncLogger. Reference data, app and
 * firmware copies all go through CopyFileToDevice. It refuses to start while the USB transfer flag
 * is set, writes a lock file under \Disk3, creates missing destination folders, sends the file and
 * then removes the lock. Patch archives take their own path: old zips are cleared, archives go to
 * the inbox, and the serialized request is written to the outbox last. Every path reads the shared
 * Program.mtpMainViewModel, its Info.ExtraDeviceInfo and SelectedDevice.
 */
using System.Text.Json;
using System.Windows.Forms.VisualStyles;
using ZipFile = System.IO.Compression.ZipFile;
using DordaZo.Models;
using DordaZo.Services;
using InStockInventoryMobileCore;
using DordaZo.Helpers;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using ICSharpCode.SharpZipLib.Zip;
using static DordaZo.UI.SubmissionDate_ProductCheckForm;
using System;
using Google.Protobuf.WellKnownTypes;
using System.Net.Http;
using Exception = System.Exception;
using Timer = System.Windows.Forms.Timer;
using DordaZo.UI.CustomStore;
using InStockgRPCServiceCore.Protos;

namespace DordaZo
{
    public partial class USBDataSyncForm : Form
    {

        private void btnUsbSendSettings_Click(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Decides whether reference data must be pushed, based on four flags in ExtraDeviceInfo.
        /// With silent true, the copy runs only when a flag is false. With silent false, as from
        /// the button, the copy always runs, even when every flag is true.
        /// </summary>
        public async Task CheckReferenceData(bool silent = false)
        {


            // Without device info nothing can be checked, so the device icon is set invalid and
            // the user-visible log line is raised.
            if (Program.mtpMainViewModel.Info != null)
            {
                SyncLogger("Device info is available.");

                if (Program.mtpMainViewModel.Info.ExtraDeviceInfo != null)
                {
                    SyncLogger("Extra device information found.");

                    // Check required files
                    bool copyRequired = false;
                    // Every later check is guarded by !copyRequired, so once one flag is false the
                    // remaining checks are skipped. Only the first missing item is logged.
                    if (!copyRequired && Program.mtpMainViewModel.Info.ExtraDeviceInfo.CheckDisk3 == false)
                    {
                        SyncLogger("Missing Disk3 item in ExtraDeviceInfo.");
                        copyRequired = true;
                    }
                    // These short awaits give control back to the caller between checks. The flags
                    // themselves are read from the already loaded ExtraDeviceInfo.
                    await Task.Delay(20);
                    if (!copyRequired && Program.mtpMainViewModel.Info.ExtraDeviceInfo.CheckMasterData == false)
                    {
                        SyncLogger("Missing MasterData item in ExtraDeviceInfo.");
                        copyRequired = true;
                    }
                    await Task.Delay(20);
                    if (!copyRequired && Program.mtpMainViewModel.Info.ExtraDeviceInfo.CheckFieldConfig == false)
                    {
                        SyncLogger("Missing FieldConfig item in ExtraDeviceInfo.");
                        copyRequired = true;
                    }
                    await Task.Delay(20);
                    if (!copyRequired && Program.mtpMainViewModel.Info.ExtraDeviceInfo.CheckIndexedFieldConfig == false)
                    {
                        SyncLogger("Missing IndexedFieldConfig item in ExtraDeviceInfo.");
                        copyRequired = true;
                    }

                    // Worked case: silent true with all four flags true skips to the else branch
                    // and only logs. Silent true with CheckMasterData false logs that item and
                    // copies.
                    if (copyRequired || !silent)
                    {
                        //lets copy the refdata.zip to device
                        // files not exist in device, proceed copy

                        SyncLogger("Not all required files exist on device. Starting reference data copy...");
                        var copy_result = await this.CopyReferenceDataToDevice().ConfigureAwait(true);
                        if (copy_result == false)
                        {
                            SyncLogger("Reference data copy failed.", true);
                            setDeviceValidIcon(false);
                        }
                        else
                        {
                            // The icon is set invalid on success too, matching the message that
                            // asks for a replug before the device is treated as ready.
                            SyncLogger(" - Reference data copy completed. Please unplug and plug in the device again.", true);
                            setDeviceValidIcon(false);
                        }
                    }
                    else
                    {
                        await Task.Delay(20);
                        SyncLogger("All required reference data files are present in the device.");
                    }
                }
                else
                {
                    SyncLogger("ExtraDeviceInfo is null. Cannot verify reference data.");
                    setDeviceValidIcon(false);
                }
            }
            else
            {
                SyncLogger("Mobile device not found. Please verify the connection.", true);
                setDeviceValidIcon(false);
            }
        }
        private async void btnUsbSendRefData_Click(object sender, EventArgs e)
        {
            await CheckReferenceData();
        }
        /// <summary>
        /// Asks the API for reference data info and uses the last '/' segment of FileLocation as
        /// the file name, for example ".../x/refdata.zip" gives "refdata.zip". That file is read
        /// from the GContent folder under the application startup folder and copied to the device
        /// root path. Any exception is shown in a message box and turns into false.
        /// </summary>
        private async Task<bool> CopyReferenceDataToDevice()
        {
            try
            {
                string exptPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "GContent"); ;
                var responseRefData = await APIService.CallHttpWebAPIRefDatawZInfo();
                var URLfileName = responseRefData.FileLocation;
                var destFileName = URLfileName.Split(new char[] { '/' });
                string fileName = destFileName[destFileName.Length - 1];
                // The API failure message is shown to the user rather than only logged.
                if (responseRefData.IsSuccess == false)
                {
                    MyMessageBox.Show(responseRefData.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                if (string.IsNullOrEmpty(URLfileName))
                {
                    MyMessageBox.Show("Reference Data is not found!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                //check if zip reference data is copied to device as compressed file 
                bool result = await CopyFileToDevice(fileName, Path.Combine(exptPath, fileName));
                // True here is the SendFile result passed back through CopyFileToDevice.
                if (result)
                {
                    SyncLogger($"refdata copied");
                    return result;
                }

                SyncLogger($"copying reference data {result} . Reference Data is not refreshed! Please click the RefData button again to continue.");
                return false;

            }
            catch (Exception ex)
            {
                MyMessageBox.Show(this, "Error", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Copies sourceFullPath to destPath\fileName on the device. A lock file named
        /// lockFileName, or fileName when that is empty, is always placed directly under \Disk3,
        /// whatever destPath is. Returns false without touching the device when a transfer is
        /// flagged as running or when device info is missing.
        /// </summary>
        private async Task<bool> CopyFileToDevice(string fileName, string sourceFullPath, string destPath = "", string lockFileName = "")
        {

            // USB_status true means another transfer is active, so this call backs out at once
            // rather than overlapping it.
            if (MTPControl.MTPDataService.USB_status == true)
            {
                SyncLogger($"Warning: A USB transfer is already in progress.");
                return false;
            }

            string finalLockFileName = fileName;
            if (!string.IsNullOrEmpty(lockFileName))
            {
                finalLockFileName = lockFileName;
            }

            if (Program.SelectedDevice != null & Program.mtpMainViewModel != null
                && Program.mtpMainViewModel.Info != null && Program.mtpMainViewModel.Info.ExtraDeviceInfo != null)
            {
                // lockfilename - file as flag to indicate when the whole copy completed. 
                var destFilePath = "\\Disk3\\" + finalLockFileName;
                // A stale lock from an earlier run is removed first. The recheck loop runs up to
                // 10 times with no delay and carries on whether or not the file has gone.
                bool fileExists = Program.mtpMainViewModel.SelectedDevice.FileExists(destFilePath);
                if (fileExists == true)
                {
                    SyncLogger($"Delete existing files in device: {destFilePath}");
                    Program.mtpMainViewModel.SelectedDevice.DeleteFile(destFilePath);

                    for (int i = 0; i < 10; i++)
                    {
                        fileExists = Program.mtpMainViewModel.SelectedDevice.FileExists(destFilePath);
                        if (fileExists == false)
                        {
                            break;
                        }
                    }
                }

                // Folder creation is skipped when destPath is empty or already appears in the
                // device's AllFiles listing. The match is a case-insensitive substring test on
                // that text.
                if (destPath != "" && !Program.mtpMainViewModel.Info.ExtraDeviceInfo.AllFiles.ToLower().Contains(destPath.ToLower()))
                {
                    string currentPath = destPath.StartsWith("\\") ? "" : "\\Disk3";

                    // Each segment of destPath is appended in turn, under \Disk3 for a relative
                    // path or under the root for a path starting with "\", so "A\B" checks
                    // \Disk3\A and then \Disk3\A\B, creating only the missing levels in that
                    // order.
                    string[] splitPath = destPath.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                    int levelCount = 0;
                    foreach (string folderLevelName in splitPath)
                    {
                        string newPath = currentPath + "\\" + folderLevelName;

                        levelCount++;
                        //check if folder exists in mobile
                        if (!Program.mtpMainViewModel.Info.ExtraDeviceInfo.AllFiles.ToLower().Contains(newPath.ToLower()))
                        {
                            SyncLogger($"Copying: {sourceFullPath} To: {newPath} in Mobile Device...");
                            //create direactory
                            Program.mtpMainViewModel.SelectedDevice.CreateDirectory(newPath);
                        }
                        currentPath = newPath;
                    }
                }


                //write lockfilename before the copy
                await Program.mtpMainViewModel.SelectedDevice.WriteData("\\Disk3\\" + finalLockFileName, "TEST");
                await Task.Delay(100);

                // With destPath "" the target is just fileName. With "\\Disk3\\Packages\\Upgrade"
                // and "app.zip" it becomes \Disk3\Packages\Upgrade\app.zip.
                var fullPath = Path.Combine(destPath, fileName);
                SyncLogger($"Copying: {sourceFullPath} To host location: {fullPath} in Mobile Device... By directly copying as a single file to device will reduce the copy speed. Pls be patient to wait for it to complete...");
                var result = await Program.mtpMainViewModel.SelectedDevice.SendFile(fullPath, sourceFullPath, "MelteRix", "V-Series2");

                //delete the lock file made earlier.
                var destFilePath2 = "\\Disk3\\" + finalLockFileName;
                // The lock is removed after SendFile whatever its result. The method still returns
                // the SendFile result, not the outcome of this cleanup.
                fileExists = Program.mtpMainViewModel.SelectedDevice.FileExists(destFilePath2);
                if (fileExists == true)
                {
                    SyncLogger($"Copying : \"{destFilePath2}\" after {fullPath} copied...");
                    Program.mtpMainViewModel.SelectedDevice.DeleteFile(destFilePath2);
                    // This polling runs only when the caller gave no explicit lock name. It waits
                    // 3 s per round for up to 20 rounds, about 60 s, and stops early once
                    // FileExists reports the lock path present again.
                    if (string.IsNullOrEmpty(lockFileName))
                    {
                        fileExists = Program.mtpMainViewModel.SelectedDevice.FileExists(destFilePath2);
                        for (int i = 0; i < 20; i++)
                        {
                            await Task.Delay(3000);
                            fileExists = Program.mtpMainViewModel.SelectedDevice.FileExists(destFilePath2);
                            if (fileExists == true)
                            {
                                break;
                            }
                        }
                    }
                }

                var logName = Path.GetFileNameWithoutExtension(fileName);
                this.SyncLogger($"{logName}result:" + result);

                return result;
            }

            this.SyncLogger($"No Mobile device selected: ");
            return false;
        }

        private void label7_Click(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Runs when the app selection changes. It resolves the chosen archive through
        /// CheckAppHelper and stamps Notes with "APP-" plus the local time. It then calls
        /// UploadApp, downloads the returned app from the bucket and builds the bundle zip. Each
        /// failing step ends the handler with a message.
        /// </summary>
        private async void comboBoxApps_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                var selectedApp = comboBoxApps.SelectedItem as AppArchive;
                if (selectedApp == null)
                {
                    return;
                }

                // A null result means the archive could not be resolved, so nothing is uploaded or
                // downloaded.
                var resultSelectedApp = Helpers.CheckAppHelper.GetSelectedApp(selectedApp);
                if (resultSelectedApp == null)
                {
                    MyMessageBox.ShowBox("Error Occured in selecting the app.", "DordaZo - Selected App error");
                    return;
                }
                // DateTime.Now is formatted with the current culture, so the Notes text follows
                // the machine's date settings.
                resultSelectedApp.Notes = "APP-" + DateTime.Now;
                var Mobileapps = await ApiHelpers.UploadApp(resultSelectedApp);
                if (Mobileapps != null)
                {
                    this.CheckInStock3zipInfo();
                    var currentTimeMins = this.MethodLogger(false, "Mobile App selection load" );
                    var msg = $"Selected Mobile app copy to InStock 3.0 started ({currentTimeMins})..";

                    SyncLogger(msg);
                    // The second argument is passed as true. Bundling runs only when this download
                    // reports success.
                    var bSuccessLoaded = this.AppDownloadGooglebucket(Mobileapps,true);
                    if (bSuccessLoaded)
                    {
                        // A false result means the downloaded file failed the bundle step, so the
                        // user is told to pick the app again.
                        var result = this.AppBundlesZipFile();
                        if (result == false)
                        {
                            var currentTime = this.MethodLogger(false, "fail");
                            msg = $"Selected Mobile App copy to InStock 4.0 failed ({currentTime})! Downloaded file is not in integrity copied. Mobile App reselection is required!";
                            SyncLogger(msg);
                            MyMessageBox.Show(msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                            return;
                        }
                        msg = $"Selected Mobile App copy to InStock 4.0 completed.";
                        SyncLogger(msg );
                        var currentTime2 = this.MethodLogger(false, "completed");
                        MyMessageBox.ShowBox($"Mobile App upgrade is complete ({currentTime2}).", "Mobile App upgrade");
                    }
                    else
                    {
                        // A failed download is recorded only through MethodLogger. No message box
                        // is shown on this branch.
                        var currentTime = this.MethodLogger(false, "failed");

                    }
                }
                else
                {
                    MyMessageBox.ShowBox("Error Retrieving the App.", "Comparing Downloaded File and Existing Mobile Apps");
                    return;
                }





            }
            catch (Exception ex)
            {
                // Every exception from the steps above ends here with the same generic message.
                // The exception details are not shown.
                MyMessageBox.ShowBox("Error happened on Mobile Apps upgrade.  Please retry by resetting the USB VSeries mobile device. Http client does not working. Check internet status for downloading app files.", "Apps copying from Compare App");
            }
        }
        /// <summary>
        /// button for Mobile Apps upload
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btnAppCopy_Click(object sender, EventArgs e)
        {
            try
            {

                // The selection is passed on as it is. After UploadApp returns non-null, the
                // archive itself, not the upload result, is handed to CheckAndCopyApp.
                var selectedApp = comboBoxApps.SelectedItem as AppArchive;
                var Mobileapps = await ApiHelpers.UploadApp(selectedApp);
                if (Mobileapps != null)
                { 
                    this.CheckInStock3zipInfo();
                    await CheckAndCopyApp(selectedApp);
                }
                else
                {
                    MyMessageBox.Show("Unable to retrieve the selected Mobile App", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            { 
                MyMessageBox.ShowBox("Error occurred in selecting the Mobile App.", "Mobile App upgrade");
            }

        }
        /// <summary>
        /// Copies an app package, then GSetting.json and CallForm.json, to the device. The settings
        /// files go to the \Disk1 packages path in both branches. Only the package destination
        /// depends on whether LoadedFile contains "-Static".
        /// </summary>
        public async Task<bool> CheckAndCopyApp(AppArchive app)
        {
            string destPath = "";
            string destPathStatic = "";
            // For example "app-Static.zip" goes to \Disk3\Packages, while "app.zip" goes to
            // \Disk3\Packages\Upgrade.
            if (app.LoadedFile.Contains("-Static"))
            {
                destPath = "\\Disk3\\Packages";
                destPathStatic = "\\Disk1\\Packages\\com\\example\\";
            }
            else
            {
                destPath = "\\Disk3\\Packages\\Upgrade";
                destPathStatic = "\\Disk1\\Packages\\com\\example\\";
            }

            //write lockfilename with 0 bytes = before the copy
            string lockfileName = app.LoadedFile + ".upgrade";
            await Program.mtpMainViewModel.SelectedDevice.WriteData("\\Disk3\\" + lockfileName, "");
            await Task.Delay(500);

            var saveloadedpath = CheckInStock3zipInfo(true);
            var captionText = $"Apps is being copied to InStock 4.0. Do not power off the device till the copy is completed... {saveloadedpath}";
            this.SyncLogger(captionText);

            // The package is read from the PrivateFiles.SaveLoaded folder under its LoadedFile
            // name.
            var result1 = await CopyFileToDevice(app.LoadedFile, Path.Combine(PrivateFiles.SaveLoaded, app.LoadedFile), destPath, lockfileName);
            // When the package copy fails, the two JSON files are not copied.
            if (result1 == false)
            {
                return result1;
            }
            await Task.Delay(1200);

            var firmwarePath = CheckInStock3zipInfo();
            firmwarePath = Path.Combine(firmwarePath, "GContent");
            var Filename = "GSetting.json";
            // Each JSON file uses its own name as the lock and gets the polling wait after
            // sending. The value returned reflects only the CallForm.json copy, because result is
            // overwritten.
            var result = await CopyFileToDevice("GSetting.json", Path.Combine(firmwarePath, Filename), destPathStatic);
            Filename = "CallForm.json";
            result = await CopyFileToDevice("CallForm.json", Path.Combine(firmwarePath, Filename), destPathStatic);


            return result;
        }
        /// <summary>
        /// Downloads firmware for the request from the bucket and copies it into
        /// \Disk3\Packages\Upgrade under the given lock name. A null request returns false straight
        /// away.
        /// </summary>
        public async Task<bool> CopyFirmwareFile(PatchInfoRequest request, string lockFileName)
        {
            if (request != null)
            {
                var resultResponse = await APIService.CallFirmwareFromGooglebucket(request);
                var downloadedfile = resultResponse.LocalDownloadedFile;
                var firmwareLoadedFile = this.CheckInStock3zipInfo();
                firmwareLoadedFile = Path.Combine(firmwareLoadedFile, "GContent");

                if (string.IsNullOrEmpty(firmwareLoadedFile))
                {
                    MyMessageBox.ShowBox("Firmware path (firmwareLoadedFile) is empty string not a proper path!", "Selected File Firmware");
                    return false;
                }
                if (String.IsNullOrEmpty(downloadedfile))
                {
                    MyMessageBox.ShowBox("Local downloaded file (LocalDownloadedFile) is empty string not a proper path!", "Selected File Firmware");
                    return false;
                }
                // The device name drops the extension and replaces "firmware-", so
                // "firmware-1.2.zip" becomes "update1.2".
                var fileNameStr = Path.GetFileNameWithoutExtension(downloadedfile);
                fileNameStr = fileNameStr.Replace("firmware-", "update");
                var destPath = "\\Disk3\\Packages\\Upgrade";
                await Task.Delay(600);

                // The copy goes through the form's static Instance rather than this object, so it
                // uses that instance's logging and device state.
                return await USBDataSyncForm.Instance.CopyFileToDevice(fileNameStr, downloadedfile, destPath, lockFileName);
            }
            return false;
        }
        /// <summary>
        /// After a 2 s wait, the icon shows the IsValidAppInstalled flag as read at that moment.
        /// Missing device info or any exception sets it invalid.
        /// </summary>
        private async void textBoxDeviceSerialNo_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // The first operator is a non-short-circuit &, so both sides are evaluated. The
                // remaining checks are ordered so each member is read only after its parent is
                // found non-null.
                if (Program.SelectedDevice != null & Program.mtpMainViewModel != null
                && Program.mtpMainViewModel.Info != null && Program.mtpMainViewModel.Info.ExtraDeviceInfo != null)
                {
                    await Task.Delay(2000).ContinueWith((aa) =>
                    {
                        setDeviceValidIcon(Program.mtpMainViewModel.Info.ExtraDeviceInfo.IsValidAppInstalled);
                    });

                }
                else
                {
                    setDeviceValidIcon(false);
                }
            }
            catch (Exception ex)
            {
                setDeviceValidIcon(false);

            }
        }

        private async void button1_Click(object sender, EventArgs e)
        {
            // The list selection only gates the call. FormatDevice runs on the shared view model
            // and is not given selectedDevice.
            var selectedDevice = listBoxMTPDevices.SelectedItem as IMTPDevice;
            if (selectedDevice == null)
            {
                MyMessageBox.Show("Please select a Mobile device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Program.mtpMainViewModel.FormatDevice();
        }

        /// <summary>
        /// Copies the server's patch archives for the device into the shared inbox, optionally
        /// clearing old zips first. It then writes the request as JSON to the outbox under
        /// lockFileName. Returns true when at least one archive was copied.
        /// </summary>
        private async Task<bool> CopyPatchArchivesToDevice(PatchInfoRequest request, string lockFileName)
        {
            try
            {
                // Get archived patches
                List<PatchArchive> archives = await DordaZo.Services.WinApiService.GetPatchArchives(request.DeviceId, request.DeviceGuId);
                // A null or empty list is logged with the device and user ids, and nothing on the
                // device is changed.
                if (archives == null || archives.Count <= 0)
                {
                    await Utility.Log("Server does not have patches for this device{id=" + request.DeviceId + ",userId=" + request.DeviceUserId + "}");
                    return false;
                }

                int countDeleted = 0;
                // With Clean, .zip files are deleted from the patches folder and then from its
                // backup folder. Names ending in "log.zip" are kept. The backup folder is listed
                // only when the first folder had files.
                if (request.Clean)
                {
                    List<MTPControl.ViewModel.FilesViewModel.Info> files = await Program.mtpMainViewModel.GetFileListAsync(DordaZo.Helpers.Constants.MTPSharedPatchesFolderLocation);
                    if (files != null && files.Count > 0)
                    {

                        foreach (MTPControl.ViewModel.FilesViewModel.Info file in files)
                        {
                            if (!file.FullName.EndsWith(".zip") || file.FullName.EndsWith("log.zip"))
                                continue;
                            // countDeleted is shared by both loops, so every deletion after the
                            // very first is preceded by a blocking 1 s sleep.
                            if (countDeleted > 0)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                            bool success = await DeleteFromDevice(Utility.mtpPathCombine(DordaZo.Helpers.Constants.MTPSharedPatchesFolderLocation, file.FileName), true);
                            countDeleted++;
                        }

                        files = await Program.mtpMainViewModel.GetFileListAsync(DordaZo.Helpers.Constants.MTPSharedPatchesBackupFolderLocation);
                        if (files != null && files.Count > 0)
                        {
                            foreach (MTPControl.ViewModel.FilesViewModel.Info file in files)
                            {
                                if (!file.FullName.EndsWith(".zip") || file.FullName.EndsWith("log.zip"))
                                    continue;
                                if (countDeleted > 0)
                                {
                                    System.Threading.Thread.Sleep(1000);
                                }
                                bool success = await DeleteFromDevice(Utility.mtpPathCombine(DordaZo.Helpers.Constants.MTPSharedPatchesBackupFolderLocation, file.FileName), true);
                                countDeleted++;
                            }
                        }
                    }

                }

                // Any lock file left in the outbox is deleted before the archives are sent.
                List<MTPControl.ViewModel.FilesViewModel.Info> lockFiles = await Program.mtpMainViewModel.GetFileListAsync(DordaZo.Helpers.Constants.MTPSharedOutboxLocation, lockFileName);
                if (lockFiles != null && lockFiles.Count > 0)
                {
                    bool success = await DeleteFromDevice(Utility.mtpPathCombine(DordaZo.Helpers.Constants.MTPSharedOutboxLocation, lockFileName), true);
                }
                int count = 0;
                foreach (PatchArchive archive in archives)
                {
                    // Archives are read from the folder in the PatchStorePath app setting. A
                    // missing file is logged and skipped without counting.
                    string appPath = System.IO.Path.Combine(DordaZo.Helpers.Utility.getSettings("appSettings", "PatchStorePath"), archive.FileName);
                    if (!System.IO.File.Exists(appPath))
                    {
                        await Utility.Log("File " + archive.FileName + " was not found on the server!");
                        SyncLogger("File " + archive.FileName + " was not found on the server!");
                        continue;

                    }
                    // count counts only successful copies, so the blocking 2 s pause starts after
                    // the first success rather than after the first attempt.
                    if (count > 0)
                    {
                        System.Threading.Thread.Sleep(2000);
                    }
                    // Calls the Copy command on the file
                    bool success = await Task.Run(() => (Program.mtpMainViewModel.CopyToDevice(appPath, Utility.mtpPathCombine(DordaZo.Helpers.Constants.MTPSharedInboxLocation, archive.FileName), false, null, true))).ConfigureAwait(false);
                    if (success)
                    {
                        count++;
                        SyncLogger("Archived Patch [" + archive.FileName + "] was copied to the device successfully!");
                    }
                    else
                    {
                        SyncLogger("Archived Patch [" + archive.FileName + "] was NOT copied to the device!");
                    }
                }
                // The request is written last, so the outbox lock file appears only after all
                // archives have been attempted. It is written even when no archive succeeded.
                string json = Google.Protobuf.JsonFormatter.Default.Format(request);
                // Convert the string to a MemoryStream
                using (MemoryStream jsonStream = Utility.GenerateStreamFromString(json))
                {
                    await Task.Delay(200);
                    await CopyToDevice(jsonStream, Utility.mtpPathCombine(DordaZo.Helpers.Constants.MTPSharedOutboxLocation, lockFileName), true);
                }
                // Example: three archives with one missing and two copied gives count 2, so the
                // method returns true.
                return count > 0;
            }
            catch (Exception ex)
            {

                await Utility.Log(ex.Message);
                return false;
            }
        }

        private void label6_Click(object sender, EventArgs e)
        {

        }
    }

}
