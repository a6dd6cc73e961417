using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DordaZo.Helpers;
using MediaDevices;
using MTPControl.ViewModel;
using Xunit;

namespace DordaZo.Tests
{
    /// <summary>
    /// The USB sync window on MediaDevices stand-in devices (folders under mtp/ in the run's data folder) with 007
    /// running on that data folder (its Settings.xml with AuthPort set to a free port, one server database), as the
    /// stack runs them. Program.IsUSBFeatureActive is set by the test's own call. The window lives on one UI thread;
    /// opening it lists the devices and runs the selection chain on the first one (Phone1, which has the app).
    /// </summary>
    public sealed class UsbFixture : IDisposable
    {
        public static readonly string Mtp = Path.Combine(Data.Dir, "mtp");
        public readonly USBDataSyncForm Form;
        readonly string authPort = Utility.getSettings("appSettings", "AuthPort");
        readonly string mtpVariable = Environment.GetEnvironmentVariable(MediaDevice.RootVariable);
        Server server;
        Form host;

        public UsbFixture()
        {
            if (!File.Exists(Data.ServerDb)) Data.Start();
            Control.CheckForIllegalCrossThreadCalls = false; // as Program.Main sets it
            Program.IsUSBFeatureActive = true;
            Environment.SetEnvironmentVariable(MediaDevice.RootVariable, Mtp);
            Write("Phone1", "outbox/deviceidentity.info", "<MTPOutDeviceModel><GuId>guid-hh01</GuId><DeviceId>HH-01</DeviceId><AppName>VELVATIXInStock</AppName></MTPOutDeviceModel>");
            Write("Phone1", "outbox/deviceinfo.info", "DeviceId=HH-01,Model=MC3300x,AndroidVer=11");
            Write("Phone1", "outbox/batteryinfo.info", "Battery%=Half,PowerSource=NoCharging");
            Write("Phone1", "outbox/trans.lst", "<ArrayOfMTPOutFileList><MTPOutFileList><FileType>TRANS</FileType><FileName>T-0001.txt</FileName></MTPOutFileList></ArrayOfMTPOutFileList>");
            Write("Phone1", "outbox/T-0001.txt", "stocktake 1");
            Directory.CreateDirectory(Path.Combine(Mtp, "Phone2", "Internal shared storage"));

            int port = Server.FreePort();
            Utility.setSettings("appSettings", "AuthPort", port.ToString());
            server = new Server(port, "007_InStockgRPCServiceCore", "InStockgRPCServiceCore.dll", Data.Dir);
            try
            {
                var ready = new ManualResetEvent(false);
                var ui = new Thread(() => { host = new Form(); var handle = host.Handle; ready.Set(); Application.Run(host); }) { IsBackground = true };
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                ready.WaitOne();
                Form = Ui(() => { var f = new USBDataSyncForm(); f.Show(); return f; });
                Until(() => Log.Contains("reading Device info [batteryinfo.info]"), 20, "the selection chain on opening");
                Quiet();
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        public static string Device(string device, string path) => Path.Combine(Mtp, device, "Internal shared storage/Android/data/com.lorvarel.instock/files/Download", path);

        public static void Write(string device, string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Device(device, path)));
            File.WriteAllText(Device(device, path), text);
        }

        public static string Read(string device, string path) => File.Exists(Device(device, path)) ? File.ReadAllText(Device(device, path)) : null;

        public T Ui<T>(Func<T> f) => (T)host.Invoke(f);

