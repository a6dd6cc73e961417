/*
 * Moves files between this PC and the MTP device selected in Program.mtpMainViewModel: a patch
 * archive and its XML description, the site database, and a server-time XML go to the device, and
 * single files are downloaded from it to disk. The upload paths place files in the device's shared
 * outbox or a model-specific patch install location. Where a lock file is involved, it is deleted
 * from the outbox before the payload is copied. The methods report outcomes through SyncLogger,
 * Utility.Log or the console, and most failures come back as false rather than as exceptions.
 */
using ICSharpCode.SharpZipLib.Tar;
using Google.Protobuf.Collections;
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.Services;
using InStockgRPCServiceCore.Protos;
using MTPControl.ViewModel;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Image = System.Drawing.Image;

namespace DordaZo
{
    public partial class USBDataSyncForm : Form
    {
        /// <summary>
        /// Pushes the first patch archive the server returns to the device's install location for
        /// request.ModelName, then writes the description file to the outbox under lockFileName.
        /// Returns false when no device is selected, no patch info comes back, the user answers No,
        /// the package is missing under PatchPath, the upload fails, or either block throws.
        /// </summary>
        private async Task<bool> TryCopyPatchToDevice(InStockgRPCServiceCore.Protos.PatchInfoRequest request, string lockFileName)
        {
            // This check uses the list box selection, but the prompt below tests
            // Program.mtpMainViewModel.SelectedDevice instead; when that is null the prompt is
            // skipped and the copy goes ahead without asking.
            if (listBoxMTPDevices.SelectedItem == null)
            {
                SyncLogger("Device was Not selected!");
                return false;
            }

            // This call waits synchronously on the server and sits outside the try blocks, so an
            // exception here reaches the caller instead of producing false.
            List<DordaZo.Models.PatchArchive> patchArchives1 = WinApiService.GetPatchInfo(request).Result;
            if (patchArchives1 == null || patchArchives1.Count == 0)
            {
                MessageBox.Show("No patch info found for the request!", "No Patch Info", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            // Only the first archive is copied, but the whole patchArchives1 list is serialized
            // into the description file further down.
            DordaZo.Models.PatchArchive patch = patchArchives1[0];
            string destFile;
            string fileName = patch.FileName;

            if (Program.mtpMainViewModel.SelectedDevice != null && MessageBox.Show("Do you want to copy [" + fileName + "] to the device?", "Copy App", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.No)
            {
                return false;
            }

            try
            {
                // The package is looked up locally as PatchPath joined with the archive's
                // FileName. If that file is absent, nothing on the device is touched.
                string sourcefilePath = Path.Combine(Utility.getSettings("appSettings", "PatchPath"), fileName);
                if (!File.Exists(sourcefilePath))
                {
                    await Utility.Log("File " + fileName + " was not found on the server!");
                    SyncLogger("File " + fileName + " was not found on the server!");
                    return false;
                }

                // The old description is removed before any upload. It is rewritten only after the
                // patch copy succeeds, so on any failure after this point the outbox has no lock
                // file.
                await DeleteFromDevice(Path.Combine(Constants.MTPSharedOutboxLocation, lockFileName), confirmed: true);
                // An existing file with the same name in the install location is deleted first,
                // followed by a 500 ms pause before the new upload begins.
                List<MTPControl.ViewModel.FilesViewModel.Info> remotefiles = Program.mtpMainViewModel.GetFileList(Constants.GetMTPPatchInstallLocation(request.ModelName), fileName);
                if (remotefiles != null && remotefiles.Count() > 0)
                {
                    await DeleteFromDevice(Path.Combine(Constants.GetMTPPatchInstallLocation(request.ModelName), fileName), confirmed: true);
                    await Task.Delay(500);
                }

                progressBarMarquee.Style = ProgressBarStyle.Marquee;
                progressBarMarquee.Visible = true;
                try
                {
                    destFile = Path.Combine(Constants.GetMTPPatchInstallLocation(request.ModelName), fileName);
                    // The upload runs on a thread-pool thread; only a true result leads to writing
                    // the description.
                    if (await Task.Run(() => CopyToDevice(sourcefilePath, destFile, overwrite: true, 0)))
                    {
                        string guIdResult = Program.mtpMainViewModel.Info.ExtraDeviceInfo.GuId;
                        string macAddressResult = Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId;

                        // Save The Results To .xml File:
                        XmlDocument xDoc = await Utility.ObjToXML(patchArchives1);

                        using (var stm = Utility.GenerateStreamFromString(xDoc.InnerXml))
                        {
                            await Task.Delay(200);
                            // The description is streamed from memory straight to the outbox under
                            // the caller's lockFileName.
                            await CopyToDevice(stm, Path.Combine(Constants.MTPSharedOutboxLocation, lockFileName), overwrite: true, 0);
                        }
                        progressBarMarquee.Visible = false;
                        SyncLogger("App [" + fileName + "] was copied to the device successfully!");
                    }
                    else
                    {
                        SyncLogger("App [" + fileName + "] was NOT copied to the device!");
                        progressBarMarquee.Visible = false;
                        return false;
                    }
                }
                catch (Exception ex2)
                {
                    Utility.Log(ex2.Message);
                    progressBarMarquee.Visible = false;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Utility.LogError(ex);
                SyncLogger("Reference data is not ready!,\\nplease try again later.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends the site database for the connected device. The device's DV_SiteId picks the local
        /// file, for example site 12 reads "12_inStockClientDB.db3" from DatabasePath and writes it
        /// to the outbox as "inStockClientDB.db3". Any exception, including a failed device lookup,
        /// gives false.
        /// </summary>
        private async Task<bool> CopyAppListToDevice()
        {
            try
            {
                string dbName = "inStockClientDB.db3";
                string lockFileName = "inStockClientDB.lck";
                string dbPath = Utility.getSettings("appSettings", "DatabasePath");
                // The device's site database ("<siteId>_inStockClientDB.db3") goes to the device as dbName.
                int siteId = (await Database.DBUtility.GetDeviceByDeviceId(Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId)).DV_SiteId;
                string sourcefilePath = Path.Combine(dbPath, siteId + "_" + dbName);
                // The lock file is removed before the new database arrives and is not recreated by
                // this method.
                await DeleteFromDevice(Path.Combine(Constants.MTPSharedOutboxLocation, lockFileName), confirmed: false);
                await Task.Delay(500);
                return await CopyToDevice(sourcefilePath, Path.Combine(Constants.MTPSharedOutboxLocation, dbName), overwrite: true, 0);
            }
            catch (Exception ex)
            {
                Utility.Log(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uploads a local file to destination after making sure the directory destPath exists. It
        /// returns false when there is no view model or no selected device.
        /// </summary>
        private async Task<bool> CopyToDeviceFast(string destPath, string source, string destination, bool overwrite)
        {
            try
            {
                if (Program.mtpMainViewModel != null)
                {
                    if (Program.mtpMainViewModel.SelectedDevice == null)
                    {
                        return false;
                    }

                    if (Program.mtpMainViewModel.SelectedDevice.DirectoryExists(destPath) == false)
                    {
                        Program.mtpMainViewModel.SelectedDevice.CreateDirectory(destPath);
                    }
                    if (overwrite)
                    {
                        // This delete is not awaited; the one-second pause below is the only gap
                        // between it and the upload.
                        DeleteFromDevice(destination, confirmed: true);
                    }

                    await Task.Delay(1000);
                    try
                    {
                        Console.WriteLine($"File '{source}' is being written to '{destination}'.");
                        using FileStream localFileStream = new FileStream(source, FileMode.Open, FileAccess.Read);
                        Program.mtpMainViewModel.SelectedDevice.UploadFile(localFileStream, destination);
                        Console.WriteLine($"File '{source}' successfully copied to '{destination}'.");
                        return true;
                    }
                    catch (FileNotFoundException)
                    {
                        Console.WriteLine("Error: Source file '" + source + "' not found.");
                        throw new FileNotFoundException("Error: Source file '" + source + "' not found.");
                    }
                    catch (UnauthorizedAccessException)
                    {
                        Console.WriteLine("Error: Access to the file is denied. Check permissions.");
                        throw new UnauthorizedAccessException("Error: Access to the file is denied. Check permissions.");
                    }
                    catch (Exception ex2)
                    {
                        Console.WriteLine("An error occurred: " + ex2.Message);
                        throw new Exception("An error occurred: " + ex2.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }

            return false;
        }

        /// <summary>
        /// Downloads source from the device into memory, then writes it to destination. With
        /// overwrite set, an existing local file is deleted first and is not restored if the
        /// download then fails. Any exception returns false.
        /// </summary>
        private async Task<bool> CopyFromDevice(string source, string destination, bool overwrite)
        {
            try
            {
                if (overwrite && File.Exists(destination))
                {
                    File.Delete(destination);
                }
                // The whole file is buffered in memory, so memory use grows with file size.
                MemoryStream tarFileStream = new MemoryStream();
                Program.mtpMainViewModel.SelectedDevice.DownloadFile(source, tarFileStream);
                // The stream is rewound after download so that WriteStreamToDisk reads from the
                // first byte rather than from the end.
                tarFileStream.Position = 0L;
                WriteStreamToDisk(destination, tarFileStream);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the server for a time document keyed by the device's DeviceId and GuId. It then
        /// writes that text as servertime.xml in the shared outbox and returns the copy result, or
        /// false if any step throws.
        /// </summary>
        private async Task<bool> PushServerTime()
        {
            try
            {
                Task<string> getResults = DordaZo.Services.WinApiService.GetServerTime(Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId, Program.mtpMainViewModel.Info.ExtraDeviceInfo.GuId);
                using MemoryStream xmlStream = Utility.GenerateStreamFromString(getResults.Result);
                SyncLogger("Pushing file [servertime.xml] to " + Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId);
                await Task.Delay(200);
                return await CopyToDevice(xmlStream, Path.Combine(Constants.MTPSharedOutboxLocation, "servertime.xml"), overwrite: true, 0);
            }
            catch (Exception ex)
            {
                Utility.Log(ex.Message);
                return false;
            }
        }
    }
}
