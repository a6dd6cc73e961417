using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using DordaZo;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using QRCoder;
using Xunit;

namespace DordaZo.Tests
{
    /// <summary>
    /// The settings window's jobs, run through its own handlers on a shown window (private members by reflection). The
    /// message boxes, file dialogs and the path test window the handlers open are answered by <see cref="Dialogs"/>.
    /// </summary>
    public class SettingsFormTests
    {
        public SettingsFormTests()
        {
            Assert.NotNull(Data.Dir);
            if (!File.Exists(Data.ServerDb)) Data.Start();
            Utility.VerifyFolders(null); // as the main window does
        }

        [Fact]
        public void Path_and_port_saves_store_an_existing_folder_and_the_port_and_a_missing_folder_is_refused_and_no_address_selected_keeps_the_saved_one()
        {
            var saved = File.ReadAllText(Path.Combine(Data.Dir, "Settings.xml"));
            try
            {
                Utility.setSettings("appSettings", "IPAddress", "192.0.2.1"); // no local address, so none is selected
                using (var dialogs = new Dialogs())
                using (var form = Open())
                {
                    Click(form, "IPAddressSave_Button_Click"); // nothing changed, so no restart
                    Assert.Equal("192.0.2.1", Utility.getSettings("appSettings", "IPAddress"));

                    var folder = Folder();
                    Set(form, "downloadFolder_TextBox", folder);
                    Click(form, "downloadFolderSave_Button_Click");
                    Assert.Equal(folder + "/", Utility.getSettings("appSettings", "DownloadPath")); // read back with a separator

                    Set(form, "downloadFolder_TextBox", folder + "-missing");
                    Click(form, "downloadFolderSave_Button_Click");
                    Assert.Equal("Select a valid Download path!", dialogs.Texts.Single());
                    Assert.Equal(folder + "/", Utility.getSettings("appSettings", "DownloadPath"));

                    Set(form, "portNoMsg_TextBox", "4103");
                    Click(form, "portNoSave_Button_Click");
                    Assert.Equal("4103", Utility.getSettings("appSettings", "MsgPort"));
                }
            }
            finally
            {
                File.WriteAllText(Path.Combine(Data.Dir, "Settings.xml"), saved);
            }
        }

        [Fact]
        public void Network_QR_code_holds_the_server_name_address_and_the_ports_as_entered()
        {
            using (new Dialogs())
            using (var form = Open())
            {
                foreach (var (box, port) in new[] { ("portNoMsg_TextBox", "4203"), ("portNoSrvr_TextBox", "4201"), ("portNoData_TextBox", "4205"), ("portNoFT_TextBox", "4202") })
                    Set(form, box, port);
                Click(form, "SettingsQCBttn_Click");
                var ip = Field<ComboBox>(form, "IPAddress_ComboBox").SelectedValue;
                Assert.Equal(Png(QR($"App:InStock,Setting:Network,ServerName:{Utility.GetFQDN()},IPAddress:{ip}, MsgPort:4203, AuthPort:4201, DataPort:4205, FTPort:4202")),
                             Png(Field<PictureBox>(form, "pboxSettingsQRCode").Image));
            }
        }

        [Fact]
        public void WiFi_save_stores_the_settings_encrypted_they_load_back_and_its_QR_code_holds_them_and_an_empty_field_saves_nothing()
        {
            using (var dialogs = new Dialogs())
            {
                using (var form = Open())
                {
                    Set(form, "textBoxSSID", "Depot");
                    Set(form, "textBoxPassword", "");
                    Click(form, "buttonWifiSave_Click");
                    Assert.Equal("Please fill all the fields!", dialogs.Texts.Last());

                    Set(form, "textBoxPassword", "wifi-pass");
                    Field<ComboBox>(form, "WIFISecurity_ComboBox").SelectedItem = "WPA2";
                    Click(form, "buttonWifiSave_Click");
                    Assert.Equal("Wifi settings saved!", dialogs.Texts.Last());
                }
                var stored = Sql("select Wifi_Settings from App_control where Id = 1");
                Assert.DoesNotContain("wifi-pass", stored);
                Assert.Equal("App:InStock,Setting:WiFi,SSID:Depot,Password:wifi-pass,Security:WPA2", Utility.DecryptStringAES(stored));

                using (var form = Open())
                {
                    Assert.Equal("Depot|wifi-pass|WPA2", Field<TextBox>(form, "textBoxSSID").Text + "|" + Field<TextBox>(form, "textBoxPassword").Text + "|" +
                                 Field<ComboBox>(form, "WIFISecurity_ComboBox").SelectedItem);
                    Click(form, "buttonGenWIFIQRCode_Click");
                    Assert.Equal(Png(QR("Encrypted:" + stored)), Png(Field<PictureBox>(form, "pboxWifiQRCode").Image));
                }
            }
        }

