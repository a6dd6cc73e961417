/*
 * Loads the list of attached MTP media devices when the form starts. It also reads the selected
 * device's identity whenever the list selection changes, and pushes data to that device. Both
 * paths share state on Program.mtpMainViewModel: Devices, SelectedDevice and Info.ExtraDeviceInfo,
 * which chained tasks read and write. On load, the device list is reset and redrawn before the
 * first device is selected, and only after that is the identity read. The selection handler runs a
 * fixed chain of continuations: identity read, connection, settings and time export, info and file
 * reads, then indicator updates.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using System.Threading.Tasks;
using MediaDevices;
using System.Text.Json;
using DordaZo.TicketCodes;
using DordaZo.Models;
using System.Security.Cryptography;
using DordaZo.Helpers;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Reflection;
using System.Transactions;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Net.NetworkInformation;
using InStockgRPCServiceCore.Protos;
using InStockgRCPClientCore;
using System.Data.SqlClient;
using static DordaZo.Helpers.Constants;
using DordaZo.Services;
using System.Threading.Channels;
using DordaZo.Services.Interfaces;
using DordaZo.Services.Core;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.Windows.Media.Media3D;

namespace DordaZo
{
    public partial class USBDataSyncForm : Form
    {
        private void Init_OnLoad()
        {
            // Logs and pauses one second on a pool thread, then resets devices in a continuation.
            // The trailing Wait blocks this method until both finish, so the list refresh below
            // sees the reset devices.
            Task.Run(() =>
            {
                SyncLogger("Checking connected devices...");

                Task.Delay(1000).Wait();
            }).ContinueWith((aa) =>
            {
                resetDevices();
            }).Wait();

            // Invoke runs the delegate on the form's UI thread and blocks until it returns, so the
            // refresh finishes before the selection step below.
            this.Invoke((System.Windows.Forms.MethodInvoker)delegate // runs on UI thread
            {
                listBoxMTPDevices_Refresh();
            });

            this.Invoke((System.Windows.Forms.MethodInvoker)delegate // runs on UI thread
            {
                // FirstOrDefault yields null when no device is listed, which leads to the cleared
                // fields and invalid icon below.
                MediaDevice selecteddevice = Program.mtpMainViewModel.Devices.FirstOrDefault();

                listBoxMTPDevices.SelectedItem = (MediaDevice)selecteddevice;

                if (selecteddevice == null)
                {
                    setDeviceValidIcon(false);
                    textBoxDeviceId.Text = string.Empty;
                    textBoxDeviceGUID.Text = string.Empty;
                    textBoxDeviceSerialNo.Text = string.Empty;
                    textBoxManufacturer.Text = string.Empty;
                    textBoxModel.Text = string.Empty;
                }
            });

            // The continuation receives the identity-read task, and its Result is handed to the
            // authorisation export. The app check is an ordinal, case-sensitive substring match,
            // so any AppName containing VELVATIXInStock counts as valid.
            ReadDeviceIdentityInfo().ContinueWith((x) =>
            {
                if(Program.mtpMainViewModel.Info.ExtraDeviceInfo.AppName.Contains("VELVATIXInStock"))
                {
                    Program.mtpMainViewModel.Info.ExtraDeviceInfo.IsValidAppInstalled = true;
                    SyncLogger("Pushing Authorisation to " + Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId);
                    ExportDeviceAuthToDevice(x.Result);
                }
                else
                {
                    Program.mtpMainViewModel.Info.ExtraDeviceInfo.IsValidAppInstalled = false;
                }
                // The grid refreshes on both branches. The two further continuations then wait 100
                // ms before setting the icon from the flag written above.
                RefreshDeviceGrid();
            }).ContinueWith((aa) => Task.Delay(100).Wait())
            .ContinueWith((aa) => setDeviceValidIcon(Program.mtpMainViewModel.Info.ExtraDeviceInfo.IsValidAppInstalled));
        }

        /// <summary>
        /// Runs the device steps for a new selection as one chain of continuations, each scheduled
        /// after the previous one ends.
        /// </summary>
        private void listBoxMTPDevices_SelectedValueChanged(object sender, EventArgs e)
        {
            // Every later step reads SelectedDevice, so with no selection nothing runs.
            if(Program.mtpMainViewModel.SelectedDevice == null)
            {
                return;
            }
            // Task.CompletedTask is already finished, so the first continuation is scheduled at
            // once on the thread pool.
            Task.CompletedTask.ContinueWith((aa) =>
            {
                ReadDeviceIdentityInfo();
            }).ContinueWith((aaa) =>
            {
                if(Program.mtpMainViewModel.SelectedDevice.IsConnected == true)
                {
                    StartMarquee(true);
                    textBoxDeviceId.Text = Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId;
                    textBoxDeviceGUID.Text = Program.mtpMainViewModel.Info.ExtraDeviceInfo.GuId;
                    textBoxDeviceSerialNo.Text = Program.mtpMainViewModel.SelectedDevice.SerialNumber;
                    textBoxManufacturer.Text = Program.mtpMainViewModel.SelectedDevice.Manufacturer;
                    textBoxModel.Text = Program.mtpMainViewModel.SelectedDevice.Model;

                }
                else
                {
                    // A device that is not connected is connected first. On success the handler is
                    // re-entered on the UI thread, so the whole chain reruns against the now
                    // connected device and takes the branch above. The rest of this pass still
                    // continues.
                    Program.mtpMainViewModel.SelectedDevice.Connect(MediaDeviceAccess.Default, MediaDeviceShare.Default, false);

                    if (Program.mtpMainViewModel.SelectedDevice.IsConnected)
                    {
                        StartMarquee(true);
                        this.Invoke((System.Windows.Forms.MethodInvoker)delegate // runs on UI thread
                        {
                            listBoxMTPDevices_SelectedValueChanged(sender, e);
                        });
                    }
                    else
                    {
                        // Connecting failed, so the identity fields are cleared.
                        textBoxDeviceId.Text = string.Empty;
                        textBoxDeviceGUID.Text = string.Empty;
                        textBoxDeviceSerialNo.Text = string.Empty;
                        textBoxManufacturer.Text = string.Empty;
                        textBoxModel.Text = string.Empty;
                    }
                }
            }).ContinueWith((aa) => {
                // These four steps share one guard: a non-null Program.SelectedDevice, a connected
                // view-model device, and an AppName containing VELVATIXInStock.
                if (Program.SelectedDevice != null && Program.mtpMainViewModel.SelectedDevice.IsConnected == true && Program.mtpMainViewModel.Info.ExtraDeviceInfo.AppName.Contains("VELVATIXInStock"))
                {
                    this.ExportAppSettingsToDevice();
                }
            }).ContinueWith((aa) =>
            {
                if (Program.SelectedDevice != null && Program.mtpMainViewModel.SelectedDevice.IsConnected == true && Program.mtpMainViewModel.Info.ExtraDeviceInfo.AppName.Contains("VELVATIXInStock"))
                {
                    ExporServerTimeToDevice();
                }
            }).ContinueWith((aa) => {
                if (Program.SelectedDevice != null && Program.mtpMainViewModel.SelectedDevice.IsConnected == true && Program.mtpMainViewModel.Info.ExtraDeviceInfo.AppName.Contains("VELVATIXInStock"))
                {
                    // Reads deviceinfo.info here and batteryinfo.info in the next step, both for
                    // the same DeviceId.
                    ReadDeviceInfo(Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId, "deviceinfo.info");
                }
            }).ContinueWith((aa) => {
                if (Program.SelectedDevice != null && Program.mtpMainViewModel.SelectedDevice.IsConnected == true && Program.mtpMainViewModel.Info.ExtraDeviceInfo.AppName.Contains("VELVATIXInStock"))
                {
                    ReadDeviceInfo(Program.mtpMainViewModel.Info.ExtraDeviceInfo.DeviceId, "batteryinfo.info");
                }
            }).ContinueWith((aaa) =>
            {
                // The file list read is gated only by the app name, not by the connection state.
                if (Program.mtpMainViewModel.Info.ExtraDeviceInfo.AppName.Contains("VELVATIXInStock"))
                {
                    ReadDeviceFileList();
                }
            }).ContinueWith((aa) =>
            {
                // The busy marquee stops, and then the validity icon is refreshed from
                // IsValidAppInstalled.
                StartMarquee(false);
            }).ContinueWith((aa) =>
            {
                setDeviceValidIcon(Program.mtpMainViewModel.Info.ExtraDeviceInfo.IsValidAppInstalled);
            });
        }
    }
}
