using Grpc.Net.Client;
using InStockgRPCFileServiceCore.Protos;

namespace WinFileServiceTests
{
    /// <summary>
    /// Runs the built 005 file service once for the test class, in a temporary data folder. The service's MainPath is
    /// the fixed Windows path c:\InStock\, which on Linux names a folder in the working directory: its Settings.xml
    /// (free FTPort, random AES pair) goes there. Devices guid-1..guid-3 belong to sites 1..3: site 1 uploads to
    /// Site1Upload, site 2 has no upload path of its own, site 3's upload folder does not exist.
    /// </summary>
    public sealed class ServerFixture : ServerProcess
    {
        public const string HealthUrl = "http://127.0.0.1:32762/health";
        public readonly int FTPort = FreePort();
        public readonly WinFileService.WinFileServiceClient Client;
        readonly GrpcChannel channel;

        public ServerFixture() : base("winfile-")
        {
            WriteConfig(Path.Combine(@"c:\InStock\", "Settings.xml"), InStockSettings("FTPort", FTPort));

            // A transaction file marked for re-sync before the start, for the background service.
            Directory.CreateDirectory(PathOf("DatabasePath"));
            Directory.CreateDirectory(PathOf("Site1Upload"));
            File.WriteAllText(PathOf("b1.tmp"), "marked before start");
            Exec("CREATE TABLE DeviceTrans (BatchId INTEGER PRIMARY KEY AUTOINCREMENT, synctime varchar(30) , deviceId varchar(20), deviceguid varchar(30), fileName varchar(100), filePath varchar(150), origFileName vrchar(100), origFilePath vrchar(150), resynctime varchar(30), resynccount INT, resyncenable INT, SiteId INTEGER)");
            Exec("insert into DeviceTrans (deviceId, fileName, filePath, origFileName, origFilePath, resynccount, resyncenable) values ('DEV1', 'b1.tmp', ?, 'B1.txt', ?, 0, 1)", Dir, PathOf("Site1Upload"));

            Start(BuiltDll("005_InStockgRPCFileServiceCore", "InStockgRPCFileServiceCore.dll"), HealthUrl);

            channel = GrpcChannel.ForAddress("http://127.0.0.1:" + FTPort);
            Client = new WinFileService.WinFileServiceClient(channel);
            Exec("insert into Site (Id, SiteName, ShortName, IsEnabled, DownloadPath, UploadPath) values (1, 'Main', 'MN', 1, 'd', ?), (2, 'Branch', 'BR', 1, 'd', ''), (3, 'Other', 'OT', 1, 'e', ?)",
                 PathOf("Site1Upload"), PathOf("Missing"));
            Exec("insert into devices values (1, 'DEV1', 'guid-1', '1', 1, 1, '', '', 1), (2, 'DEV2', 'guid-2', '1', 1, 1, '', '', 2), (3, 'DEV3', 'guid-3', '1', 1, 1, '', '', 3)");
            Exec("insert into fileinfo (filename, SiteId) values ('product.txt', 1), ('product.txt', 3)");
        }

        /// <summary>Waits up to 10 s for the file service's queue to write a file.</summary>
        public static string WaitForFile(string path)
        {
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllText(path);
        }

        public override void Dispose()
        {
            channel?.Dispose();
            base.Dispose();
        }
    }
}
