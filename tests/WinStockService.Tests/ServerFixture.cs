using Grpc.Net.Client;
using InStockgRPCServiceCore.Protos;

namespace WinStockServiceTests
{
    /// <summary>
    /// Runs the built 007 server once for the test class, in a temporary data folder with its own Settings.xml
    /// (free AuthPort, random AES pair) and AppDefaults.xml; App.config's MainPath "." makes that folder the main path.
    /// </summary>
    public sealed class ServerFixture : ServerProcess
    {
        public const string HealthUrl = "http://127.0.0.1:32761/health";
        public readonly int AuthPort = FreePort();
        public readonly WinStockService.WinStockServiceClient Client;
        readonly GrpcChannel channel;

        public ServerFixture() : base("winstock-")
        {
            WriteConfig("Settings.xml", InStockSettings("AuthPort", AuthPort));
            WriteConfig("AppDefaults.xml", new Dictionary<string, string> { ["Settings_Orders.LoadDefault"] = "bool:1", ["Settings_Orders.ZeroAllowed"] = "bool:0" });
            Start(BuiltDll("007_InStockgRPCServiceCore", "InStockgRPCServiceCore.dll"), HealthUrl);

            channel = GrpcChannel.ForAddress("http://127.0.0.1:" + AuthPort);
            Client = new WinStockService.WinStockServiceClient(channel);
            Exec("insert into App_control (Id, TZName) values (1, ?)", "Europe/Paris");
            Exec("insert into Site (Id, SiteName, ShortName, IsEnabled, DownloadPath) values (1, 'Main', 'MN', 1, ?), (2, 'Branch', 'BR', 1, ?), (3, 'Other', 'OT', 1, ?)",
                 "/data/shared", "/data/shared", "/data/other");
        }

        public override void Dispose()
        {
            channel?.Dispose();
            base.Dispose();
        }
    }
}
