/*
 * Moves files between this PC and a connected MTP device and records the device's identity.
 * Settings, the export template and an authorisation token are each built as an in-memory stream
 * and copied into the device's shared outbox. Collection takes the `.lst` files from the device
 * inbox and copies them to the download path. It then waits for any running upload and starts a
 * copy for each file those lists name. Identity reading fills
 * `Program.mtpMainViewModel.Info.ExtraDeviceInfo`, which every push method reads for the device id
 * and guid, so it has to run first.
 */
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.Services;
using MTPControl.Models;
using MTPControl.ViewModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DordaZo
{
    public partial class USBDataSyncForm : Form
    {
        /// <summary>
        /// Gets the settings text for the device's id and guid from `WinApiService` and copies it
        /// to the outbox as `appsettings.xml`. Returns false when no device or identity is loaded,
        /// or when any step throws; the exception message is logged.
        /// </summary>
        public async Task<bool> PushAppSettingsFile()
        {
            // `ExtraDeviceInfo` is only set once `ReadDeviceIdentityInfo` has parsed the identity
            // file; without it there is no id or guid to ask for settings.
            if (Program.mtpMainViewModel == null || Program.mtpMainViewModel.Info.ExtraDeviceInfo == null)
            {
                return false;
            }
            try
            {
                // `.Result` waits for the settings text, so the whole string exists before the
                // stream is built from it.
                string content = WinApiService.GetAppSettings(Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId, Program.mtpMainViewModel.Info.ExtraDeviceInfo.GuId).Result;
                using MemoryStream ms = Utility.GenerateStreamFromString(content);
                SyncLogger("Pushing file [appsettings.xml] to " + Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId);
                await Task.Delay(200); // Wait to Refresh the Device
                // The `using` declaration keeps the stream open until this awaited copy has
                // returned, because disposal happens when the try block ends.
                return await CopyToDevice(ms, Path.Combine(Constants.MTPSharedOutboxLocation, "appsettings.xml"), true, 0);
            }
            catch (Exception E)
            {
                Utility.Log(E.Message);
            }
            return false;
        }

        /// <summary>
        /// Writes the given text, the token passed in by `ReadDeviceIdentityInfo`, to the outbox as
        /// `auth.json`. There is no null check here, so a missing device identity throws at the log
        /// line and the method returns false.
        /// </summary>
        public async Task<bool> PushAuthToDevice(string data)
        {
            try
            {
                using (MemoryStream ms = Utility.GenerateStreamFromString(data))
                {
                    SyncLogger("Pushing file [auth.json] to " + Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId);
                    await Task.Delay(200); // Wait to Refresh the Device
                    return await CopyToDevice(ms, Path.Combine(Constants.MTPSharedOutboxLocation, "auth.json"), true, 0);
                }
            }
            catch (Exception E)
            {
                Utility.Log(E.Message);
            }
            return false;
        }

        /// <summary>
        /// Same flow as `PushAppSettingsFile`, but for `exporttemplate.xml`. Without the guard, a
        /// missing identity ends in the catch and a false result.
        /// </summary>
        public async Task<bool> PushExportSettingsToDevice()
        {
            try
            {
                string content = WinApiService.GetExportSettings(Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId, Program.mtpMainViewModel.Info.ExtraDeviceInfo.GuId).Result;
                using (MemoryStream ms = Utility.GenerateStreamFromString(content))
                {
                    SyncLogger("Pushing file [exporttemplate.xml] to " + Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId);
                    await Task.Delay(200); // Wait to Refresh the Device
                    return await CopyToDevice(ms, Path.Combine(Constants.MTPSharedOutboxLocation, "exporttemplate.xml"), true, 0);
                }
            }
            catch (Exception E)
            {
                Utility.Log(E.Message);
            }
            return false;
        }

        /// <summary>
        /// `async void`, so callers cannot await it or see its errors; any exception is only
        /// written to the console.
        /// </summary>
        public async void CollectFromDevices()
        {
            try
            {
                // Only `.lst` files in the inbox are taken; each one is an XML list of further
                // device files to fetch.
                List<FilesViewModel.Info> files = Program.mtpMainViewModel.GetFileList(Constants.MTPSharedInboxLocation, "*.lst");
                SyncLogger("Collecting data from the device " + Program.mtpMainViewModel?.Info.ExtraDeviceInfo?.DeviceId);
                Utility.Log("Collecting data from the device " + Program.mtpMainViewModel?.Info.ExtraDeviceInfo?.DeviceId);
                if (files != null && files.Count() > 0)
                {
                    await Task.Delay(1000);
                    int filesProcessed = 0;
                    List < MTPControl.Models.MTPFileList> fileLists = new List<MTPControl.Models.MTPFileList>();
                    foreach (var file in files)
                    {
                        // The timestamp has one-second resolution, so files handled in the same
                        // second get the same value.
                        string dateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                        MTPControl.Models.MTPFileList fileList = new MTPControl.Models.MTPFileList(file.Name, dateTime, Program.mtpMainViewModel?.Info.ExtraDeviceInfo?.DeviceId);
                        SyncLogger("File [" + file.Name + "] collected");
                        // If a name repeats, only its first entry goes into `fileLists`, so that
                        // list file is read and processed once.
                        if (fileLists.Where(s => s.ListFileName == file.Name).FirstOrDefault() == null)
                        {
                            fileLists.Add(fileList);
                        }
                        Utility.Log("File [" + file.Name + "] added to List " + Program.mtpMainViewModel?.Info.ExtraDeviceInfo?.DeviceId);
                        // The file is deleted from the device only when the copy to the download
                        // path succeeded, so a failed copy leaves it there for the next
                        // collection and out of the lists read below.
                        if (await CopyFromDevice(file.FullName, Constants.MTPSharedDownloadPath + "\\" + file.Name, true))
                        {
                            // This runs only after a successful copy, so the local download path
                            // holds a copy before the device file is removed.
                            await DeleteFromDevice(file.FullName, true);
                        }
                        else
                            fileLists.Remove(fileList);
                    }
                    //-------------------
                    //Waiting for the transferTask to be complete
                    while (this.fileUploadService.FileUploadHandler != null)
                    {
                        // Polls every 100 ms until the current upload reports finished. It then
                        // clears the handler so a later collection does not wait on it again; a
                        // null handler skips the wait entirely.
                        if (this.fileUploadService.FileUploadHandler.isFinished)
                        {
                            this.fileUploadService.FileUploadHandler = null;
                            break;
                        }
                        Task.Delay(100).Wait();
                    }
                    //-------------------- Check to See if we can start Processing
                    int index = 0;
                    foreach (var file in fileLists)
                    {
                        // Reads the list from the download path, where the copy loop above placed
                        // it.
                        string listFileName = Constants.MTPSharedDownloadPath + "\\" + file.ListFileName;
                        string fileContents = string.Empty;
                        using (FileStream stream = new FileStream(listFileName, FileMode.Open, FileAccess.Read))
                        { 
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                fileContents = reader.ReadToEnd();
                                // Close the Stream
                                stream.Close();
                            }
                        }
                        // An empty list file is skipped without parsing.
                        if (fileContents != string.Empty)
                        {
                            // A null result means the XML could not be turned into entries, so
                            // nothing from this list is copied.
                            var outFileList = await Utility.XMLToObjListMTPOutFileList(fileContents);
                            if (outFileList != null)
                            {
                                file.FileList = outFileList;
                                foreach (var f in outFileList)
                                {
                                    // For `TRANS` entries, the found box shows the count of all
                                    // entries in the list, not only the `TRANS` ones. For example,
                                    // a list of 3 entries with 2 of type `TRANS` shows 3.
                                    if (f.FileType == "TRANS")
                                    {
                                        textBoxTransFilesFound.Text = outFileList.Count.ToString();
                                        textBoxTransFilesProcessed.Text = filesProcessed.ToString();
                                    }
                                    // Each copy is started and not awaited, and the continuation
                                    // is empty, so the loop moves on at once and the copies can
                                    // overlap.
                                    CopyDeviceFiles(f).ContinueWith((Task<FileInfo> task) =>
                                    {
                                    });
                                }
                            }
                        }
                        index++;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        internal async void ReadDeviceIdentityInfo()
        {
            try
            {
                // Called off the UI thread, the method re-runs itself through `Invoke` on the
                // form's thread and returns, so the work below always runs there.
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(delegate {
                        ReadDeviceIdentityInfo();
                    }));
                    return;
                }
                List<FilesViewModel.Info> files = Program.mtpMainViewModel.GetFileList(Constants.MTPSharedInboxLocation, "deviceidentity.info");
                // The serial number is put before the stored file name, so identity files from
                // different devices do not overwrite each other in the download path.
                var sn = Program.mtpMainViewModel.Info.SerialNumber;
                if (files != null && files.Count() > 0)
                {
                    this.SyncLogger("Device " + Program.mtpMainViewModel.Info.Description + " is connected, reading Device identity");
                    string storeFileName = $"{Constants.MTPSharedDownloadPath}\\{sn}_{files[0].Name}";
                    bool bProcessed = false;
                    foreach (var file in files)
                    {
                        // If several files match, each is copied to the same stored name and
                        // `bProcessed` holds only the last copy's result.
                        bProcessed =  await this.CopyFromDevice(file.FullName, storeFileName, true);
                    }
                    if (bProcessed)
                    {
                        string fileContents = string.Empty;
                        using (FileStream stream = new FileStream(storeFileName, FileMode.Open, FileAccess.Read))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                fileContents = reader.ReadToEnd();
                                // Close the Stream
                                stream.Close();
                            }
                        }
                        if(fileContents != string.Empty)
                        {
                            // A null model means the identity XML did not parse, which the else
                            // branch reports as the app missing.
                            var deviceModel = await Utility.XMLToObjMTPDevice(fileContents);
                            if(deviceModel != null)
                            {
                                Program.mtpMainViewModel.Info.ExtraDeviceInfo = deviceModel;
                                this.SyncLogger("Device Id is " + deviceModel.DeviceId);
                                // When the authorisation call completes, its result string is the
                                // token pushed as `auth.json`. That push happens only if the app
                                // name contains the expected app identifier.
                                WinApiService.AuthDevice(deviceModel.DeviceId, deviceModel.GuId).ContinueWith((Task<string> x) =>
                                {
                                    if (Program.mtpMainViewModel.Info.ExtraDeviceInfo.AppName.Contains("VELVATIXInStock"))
                                    {
                                        Program.mtpMainViewModel.Info.ExtraDeviceInfo.IsValidAppInstalled = true;
                                        this.SyncLogger("Pushing Authorisation to " + Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId);
                                        this.PushAuthToDevice(x.Result);
                                    }
                                    else
                                    {
                                        Program.mtpMainViewModel.Info.ExtraDeviceInfo.IsValidAppInstalled = false;
                                    }
                                    //Load data
                                    this.RefreshDeviceGrid();
                                });

                            }
                            else
                            {
                                // An earlier `ExtraDeviceInfo` is kept but marked invalid, so the
                                // push methods still find an id yet the device counts as having no
                                // valid app.
                                Program.mtpMainViewModel.Info.ExtraDeviceInfo.IsValidAppInstalled = false;
                                this.SyncLogger("Device " + Program.mtpMainViewModel.Info.Description + " does not have InStock App!");
                            }
                        }
                    }
                }
                else
                {
                    // With no identity file, any identity loaded earlier is marked invalid instead
                    // of removed.
                    if (Program.mtpMainViewModel.Info.ExtraDeviceInfo != null)
                    {
                        Program.mtpMainViewModel.Info.ExtraDeviceInfo.IsValidAppInstalled = false;
                    }
                    // Visible drives mean the device exposes storage but has no identity file; no
                    // drives means it is not in file transfer mode.
                    if (Program.mtpMainViewModel.Drive?.Drives.Count > 0)
                    {
                        SyncLogger("Device does NOT have Instock App installed OR the app version is below 3.0.4.0");
                    }
                    else
                    {
                        SyncLogger("File Transfer mode is not selected on the device!");
                    }
                    
                }
            }
            catch (Exception)
            {
                // Any failure while reading or parsing is reported as the app being missing,
                // without the exception detail.
                this.SyncLogger("Device " + Program.mtpMainViewModel.Info.Description + " does not have InStock App!");
            }
        }
    }
}
