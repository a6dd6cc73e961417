/*
 * Runs the site data service as a Windows service, with an interactive path for running it from a
 * console. Both start paths check folders, write a startup mark to the log, verify the server
 * database tables and log in, then start the shared ServiceHandler. Stopping stops that handler
 * first and then logs off. Any exception during start is logged and not rethrown, so the service
 * still reports a successful start.
 */
using InStockService;
using FileWatcherService.Database;
using FileWatcherService.Helpers;
using FileWatcherService.Services;
using System;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace IStockService
{
    public partial class IStockService : ServiceBase
    {
        /// <summary>
        /// The field takes the process-wide singleton, so StartDebug, OnStart and OnStop all act on
        /// the same handler, its timer and its list of per-site services.
        /// </summary>
        ServiceHandler dataService = ServiceHandler.Instance;
        public IStockService()
        {
            InitializeComponent();
        }

        //only called when the program runs interactively.
        public void StartDebug()
        {
            try
            {
                // Unlike OnStart, this path also checks site data up front and calls Start on the
                // calling thread, so StartDebug returns only after the first site refresh has
                // finished.
                Utility.VerifyFolders(this);
                Utility.LogStartupSign();
                DBUtility.VerifyServerDBTables();
                Utility.CheckSiteData();
                Utility.Log("Calling StartDebug");
                WSClientService.DoLogin();
                dataService.Start();
            }
            catch (Exception e)
            {
                Utility.Log("StartDebug: Service Start Failed!");
                Utility.LogError(e);
            }
        }
        protected override void OnStart(string[] args)
        {
            try
            {
                Utility.VerifyFolders(this);
                Utility.LogStartupSign();
                DBUtility.VerifyServerDBTables();
                Utility.Log("Calling OnStart");
                Utility.Log("Starting Data Service");
                // Login happens once here before the handler starts; each timer tick in
                // ServiceHandler logs in again before it refreshes.
                WSClientService.DoLogin();
                Task.Delay(2000);
                //make sure that OnStart completes even if dataService.start does not.
                _ = Task.Run(() => {
                    dataService.Start();
                });
            }
            catch (Exception e)
            {
                Utility.Log("OnStart: Service Start Failed!");
                Utility.LogError(e);
            }
        }

        protected override void OnStop()
        {
            Utility.LogShutdownSign();
            Utility.Log("Shutting down service********");
            // OnStop waits for Stop and logoff to finish. Logoff runs after Stop, whether Stop succeeded
            // or threw.
            Task.Run(() => { return dataService.Stop(); }).ContinueWith(task => {
                WSClientService.DoLogoff();
                Utility.LogShutdownSign();
                Task.Delay(1000);
            }).Wait();
        }
        // Override the Dispose method to ensure proper cleanup
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
