using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebSocketService.Tests
{
    /// <summary>The built message server, started as the program runs it, with its own Settings.xml in a temp folder.</summary>
    public sealed class MessageServer : ServerProcess
    {
        public readonly int Port = FreePort();

        public MessageServer() : base("msgserver-")
        {
            // App.config's MainPath "." makes the server read Settings.xml from its working folder.
            WriteConfig("Settings.xml", new Dictionary<string, string> { ["MsgPort"] = Port.ToString(), ["LogPath"] = Dir });
            Start(Path.Combine(AppContext.BaseDirectory, "WebSocketService.dll"), $"http://127.0.0.1:{Port}/health");
        }

        public async Task<Client> Connect(string name)
        {
            var c = new Client(name);
            await c.Socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}/"), CancellationToken.None);
            return c;
        }
    }

    public sealed class Client : IDisposable
    {
        public readonly string Name;
        public readonly ClientWebSocket Socket = new ClientWebSocket();
        public Client(string name) { Name = name; }

        public Task Send(string type, string to = "", string content = "") =>
            SendRaw(new JObject { ["MsgID"] = "0", ["Type"] = type, ["From"] = Name, ["To"] = to, ["Content"] = content }.ToString());

        public Task SendRaw(string text) =>
            Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>The next text message, or null when none comes within the wait.</summary>
        public async Task<string> Receive(int waitMs = 5000)
        {
            var buffer = new byte[8192];
            using var cts = new CancellationTokenSource(waitMs);
            try
            {
                var r = await Socket.ReceiveAsync(buffer, cts.Token);
                return r.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(buffer, 0, r.Count);
            }
            catch (OperationCanceledException) { return null; }
        }

        /// <summary>Skips messages until one matches, so notices from other tests' clients are passed over.</summary>
        public async Task<JObject> ReceiveWhere(Func<JObject, bool> match, int waitMs = 5000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(waitMs);
            while (DateTime.UtcNow < until)
            {
                var text = await Receive((int)Math.Max(1, (until - DateTime.UtcNow).TotalMilliseconds));
                if (text == null) return null;
                var msg = JObject.Parse(text);
                if (match(msg)) return msg;
            }
            return null;
        }

        public void Dispose() => Socket.Dispose();
    }

    public class MessageServerStopTests
    {
        [Fact]
        public async Task Sigterm_ClosesTheClientsAndEndsTheServer()
        {
            using var server = new MessageServer();
            using var dev = await server.Connect("devStop");
            await dev.Send("00");
            await Task.Delay(200);
            Process.Start("kill", $"-TERM {server.Process.Id}").WaitForExit();
            Assert.Null(await dev.Receive(10000));
            Assert.Equal(WebSocketState.CloseReceived, dev.Socket.State);
            Assert.True(server.Process.WaitForExit(10000));
            Assert.Equal(0, server.Process.ExitCode);
        }
    }

    public class MessageServerUpgradeTests
    {
        [Fact]
        public async Task AFailedUpgrade_LeavesTheServerAcceptingClients()
        {
            using var server = new MessageServer();
            using var http = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{server.Port}/");
            request.Headers.Connection.Add("Upgrade");
            request.Headers.Upgrade.Add(new System.Net.Http.Headers.ProductHeaderValue("websocket")); // no Sec-WebSocket-Key
            Assert.Equal(500, (int)(await http.SendAsync(request)).StatusCode);
            var connect = server.Connect("devAfter");
            Assert.Same(connect, await Task.WhenAny(connect, Task.Delay(5000)));
            using var dev = await connect;
            Assert.Equal(WebSocketState.Open, dev.Socket.State);
        }
    }

    public class MessageServerTests : IClassFixture<MessageServer>
    {
        readonly MessageServer server;
        public MessageServerTests(MessageServer server) { this.server = server; }

        static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 6);

        [Fact]
        public async Task FirstMessageNamesTheClient_AndToDeliversToThatName()
        {
            using var a = await server.Connect(Unique("devA"));
            using var b = await server.Connect(Unique("devB"));
            await b.Send("00");
            await Task.Delay(200);
            await a.Send("05", b.Name.ToUpperInvariant(), "hello");
            var got = JObject.Parse(await b.Receive());
            Assert.Equal(a.Name, (string)got["From"]);
            Assert.Equal("hello", (string)got["Content"]);
        }

        [Fact]
        public async Task Type01_TellsAdminTheSenderIsOnline()
        {
            using var admin = await server.Connect("Admin");
            await admin.Send("00", "", Unique("admin"));
            using var dev = await server.Connect(Unique("dev"));
            await Task.Delay(200);
            await dev.Send("01");
            var got = await admin.ReceiveWhere(m => (string)m["From"] == dev.Name);
            Assert.Equal("01", (string)got["Type"]);
            Assert.Equal("Online", (string)got["Content"]);
        }

        [Fact]
        public async Task Type07_AnswersAdminWhetherAUserIsOnline()
        {
            using var admin = await server.Connect("Admin");
            await admin.Send("00", "", Unique("admin"));
            using var dev = await server.Connect(Unique("dev"));
            await dev.Send("00");
            await Task.Delay(200);
            await admin.Send("07", dev.Name);
            Assert.Equal("Online", (string)(await admin.ReceiveWhere(m => (string)m["From"] == dev.Name))["Content"]);
            var ghost = Unique("ghost");
            await admin.Send("07", ghost);
            var got = await admin.ReceiveWhere(m => (string)m["From"] == ghost);
            Assert.Equal("02", (string)got["Type"]);
            Assert.Equal("Offline", (string)got["Content"]);
        }

        [Fact]
        public async Task DroppedOrClosedClient_IsReportedOffline()
        {
            using var admin = await server.Connect("Admin");
            await admin.Send("00", "", Unique("admin"));
            var dev = await server.Connect(Unique("dev"));
            using var closing = await server.Connect(Unique("dev"));
            await dev.Send("00");
            await closing.Send("00");
            await Task.Delay(200);
            dev.Socket.Abort();
            var got = await admin.ReceiveWhere(m => (string)m["From"] == dev.Name);
            Assert.Equal("02", (string)got["Type"]);
            Assert.Equal("Offline", (string)got["Content"]);

            await closing.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            got = await admin.ReceiveWhere(m => (string)m["From"] == closing.Name);
            Assert.Equal("Offline", (string)got?["Content"]);
        }

        [Fact]
        public async Task NonJsonAndType99_AreNotRouted_AndALaterFromDoesNotRename()
        {
            using var a = await server.Connect(Unique("devA"));
            using var b = await server.Connect(Unique("devB"));
            await b.Send("00");
            await a.SendRaw("hello " + b.Name);
            await a.Send("99", b.Name, "not routed");
            await b.SendRaw(new JObject { ["Type"] = "00", ["From"] = Unique("other"), ["To"] = "" }.ToString());
            await Task.Delay(200);
            await a.Send("05", b.Name, "last");
            Assert.Equal("last", (string)JObject.Parse(await b.Receive())["Content"]);
        }

        [Fact]
        public async Task RepeatedIdenticalMessage_IsDropped()
        {
            using var a = await server.Connect(Unique("devA"));
            using var b = await server.Connect(Unique("devB"));
            await b.Send("00");
            await Task.Delay(200);
            var first = new JObject { ["Type"] = "05", ["From"] = a.Name, ["To"] = b.Name, ["Content"] = "one" }.ToString();
            await a.SendRaw(first);
            await a.SendRaw(first);
            await a.Send("05", b.Name, "two");
            Assert.Equal("one", (string)JObject.Parse(await b.Receive())["Content"]);
            Assert.Equal("two", (string)JObject.Parse(await b.Receive())["Content"]);
        }

        [Fact]
        public async Task Health_AnswersWithTheServiceJson()
        {
            using var http = new HttpClient();
            var health = JObject.Parse(await http.GetStringAsync($"http://127.0.0.1:{server.Port}/health"));
            Assert.Equal("PBSinStockMsgService", (string)health["servicename"]);
            Assert.Equal("Healthy", (string)health["status"]);
        }
    }
}