        [Fact]
        public void Module_switches_are_saved_as_1_or_0_and_load_back()
        {
            using (var dialogs = new Dialogs())
            {
                bool zeroAllowed;
                using (var form = Open())
                {
                    zeroAllowed = !Field<CheckBox>(form, "checkBoxReceipts_ZeroAllowed").Checked;
                    Field<CheckBox>(form, "checkBoxReceipts_ZeroAllowed").Checked = zeroAllowed;
                    Field<CheckBox>(form, "checkBoxQRCodeScanning").Checked = true;
                    Click(form, "btn_SaveSettings_Click");
                    Until(() => dialogs.Texts.Contains("Settings saved!"));
                }
                Assert.Equal(zeroAllowed ? "1" : "0", Sql("select SettingValue from App_Settings where SettingKey = 'Settings_Receipts.ZeroAllowed'"));
                Assert.Equal("1", Sql("select SettingValue from App_Settings where SettingKey = 'Settings_Server.UploadQRCodeReq'"));
                using (var form = Open())
                {
                    Assert.Equal(zeroAllowed, Field<CheckBox>(form, "checkBoxReceipts_ZeroAllowed").Checked);
                    Assert.True(Field<CheckBox>(form, "checkBoxQRCodeScanning").Checked);
                }
            }
        }

        [Fact]
        public void Apk_load_takes_only_an_authorized_apk_stores_it_with_its_version_code_and_delete_removes_the_row_keeping_the_file()
        {
            var dir = Folder();
            using (var dialogs = new Dialogs())
            using (var form = Open())
            {
                dialogs.File = Apk(Path.Combine(dir, "other.apk"), "com.other.app", 7, "0.7");
                Click(form, "apkLoad_Button_Click");
                Assert.Equal("App [com.other.app] cannot be added here!", dialogs.Texts.Last());
                dialogs.File = Apk(Path.Combine(dir, "part.apk"), "com.lorvarel", 7, "0.7");
                Click(form, "apkLoad_Button_Click");
                Assert.Equal("App [com.lorvarel] cannot be added here!", dialogs.Texts.Last());
                dialogs.File = Apk(Path.Combine(dir, "instock.zip"), "com.lorvarel.instock", 42, "1.2.3");
                Click(form, "apkLoad_Button_Click");
                Assert.Equal("Wrong file selected, Only Apps [.apk] are allowed", dialogs.Texts.Last());

                var name = "instock-" + Guid.NewGuid().ToString("N") + ".apk";
                dialogs.File = Apk(Path.Combine(dir, name), "com.lorvarel.instock", 42, "1.2.3");
                Click(form, "apkLoad_Button_Click");
                Until(() => dialogs.Texts.Contains("New version successfully loaded\n and available from the device"));
                var stored = Path.Combine(Data.Dir, "App", name);
                Assert.Equal(File.ReadAllBytes(dialogs.File), File.ReadAllBytes(stored));
                Assert.Equal($"VELVATIXInStock|com.lorvarel.instock|42|1.2.3|{Hash(stored)}",
                             Sql("select AppName, PackageName, VersionCode, VersionName, Hashcode from App_Archive where FileName = ?", name));

                // The archived file itself, loaded again: it stays, and so does its row.
                dialogs.Texts.Clear();
                dialogs.File = stored;
                Click(form, "apkLoad_Button_Click");
                Until(() => dialogs.Texts.Contains("New version successfully loaded\n and available from the device"));
                Assert.True(File.Exists(stored));
                Assert.NotNull(Sql("select RowId from App_Archive where FileName = ?", name));

                // A failed database save is reported, not shown as loaded.
                dialogs.Texts.Clear();
                Sql("alter table App_Archive rename to App_Archive_Off");
                try
                {
                    Click(form, "apkLoad_Button_Click");
                    Until(() => dialogs.Texts.Contains("Unable to save the app to the database!"));
                }
                finally { Sql("alter table App_Archive_Off rename to App_Archive"); }
                Assert.DoesNotContain("New version successfully loaded\n and available from the device", dialogs.Texts);

                var grid = Field<DataGridView>(form, "gridViewAppStoreFiles");
                Until(() => Row(grid, 2, name) >= 0);
                Invoke(form, "gridViewAppStoreFiles_CellContentClick", grid, new DataGridViewCellEventArgs(grid.Columns["DeleteApp"].Index, Row(grid, 2, name)));
                Assert.Null(Sql("select RowId from App_Archive where FileName = ?", name));
                Assert.True(File.Exists(stored));
            }
        }

