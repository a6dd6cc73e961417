/*
 * Starts the file-transfer host. It sets the root folder, checks folders and database tables,
 * creates the shared write queue, logs startup and starts a background service, then builds and
 * runs the web host. The host runs as a Windows service and listens on two ports: an HTTP/2 port
 * for gRPC and an HTTP/1 port for health checks. Both ports are read from configuration, with
 * default values as fallbacks. Static fields expose the queue and the start time to other code.
 */
using System;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;
using System.Data.SQLite;
using System.Threading.Tasks;
using Grpc.Core;
using System.Net.Http;

namespace InStockgRPCFileServiceCore
{
    public class Program
    {
        /// <summary>
        /// PATH TO THE FILE SYSTEM, Note that files/myFile.svc will resolve to c:\InStock\files\myFile.svc!!!!!!
        /// </summary>
        public static string MainPath { get; set; }

        public static Helpers.FileWriterQueue FileQueue;
        /// <summary>
        /// Set just before host.Run, so it stays null when startup fails and the fallback host in
        /// the catch block runs instead.
        /// </summary>
        public static DateTime? UpTime;

        public static void Main(string[] args)
        {
            try
            {
                //Change as necessity warrants.
                MainPath = @"c:\InStock\";
             
                Helpers.Utility.VerifyFolders(null);
                Helpers.DBUtility.VerifyTables();
                Task.Delay(2000).Wait();
                FileQueue = new Helpers.FileWriterQueue();

                //Background service
                Helpers.Utility.LogStartupSign();
                Helpers.Utility.Log("*******Starting Filer Transfer service on " + Helpers.Utility.getURL() + "*******");
                Services.VELVATIXBackGroundService.Start();

                IHost host = Program.CreateHostBuilder(args).Build();
                UpTime = DateTime.Now;
                host.Run();
            }
            catch (Exception ex)
            {
                Helpers.Utility.LogError(ex);
                // If any startup step throws, the error is logged and a fresh host is run anyway;
                // FileQueue may then be null and the background service may not have started.
                Program.CreateHostBuilder(args).Build().Run();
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
                    try
                    {
                        //Read config values.
                        string rpcPort = Helpers.Utility.getgRPCPort();
                        string healthPort = Helpers.Utility.getHealthPort();

                        int gRPCPortInt;
                        // A missing, non-numeric, zero or negative value falls back to 5001; for
                        // example "abc" and "0" both give 5001.
                        if (!(int.TryParse(rpcPort, out gRPCPortInt)) || gRPCPortInt <= 0)
                            gRPCPortInt = 5001;

                        int healthPortInt;
                        // Same rule as the gRPC port, with 32762 as the default.
                        if (!(Int32.TryParse(healthPort, out healthPortInt)) || healthPortInt <= 0)
                            healthPortInt = 32762;

                        options.ListenAnyIP(gRPCPortInt, listenOpts =>
                            {
                                // HTTP/2 only, as gRPC requires; with no TLS set here, clients
                                // must open HTTP/2 directly, without an upgrade step.
                                listenOpts.Protocols = HttpProtocols.Http2;
                            });

                        options.ListenAnyIP(healthPortInt, listenOpts =>
                        {
                            // HTTP/1 only, so plain HTTP clients and probes can reach this port.
                            listenOpts.Protocols = HttpProtocols.Http1;
                        });
                    }
                    catch (Exception ex)
                    {
                        // If reading configuration throws, both ports are bound on their defaults
                        // so the server still listens.
                        Helpers.Utility.LogError(ex);

                        options.ListenAnyIP(5001, listenOpts => 
                        {
                            listenOpts.Protocols = HttpProtocols.Http2;
                        });

                        options.ListenAnyIP(32762, listenOpts => 
                        {
                            listenOpts.Protocols = HttpProtocols.Http1;
                        });
                    }
                    
                    // Applies to every HTTP/2 connection: a ping is sent after 60 seconds without
                    // received data, and the connection closes if no reply comes within 20
                    // seconds.
                    options.Limits.Http2.KeepAlivePingDelay = TimeSpan.FromSeconds(60);
                    options.Limits.Http2.KeepAlivePingTimeout = TimeSpan.FromSeconds(20);
                });
                webBuilder.UseStartup<Startup>();
            });
        }
    }
}
