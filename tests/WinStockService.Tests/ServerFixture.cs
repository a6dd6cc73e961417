using System.Data.SQLite;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Grpc.Net.Client;
using InStockgRPCServiceCore.Protos;

namespace WinStockServiceTests
{
    /// <summary>
    /// Runs the built 007 server once for the test class, in a temporary data folder with its own Settings.xml
    /// (free AuthPort, random AES pair) and AppDefaults.xml; App.config's MainPath "." makes that folder the main path.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public const string HealthUrl = "http://127.0.0.1:32761/health";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "winstock-" + Guid.NewGuid().ToString("N"));
        public readonly int AuthPort = FreePort();
        public readonly WinStockService.WinStockServiceClient Client;
        readonly GrpcChannel channel;
        readonly Process server;
        readonly StringBuilder output = new StringBuilder();

        public ServerFixture()
        {
            Directory.CreateDirectory(Dir);
            var settings = new Dictionary<string, string> { ["IPAddress"] = "127.0.0.1", ["AuthPort"] = AuthPort.ToString(),
                ["FTPort"] = "3102", ["MsgPort"] = "3103", ["DataPort"] = "3105",
                ["AesKey"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), ["AesIV"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) };
            foreach (var folder in new[] { "LogPath", "DownloadPath", "UploadPath", "ProcessPath", "DatabasePath", "AppPath", "DeviceFilePath", "PatchPath" })
                settings[folder] = Path.Combine(Dir, folder);
            WriteConfig("Settings.xml", settings);
            WriteConfig("AppDefaults.xml", new Dictionary<string, string> { ["Settings_Orders.LoadDefault"] = "bool:1", ["Settings_Orders.ZeroAllowed"] = "bool:0" });

            // tests/WinStockService.Tests/bin/<Configuration>/net10.0 -> 007_InStockgRPCServiceCore/bin/<Configuration>/net10.0
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            string root = bin.Parent.Parent.Parent.Parent.Parent.FullName;
            string dll = Path.Combine(root, "007_InStockgRPCServiceCore", "bin", bin.Parent.Name, bin.Name, "InStockgRPCServiceCore.dll");
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(dll);
            server = Process.Start(start);
            server.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            server.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            WaitForHealth();

            channel = GrpcChannel.ForAddress("http://127.0.0.1:" + AuthPort);
            Client = new WinStockService.WinStockServiceClient(channel);
            Exec("insert into App_control (Id, TZName) values (1, ?)", "Europe/Paris");
            Exec("insert into Site (Id, SiteName, ShortName, IsEnabled, DownloadPath) values (1, 'Main', 'MN', 1, ?), (2, 'Branch', 'BR', 1, ?), (3, 'Other', 'OT', 1, ?)",
                 "/data/shared", "/data/shared", "/data/other");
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
            try { server.Kill(true); } catch (Exception) { }
            throw new InvalidOperationException("Server did not answer on " + HealthUrl + ":\n" + output);
        }

        void WriteConfig(string name, Dictionary<string, string> values) =>
            File.WriteAllText(Path.Combine(Dir, name), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration><appSettings>\n" +
                string.Concat(values.Select(v => $"<add key=\"{v.Key}\" value=\"{v.Value}\" />\n")) + "</appSettings></configuration>\n");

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
            using var con = new SQLiteConnection("Data Source=" + Path.Combine(Dir, "DatabasePath", "iStockServerDB.db3"));
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            foreach (var v in values) cmd.Parameters.Add(new SQLiteParameter { Value = v });
            return cmd.ExecuteScalar();
        }

        public void Dispose()
        {
            channel?.Dispose();
            try { server.Kill(true); server.WaitForExit(10000); } catch (Exception) { }
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