        [Fact]
        public void Patch_load_stores_a_vendor_patch_in_PatchPath_its_Android_versions_update_and_delete_removes_the_row_and_an_unknown_vendor_is_refused()
        {
            var dir = Folder();
            using (var dialogs = new Dialogs())
            using (var form = Open())
            {
                dialogs.File = Patch(Path.Combine(dir, "other.zip"), "post-build=Other/EDA52/EDA52:13/T/1.0:user/keys");
                Click(form, "buttonPatchFileLoad_Click");
                Until(() => dialogs.Texts.Contains("The file is not accepted, either not for the accepted models or wrong patch file!"));

                var name = "patch-" + Guid.NewGuid().ToString("N") + ".zip";
                dialogs.File = Patch(Path.Combine(dir, name), "pre-device=EDA52", "post-build=Honeywell/EDA52/EDA52:13/TIRAMISU/13.6c:user/keys", "post-sdk-level=33");
                Click(form, "buttonPatchFileLoad_Click");
                Until(() => Sql("select RowId from Patch_Archive where FileName = ?", name) != null);
                Assert.Equal(File.ReadAllBytes(dialogs.File), File.ReadAllBytes(Path.Combine(Data.Dir, "Patch", name)));
                var rowId = int.Parse(Sql("select RowId from Patch_Archive where FileName = ?", name));
                Assert.Equal("Honeywell|EDA52|13|13.6c|TIRAMISU", Sql("select Manufacturer, DeviceModel, AndroidVer, VersionCode, VersionName from Patch_Archive where RowId = ?", rowId));

                // The patch chosen in the grid: its versions are shown checked, and checking 12 as well is saved.
                Invoke(form, "LoadPatchSettings", rowId);
                var versions = Field<CheckedListBox>(form, "checkedListBoxAndroidVersions");
                Assert.Equal("13", string.Join(",", versions.CheckedItems.Cast<string>()));
                versions.SetItemChecked(versions.Items.IndexOf("12"), true);
                Click(form, "buttonUpdatePatchSettings_Click");
                Assert.Equal("12,13", Sql("select AndroidVer from Patch_Archive where RowId = ?", rowId));

                var grid = Field<DataGridView>(form, "dataGridViewPatchFiles");
                Until(() => Row(grid, 1, name) >= 0);
                Invoke(form, "dataGridViewPatchFiles_CellContentClick", grid, new DataGridViewCellEventArgs(grid.Columns["DeletePatch"].Index, Row(grid, 1, name)));
                Assert.Null(Sql("select RowId from Patch_Archive where RowId = ?", rowId));
                Assert.True(File.Exists(Path.Combine(Data.Dir, "Patch", name)));
            }
        }

        [Fact]
        public void Ref_file_optional_flag_is_saved_for_the_selected_site_only()
        {
            var sites = new[] { "RefA-", "RefB-" }.Select(s => s + Guid.NewGuid().ToString("N").Substring(0, 8)).ToArray();
            foreach (var site in sites)
                Sql("insert into Site (SiteName, ShortName, IsEnabled, DownloadPath, UploadPath, WatchPath) values (?, ?, 1, ?, ?, 0)", site, site.ToUpper(), Folder(), Folder());
            var ids = sites.Select(site => int.Parse(Sql("select Id from Site where SiteName = ?", site))).ToArray();
            using (new Dialogs())
            using (var form = Open())
            {
                var picker = Field<ComboBox>(form, "comboBoxRefFileSite");
                picker.SelectedIndex = picker.FindStringExact(sites[1]);
                Set(form, "textBoxRefFileName", "product.txt");
                Field<CheckBox>(form, "checkBoxRefOptional").Checked = true;
                Click(form, "addRefSettingsButton_Click");
                Until(() => Optional(ids[1]) == 1);
                Assert.Equal(0, Optional(ids[0]));
            }
        }

