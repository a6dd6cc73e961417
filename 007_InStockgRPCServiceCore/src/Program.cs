using System;
using System.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;

namespace InStockgRPCServiceCore
{
    public class Program
    {
        /// <summary>
        /// Folder of Settings.xml and AppDefaults.xml, from App.config's MainPath.
        /// </summary>
        public static string MainPath { get; set; }

        public static DateTime? UpTime;

        public static void Main(string[] args)
        {
            try
            {
                MainPath = ConfigurationManager.AppSettings["MainPath"];

                Helpers.Utility.VerifyFolders(null);
                Helpers.DBUtility.VerifyTables();

                Helpers.Utility.LogStartupSign();
                Helpers.Utility.Log("*******Starting Server service on " + Helpers.Utility.getURL() + "*******");

                IHost host = Program.CreateHostBuilder(args).Build();
                UpTime = DateTime.Now;
                host.Run();
            }
            catch (Exception ex)
            {
                Helpers.Utility.LogError(ex);
            }
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
            .UseWindowsService()
                .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.ConfigureKestrel(options =>
                {
                    // gRPC on AuthPort (HTTP/2 without TLS), the health check on its own HTTP/1 port.
                    options.ListenAnyIP(int.Parse(Helpers.Utility.getgRPCPort()), listenOpts =>
                    {
                        listenOpts.Protocols = HttpProtocols.Http2;
                    });
                    options.ListenAnyIP(int.Parse(Helpers.Utility.getHealthPort()), listenOpts =>
                    {
                        listenOpts.Protocols = HttpProtocols.Http1;
                    });
                });
                webBuilder.UseStartup<Startup>();
            });
        }
    }
}
