/*
 * Keeps one file-watcher service object for each site listed in the database, reconciling them at
 * start and then every 10 seconds. Start wires the timer and runs a first refresh. Each tick logs
 * in again and refreshes, and Stop halts the timer and drops every FWService. sitesToMonitor
 * mirrors the latest site list and fwService holds the per-site services. refreshLock keeps
 * refreshes from overlapping: Start waits for it, while a tick that finds it taken is skipped.
 */
using FileWatcherService;
using FileWatcherService.Database;
using FileWatcherService.Helpers;
using FileWatcherService.Models;
using FileWatcherService.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace InStockService
{
    public class ServiceHandler
    {
        /// <summary>
        /// Incremented by each constructor run; only the Instance getter creates a handler.
        /// </summary>
        public static int instanceId;
        private static ServiceHandler instance;
        private List<FWService> fwService;

        private Timer timer;
        private readonly object refreshLock = new object();
        public ObservableCollection<SiteModel> sitesToMonitor { get; set; }

        public static ServiceHandler Instance {
            get {
                // The constructor stores itself into instance, which is why the result of the new
                // expression is not kept.
                if (instance == null) {
                    new ServiceHandler();
                }
                return instance;
            }
        }
        private ServiceHandler()
        {
            if (instance == null) {
                instance = this;
            }
            instanceId++;
            timer = new Timer();
            sitesToMonitor = new ObservableCollection<SiteModel>();
            fwService = new List<FWService>();
            Task.Delay(50);
        }

        public void Start()
        {
            // Start the Timer
            timer.Interval = 10000;
            // Removing each handler before adding it keeps repeated Start calls from subscribing
            // OnTimer or SiteCollChanged twice.
            timer.Elapsed -= OnTimer;
            timer.Elapsed += OnTimer;
            sitesToMonitor.CollectionChanged -= SiteCollChanged;
            sitesToMonitor.CollectionChanged += SiteCollChanged;
            try
            {
                timer.Start();
                lock (refreshLock) {
                    RefreshSiteService();
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
        }

        public bool Stop()
        {
            timer.Stop();
            int count = 0;
            for (int i = 0; i < sitesToMonitor.Count; i++) {
                count++;
            }
            // Taking the lock waits for a refresh already in progress, so the list is not cleared
            // under it. sitesToMonitor is kept as it is.
            lock (refreshLock) {
                fwService.Clear();
            }
            Utility.Log(string.Format("Service stopped [{0}]", count));
            return true;
        }

        private void SiteCollChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Utility.Log("Site Collection Changed***!");
        }

        private void OnTimer(object sender, ElapsedEventArgs e)
        {
            // System.Timers raises Elapsed on pool threads, so a tick that arrives during a slow
            // refresh returns at once instead of queuing behind it.
            if (!System.Threading.Monitor.TryEnter(refreshLock)) {
                return;
            }
            try {
                Console.WriteLine(string.Format("Timer ticked at {0}, Services running {1}", DateTime.Now, fwService.Count));
                Utility.Log(string.Format("Timer ticked at {0}, Services running {1}", DateTime.Now, fwService.Count));
                WSClientService.DoLogin();
                RefreshSiteService();
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
            finally
            {
                System.Threading.Monitor.Exit(refreshLock);
            }
        }

        /// <summary>
        /// Callers hold refreshLock. The steps run in order: drop monitored sites missing from the
        /// database result, drop their services, add new sites, copy fields onto the kept sites,
        /// create services for sites without one, then start every service. Example: monitored
        /// {1,2} and database {2,3}: site 1 and its service go, 3 is added, 2 is updated, a service
        /// is made for 3, and services 2 and 3 get Start(false).
        /// </summary>
        private void RefreshSiteService()
        {
            try
            {
                Utility.CheckSiteData();
                // Result blocks until the query finishes. A faulted query throws here and lands in
                // the catch below.
                List<SiteModel> sites = DBUtility.GetAllSitesForWatcher().Result;
                // A null result leaves sites and services untouched. An empty list goes on and
                // removes every site and service.
                if (sites == null) {
                    Utility.Log("No site data found!");
                    MessageHandler.SendMessageToAdmin("Site data Not found!");
                    return;
                }
                // Walking backwards keeps the indexes valid as RemoveAt shifts later items down.
                for (int i = sitesToMonitor.Count - 1; i >= 0; i--) {
                    if (!sites.Any(x => x.Id == sitesToMonitor[i].Id)) {
                        sitesToMonitor.RemoveAt(i);
                    }
                }
                //stop services for sites no longer online.
                foreach (FWService fws in fwService.Where(f => !sitesToMonitor.Any(s => s.Id == f.siteModel.Id)).ToList()) {
                    Utility.Log("Service Stopped for site " + fws.siteModel.ShortName);
                    MessageHandler.SendMessageToAdmin("Data Monitoring Service Stopped for site " + fws.siteModel.ShortName);
                    // Removing inside the loop works because the loop walks a ToList copy, not
                    // fwService itself.
                    fwService.Remove(fws);
                }
                foreach (SiteModel site in sites)
                {
                    if (!sitesToMonitor.Any(x => x.Id == site.Id))
                    {
                        sitesToMonitor.Add(site);
                    }
                }
                foreach (SiteModel site in sites)
                {
                    // First cannot miss here, since the loop before added every id in sites.
                    SiteModel localSite = sitesToMonitor.First(x => x.Id == site.Id);
                    localSite.SiteName = site.SiteName;
                    localSite.ShortName = site.ShortName;
                    localSite.IsEnabled = site.IsEnabled;
                    localSite.DownloadPath = site.DownloadPath;
                    localSite.UploadPath = site.UploadPath;
                    localSite.WatchPath = site.WatchPath;
                    localSite.CreateOn = site.CreateOn;
                    localSite.UpdateOn = site.UpdateOn;
                }
                //start any new service for new sites
                foreach (SiteModel site in sitesToMonitor)
                {
                    if (!fwService.Any(f => f.siteModel.Id == site.Id)) {
                        fwService.Add(new FWService(site));
                        DBUtility.VerifyClientDBTables(site.Id);
                        // Each new site adds a 100 ms pause while the lock is held, so five new
                        // sites add half a second.
                        Task.Delay(100).Wait();
                        Utility.Log("Service Started for site " + site.ShortName);
                        MessageHandler.SendMessageToAdmin("Service Started for site " + site.ShortName);
                    } else {
                        FWService localSvc = fwService.First(f => f.siteModel.Id == site.Id);
                        localSvc.siteModel.SiteName = site.SiteName;
                        localSvc.siteModel.ShortName = site.ShortName;
                        localSvc.siteModel.IsEnabled = site.IsEnabled;
                        localSvc.siteModel.DownloadPath = site.DownloadPath;
                        localSvc.siteModel.UploadPath = site.UploadPath;
                        localSvc.siteModel.WatchPath = site.WatchPath;
                        localSvc.siteModel.CreateOn = site.CreateOn;
                        localSvc.siteModel.UpdateOn = site.UpdateOn;
                    }
                }
                foreach (FWService svc in fwService)
                {
                    // This runs for every service on each refresh, including services already
                    // running, so each site sends a running message to the admin every 10 seconds.
                    svc.Start(false);
                    Utility.Log("Service Running for site " + svc.siteModel.ShortName);
                    MessageHandler.SendMessageToAdmin("Service Running for site " + svc.siteModel.ShortName);
                    Task.Delay(100).Wait();
                }
            }
            catch (Exception ex)
            {
                // A failure ends the refresh midway, and the lists can stay partly updated until
                // the next tick.
                Utility.Log("Failed to refresh Site Data!");
                MessageHandler.SendMessageToAdmin("Failed to refresh Site Data!");
                Utility.LogError(ex);
            }

        }
    }
}
