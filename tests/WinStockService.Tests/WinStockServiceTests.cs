using System.Xml.Linq;
using Grpc.Core;
using InStockgRPCServiceCore.Protos;
using Xunit;

namespace WinStockServiceTests
{
    /// <summary>Each RPC through the running server, then the rules they rest on.</summary>
    public class WinStockServiceTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture s;
        readonly WinStockService.WinStockServiceClient c;

        public WinStockServiceTests(ServerFixture fixture)
        {
            s = fixture;
            c = fixture.Client;
        }

        static string NewGuid() => Guid.NewGuid().ToString();

        AuthResponse Auth(string guid, string deviceId = "") => c.AuthRequest(new DeviceRequest { DeviceGUID = guid, DeviceId = deviceId, AppVersion = "1.0" });

        static IEnumerable<XElement> Items(string xml, string name) => XElement.Parse(xml).Elements(name);

        [Fact]
        public async Task Health_answers_with_uptime()
        {
            string json = await new HttpClient().GetStringAsync(ServerFixture.HealthUrl);
            Assert.Contains("\"status\":\"Healthy\"", json);
            Assert.DoesNotContain("\"uptime\":\"\"", json);
        }

        [Fact]
        public void Ping_returns_time_zone_xml()
        {
            var tz = XElement.Parse(c.Ping(new PingRequest { DeviceId = "t" }).Response);
            Assert.Equal("TimeZoneModel", tz.Name.LocalName);
            Assert.Equal("Europe/Paris", (string)tz.Element("TZID"));
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (string)tz.Element("Dt"));
        }

        [Fact]
        public void AuthRequest_registers_new_device_and_renames_known_one()
        {
            string guid = NewGuid();
            var added = Auth(guid);
            Assert.True(added.IsNew);
            Assert.StartsWith("Device-", added.DeviceName);

            string name = "Scanner-" + guid.Substring(0, 8);
            var renamed = Auth(guid, name);
            Assert.False(renamed.IsNew);
            Assert.False(renamed.IsDuplicate);
            Assert.Equal(name, renamed.DeviceName);
            Assert.Equal(name, s.Exec("select deviceId from devices where GUID = ?", guid));
        }

        [Fact]
        public void AuthRequest_flags_duplicate_device_id()
        {
            string taken = "Dup-" + NewGuid().Substring(0, 8), other = NewGuid();
            Assert.Equal(taken, Auth(NewGuid(), taken).DeviceName);

            // A new device asking for a taken id (any case) is added under a new Device-N name.
            var dup = Auth(other, taken.ToUpper());
            Assert.True(dup.IsDuplicate);
            Assert.True(dup.IsNew);
            Assert.StartsWith("Device-", dup.DeviceName);

            // A known device renaming itself to a taken id keeps its stored name, which the reason names.
            var rename = Auth(other, taken);
            Assert.True(rename.IsDuplicate);
            Assert.Contains("[" + dup.DeviceName + "]", rename.Reason);
            Assert.Equal(dup.DeviceName, s.Exec("select deviceId from devices where GUID = ?", other));
        }

        [Fact]
        public void LogSyncDetail_adds_synchistory_row_for_known_device()
        {
            string guid = NewGuid(), id = Auth(guid).DeviceName;
            Assert.True(c.LogSyncDetail(new SyncDetail { DeviceId = id, DeviceGUID = guid, FileName = "product.txt", SyncType = "D", RowCount = 5, FileSize = 100 }).Done);
            // Without a GUID, the device is found by its id.
            Assert.True(c.LogSyncDetail(new SyncDetail { DeviceId = id, FileName = "imp_item.txt", SyncType = "U" }).Done);
            Assert.Equal(2L, s.Exec("select count(*) from synchistory where deviceGUID = ? and SiteId = 1", guid));
            Assert.Equal(5, Convert.ToInt32(s.Exec("select rowscount from synchistory where deviceGUID = ? and filename = 'product.txt'", guid)));

            Assert.Throws<RpcException>(() => c.LogSyncDetail(new SyncDetail { DeviceId = "nobody", DeviceGUID = NewGuid() }));
        }

        [Fact]
        public async Task ServiceSettings_returns_ports_from_settings_and_api_versions()
        {
            var call = c.ServiceSettingsAsync(new SettingsRequest { DeviceId = "t" });
            var r = await call.ResponseAsync;
            Assert.Equal(("127.0.0.1", s.AuthPort.ToString(), "3102", "3103", "3105"), (r.IpAddress, r.AuthPort, r.FtPort, r.MsgPort, r.DataPort));
            Assert.Equal((1, 2, 1, 2), (r.MsgApiVersion, r.AuthApiVersion, r.DataApiVersion, r.FtApiVersion));
            Assert.Equal("2", (await call.ResponseHeadersAsync).GetValue("api-version"));
        }

        [Fact]
        public void GetFilesInfo_returns_loaded_files_of_sites_sharing_download_path_and_default_ref_settings()
        {
            s.Exec("update App_control set RefFile_Settings = null where Id = 1");
            string sql = "insert into fileinfo (filename, updateon, hashcode, size, datastatus, total_records, loaded_records, SiteId) values (?, '20261201101010', 'h', 10, ?, ?, ?, ?)";
            s.Exec(sql, "product.txt", 0, 10, 10, 1);
            s.Exec(sql, "imp_item.txt", 0, 5, 5, 2);
            s.Exec(sql, "str_loc.txt", 0, 10, 9, 1);  // not fully loaded
            s.Exec(sql, "imp_loc.txt", -1, 0, 0, 1);  // reset for reload
            s.Exec(sql, "cst_cntr.txt", 0, 1, 1, 3);  // other download path
            string guid = NewGuid(), id = Auth(guid).DeviceName;

            var r = c.GetFilesInfo(new FileInfoRequest { DeviceId = id, DeviceGUID = guid });
            Assert.Equal(new[] { "product.txt", "imp_item.txt" }, Items(r.DataXML, "FileInformation").Select(f => (string)f.Element("FileName")));
            var refs = Items(r.FileAttribXML, "SettingsRefFiles").ToList();
            Assert.Equal(new[] { "cst_cntr.txt", "imp_id.txt", "imp_item.txt", "imp_loc.txt", "prod_uom.txt", "product.txt", "str_loc.txt" }, refs.Select(f => (string)f.Element("FileName")));
            Assert.All(refs, f => Assert.Equal(("0", "1"), ((string)f.Element("IsNotRequired"), (string)f.Element("SiteId"))));

            Assert.Throws<RpcException>(() => c.GetFilesInfo(new FileInfoRequest { DeviceId = "nobody", DeviceGUID = NewGuid() }));
        }

        [Fact]
        public void Stored_ref_settings_go_by_site_and_site_1_takes_over_site_0_entries()
        {
            string Entry(string file, int site) => $"<SettingsRefFiles><FileName>{file}</FileName><IsNotRequired>1</IsNotRequired><SiteId>{site}</SiteId></SettingsRefFiles>";
            s.Exec("update App_control set RefFile_Settings = ? where Id = 1", "<ArrayOfSettingsRefFiles>" + Entry("product.txt", 0) + Entry("imp_id.txt", 3) + Entry("imp_id.txt", 3) + "</ArrayOfSettingsRefFiles>");
            string AttribsFor(int site)
            {
                string guid = NewGuid();
                s.Exec("insert into devices (deviceId, GUID, isActive, isAuthorized, SiteId) values (?, ?, 1, 1, ?)", "Site" + site + guid.Substring(0, 4), guid, site);
                return c.GetFilesInfo(new FileInfoRequest { DeviceId = "Site" + site + guid.Substring(0, 4), DeviceGUID = guid }).FileAttribXML;
            }
            try
            {
                var site3 = Items(AttribsFor(3), "SettingsRefFiles").Single();  // the first of a site's repeated entries
                Assert.Equal(("imp_id.txt", "3"), ((string)site3.Element("FileName"), (string)site3.Element("SiteId")));
                Assert.Empty(Items(AttribsFor(2), "SettingsRefFiles"));       // site 0 entries are not site 2's
                var site1 = Items(AttribsFor(1), "SettingsRefFiles").Single();
                Assert.Equal(("product.txt", "1", "1"), ((string)site1.Element("FileName"), (string)site1.Element("IsNotRequired"), (string)site1.Element("SiteId")));
                for (int i = 0; i < 50 && !((string)s.Exec("select RefFile_Settings from App_control where Id = 1")).Contains("<SiteId>1</SiteId>"); i++) Thread.Sleep(100);
                Assert.DoesNotContain("<SiteId>0</SiteId>", (string)s.Exec("select RefFile_Settings from App_control where Id = 1"));
            }
            finally
            {
                s.Exec("update App_control set RefFile_Settings = null where Id = 1");
            }
        }

        [Fact]
        public void GetAppInfo_returns_archived_apps()
        {
            s.Exec("insert into app_archive (FileName, PackageName, VersionCode, VersionName, PackageCreatetime, ArchiveTime, FileSize, HashCode) values (?, ?, '21', '2.1', '20261201101010', '20261202101010', 12345, 'abc')",
                   "instock-2.1.apk", "com.lorvarel.instock");
            var app = Assert.Single(Items(c.GetAppInfo(new AppInfoRequest { DeviceId = "t" }).DataXML, "AppArchive"), a => (string)a.Element("FileName") == "instock-2.1.apk");
            Assert.Equal(("com.lorvarel.instock", "12345"), ((string)app.Element("PackageName"), (string)app.Element("FileSize")));
        }

        [Fact]
        public void GetAppSettings_seeds_defaults_then_returns_stored_values()
        {
            Dictionary<string, string> Settings() => Items(c.GetAppSettings(new AppSettingRequest { DeviceId = "t", SettingType = "O" }).DataXML, "SettingsModel")
                .Where(e => e.Element("SettingKey") != null).ToDictionary(e => (string)e.Element("SettingKey"), e => (string)e.Element("SettingValue"));
            var first = Settings();
            Assert.Equal(("1", "0"), (first["Settings_Orders.LoadDefault"], first["Settings_Orders.ZeroAllowed"]));
            Assert.Equal(2L, s.Exec("select count(*) from app_settings where SettingKey like 'Settings_Orders.%' and SettingValueType = 'bool'"));

            s.Exec("update app_settings set SettingValue = '0' where SettingKey = ?", "Settings_Orders.LoadDefault");
            Assert.Equal("0", Settings()["Settings_Orders.LoadDefault"]);
        }

        [Fact]
        public void GetPatchInfo_matches_model_in_any_case_and_version_within_list()
        {
            s.Exec("insert into patch_archive (FileName, DeviceModel, AndroidVer, VersionCode, VersionName, FileSize, HashCode) values (?, 'MC3300x', '10,11', '5', '1.5', 999, 'h')", "mc33-patch.zip");
            string Patch(string model, string ver) => string.Concat(Items(c.GetPatchInfo(new PatchInfoRequest { DeviceId = "t", ModelName = model, AndroidVer = ver }).DataXML, "PatchArchive").Select(p => (string)p.Element("FileName")));
            Assert.Equal("mc33-patch.zip", Patch("MC3300X", "11"));
            Assert.Equal("", Patch("MC3300x", "12"));
            Assert.Equal("", Patch("EDA52", "11"));
        }

        [Fact]
        public void GetScheduleTask_returns_active_tasks_for_model_and_version_or_ALL()
        {
            string sql = "insert into ScheduleTask (TaskId, TaskType, TaskDeviceModel, TaskAndroidVer, TaskStatus) values (?, 'Reboot', ?, ?, ?)";
            s.Exec(sql, "T1", "ALL", "11", 1);
            s.Exec(sql, "T2", "MC3300x", "ALL", 1);
            s.Exec(sql, "T3", "MC3300x", "11", 0);
            s.Exec(sql, "T4", "EDA52", "11", 1);
            IEnumerable<string> Tasks(string model, string ver) => Items(c.GetScheduleTask(new ScheduleTaskRequest { DeviceId = "t", ModelName = model, AndroidVer = ver }).DataXML, "ScheduleTask").Select(t => (string)t.Element("TaskId"));
            Assert.Equal(new[] { "T1", "T2" }, Tasks("MC3300x", "11").OrderBy(t => t));
            Assert.Empty(Tasks("EDA52", "12"));
        }
    }
}