        public T Field<T>(string name) => (T)typeof(USBDataSyncForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public string Log => Ui(() => Field<RichTextBox>("richTextBoxSyncLog").Text);

        public static void Until(Func<bool> done, int seconds, string what)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out: " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>Waits until the window has logged nothing new for 1.5 s (the chain's steps run unawaited).</summary>
        public void Quiet()
        {
            string last = null;
            var since = DateTime.Now;
            for (var end = DateTime.Now.AddSeconds(20); DateTime.Now < end && (DateTime.Now - since).TotalSeconds < 1.5; Thread.Sleep(100))
                if (Log != last) { last = Log; since = DateTime.Now; }
        }

        /// <summary>Clicks a device in the list, as a user does (unless it is the one selected), and waits for the
        /// selection chain to end.</summary>
        public void Select(string device, string chainEnd = "reading Device info [batteryinfo.info]")
        {
            var list = Field<ListBox>("listBoxMTPDevices");
            if (Ui(() => list.SelectedItem as MediaDevice) is MediaDevice d && d.FriendlyName == device && Program.mtpMainViewModel.SelectedDevice == d) return;
            Quiet();
            Ui(() => { Field<RichTextBox>("richTextBoxSyncLog").Clear(); list.SelectedItem = list.Items.Cast<MediaDevice>().First(x => x.FriendlyName == device); return 0; });
            Until(() => Log.Contains(chainEnd), 20, "selection of " + device);
            Quiet();
        }

        /// <summary>Calls a button's click handler (Send RefData is enabled two seconds after a selection) and answers
        /// the message box it shows as a user would; returns the box's caption, or null when none came.</summary>
        public string Click(string handler, DialogResult answer, int seconds = 10)
        {
            Ui(() => { Form.BeginInvoke(new MethodInvoker(() => typeof(USBDataSyncForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { Form, EventArgs.Empty }))); return 0; });
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                var box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal));
                if (box != null) return Ui(() => { box.DialogResult = answer; return box.Text; });
                Thread.Sleep(100);
            }
            return null;
        }

        public void Dispose()
        {
            try { Ui(() => { Form?.Dispose(); host.Close(); return 0; }); } catch (Exception) { }
            server?.Dispose();
            Utility.setSettings("appSettings", "AuthPort", authPort);
            Environment.SetEnvironmentVariable(MediaDevice.RootVariable, mtpVariable);
            Program.IsUSBFeatureActive = false;
            Program.mtpMainViewModel = new MainViewModel();
            Program.SelectedDevice = null;
        }
    }

    public class USBSyncTests : IClassFixture<UsbFixture>
    {
        readonly UsbFixture usb;
        static MainViewModel Vm => Program.mtpMainViewModel;
        public USBSyncTests(UsbFixture usb) { this.usb = usb; }

        [Fact]
        public void Opening_lists_the_devices_and_Reset_lists_them_again()
        {
            var list = usb.Field<ListBox>("listBoxMTPDevices");
            Assert.Equal(new[] { "Phone1", "Phone2" }, usb.Ui(() => list.Items.Cast<MediaDevice>().Select(d => d.FriendlyName).ToArray()));

            Directory.CreateDirectory(Path.Combine(UsbFixture.Mtp, "Phone3"));
            try
            {
                usb.Click("iconButtonResetDeviceControler_Click", DialogResult.None, 0);
                UsbFixture.Until(() => usb.Ui(() => list.Items.Count) == 3, 10, "the reset list");
                Assert.Equal(3, Vm.Devices.Count);
            }
            finally
            {
                Directory.Delete(Path.Combine(UsbFixture.Mtp, "Phone3"));
            }
            usb.Click("iconButtonResetDeviceControler_Click", DialogResult.None, 0);
            UsbFixture.Until(() => usb.Ui(() => list.Items.Count) == 2, 10, "the second reset");
            usb.Quiet();
        }

        [Fact]
        public void Selecting_a_device_reads_its_identity_and_registers_it_through_007_AuthRequest()
        {
            UsbFixture.Until(() => Vm.Info.ExtraDeviceInfo.IsValidAppInstalled, 10, "the app check");
            Assert.Equal("HH-01|guid-hh01", Vm.Info.ExtraDeviceInfo.DeviceId + "|" + Vm.Info.ExtraDeviceInfo.GuId);
            Assert.Equal("HH-01|1", Data.Row(Data.ServerDb, "select deviceId, SiteId from devices where GUID = 'guid-hh01'"));
        }

        [Fact]
        public void Selecting_a_device_pushes_its_auth_answer_app_settings_and_server_time_into_its_inbox()
        {
            UsbFixture.Until(() => new[] { "auth.json", "appsettings.xml", "servertime.xml" }.All(f => UsbFixture.Read("Phone1", "inbox/" + f) != null), 10, "the pushed files");
            Assert.Contains("\"DeviceName\":\"HH-01\"", UsbFixture.Read("Phone1", "inbox/auth.json"));
            Assert.Contains("<ArrayOfSettingsModel", UsbFixture.Read("Phone1", "inbox/appsettings.xml"));
            Assert.Contains("<TZID>", UsbFixture.Read("Phone1", "inbox/servertime.xml"));
        }

        [Fact]
        public void Selecting_a_device_stores_its_device_and_battery_info()
        {
            UsbFixture.Until(() => Data.Row(Data.ServerDb, "select LastBatteryInfo from devices where deviceId = 'HH-01'") != "", 10, "the stored info");
            Assert.Equal("DeviceId=HH-01,Model=MC3300x,AndroidVer=11|Battery%=Half,PowerSource=NoCharging",
                Data.Row(Data.ServerDb, "select LastInfo, LastBatteryInfo from devices where deviceId = 'HH-01'"));
        }

        [Fact]
        public void Selecting_a_device_pulls_its_file_lists_and_the_files_they_name_and_deletes_the_lists_from_it()
        {
            var pulled = Path.Combine(Data.Dir, "DeviceFiles", "usbdata");
            UsbFixture.Until(() => File.Exists(Path.Combine(pulled, "HH-01-T-0001.txt")), 10, "the pulled files");
            Assert.Equal("stocktake 1", File.ReadAllText(Path.Combine(pulled, "HH-01-T-0001.txt")));
            Assert.Contains("T-0001.txt", File.ReadAllText(Path.Combine(pulled, "trans.lst")));
            Assert.Null(UsbFixture.Read("Phone1", "outbox/trans.lst"));
        }

        static void ReferenceFiles(bool ready)
        {
            Data.Exec(Data.ServerDb, "insert or ignore into Site (Id, SiteName, ShortName, IsEnabled, DownloadPath) values (1, 'Main', 'MN', 1, 'Download')");
            Data.Exec(Data.ServerDb, "delete from fileinfo");
            foreach (var f in Constants.RefFileList)
                Data.Exec(Data.ServerDb, "insert into fileinfo (filename, updateon, hashcode, size, datastatus, total_records, loaded_records, SiteId) " +
                    $"values ('{f}', '20250101000000', 'h', 10, {(ready || f != "product.txt" ? 0 : 1)}, 1, 1, 1)");
            foreach (var f in new[] { "inStockClientDB.db3", "inStockClientDB.lck" })
                File.Delete(UsbFixture.Device("Phone1", "inbox/" + f));
        }

        [Fact]
        public void Send_RefData_copies_the_site_database_and_its_lock_to_the_device()
        {
            ReferenceFiles(ready: true);
            usb.Select("Phone1");
            Assert.Equal("Data is Ready!", usb.Click("btnUsbSendRefData_Click", DialogResult.Yes));
            UsbFixture.Until(() => UsbFixture.Read("Phone1", "inbox/inStockClientDB.lck") != null, 15, "the lock");
            Assert.Equal(File.ReadAllBytes(Data.ClientDb), File.ReadAllBytes(UsbFixture.Device("Phone1", "inbox/inStockClientDB.db3")));
            Assert.Contains("<FileName>product.txt</FileName>", UsbFixture.Read("Phone1", "inbox/inStockClientDB.lck"));
        }

        [Fact]
        public void Copy_App_sends_the_apk_the_database_and_the_apps_lock()
        {
            Data.Exec(Data.ServerDb, "delete from app_archive");
            Data.Exec(Data.ServerDb, "insert into app_archive (FileName, PackageName, VersionCode, VersionName, PackageCreatetime, ArchiveTime, FileSize, HashCode, AppName, Platform) " +
                "values ('instock-3.1.apk', 'com.lorvarel.instock', '31', '3.1', '20250101000000', '20250102000000', 3, 'abc', 'VELVATIXInStock', 'Android')");
            Directory.CreateDirectory(Path.Combine(Data.Dir, "App"));
            var apk = new byte[] { 0x50, 0x4B, 0x03, 0x04, 0x00, 0xFF, 0x0D, 0x0A };
            File.WriteAllBytes(Path.Combine(Data.Dir, "App", "instock-3.1.apk"), apk);
            File.Delete(UsbFixture.Device("Phone1", "inbox/VELVATIXInStock.lck"));
            usb.Select("Phone1");
            usb.Ui(() => usb.Field<ComboBox>("comboBoxApps").SelectedValue = "VELVATIXInStock");

            Assert.Equal("Copy App", usb.Click("btnCopyUpdateApp_Click", DialogResult.Yes));
            UsbFixture.Until(() => UsbFixture.Read("Phone1", "inbox/VELVATIXInStock.lck") != null, 15, "the app lock");
            Assert.Contains("<AppArchive><FileName>instock-3.1.apk</FileName>", UsbFixture.Read("Phone1", "inbox/VELVATIXInStock.lck"));
            Assert.Equal(File.ReadAllBytes(Data.ClientDb), File.ReadAllBytes(UsbFixture.Device("Phone1", "inbox/inStockClientDB.db3")));
            Assert.Equal(apk, File.ReadAllBytes(UsbFixture.Device("Phone1", "inbox/instock-3.1.apk")));
        }

        [Fact]
        public void Copy_Patch_copies_the_patch_the_device_requests_and_its_lock()
        {
            Data.Exec(Data.ServerDb, "delete from Patch_archive");
            Data.Exec(Data.ServerDb, "insert into Patch_archive (FileName, DeviceModel, AndroidVer, VersionCode, VersionName, PatchCreateTime, ArchiveTime, FileSize, HashCode) " +
                "values ('patch-11.zip', 'MC3300x', '11', '1', '1.0', '20250101000000', '20250102000000', 5, 'def')");
            Directory.CreateDirectory(Path.Combine(Data.Dir, "Patch"));
            File.WriteAllText(Path.Combine(Data.Dir, "Patch", "patch-11.zip"), "patch");
            UsbFixture.Write("Phone1", "outbox/patchinfo.req", "<PatchInfoRequest><DeviceId>HH-01</DeviceId><DeviceGUID>guid-hh01</DeviceGUID><ModelName>MC3300x</ModelName><AndroidVer>11</AndroidVer></PatchInfoRequest>");
            usb.Select("Phone1");

            Assert.Equal("Copy App", usb.Click("button1_Click", DialogResult.Yes));
            UsbFixture.Until(() => UsbFixture.Read("Phone1", "inbox/patchfile.lck") != null, 15, "the patch lock");
            Assert.Equal("patch", UsbFixture.Read("Phone1", "patch-11.zip"));
            Assert.Contains("<FileName>patch-11.zip</FileName>", UsbFixture.Read("Phone1", "inbox/patchfile.lck"));
        }

        [Fact]
        public void A_device_without_the_app_gets_nothing_and_is_shown_invalid()
        {
            usb.Select("Phone2", "does NOT have Instock App installed");
            Assert.False(Vm.Info.ExtraDeviceInfo.IsValidAppInstalled);
            Assert.Equal(new[] { "Internal shared storage" }, Directory.GetFileSystemEntries(Path.Combine(UsbFixture.Mtp, "Phone2")).Select(Path.GetFileName));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(UsbFixture.Mtp, "Phone2", "Internal shared storage")));
            UsbFixture.Until(() => !usb.Ui(() => usb.Field<Button>("btnUsbSendRefData").Enabled), 5, "Send RefData disabled");
        }

        [Fact]
        public void Send_RefData_copies_nothing_while_a_required_reference_file_is_not_loaded()
        {
            ReferenceFiles(ready: false);
            usb.Select("Phone1");
            usb.Click("btnUsbSendRefData_Click", DialogResult.None, 0);
            UsbFixture.Until(() => usb.Log.Contains("Reference data is not ready!, please try later."), 10, "the not-ready message");
            Assert.Null(UsbFixture.Read("Phone1", "inbox/inStockClientDB.db3"));
        }

        [Fact]
        public void Copy_Patch_without_a_request_file_on_the_device_says_so_and_copies_nothing()
        {
            File.Delete(UsbFixture.Device("Phone1", "outbox/patchinfo.req"));
            File.Delete(UsbFixture.Device("Phone1", "inbox/patchfile.lck"));
            usb.Select("Phone1");
            Assert.Equal("File Not Found", usb.Click("button1_Click", DialogResult.OK));
            Assert.Null(UsbFixture.Read("Phone1", "inbox/patchfile.lck"));
        }
    }
}