        [Fact]
        public void Site_names_and_short_names_are_unique_and_a_changed_download_path_clears_the_sites_file_records()
        {
            var name = "North-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var dialogs = new Dialogs())
            using (var form = Open())
            {
                Click(form, "button_SiteSettingNew_Click");
                Site(form, name, name.ToUpper(), Folder());
                Click(form, "btn_Site_Save_Click");
                Until(() => Sql("select Id from Site where SiteName = ?", name) != null);
                var id = int.Parse(Sql("select Id from Site where SiteName = ?", name));
                Until(() => Field<TextBox>(form, "textBox_SiteId").Text != ""); // the grid reloads after a save and fills the boxes from its first row

                Click(form, "button_SiteSettingNew_Click");
                Site(form, name.ToLower(), "OTHER", Folder());
                Click(form, "btn_Site_Save_Click");
                Until(() => dialogs.Texts.Contains("Site name already exists, please choose different name!"));
                Site(form, "Other " + name, name.ToUpper(), Folder());
                Click(form, "btn_Site_Save_Click");
                Until(() => dialogs.Texts.Contains("Site Short name already exists, please choose different name!"));
                Assert.Equal("1", Sql("select count(*) from Site where ShortName = ?", name.ToUpper()));
                Assert.Null(Sql("select Id from Site where SiteName = ?", "Other " + name));

                // The site chosen in the grid, saved with another download folder: its file records are dropped.
                Sql("insert into fileinfo (filename, SiteId) values ('product.txt', ?)", id);
                Invoke(form, "LoadSiteSettings", id);
                var folder = Folder();
                Set(form, "textBox_SiteDownloadPath", folder);
                Click(form, "btn_Site_Save_Click");
                Until(() => Sql("select filename from fileinfo where SiteId = ?", id) == null);
                Assert.Equal(folder, Sql("select DownloadPath from Site where Id = ?", id).TrimEnd('/'));

                // Renamed and given another download folder in the same save: its file records are dropped too.
                Sql("insert into fileinfo (filename, SiteId) values ('product.txt', ?)", id);
                Invoke(form, "LoadSiteSettings", id);
                Set(form, "textBox_SiteName", "Renamed " + name);
                Set(form, "textBox_SiteDownloadPath", Folder());
                Click(form, "btn_Site_Save_Click");
                Until(() => Sql("select filename from fileinfo where SiteId = ?", id) == null);
            }
        }

        [Fact]
        public void Update_check_gets_nothing_from_the_unpaid_store_until_the_test_names_a_file_which_download_fetches_through_the_file_server_and_loads()
        {
            var apps = Folder();
            var name = "instock-" + Guid.NewGuid().ToString("N") + ".apk";
            var apk = Apk(Path.Combine(apps, name), "com.lorvarel.instock", 43, "1.3.0");
            int storePort = Server.FreePort(), filePort = Server.FreePort();
            using (new Server(storePort, "stubs/LicenceServer", "LicenceServer.dll", apps, $"{storePort} \"{apps}\""))
            using (new Server(filePort, "stubs/CloudFileServer", "CloudFileServer.dll", apps, $"{filePort} \"{apps}\""))
            using (var dialogs = new Dialogs())
            using (var form = Open())
            {
                Constants.RestStoreUrl = $"http://127.0.0.1:{storePort}/app/crm/appstore"; // what Settings.xml LicenceServer gives at start
                Utility.setSettings("appSettings", "FileServer", "127.0.0.1:" + filePort);
                Field<ComboBox>(form, "comboBoxApps").SelectedValue = "VELVATIXInStock";
                Program.appArchiveDownloadable = new AppArchive();

                Click(form, "buttonCheckUpdateCloud_Click");
                Assert.Equal("Unable to get update info!", dialogs.Texts.Last());
                Assert.False(Field<Button>(form, "buttonDownloadUpdates").Enabled);

                using (var http = new HttpClient())
                    Assert.True(http.PutAsync($"http://127.0.0.1:{storePort}/stand-in/store?appname=VELVATIXInStock&file={name}", null).Result.IsSuccessStatusCode);
                Click(form, "buttonCheckUpdateCloud_Click");
                Assert.Equal(name, Field<TextBox>(form, "textBoxCUFileName").Text);
                Assert.Equal("1.3.0", Field<TextBox>(form, "textBoxCUVersion").Text);
                Assert.True(Field<Button>(form, "buttonDownloadUpdates").Enabled);

                // Gone from the file server's folder: the download fails and loads nothing; checking and downloading again work.
                File.Move(apk, apk + ".away");
                Click(form, "buttonDownloadUpdates_Click");
                Until(() => dialogs.Texts.Contains("File download failed!"));
                Assert.Null(Sql("select VersionCode from App_Archive where FileName = ?", name));
                File.Move(apk + ".away", apk);
                Click(form, "buttonCheckUpdateCloud_Click");
                Click(form, "buttonDownloadUpdates_Click");
                Until(() => Sql("select VersionCode from App_Archive where FileName = ?", name) == "43", 30);
                Assert.Contains($"File [{Path.Combine(Data.Dir, name)}] downloaded successfully !", dialogs.Texts);
                Assert.Equal(File.ReadAllBytes(apk), File.ReadAllBytes(Path.Combine(Data.Dir, name)));
                Assert.Equal(File.ReadAllBytes(apk), File.ReadAllBytes(Path.Combine(Data.Dir, "App", name)));
                Assert.Equal(Hash(apk), Sql("select Hashcode from App_Archive where FileName = ?", name));
            }
        }

