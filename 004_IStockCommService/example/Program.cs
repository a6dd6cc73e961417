// Example host of the IStockCommService library: opens WSService over NetTcpBinding (duplex) on the
// DataPort setting and keeps it open until Enter is pressed.
using System;
using System.ServiceModel;
using IStockCommService;
using IStockCommService.Helpers;

namespace IStockCommHost
{
    public static class Program
    {
        public static ServiceHost Open(string port)
        {
            var host = new ServiceHost(typeof(WSService), new Uri("net.tcp://localhost:" + port + "/IStockCommService"));
            host.AddServiceEndpoint(typeof(IWSService), new NetTcpBinding(SecurityMode.None), "");
            host.Open();
            return host;
        }

        public static void Main()
        {
            using (var host = Open(Utility.getSettings("appSettings", "DataPort")))
            {
                Console.WriteLine("IStockCommService listening on " + host.BaseAddresses[0] + "; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
