using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FileWatcherService.Helpers;
using FileWatcherService.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DataServiceLogin.Tests
{
    public class DataServiceLoginTests
    {
        [Fact]
        public async Task DoLogin_ReachesTheMessageServer_AndAdminGetsOnlineAnd11()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dslogin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string settings = "<configuration><appSettings><add key=\"MsgPort\" value=\"" + port + "\" /><add key=\"LogPath\" value=\"" + dir + "\" /></appSettings></configuration>";
            // One Settings.xml for the server (read from its working folder) and one for the data service (beside the tests).
            File.WriteAllText(Path.Combine(dir, "Settings.xml"), settings);
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Settings.xml"), settings);
            var bin = new DirectoryInfo(AppContext.BaseDirectory); // tests/<Name>/bin/<Configuration>/net48
            string serverDll = Path.Combine(bin.Parent.Parent.Parent.Parent.Parent.FullName,
                "006_FileWatcherService/src/WebSocketService/bin", bin.Parent.Name, "net10.0/WebSocketService.dll");
            var server = Process.Start(new ProcessStartInfo("dotnet", serverDll) { WorkingDirectory = dir, UseShellExecute = false });
            try
            {
                var admin = new ClientWebSocket();
                for (int i = 0; ; i++)
                {
                    try { await admin.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None); break; }
                    catch when (i < 100) { admin = new ClientWebSocket(); await Task.Delay(100); }
                }
                await admin.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("{\"Type\":\"00\",\"From\":\"Admin\",\"To\":\"\"}")), WebSocketMessageType.Text, true, CancellationToken.None);
                await Task.Delay(200);

                await WSClientService.DoLogin();
                JObject online = await Receive(admin);
                Assert.Equal("DataService", (string)online["From"]);
                Assert.Equal("01", (string)online["Type"]);
                Assert.Equal("Online", (string)online["Content"]);

                await MessageHandler.SendMessageToAdmin("Service Starting");
                JObject msg;
                do { msg = await Receive(admin); } while ((string)msg["Type"] == "01");
                Assert.Equal("11", (string)msg["Type"]);
                Assert.Equal("Service Starting", (string)msg["Content"]);
                await WSClientService.DoLogoff();
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
                Directory.Delete(dir, true);
            }
        }

        static async Task<JObject> Receive(ClientWebSocket socket)
        {
            var buffer = new byte[8192];
            var cts = new CancellationTokenSource(10000);
            var r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
            return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count));
        }
    }
}