        // ---- helpers: the window, its members, the dialogs it opens, the database, test files ----

        internal static readonly BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        internal static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);
        internal static void Set(object form, string textBox, string text) => Field<TextBox>(form, textBox).Text = text;
        internal static void Click(object form, string handler) => Invoke(form, handler, null, EventArgs.Empty);

        /// <summary>Calls a member; one that returns a task is waited for while the window's messages are handled.</summary>
        internal static void Invoke(object form, string member, params object[] args)
        {
            var result = form.GetType().GetMethod(member, Any).Invoke(form, args) as System.Threading.Tasks.Task;
            if (result != null) Until(() => result.IsCompleted);
        }

        /// <summary>The settings window as the main window's Settings button opens it.</summary>
        internal static SettingsForm Open()
        {
            var form = new SettingsForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>Handles the window's messages until the condition holds (async handlers go on there).</summary>
        internal static void Until(Func<bool> done, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done());
        }

        /// <summary>
        /// Answers what the handlers open, as a user would: every message box Yes (else OK), a file dialog with
        /// <see cref="File"/>, the path test window once it shows "Test Finished". Keeps their texts.
        /// </summary>
        internal sealed class Dialogs : IDisposable
        {
            public readonly List<string> Texts = new List<string>();
            public string File;
            readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };

