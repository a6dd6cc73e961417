using System.Data.SQLite;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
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
    public sealed class ServerFixture : IDisposable
    {
        public const string HealthUrl = "http://127.0.0.1:32762/health";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "winfile-" + Guid.NewGuid().ToString("N"));
        public readonly int FTPort = FreePort();
        public readonly WinFileService.WinFileServiceClient Client;
        readonly GrpcChannel channel;
        readonly Process server;
        readonly StringBuilder output = new StringBuilder();

        public string PathOf(string folder) => Path.Combine(Dir, folder);

        public ServerFixture()
        {
            string mainPath = Path.Combine(Dir, @"c:\InStock\");
            Directory.CreateDirectory(mainPath);
            var settings = new Dictionary<string, string> { ["IPAddress"] = "127.0.0.1", ["FTPort"] = FTPort.ToString(),
                ["AuthPort"] = "3101", ["MsgPort"] = "3103", ["DataPort"] = "3105",
                ["AesKey"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), ["AesIV"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) };
            foreach (var folder in new[] { "LogPath", "DownloadPath", "UploadPath", "ProcessPath", "DatabasePath", "AppPath", "DeviceFilePath", "PatchPath" })
                settings[folder] = PathOf(folder);
            File.WriteAllText(Path.Combine(mainPath, "Settings.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration><appSettings>\n" +
                string.Concat(settings.Select(v => $"<add key=\"{v.Key}\" value=\"{v.Value}\" />\n")) + "</appSettings></configuration>\n");

            // A transaction file marked for re-sync before the start, for the background service.
            Directory.CreateDirectory(PathOf("DatabasePath"));
            Directory.CreateDirectory(PathOf("Site1Upload"));
            File.WriteAllText(PathOf("b1.tmp"), "marked before start");
            Exec("CREATE TABLE DeviceTrans (BatchId INTEGER PRIMARY KEY AUTOINCREMENT, synctime varchar(30) , deviceId varchar(20), deviceguid varchar(30), fileName varchar(100), filePath varchar(150), origFileName vrchar(100), origFilePath vrchar(150), resynctime varchar(30), resynccount INT, resyncenable INT, SiteId INTEGER)");
            Exec("insert into DeviceTrans (deviceId, fileName, filePath, origFileName, origFilePath, resynccount, resyncenable) values ('DEV1', 'b1.tmp', ?, 'B1.txt', ?, 0, 1)", Dir, PathOf("Site1Upload"));

            // tests/WinFileService.Tests/bin/<Configuration>/net10.0 -> 005_InStockgRPCFileServiceCore/bin/<Configuration>/net10.0
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            string root = bin.Parent.Parent.Parent.Parent.Parent.FullName;
            string dll = Path.Combine(root, "005_InStockgRPCFileServiceCore", "bin", bin.Parent.Name, bin.Name, "InStockgRPCFileServiceCore.dll");
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(dll);
            server = Process.Start(start);
            server.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            server.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            WaitForHealth();

            channel = GrpcChannel.ForAddress("http://127.0.0.1:" + FTPort);
            Client = new WinFileService.WinFileServiceClient(channel);
            Exec("insert into Site (Id, SiteName, ShortName, IsEnabled, DownloadPath, UploadPath) values (1, 'Main', 'MN', 1, 'd', ?), (2, 'Branch', 'BR', 1, 'd', ''), (3, 'Other', 'OT', 1, 'e', ?)",
                 PathOf("Site1Upload"), PathOf("Missing"));
            Exec("insert into devices values (1, 'DEV1', 'guid-1', '1', 1, 1, '', '', 1), (2, 'DEV2', 'guid-2', '1', 1, 1, '', '', 2), (3, 'DEV3', 'guid-3', '1', 1, 1, '', '', 3)");
            Exec("insert into fileinfo (filename, SiteId) values ('product.txt', 1), ('product.txt', 3)");
        }

        void WaitForHealth()
        {
            using var http = new HttpClient();
            var until = DateTime.Now.AddSeconds(60);
            while (DateTime.Now < until && !server.HasExited)
            {
                try { if (http.GetAsync(HealthUrl).Result.IsSuccessStatusCode) return; } catch (Exception) { }
                Thread.Sleep(250);
            }
            throw new InvalidOperationException("Server did not answer on " + HealthUrl + ":\n" + output);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs SQL on the server's database; the values bind to the ? placeholders in order.</summary>
        public object Exec(string sql, params object[] values)
        {
            using var con = new SQLiteConnection("Data Source=" + Path.Combine(PathOf("DatabasePath"), "iStockServerDB.db3"));
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            foreach (var v in values) cmd.Parameters.Add(new SQLiteParameter { Value = v });
            return cmd.ExecuteScalar();
        }

        /// <summary>Waits up to 10 s for the file service's queue to write a file.</summary>
        public static string WaitForFile(string path)
        {
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllText(path);
        }

        public void Dispose()
        {
            channel?.Dispose();
            try { server.Kill(true); server.WaitForExit(10000); } catch (Exception) { }
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
