using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DordaZo;
using DordaZo.Helpers;
using Xunit;

namespace DordaZo.Tests
{
    /// <summary>
    /// The main window as Program.Main runs it (Application.Run on its own UI thread) on the shared data folder, with
    /// the built message server (006) on a free port, the Service Control Manager stand-in's folder and MiriTix
    /// installed in MainPath\bin. Every dialog the window opens is answered with <see cref="Answer"/> and recorded.
    /// </summary>
    public sealed class MainWindow : IDisposable
    {
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public readonly string Scm = Path.Combine(Data.Dir, "scm");
        public readonly int MsgPort = Server.FreePort();
        public MainForm Form;
        public DialogResult Answer = DialogResult.No;
        public readonly List<string> Shown = new List<string>();
        public Form LastDialog;
        Server msgServer;
        Thread ui;

        public MainWindow()
        {
            if (!File.Exists(Data.ServerDb)) Data.Start();
            Open();
        }

        // Apart from the constructor: the runtime may set up the console's static classes (which read Settings.xml in
        // the working folder) as soon as it compiles a method that names them.
        void Open()
        {
            Directory.CreateDirectory(Scm);
            Environment.SetEnvironmentVariable("SCM_STUB_DIR", Scm);
            // No 007 here: its service is stopped (a running one is asked for the time, which only fails).
            foreach (var s in Constants.ServicesList()) File.WriteAllText(Path.Combine(Scm, s), s == "VELVATIXInStockSrvrService" ? "Stopped" : "Running");
            Directory.CreateDirectory(Path.Combine(Data.Dir, "bin"));
            File.Copy(Path.Combine(Repo, "001_MiriTix/bin/Debug/net48/MiriTix.exe"), Path.Combine(Data.Dir, "bin", "MiriTix.exe"), true);

            var serverDir = Path.Combine(Data.Dir, "msgserver");
            Directory.CreateDirectory(serverDir);
            File.WriteAllText(Path.Combine(serverDir, "Settings.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
                $"<add key=\"MsgPort\" value=\"{MsgPort}\" /><add key=\"LogPath\" value=\"{serverDir}\" /></appSettings></configuration>");
            msgServer = new Server(MsgPort, "006_FileWatcherService/src/WebSocketService", "WebSocketService.dll", serverDir);
            Constants.WSURL = $"ws://127.0.0.1:{MsgPort}";
            Utility.setSettings("appSettings", "AuthPort", Server.FreePort().ToString()); // where no 007 answers
            Control.CheckForIllegalCrossThreadCalls = false; // as Program.Main sets it

            var shown = new ManualResetEventSlim();
            ui = new Thread(() =>
            {
                var dialogs = new System.Windows.Forms.Timer { Interval = 50 };
                dialogs.Tick += (s, e) => AnswerDialogs();
                dialogs.Start();
                Form = new MainForm();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.Wait(60000), "main window shown");
            // The first start seeds the default site, then offers it in the reference files' site picker.
            Until(() => Ui(() => Get<ToolStripComboBox>("toolStripComboBoxRefSite").Items.Count) > 0, 30000);
            // A later start watches the site's download folder (Program's start builds the handler from the sites).
            Program.RefFileWatcherService = new DordaZo.Services.RefFileWatcherServiceHandler();
        }

        // A modal box or dialog over the main window: its text is kept and it is closed with the answer.
        void AnswerDialogs()
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Modal && f.Visible).ToList())
            {
                var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) as string;
                lock (Shown) Shown.Add(text ?? f.GetType().Name);
                LastDialog = f;
                f.DialogResult = Answer;
            }
        }

        /// <summary>Runs on the UI thread and returns its result.</summary>
        public T Ui<T>(Func<T> f) => (T)Form.Invoke(f);
        public void Ui(Action a) => Form.Invoke(a);

        /// <summary>Calls a (private) member of the form on the UI thread.</summary>
        public object Call(string name, params object[] args) => Ui(() => typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(Form, args));

        public T Get<T>(string field) => Ui(() => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form));

        public static void Until(Func<bool> done, int ms = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition not met in " + ms + " ms");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            try { Ui(() => Form.Close()); ui.Join(10000); } catch (Exception) { }
            // The closed window no longer follows the registration status (in the program, closing it ends the process).
            var watchers = typeof(RegistrationStatus).GetField("PropertyChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            watchers.SetValue(Program.AuthenticationStatusEventHandler, Delegate.Combine(((Delegate)watchers.GetValue(Program.AuthenticationStatusEventHandler))
                ?.GetInvocationList().Where(h => h.Target != Form).ToArray() ?? new Delegate[0]));
            msgServer.Dispose();
            // Let the window's background work end while the working folder is still the data folder (the runner
            // restores its own at the end, where a late read of Settings.xml would seed one): the log stays quiet.
            var log = Directory.GetFiles(Path.Combine(Data.Dir, "Logs"), "dordaZo_*.log").Single();
            long size = -1;
            Until(() => { Thread.Sleep(1000); return size == (size = new FileInfo(log).Length); }, 20000);
        }
    }

    public class MainFormTests : IClassFixture<MainWindow>
    {
        readonly MainWindow w;
        public MainFormTests(MainWindow w) { this.w = w; w.Answer = DialogResult.No; }

        DataGridView Grid(string name) => w.Get<DataGridView>(name);

        int RowOf(string grid, string column, string value) =>
            w.Ui(() => Grid(grid).Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Convert.ToString(r.Cells[column].Value) == value)?.Index ?? -1);

        string Cell(string grid, int row, string column) => w.Ui(() => Convert.ToString(Grid(grid).Rows[row].Cells[column].Value));

        /// <summary>The user clicks a cell: it becomes the current cell, then the grid's click handler runs; any
        /// question is answered with <paramref name="answer"/>. Returns the texts of the boxes shown.</summary>
        List<string> Click(string grid, string handler, string column, int row, DialogResult answer = DialogResult.No)
        {
            w.Answer = answer;
            lock (w.Shown) w.Shown.Clear();
            w.Ui(() =>
            {
                var g = Grid(grid);
                g.CurrentCell = g.Rows[row].Cells[column];
                w.Call(handler, g, new DataGridViewCellEventArgs(g.Columns[column].Index, row));
            });
            lock (w.Shown) return w.Shown.ToList();
        }

        /// <summary>A device stored as 007's AuthRequest stores it, shown in the grid after a Refresh.</summary>
        int Device(string id, int authorized = 1, string info = "")
        {
            Data.Exec(Data.ServerDb, "insert into devices (deviceId, GUID, AppVersion, isActive, isAuthorized, LastInfo, LastBatteryInfo, SiteId) " +
                $"values ('{id}', 'g-{id}', '1.0', 1, {authorized}, '{info}', 't,Battery Level,85%', 1)");
            MainWindow.Until(() => { w.Call("iconToolStripButton6_Click", null, EventArgs.Empty); return RowOf("gridDevices", "DV_DeviceId", id) >= 0; });
            return RowOf("gridDevices", "DV_DeviceId", id);
        }

        [Fact]
        public void Device_requests_reach_the_online_device_through_the_message_server_and_none_goes_to_an_offline_one()
        {
            Assert.Equal(new[] { "Device is Offline!" }, Click("gridDevices", "gridDevices_CellContentClick", "DV_ReqLogAction", Device("REQ-OFF")));

            var got = new System.Collections.Concurrent.BlockingCollection<string>();
            using (var device = new WebSocketSharp.WebSocket($"ws://127.0.0.1:{w.MsgPort}"))
            {
                device.OnMessage += (s, e) => got.Add(e.Data);
                device.Connect();
                // The server knows the device by name before the console lists it (and asks whether it is there).
                device.Send("{\"MsgID\":\"0\",\"Type\":\"00\",\"From\":\"REQ-1\",\"To\":\"\",\"Content\":\"\"}");
                int row = Device("REQ-1");
                device.Send("{\"MsgID\":\"0\",\"Type\":\"01\",\"From\":\"REQ-1\",\"To\":\"Admin\",\"Content\":\"Online\"}");
                MainWindow.Until(() => Cell("gridDevices", row, "DV_VirtualStatus") == "Online");
                foreach (var (column, type) in new[] { ("DV_ReqLogAction", "21"), ("DV_ReqDBAction", "22"), ("DV_ReqScreenAction", "24") })
                {
                    Assert.Contains("has been sent", Click("gridDevices", "gridDevices_CellContentClick", column, row).Single());
                    // (The console also asks every device now and then whether it is there: type 07.)
                    string msg = null;
                    MainWindow.Until(() => got.TryTake(out msg, 100) && msg.Contains($"\"Type\":\"{type}\""), 5000);
                    Assert.Contains("\"From\":\"Admin\"", msg);
                }
            }
        }

        [Fact]
        public void Device_info_shows_what_the_device_last_reported()
        {
            int row = Device("INFO-1", info: "t,Model,TC52#t,Android Version,11");
            Click("gridDevices", "gridDevices_CellContentClick", "DV_ShowInfoAction", row);

            var dialog = Assert.IsType<DeviceInfoDlg>(w.LastDialog);
            T Field<T>(string name) => (T)typeof(DeviceInfoDlg).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
            Assert.Equal("Device: INFO-1   (Offline)", Field<Label>("labelDevice").Text);
            var rows = ((System.Data.DataTable)Field<DataGridView>("gridDeviceInfo").DataSource).Rows.Cast<System.Data.DataRow>().Select(r => r[0] + "=" + r[1]);
            Assert.Equal(new[] { "Model=TC52", "Android Version=11", "Battery Level=85%" }, rows);
        }

        [Fact]
        public void Delete_removes_the_device_after_Yes_and_No_leaves_it()
        {
            int row = Device("DEL-1");
            Click("gridDevices", "gridDevices_CellContentClick", "DV_DelDeviceAction", row, DialogResult.No);
            Assert.NotNull(Data.Row(Data.ServerDb, "select * from devices where deviceId = 'DEL-1'"));

            Click("gridDevices", "gridDevices_CellContentClick", "DV_DelDeviceAction", row, DialogResult.Yes);
            Assert.Null(Data.Row(Data.ServerDb, "select * from devices where deviceId = 'DEL-1'"));
            MainWindow.Until(() => RowOf("gridDevices", "DV_DeviceId", "DEL-1") < 0);
        }

        [Fact]
        public void Authenticate_stores_the_device_as_authorised_after_Yes_and_an_authorised_device_asks_nothing()
        {
            int row = Device("AUTH-1", authorized: 2);
            Click("gridDevices", "gridDevices_CellContentClick", "DV_Authenticate", row, DialogResult.No);
            Assert.Equal("2", Data.Row(Data.ServerDb, "select isAuthorized from devices where deviceId = 'AUTH-1'"));

            Assert.Contains("Device is Not Authorised", Click("gridDevices", "gridDevices_CellContentClick", "DV_Authenticate", row, DialogResult.Yes).Single());
            Assert.Equal("1", Data.Row(Data.ServerDb, "select isAuthorized from devices where deviceId = 'AUTH-1'"));

            MainWindow.Until(() => { w.Call("iconToolStripButton6_Click", null, EventArgs.Empty); return Cell("gridDevices", row, "DV_IsAuthorized") == "1"; });
            Assert.Empty(Click("gridDevices", "gridDevices_CellContentClick", "DV_Authenticate", row, DialogResult.Yes));
            Assert.Equal("1", Data.Row(Data.ServerDb, "select isAuthorized from devices where deviceId = 'AUTH-1'"));
        }

        string Scm(string service) => File.ReadAllText(Path.Combine(w.Scm, service)).Trim();
        void Scm(string service, string status) => File.WriteAllText(Path.Combine(w.Scm, service), status);
        int ServiceRow(string service) => RowOf("gridServices", "WinServiceName", service);

        [Fact]
        public void Services_status_a_stopped_service_shows_Stopped_and_the_server_service_needs_its_server_to_answer()
        {
            Scm("PBSinStockFWService", "Stopped");
            Scm("VELVATIXInStockSrvrService", "Running");
            try
            {
                w.Call("iconButton2_Click", null, EventArgs.Empty);
                // Running, but 007 does not answer.
                MainWindow.Until(() => Cell("gridServices", ServiceRow("VELVATIXInStockSrvrService"), "ServiceStable") == "Restart required");
                MainWindow.Until(() => Cell("gridServices", ServiceRow("PBSinStockFWService"), "ServiceStable") == "Stopped");
                Assert.Equal("Stable", Cell("gridServices", ServiceRow("PBSinStockMsgService"), "ServiceStable"));
            }
            finally
            {
                Scm("PBSinStockFWService", "Running");
                Scm("VELVATIXInStockSrvrService", "Stopped");
            }
        }

        [Fact]
        public void Service_start_and_stop_ask_by_display_name_and_run_MiriTix()
        {
            Scm("PBSinStockFWService", "Stopped");
            int row = ServiceRow("PBSinStockFWService");
            Assert.Equal(new[] { "Service [Data Service] is Off, do you want to turn it On?" },
                Click("gridServices", "gridServices_CellContentClick_1", "ServiceAction", row, DialogResult.Yes));
            MainWindow.Until(() => Scm("PBSinStockFWService") == "Running");

            Assert.Equal(new[] { "Service [Data Service] is On, do you want to turn it Off?" },
                Click("gridServices", "gridServices_CellContentClick_1", "ServiceAction", row, DialogResult.Yes));
            MainWindow.Until(() => Scm("PBSinStockFWService") == "Stopped");
            MainWindow.Until(() => Cell("gridServices", row, "ServiceStable") == "Stopped"); // the grid is read again
            Scm("PBSinStockFWService", "Running");
        }

        [Fact]
        public void Reset_all_services_restarts_every_service_through_MiriTix()
        {
            Scm("PBSinStockMsgService", "Stopped");
            w.Answer = DialogResult.Yes;
            w.Call("iconButton1_Click", null, EventArgs.Empty);
            MainWindow.Until(() => Constants.ServicesList().All(s => Scm(s) == "Running"));
            lock (w.Shown) Assert.Contains("All services will restart, do you want to continue?", w.Shown);
            Scm("VELVATIXInStockSrvrService", "Stopped");
        }

        static string Hash(string file)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return string.Concat(sha.ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("x2")));
        }

        string RefFile(string name) => Data.Row(Data.ServerDb, $"select hashcode from fileinfo where SiteId = 1 and filename = '{name}'");
        bool Copied(string name) => RefFile(name) == Hash(Path.Combine(Data.Dir, "Download", name));

        /// <summary>Reference files as the service left them: in the download folder, and in fileinfo with the given status.</summary>
        void RefFiles(int status, params string[] names)
        {
            Data.Exec(Data.ServerDb, "delete from fileinfo");
            foreach (var name in names)
            {
                File.WriteAllText(Path.Combine(Data.Dir, "Download", name), name + "\t1\r\n");
                Data.Exec(Data.ServerDb, $"insert into fileinfo (filename, updateon, hashcode, size, datastatus, total_records, loaded_records, SiteId) values ('{name}', '20240101000000', 'old', 1, {status}, 1, 1, 1)");
            }
            MainWindow.Until(() => { w.Ui(() => w.Call("gridFileInfo_Refresh")); return RowOf("gridFileInfo", "RF_FileName", names[0]) >= 0; });
        }

        [Fact]
        public void Reload_of_one_reference_file_copies_it_again_for_loading()
        {
            RefFiles(0, "product.txt", "str_loc.txt");
            var shown = Click("gridFileInfo", "gridFileInfo_CellContentClick", "RF_ReloadFileAction", RowOf("gridFileInfo", "RF_FileName", "product.txt"), DialogResult.Yes);
            Assert.Equal(new[] { "Do you want to reload reference file: [product.txt]?" }, shown);
            MainWindow.Until(() => Copied("product.txt"));
            Assert.Equal("old", RefFile("str_loc.txt"));

            // A load that fails on a bad line keeps the table's old rows.
            Data.Exec(Data.ClientDb, "delete from StoreLocation; insert into StoreLocation (LocationId, Description, Name) values (10, 'Ward A', 'WA')");
            File.WriteAllText(Path.Combine(Data.Dir, "Download", "str_loc.txt"), "20\tWard B\tWB\r\nX\tBad id\tBI\r\n");
            Click("gridFileInfo", "gridFileInfo_CellContentClick", "RF_ReloadFileAction", RowOf("gridFileInfo", "RF_FileName", "str_loc.txt"), DialogResult.Yes);
            MainWindow.Until(() => Copied("str_loc.txt") && Data.Row(Data.ServerDb, "select datastatus from fileinfo where SiteId = 1 and filename = 'str_loc.txt'") == "0");
            Assert.Equal("10", Data.Row(Data.ClientDb, "select group_concat(LocationId) from StoreLocation"));
        }

        [Fact]
        public void Reload_all_copies_every_reference_file_again_and_is_refused_while_a_file_is_not_loaded()
        {
            RefFiles(2, "product.txt", "str_loc.txt");
            w.Answer = DialogResult.Yes;
            w.Call("toolStripButton1_Click", null, EventArgs.Empty);
            lock (w.Shown) Assert.Equal("Data is already being loaded!", w.Shown.Last());
            Assert.Equal("old", RefFile("product.txt"));

            Data.Exec(Data.ServerDb, "update fileinfo set datastatus = 0");
            w.Call("toolStripButton1_Click", null, EventArgs.Empty);
            lock (w.Shown) Assert.Equal("Do you want to reload ALL reference files?", w.Shown.Last());
            foreach (var name in new[] { "product.txt", "str_loc.txt" })
                MainWindow.Until(() => Copied(name));
        }

        [Fact]
        public void History_and_batch_filters_show_the_chosen_device_only_and_all_devices_show_every_row()
        {
            Device("HIST-1");
            Device("HIST-2");
            foreach (var d in new[] { "HIST-1", "HIST-2" })
            {
                Data.Exec(Data.ServerDb, $"insert into synchistory (deviceId, synctype, synctime, filename, rowscount, filesize, deviceGUID, SiteId) values ('{d}', 'ONLINE', '20240101000000', '{d}.txt', 1, 1, 'g-{d}', 1)");
                Data.Exec(Data.ServerDb, $"insert into DeviceTrans (synctime, deviceId, deviceguid, fileName, filePath, origFileName, resynccount, resyncenable, SiteId) values ('20240101000000', '{d}', 'g-{d}', '{d}.tmp', '', '{d}.txt', 0, 0, 1)");
            }
            // A device picked in a filter: the grid shows the test's rows of exactly these devices.
            void Shows(string grid, string combo, string handler, string device, string column, params string[] devices)
            {
                w.Ui(() => w.Get<ToolStripComboBox>(combo).ComboBox.SelectedValue = device);
                w.Call(handler, null, EventArgs.Empty);
                MainWindow.Until(() => w.Ui(() => Grid(grid).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value))
                    .Where(v => v.StartsWith("HIST")).OrderBy(v => v).SequenceEqual(devices)));
            }
            Shows("gridSyncHist", "toolStripComboBoxSyncHist", "toolStripComboBox1_SelectionChangeCommitted", "g-HIST-2", "SH_DeviceId", "HIST-2");
            Shows("gridSyncHist", "toolStripComboBoxSyncHist", "toolStripComboBox1_SelectionChangeCommitted", "<All Devices>", "SH_DeviceId", "HIST-1", "HIST-2");
            Shows("gridSyncBatchHist", "toolStripComboBoxSyncBatch", "toolStripComboBoxSyncBatch_SelectionChangeCommitted", "g-HIST-1", "SBH_DeviceId", "HIST-1");
            Shows("gridSyncBatchHist", "toolStripComboBoxSyncBatch", "toolStripComboBoxSyncBatch_SelectionChangeCommitted", "<All Devices>", "SBH_DeviceId", "HIST-1", "HIST-2");
        }

        [Fact]
        public void Batch_resync_enables_the_clicked_batch_again_after_Yes()
        {
            Data.Exec(Data.ServerDb, "insert into DeviceTrans (synctime, deviceId, deviceguid, fileName, filePath, origFileName, resynccount, resyncenable, SiteId) values ('20240102000000', 'RESYNC-1', 'g-RESYNC-1', 'r.tmp', '', 'r.txt', 0, 0, 1)");
            var batch = Data.Row(Data.ServerDb, "select BatchId from DeviceTrans where deviceId = 'RESYNC-1'");
            MainWindow.Until(() => { w.Call("iconToolStripButton1_Click_2", null, EventArgs.Empty); return RowOf("gridSyncBatchHist", "SBH_BatchId", batch) >= 0; });

            Click("gridSyncBatchHist", "gridSyncBatchHist_CellContentClick", "SBH_ReSyncAction", RowOf("gridSyncBatchHist", "SBH_BatchId", batch), DialogResult.No);
            Assert.Equal("0|", Data.Row(Data.ServerDb, $"select resyncenable, resynctime from DeviceTrans where BatchId = {batch}"));
            Click("gridSyncBatchHist", "gridSyncBatchHist_CellContentClick", "SBH_ReSyncAction", RowOf("gridSyncBatchHist", "SBH_BatchId", batch), DialogResult.Yes);
            MainWindow.Until(() => Data.Row(Data.ServerDb, $"select resyncenable from DeviceTrans where BatchId = {batch}") == "1");
        }

        [Fact]
        public void Selecting_a_server_log_file_shows_its_text()
        {
            var log = Path.Combine(Data.Dir, "Logs", "zz_server.log");
            File.WriteAllText(log, "line one\nline two");
            MainWindow.Until(() => { w.Ui(() => w.Call("gridServerLogFiles_Refresh")); return RowOf("gridServerLogFiles", "FullName", Path.GetFullPath(log)) >= 0; });
            int row = RowOf("gridServerLogFiles", "FullName", Path.GetFullPath(log));
            w.Ui(() => Grid("gridServerLogFiles").CurrentCell = Grid("gridServerLogFiles").Rows[row].Cells["Name"]);
            Assert.Equal("line one\nline two", w.Ui(() => w.Get<RichTextBox>("richTextBox3").Text));
        }

        [Fact]
        public void Message_service_button_logs_in_again_and_shows_the_connection()
        {
            string Status() => w.Ui(() => w.Get<Button>("messageServiceButton").Text);
            DordaZo.Services.WSClientService2.DoLogoff().Wait();
            MainWindow.Until(() => Status() == "Message Service Disconnected");
            w.Call("messageServiceButton_Click", null, EventArgs.Empty);
            MainWindow.Until(() => Status() == "Message Service Connected");
            Assert.True(Constants.ws.IsAlive);
        }
    }

    /// <summary>
    /// Restart Console as the Settings dialog runs it (restartApp from inside a modal dialog over the main window), in a
    /// test run of its own: this test started again with the same command line in a child process.
    /// </summary>
    public class RestartTests
    {
        const string Folder = "DORDAZO_RESTART_TEST";

        [Fact]
        public void Restart_ends_the_old_console_and_starts_a_new_one_with_the_same_command_line()
        {
            var dir = Environment.GetEnvironmentVariable(Folder);
            if (dir != null)
            {
                RunAsConsole(dir);
                return;
            }
            dir = Path.Combine(Path.GetTempPath(), "dordazo-restart-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var args = $"\"{typeof(RestartTests).Assembly.Location}\" -noshadow -nologo -quiet -method {typeof(RestartTests).FullName}.{nameof(Restart_ends_the_old_console_and_starts_a_new_one_with_the_same_command_line)}";
            var start = new ProcessStartInfo("mono", $"\"{Environment.GetCommandLineArgs()[0]}\" {args}") { UseShellExecute = false };
            start.EnvironmentVariables[Folder] = dir;
            using (var old = Process.Start(start))
            {
                bool ended = old.WaitForExit(30000);
                if (!ended) old.Kill();
                Assert.True(ended, "the old console ended");
            }
            var started = Path.Combine(dir, "new");
            MainWindow.Until(() => File.Exists(started) && File.ReadAllLines(started).Length == 2, 30000); // written, not only created
            var lines = File.ReadAllLines(started);
            Assert.Equal(args.Replace("\"", ""), lines[1]);
            try { Process.GetProcessById(int.Parse(lines[0])).WaitForExit(30000); } catch (ArgumentException) { }
            Directory.Delete(dir, true);
        }

        // The first run is the old console: its main window opens a dialog, which restarts the console. The run that
        // restart starts is the new console: it says so and ends.
        static void RunAsConsole(string dir)
        {
            if (File.Exists(Path.Combine(dir, "old")))
            {
                File.WriteAllLines(Path.Combine(dir, "new"), new[] { Process.GetCurrentProcess().Id.ToString(), string.Join(" ", Environment.GetCommandLineArgs().Skip(1)) });
                return;
            }
            File.WriteAllText(Path.Combine(dir, "old"), "");
            Application.ThreadException += (s, e) => { }; // as Program.Main: a window's error is logged and the console goes on
            var main = new Form();
            var dialog = new Form();
            main.Shown += (s, e) => main.BeginInvoke(new Action(() => dialog.ShowDialog(main)));
            dialog.Shown += (s, e) => MainForm.restartApp(true);
            Application.Run(main);
        }
    }
}
