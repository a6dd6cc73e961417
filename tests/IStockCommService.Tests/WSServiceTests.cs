using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;
using IStockCommService;
using Xunit;

namespace IStockCommService.Tests
{
    // WSService hosted the way the example host does it, reached by a duplex client over loopback.
    public class WSServiceTests : IDisposable
    {
        class Callback : IWSServiceCallback
        {
            public readonly TaskCompletionSource<string> Received = new TaskCompletionSource<string>();
            public Task OnMessage(string Message) { Received.TrySetResult(Message); return Task.CompletedTask; }
        }

        readonly string logDir = Path.Combine(Path.GetTempPath(), "commtest-" + Guid.NewGuid().ToString("N"));
        readonly ServiceHost host;
        readonly Callback callback = new Callback();
        readonly DuplexChannelFactory<IWSService> factory;
        readonly IWSService client;

        public WSServiceTests()
        {
            Directory.CreateDirectory(logDir);
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Settings.xml"),
                "<configuration><appSettings><add key=\"DatabasePath\" value=\"" + logDir + "\" /></appSettings></configuration>");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            host = IStockCommHost.Program.Open(port);
            factory = new DuplexChannelFactory<IWSService>(new InstanceContext(callback), new NetTcpBinding(SecurityMode.None),
                new EndpointAddress(host.BaseAddresses[0]));
            client = factory.CreateChannel();
        }

        public void Dispose()
        {
            factory.Abort();
            host.Close();
            Directory.Delete(logDir, true);
        }

        [Fact]
        public void GetData_EchoesTheValue()
        {
            Assert.Equal("You entered: 5", client.GetData(5));
        }

        [Fact]
        public void GetDataUsingDataContract_AddsSuffixOnlyWhenTrue_AndFaultsOnNull()
        {
            Assert.Equal("Hello Suffix", client.GetDataUsingDataContract(new CompositeType { BoolValue = true }).StringValue);
            Assert.Equal("Hello ", client.GetDataUsingDataContract(new CompositeType { BoolValue = false }).StringValue);
            Assert.ThrowsAny<FaultException>(() => client.GetDataUsingDataContract(null));
        }

        [Fact]
        public async Task Message_ComesBackThroughOnMessage_AndIsLogged()
        {
            client.Message("x");
            Assert.Same(callback.Received.Task, await Task.WhenAny(callback.Received.Task, Task.Delay(10000)));
            Assert.Equal("x", callback.Received.Task.Result);
            string log = File.ReadAllText(Path.Combine(logDir, "Comm_" + DateTime.Now.ToString("yyyyMM") + ".log"));
            Assert.Contains("Message received:x", log);
        }
    }
}
