/*
 * Moves app packages and reference data between this PC and the MTP device selected in the list,
 * using the device's shared outbox and inbox folders. CopyAppToDevice and SyncRefDataFilesAsync
 * follow the same order: they run CopyAppListToDevice, and only when it reports ready do they
 * write the payload and then a serialized XML lock file into the outbox. CopyAppToDevice looks for
 * that lock to detect an earlier copy. GetFileFromDevice pulls a named inbox file into the local
 * download folder, and IsWithinFolder keeps the resulting path inside that folder. MRCopyToDevice
 * removes a given lock and then copies one file. Outcomes are reported through SyncLogger and
 * Utility.Log.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Shell;
using System.Threading.Tasks;
using System.Collections;
using System.Xml;
using System.Collections.Generic;
using DordaZo.Models;
using System.Linq;
using InStockgRPCServiceCore.Protos;
using DordaZo.Helpers;
using DordaZo.Services;
using Google.Protobuf.Collections;

namespace DordaZo
{
    public partial class USBDataSyncForm : Form
    {
        /// <summary>
        /// Returns false when no device or app is given, when the user declines a recopy, when the
        /// package is missing locally, when reference data was not ready or the package upload
        /// failed, or when either block throws.
        /// </summary>
        private async Task<bool> CopyAppToDevice(AppArchive app, bool silent = true)
        {
            // Without a selected device the method stops here and touches nothing on the device.
            if (listBoxMTPDevices.SelectedItem == null)
            {
                SyncLogger("Device was Not selected!");
                return false;
            }
            if (app == null)
            {
                SyncLogger("App was Not selected or not archived!");
                return false;
            }
            // The lock is named after AppName while the package uses FileName, so the two can
            // differ: AppName "Stock" gives "Stock.lck" whatever the package file is called.
            string _lockFileName = app.AppName + ".lck";
            try
            {
                ArrayList timers = new ArrayList();
                string appPath = System.IO.Path.Combine(DordaZo.Helpers.Utility.getSettings("appSettings", "AppPath"), app.FileName);

                // A lock already in the outbox means an earlier copy reached its final step. Any
                // match raises a Yes/No prompt even when silent is true; No returns false and Yes
                // continues.
                List<MTPControl.ViewModel.FilesViewModel.Info> lockFiles = Program.mtpMainViewModel.GetFileList(DordaZo.Helpers.Constants.MTPSharedOutboxLocation, _lockFileName);

                if (lockFiles != null && lockFiles.Count() > 0
                    && System.Windows.Forms.MessageBox.Show("App [" + app.AppName + "] was already copied, do you want to copy again?",
                    "App Exists!",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.No)
                {
                    return false;
                }

                // An older package in the outbox is deleted first, and the 500 ms pause gives the
                // device time before the next MTP call.
                List<MTPControl.ViewModel.FilesViewModel.Info> files = Program.mtpMainViewModel.GetFileList(DordaZo.Helpers.Constants.MTPSharedOutboxLocation, app.FileName);
                if (files != null && files.Count() > 0)
                {
                    bool success = await DeleteFromDevice(System.IO.Path.Combine(DordaZo.Helpers.Constants.MTPSharedOutboxLocation, app.FileName), true);
                    await Task.Delay(500);
                }

                // This check runs after the device-side cleanup above, so by the time it returns
                // false any previous package in the outbox has already been removed.
                if (!System.IO.File.Exists(appPath))
                {
                    await Utility.Log("File " + app.FileName + " was not found on the server!");
                    SyncLogger("File " + app.FileName + " was not found on the server!");
                    return false;
                }

                // The inner try below hides the marquee again on each of its exits: success,
                // failure and exception.
                progressBarMarquee.Style = ProgressBarStyle.Marquee;
                progressBarMarquee.Visible = true;

                try
                {
                    // A false result from CopyAppListToDevice short-circuits the condition, so the
                    // package is never sent.
                    bool isDBReady = await Task.Run(() => CopyAppListToDevice());
                    // The package goes to the outbox before the lock, which is written only once it arrived.
                    if (isDBReady && await Task.Run(() => CopyToDevice(appPath, System.IO.Path.Combine(DordaZo.Helpers.Constants.MTPSharedOutboxLocation, app.FileName))))
                    {
                        // The connected device's DeviceId and GuId identify it to WinApiService
                        // when fetching the app info that fills the lock.
                        var deviceStorageMediaInfo = Program.mtpMainViewModel.Info.ExtraDeviceInfo;
                        // Both async calls are blocked on with .Result inside this async method.
                        var appArchivesXML = Utility.ObjToXML(WinApiService.GetAppInfo(deviceStorageMediaInfo.DeviceId, deviceStorageMediaInfo.GuId).Result).Result;

                        // The text is the XML document's InnerXml with every occurrence of
                        // "Api_AppArchive" renamed to "AppArchive", including any inside element
                        // values.
                        var Json = appArchivesXML.InnerXml.Replace("Api_AppArchive", "AppArchive");

                        using (var jsonStream = Utility.GenerateStreamFromString(Json))
                        {

                            // A short pause separates the package copy from writing the lock.
                            await Task.Delay(200);

                            await CopyToDevice(jsonStream, System.IO.Path.Combine(DordaZo.Helpers.Constants.MTPSharedOutboxLocation, _lockFileName), true);
                        }

                        progressBarMarquee.Visible = false;
                        SyncLogger("App [" + app.AppName + "] was copied to the device successfully!");
                    }
                    else
                    {
                        SyncLogger("App [" + app.AppName + "] was NOT copied to the device!");
                        progressBarMarquee.Visible = false;
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Utility.Log(ex.Message);
                    progressBarMarquee.Visible = false;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Only exceptions thrown before the marquee is shown reach this block, such as
                // those from the settings lookup, GetFileList or the deletion. Whatever failed,
                // the user sees the "not ready" message.
                Console.WriteLine(ex.ToString());
                Utility.LogError(ex);
                SyncLogger("Reference data is not ready!,\\nplease try again later.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks which reference files the server reports as loaded and present. If at least one
        /// is, it runs CopyAppListToDevice and writes the full file list as XML into the fixed lock
        /// inStockClientDB.lck.
        /// </summary>
        private async Task SyncRefDataFilesAsync(bool silent = true)
        {
            if (listBoxMTPDevices.SelectedItem == null)
            {
                SyncLogger("Device was Not selected!");
                return;
            }
            try
            {
                // The server-side file list is requested for this device's DeviceId and GuId.
                var winApiFilesResult = await WinApiService.GetFileInfo(Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId, Program.mtpMainViewModel.Info.ExtraDeviceInfo.GuId);
                List<FileInformation> files = winApiFilesResult;

                ArrayList timers = new ArrayList();
                List<FileInformation> signedFiles = new List<FileInformation>();
                // A file counts only when DataStatus is 0 and FileExists is true. Other files are
                // logged and skipped, so the "not ready" message may repeat once per skipped file.
                foreach (FileInformation file in files)
                {
                    if (file.DataStatus != 0)
                    {
                        await Utility.Log("File " + file.FileName + " data was not loaded, status code(" + file.DataStatus + ")");
                        SyncLogger("Reference data is not ready!, please try later.");
                        continue;

                    }

                    if (!file.FileExists)
                    {
                        await Utility.Log("File " + file.FileName + " was not found on the server!");
                        Console.WriteLine("File " + file.FileName + " was not found on the server!");
                        SyncLogger("Reference data is not ready!, please try later.");
                        continue;

                    }

                    await Utility.Log("File " + file.FileName + " was available on the server!");
                    signedFiles.Add(file);


                }
                // If no file passed both checks, nothing is copied.
                if (signedFiles.Count == 0)
                {
                    SyncLogger("Reference data is not ready!, please try later.");
                    return;
                }
                // Only a non-silent run asks for confirmation, and any answer but Yes ends the
                // method.
                if (!silent
                    && System.Windows.Forms.MessageBox.Show("Reference data is ready!\nDo you want to copy to the device?",
                    "Data is Ready!",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                    return;

                // The two branches differ only in timing: the silent one blocks for one second
                // after writing the lock, and the other waits 200 ms before writing it.
                if (silent)
                {
                    try
                    {
                        bool isDBReady = await CopyAppListToDevice();


                        if (isDBReady)
                        {
                            // The whole files list is serialized, including entries skipped in the
                            // loop above, not just signedFiles.
                            XmlDocument appArchivesXML = Utility.ObjToXML(files).Result;

                            using (var jsonStream = Utility.GenerateStreamFromString(appArchivesXML.InnerXml))
                            {

                                await CopyToDevice(jsonStream, System.IO.Path.Combine(DordaZo.Helpers.Constants.MTPSharedOutboxLocation, "inStockClientDB.lck"), true);
                                // Thread.Sleep blocks the calling thread rather than awaiting, and
                                // it runs while the stream is still open.
                                System.Threading.Thread.Sleep(1000);
                            }

                            SyncLogger("Reference data was copied to the device successfully!");
                        }
                        else
                        {
                            SyncLogger("Reference data was NOT copied to the device!");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures here are only logged, with no SyncLogger message.
                        Utility.Log(ex.Message);

                    }

                }
                else
                {
                    try
                    {
                        bool isDBReady = await CopyAppListToDevice();
                        if (isDBReady)
                        {
                            XmlDocument appArchivesXML = Utility.ObjToXML(files).Result;

                            using (var jsonStream = Utility.GenerateStreamFromString(appArchivesXML.InnerXml))
                            {

                                await Task.Delay(200);
                                await CopyToDevice(jsonStream, System.IO.Path.Combine(DordaZo.Helpers.Constants.MTPSharedOutboxLocation, "inStockClientDB.lck"), true);
                            }

                            SyncLogger("Reference data was copied to the device successfully!");
                        }
                        else
                        {
                            SyncLogger("Reference data was NOT copied to the device!");
                        }

                    }
                    catch (Exception ex)
                    {
                        Utility.Log(ex.Message);

                    }
                }

            }
            catch (Exception ex)
            {
                // Covers failures of GetFileInfo and of the loop, such as a null result being
                // enumerated.
                Console.WriteLine(ex.ToString());
                Utility.LogError(ex);
                SyncLogger("Reference data is not ready!,\\nplease try again later.");
            }

        }

        /// <summary>
        /// Looks up the file by name in the device inbox and copies the first match to the download
        /// folder. It returns the FileInfo from WaitForFile, or null when nothing matches, the name
        /// escapes the folder, or an exception occurs.
        /// </summary>
        public async Task<FileInfo> GetFileFromDevice(MTPControl.Models.MTPOutFileList file)
        {
            try
            {
                // 1- Check for the archived file existance on the mtpDevice

                List<MTPControl.ViewModel.FilesViewModel.Info> sourceFile = Program.mtpMainViewModel.GetFileList(Constants.MTPSharedInboxLocation, file.FileName);
                string outputFile = string.Empty;
                if (sourceFile != null && sourceFile.Count > 0)
                {

                    SyncLogger("Collecting file Type:" + file.FileType + ", Name:" + file.FileName);

                    // The path is built by plain concatenation, so a name such as "..\x.db" would
                    // resolve outside the folder, which the check below rejects.
                    outputFile = Constants.MTPSharedDownloadPath + "\\" + file.FileName;
                    if (!IsWithinFolder(Constants.MTPSharedDownloadPath, outputFile))
                    {
                        SyncLogger("File Name:" + file.FileName + " is not a valid download file name!");
                        return null;
                    }
                    // CopyFrom runs on the thread pool. The continuation then waits for the output
                    // file, and its FileInfo becomes the result. The continuation has no options,
                    // so it also runs when CopyFrom faulted.
                    return await Task.Run(() => Program.mtpMainViewModel.CopyFrom(sourceFile[0], outputFile, true))
                        .ContinueWith((fileResults) =>
                        {
                            return Program.mtpMainViewModel.WaitForFile(outputFile);
                        });



                }
                return null;
            }
            catch (Exception ex)
            {
                Utility.Log(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The trailing backslash stops a base of C:\Dl from matching C:\Dlx\a.txt. The length test
        /// rejects the folder itself. For example, C:\Dl\a.txt passes, while C:\Dl\..\b.txt
        /// resolves to C:\b.txt and fails. The comparison ignores case.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string candidatePath)
        {
            string baseFull = Path.GetFullPath(baseFolder + "\\");
            string candidateFull = Path.GetFullPath(candidatePath);
            return candidateFull.Length > baseFull.Length
                && candidateFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An empty destPath falls back to the outbox. When lockFileName is given, that lock is
        /// deleted before the file is copied. Exceptions return false.
        /// </summary>
        private async Task<bool> MRCopyToDevice(string sourceFullPath, string destPath, string fileName, string lockFileName = "")
        {
            try
            {
                string sourcePath = sourceFullPath;
                destPath = WebSocketSharp.Ext.IsNullOrEmpty(destPath) ? DordaZo.Helpers.Constants.MTPSharedOutboxLocation : destPath;
                if (!WebSocketSharp.Ext.IsNullOrEmpty(lockFileName))
                {
                    bool success = await DeleteFromDevice(System.IO.Path.Combine(destPath, lockFileName), true);
                }
                // The 500 ms pause happens whether or not a lock was deleted.
                await Task.Delay(500);
                return await CopyToDevice(sourcePath, System.IO.Path.Combine(destPath, fileName), true);
            }
            catch (Exception ex)
            {
                Utility.Log(ex.Message);
                return false;
            }
        }
    }
}