            public Dialogs()
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        var type = form.GetType();
                        if (type.Name == "MessageBoxForm")
                        {
                            Texts.Add((string)type.GetField("msgbox_text", Any).GetValue(form));
                            var buttons = ((Button[])type.GetField("buttons", Any).GetValue(form)).Where(b => b != null);
                            (buttons.FirstOrDefault(b => b.DialogResult == DialogResult.Yes) ?? buttons.First()).PerformClick();
                        }
                        else if (type.Name == "DialogForm" && type.GetField("owner", Any).GetValue(form) is FileDialog dialog)
                        {
                            dialog.FileName = File;
                            typeof(FileDialog).GetField("disable_form_closed_event", Any).SetValue(dialog, true); // else closing counts as Cancel
                            form.DialogResult = DialogResult.OK;
                        }
                        else if (form is PathAccessTestForm test && Field<RichTextBox>(test, "richTextBoxTestResult").Text.Contains("Test Finished"))
                        {
                            Texts.Add(Field<RichTextBox>(test, "richTextBoxTestResult").Text);
                            test.Close();
                        }
                    }
                };
                timer.Start();
            }

            public void Dispose() => timer.Dispose();
        }

        /// <summary>Index of the first grid row whose cell holds the text; -1 when none does.</summary>
        static int Row(DataGridView grid, int cell, string text) =>
            grid.Rows.Cast<DataGridViewRow>().Where(r => Convert.ToString(r.Cells[cell].Value) == text).Select(r => r.Index).DefaultIfEmpty(-1).First();

        static void Site(SettingsForm form, string name, string shortName, string downloadPath)
        {
            Set(form, "textBox_SiteName", name);
            Set(form, "textBox_SiteShortName", shortName);
            Set(form, "textBox_SiteDownloadPath", downloadPath);
            Set(form, "textBox_SiteUploadPath", downloadPath);
        }

        static int Optional(int siteId) =>
            DBUtility.GetRefFileSettings().Result.Single(f => f.SiteId == siteId && f.FileName == "product.txt").IsNotRequired;

        /// <summary>First row of a query on the server database (values bind to the ? marks), columns joined by '|'; null when there is no row.</summary>
        internal static string Sql(string sql, params object[] values)
        {
            using (var con = new SQLiteConnection("Data Source=" + Data.ServerDb + ";"))
            {
                con.Open();
                var cmd = con.CreateCommand();
                cmd.CommandText = sql;
                foreach (var v in values) cmd.Parameters.Add(new SQLiteParameter { Value = v });
                using (var r = cmd.ExecuteReader())
                    return r.Read() ? string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => Convert.ToString(r.GetValue(i)))) : null;
            }
        }

        internal static string Folder() => Directory.CreateDirectory(Path.Combine(Data.Dir, "t-" + Guid.NewGuid().ToString("N"))).FullName;

        static string Hash(string file)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("x2")));
        }

        static Bitmap QR(string text) => new QRCode(new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.Q)).GetGraphic(4);

        static byte[] Png(Image image)
        {
            using (var copy = new Bitmap(image))
            using (var stream = new MemoryStream())
            {
                copy.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// An .apk: a binary AndroidManifest.xml (string pool, then the &lt;manifest&gt; start and end tags) with package,
        /// versionCode as a typed decimal integer and versionName, as aapt writes them; and 100 KB of stored bytes.
        /// </summary>
        internal static string Apk(string file, string package, int versionCode, string versionName)
        {
            var strings = new[] { "manifest", "package", "versionCode", "versionName", package, versionName };
            var xml = new List<byte>();
            void W(params int[] words) { foreach (var w in words) xml.AddRange(BitConverter.GetBytes(w)); }
            var text = strings.SelectMany(s => BitConverter.GetBytes((ushort)s.Length).Concat(Encoding.Unicode.GetBytes(s + "\0"))).ToList();
            while (text.Count % 4 != 0) text.Add(0);
            W(0x00080003, 0);
            W(0x001C0001, 28 + 4 * strings.Length + text.Count, strings.Length, 0, 0, 28 + 4 * strings.Length, 0);
            for (int i = 0, at = 0; i < strings.Length; at += 4 + 2 * strings[i].Length, i++) W(at);
            xml.AddRange(text);
            W(0x00100102, 36 + 3 * 20, 1, -1, -1, 0, 0x00140014, 3, 0);
            W(-1, 1, 4, 0x03000008, 4);
            W(-1, 2, -1, 0x10000008, versionCode);
            W(-1, 3, 5, 0x03000008, 5);
            W(0x00100103, 24, 1, -1, -1, 0);
            var bytes = xml.ToArray();
            BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 4);
            var padding = new byte[100 * 1024];
            new Random(versionCode).NextBytes(padding);
            return Zip(file, ("AndroidManifest.xml", bytes), ("classes.dex", padding));
        }

        /// <summary>An OTA patch zip whose META-INF/com/android/metadata holds the lines.</summary>
        static string Patch(string file, params string[] metadata) =>
            Zip(file, ("META-INF/com/android/metadata", Encoding.UTF8.GetBytes(string.Join("\n", metadata) + "\n")));

        static string Zip(string file, params (string Name, byte[] Data)[] entries)
        {
            using (var zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
                foreach (var (name, data) in entries)
                    using (var stream = zip.CreateEntry(name, CompressionLevel.NoCompression).Open())
                        stream.Write(data, 0, data.Length);
            return file;
        }
    }

    /// <summary>The settings jobs that reach the file service (005), started once for them.</summary>
    public class SettingsFileServiceTests : IClassFixture<FileService>
    {
        [Fact]
        public void Path_test_shows_what_the_file_service_finds_for_the_download_folder()
        {
            using (var dialogs = new SettingsFormTests.Dialogs())
            using (var form = SettingsFormTests.Open())
            {
                SettingsFormTests.Click(form, "buttonDownloadPathTest_Click");
                SettingsFormTests.Until(() => dialogs.Texts.Any());
                Assert.Equal("Testing Path DownloadPath|Current Settings: |\tSuccess|With Credentials: |\tSkipped credential test for NON UNC path|" +
                             "Without Credentials: |\tSuccess|Test Finished", dialogs.Texts.Single().Replace("\n", "|"));
            }
        }

        [Fact]
        public void Save_all_refuses_incomplete_share_credentials_and_saved_ones_are_stored_encrypted_load_back_and_the_file_service_uses_them()
        {
            var settings = Path.Combine(Data.Dir, "Settings.xml");
            var saved = File.ReadAllText(settings);
            var before = SettingsFormTests.Sql("select NetAccess_Settings from App_control where Id = 1");
            using (var dialogs = new SettingsFormTests.Dialogs())
            using (var form = SettingsFormTests.Open())
            {
                SettingsFormTests.Field<CheckBox>(form, "checkBoxNetworkUploadCredentials").Checked = true;
                SettingsFormTests.Set(form, "textBoxNetCredUser", "");
                SettingsFormTests.Click(form, "buttonSaveAllSettings_Click");
                SettingsFormTests.Until(() => dialogs.Texts.Contains("All fields required for UNC Access Settings!"));
            }
            File.WriteAllText(settings, saved); // Save All stored the folders before it checked the credentials
            Assert.Equal(before, SettingsFormTests.Sql("select NetAccess_Settings from App_control where Id = 1"));

            // What Save All stores (its last steps restart every service and the console, so they are not run here).
            // The file service's upload folder is a share name: with the saved credentials inactive it is written to
            // as a plain folder (the service made one of that name at start); active, they are used to connect to the
            // share first, through the Windows network API, which fails here.
            Save(0);
            Assert.Equal("Success", Utility.CheckServerPathAccess("UploadPath", "0").Result.Remarks);
            Save(1);
            Assert.NotEqual("Success", Utility.CheckServerPathAccess("UploadPath", "0").Result.Remarks);
            Assert.DoesNotContain("share-pass", SettingsFormTests.Sql("select NetAccess_Settings from App_control where Id = 1"));
            using (new SettingsFormTests.Dialogs())
            using (var form = SettingsFormTests.Open())
                Assert.Equal("True|DOM|user1|share-pass", SettingsFormTests.Field<CheckBox>(form, "checkBoxNetworkUploadCredentials").Checked + "|" +
                    string.Join("|", new[] { "textBoxNetCredDomain", "textBoxNetCredUser", "textBoxNetCredPass" }.Select(t => SettingsFormTests.Field<TextBox>(form, t).Text)));
            SettingsFormTests.Sql("update App_control set NetAccess_Settings = ? where Id = 1", before); // the other path tests run without them
        }

        static void Save(int active) => DBUtility.SaveNetCredSettings(Utility.ObjToXML(new SettingsNetCredentials
        { IsActiveUpload = active, DomainName = "DOM", Username = "user1", Password = "share-pass" }).Result.InnerXml);
    }

    /// <summary>
    /// The file service (005) on a free port in the console's data folder, as installed beside it: its Settings.xml (under
    /// its fixed MainPath c:\InStock\) is the console's, so it reads the same database and folders with the same AES
    /// pair, except that its upload folder is a share (\\srv\share). The console's FTPort points at it.
    /// </summary>
    public sealed class FileService : IDisposable
    {
        readonly string ftPort;
        readonly Server server;

        public FileService()
        {
            if (!File.Exists(Data.ServerDb)) Data.Start();
            ftPort = Utility.getSettings("appSettings", "FTPort");
            int port = Server.FreePort();
            Utility.setSettings("appSettings", "FTPort", port.ToString());
            var settings = XDocument.Load(Path.Combine(Data.Dir, "Settings.xml"));
            settings.Descendants("add").Single(a => (string)a.Attribute("key") == "UploadPath").SetAttributeValue("value", @"\\srv\share");
            settings.Save(Path.Combine(Data.Dir, "Settings.005.xml"));
            // Written by the shell: this process (MONO_IOMAP) would turn the folder name's '\' into '/'.
            Process.Start(new ProcessStartInfo("sh", "-c \"mkdir -p 'c:\\InStock\\' && mv Settings.005.xml 'c:\\InStock\\/Settings.xml'\"")
            { WorkingDirectory = Data.Dir, UseShellExecute = false }).WaitForExit();
            server = new Server(port, "005_InStockgRPCFileServiceCore", "InStockgRPCFileServiceCore.dll", Data.Dir);
        }

        public void Dispose()
        {
            server.Dispose();
            Utility.setSettings("appSettings", "FTPort", ftPort);
        }
    }
}
