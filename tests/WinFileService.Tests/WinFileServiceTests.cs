using System.Text;
using Google.Protobuf;
using Grpc.Core;
using InStockgRPCFileServiceCore.Protos;
using Xunit;

namespace WinFileServiceTests
{
    public class WinFileServiceTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture f;
        public WinFileServiceTests(ServerFixture fixture) { f = fixture; }

        static FileMetaData Meta(string file, string type, string user, string guid) =>
            new FileMetaData { FileName = file, FileType = type, User = user, UserGUID = guid };

        /// <summary>Sends the metadata first, then the content in chunks of 5 bytes, as the console's handler does.</summary>
        async Task<UploadFileResponse> Upload(bool trans, FileMetaData meta, string content)
        {
            using var call = trans ? f.Client.uploadTransFile() : f.Client.uploadFile();
            await call.RequestStream.WriteAsync(new UploadFileRequest { FMetadata = meta });
            var bytes = Encoding.UTF8.GetBytes(content);
            for (int i = 0; i < bytes.Length; i += 5)
                await call.RequestStream.WriteAsync(new UploadFileRequest { FData = new FileData { Content = ByteString.CopyFrom(bytes, i, Math.Min(5, bytes.Length - i)) } });
            await call.RequestStream.CompleteAsync();
            return await call.ResponseAsync;
        }

        /// <summary>Joins the chunks' data, as a device writes them.</summary>
        async Task<string> Download(DownloadFileRequest request)
        {
            using var call = f.Client.downloadFile(request);
            Assert.Equal("2", (await call.ResponseHeadersAsync).GetValue("api-version"));
            var all = new List<byte>();
            while (await call.ResponseStream.MoveNext(CancellationToken.None))
                all.AddRange(call.ResponseStream.Current.Data);
            return Encoding.UTF8.GetString(all.ToArray());
        }

        string Check(string pathType, string useType, string guid = "") =>
            f.Client.checkPathAccessWithCredentials(new CheckAccessRequest { PathType = pathType, UseType = useType, UserGUID = guid }).Response;

        [Fact]
        public async Task Health_answers_on_its_http1_port()
        {
            using var http = new HttpClient();
            var body = await http.GetStringAsync(ServerFixture.HealthUrl);
            Assert.Contains("\"servicename\":\"VELVATIXInStockFTService\"", body);
            Assert.Contains("\"status\":\"Healthy\"", body);
        }

        [Fact]
        public async Task DownloadFile_streams_a_file_from_the_folder_its_path_type_names()
        {
            File.WriteAllText(Path.Combine(f.PathOf("ProcessPath"), "product.txt"), "P1;Apple\nP2;Pear\n");
            Assert.Equal("P1;Apple\nP2;Pear\n", await Download(new DownloadFileRequest { FMetadata = Meta("product.txt", "ProcessPath", "DEV1", "guid-1") }));
            // Without metadata the device is found by its id.
            Assert.Equal("P1;Apple\nP2;Pear\n", await Download(new DownloadFileRequest { FileName = "product.txt", PathType = "ProcessPath", User = "DEV1" }));
        }

        [Fact]
        public async Task DownloadFile_sends_a_copy_of_the_sites_own_db3()
        {
            string siteOne = string.Concat(Enumerable.Repeat("site one database\n", 6000)); // two 64 KiB chunks, the last one partial
            File.WriteAllText(Path.Combine(f.PathOf("DatabasePath"), "1_inStockClientDB.db3"), siteOne);
            File.WriteAllText(Path.Combine(f.PathOf("DatabasePath"), "3_inStockClientDB.db3"), "site three database");
            Assert.Equal(siteOne, await Download(new DownloadFileRequest { FMetadata = Meta("inStockClientDB.db3", "DatabasePath", "DEV1", "guid-1") }));
            Assert.Equal("site three database", await Download(new DownloadFileRequest { FMetadata = Meta("inStockClientDB.db3", "DatabasePath", "DEV3", "guid-3") }));
            Assert.True(File.Exists(Path.Combine(f.PathOf("DatabasePath"), "1_inStockClientDBguid-1.db3.temp")));
        }

        [Fact]
        public async Task DownloadFile_fails_for_a_path_type_without_setting_or_an_unknown_device()
        {
            var ex = await Assert.ThrowsAsync<RpcException>(() => Download(new DownloadFileRequest { FMetadata = Meta("product.txt", "NoSuchPath", "DEV1", "guid-1") }));
            Assert.Equal(StatusCode.Internal, ex.StatusCode);
            Assert.Contains("Path not found", ex.Status.Detail);
            ex = await Assert.ThrowsAsync<RpcException>(() => Download(new DownloadFileRequest { FMetadata = Meta("product.txt", "ProcessPath", "NOBODY", "guid-x") }));
            Assert.Contains("Site not found", ex.Status.Detail);
        }

        [Fact]
        public async Task UploadFile_stores_device_files_per_device_and_uploads_by_path_type()
        {
            var resp = await Upload(false, Meta("log.txt", "DeviceFilePath", "DEV1", "guid-1"), "device log, longer than one chunk");
            Assert.Equal(TransferStatus.Success, resp.Status);
            Assert.Matches(@"^log_\d{14}\.txt$", resp.Name);
            Assert.Equal("device log, longer than one chunk", File.ReadAllText(Path.Combine(f.PathOf("DeviceFilePath"), "DEV1", resp.Name)));

            resp = await Upload(false, Meta("up.txt", "UploadPath", "DEV1", "guid-1"), "to site one");
            Assert.Equal("to site one", File.ReadAllText(Path.Combine(f.PathOf("Site1Upload"), resp.Name)));
            // Site 2 has no upload path: the UploadPath setting is used.
            resp = await Upload(false, Meta("up.txt", "UploadPath", "DEV2", "guid-2"), "to the default");
            Assert.Equal("to the default", File.ReadAllText(Path.Combine(f.PathOf("UploadPath"), resp.Name)));
        }

        [Fact]
        public async Task UploadFile_refuses_a_name_outside_its_folder()
        {
            var resp = await Upload(false, Meta("../../escape.txt", "ProcessPath", "DEV1", "guid-1"), "x");
            Assert.Equal(TransferStatus.Failed, resp.Status);
            Assert.Empty(Directory.GetFiles(f.Dir, "escape*", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task UploadTransFile_queues_the_file_to_the_site_upload_path_and_logs_a_DeviceTrans_row()
        {
            var resp = await Upload(true, Meta("T01.txt", "UploadPath", "DEV1", "guid-1"), "1;P1;5\n2;P2;7\n");
            Assert.Equal(TransferStatus.Success, resp.Status);
            Assert.Equal("1;P1;5\n2;P2;7\n", ServerFixture.WaitForFile(Path.Combine(f.PathOf("Site1Upload"), "T01.txt")));
            Assert.True(File.Exists(Path.Combine(f.PathOf("Site1Upload"), "T01.flg")));
            Thread.Sleep(300);
            Assert.Equal(1L, f.Exec("select count(*) from DeviceTrans where deviceId='DEV1' and deviceguid='guid-1' and origFileName='T01.txt' and origFilePath=? and SiteId=1 and resyncenable=0",
                f.PathOf("Site1Upload")));
            var stored = (string)f.Exec("select fileName from DeviceTrans where origFileName='T01.txt'");
            Assert.Equal("1;P1;5\n2;P2;7\n", File.ReadAllText(Path.Combine(f.PathOf("DeviceFilePath"), "data", stored)));
        }

        [Fact]
        public async Task UploadTransFile_falls_back_to_the_UploadPath_setting_and_refuses_unknown_devices()
        {
            Assert.Equal(TransferStatus.Success, (await Upload(true, Meta("T02.txt", "UploadPath", "DEV2", "guid-2"), "site two")).Status);
            Assert.Equal("site two", ServerFixture.WaitForFile(Path.Combine(f.PathOf("UploadPath"), "T02.txt")));
            Assert.Equal(TransferStatus.Failed, (await Upload(true, Meta("T03.txt", "UploadPath", "NOBODY", "guid-x"), "lost")).Status);
        }

        [Fact]
        public void CheckPendingResync_requeues_the_marked_rows_once()
        {
            string data = f.PathOf("DeviceFilePath");
            File.WriteAllText(Path.Combine(data, "r1.tmp"), "again one");
            File.WriteAllText(Path.Combine(data, "r2.tmp"), "again two");
            f.Exec("insert into DeviceTrans (deviceId, deviceguid, fileName, filePath, origFileName, origFilePath, resynccount, resyncenable, SiteId) values " +
                   "('DEV1', 'guid-1', 'r1.tmp', ?, 'R1.txt', ?, 0, 1, 1), ('DEV1', 'guid-1', 'r2.tmp', ?, 'R2.txt', ?, 2, 1, 1), ('DEV1', 'guid-1', 'r2.tmp', ?, 'R3.txt', ?, 0, 0, 1)",
                   data, f.PathOf("Site1Upload"), data, f.PathOf("Site1Upload"), data, f.PathOf("Site1Upload"));
            Assert.Equal("2", f.Client.checkPendingResync(new CheckRequest { Request = "DEV1" }).Response);
            Assert.Equal("again one", ServerFixture.WaitForFile(Path.Combine(f.PathOf("Site1Upload"), "R1.txt")));
            Assert.Equal("again two", ServerFixture.WaitForFile(Path.Combine(f.PathOf("Site1Upload"), "R2.txt")));
            Assert.False(File.Exists(Path.Combine(f.PathOf("Site1Upload"), "R3.txt")));
            Assert.Equal("0", f.Client.checkPendingResync(new CheckRequest { Request = "DEV1" }).Response);
            Assert.Equal(3L, Convert.ToInt64(f.Exec("select resynccount from DeviceTrans where origFileName='R2.txt' and resyncenable=0")));
        }

        [Fact]
        public void Background_service_requeues_rows_marked_before_the_start()
        {
            Assert.Equal("marked before start", ServerFixture.WaitForFile(Path.Combine(f.PathOf("Site1Upload"), "B1.txt")));
            Assert.Equal(1L, Convert.ToInt64(f.Exec("select resynccount from DeviceTrans where origFileName='B1.txt' and resyncenable=0")));
        }

        [Fact]
        public void CheckPathAccessWithCredentials_answers_for_the_device_sites_upload_folder()
        {
            Assert.Equal("True", Check("UploadPath", "0", "guid-1"));
            Assert.Equal("True", Check("DownloadPath", "2"));
            Assert.Equal("False", Check("UploadPath", "0", "guid-3"));
        }

        [Fact]
        public void CheckPathAccessWithCredentials_rules_by_path_and_use_type()
        {
            Assert.Equal("Skipped credential test for NON UNC path", Check("UploadPath", "1", "guid-1"));
            Assert.Equal("Path type does not exists", Check("ProcessPath", "0"));
            Assert.Equal("Invalid Path Type", Check("NoSuchPath", "0"));
        }
    }
}
