/*
 * Keeps an in-memory list of sites read from the database and one FWService per site, and starts
 * and stops those services. The constructor loads the sites once through RefreshSiteService. That
 * method drops services whose site is gone, adds a service for each new site and copies fresh site
 * fields onto existing ones. StartAsync is meant to follow construction: it starts each service
 * that has no watcher yet in a background task, and StopAsync stops them in list order.
 */
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace DordaZo.Services
{
    public class RefFileWatcherServiceHandler
    {
        /// <summary>
        /// Holds one service per site Id; RefreshSiteService keeps its entries matched to
        /// sitesToMonitor by Id.
        /// </summary>
        public List<FWService> RefFileWatcherServices;
        public List<SiteModel> sitesToMonitor;
        public RefFileWatcherServiceHandler()
        {
            var timer = new System.Timers.Timer();
            sitesToMonitor = new List<SiteModel>();
            RefFileWatcherServices = new List<FWService>();
            // Runs synchronously, so the constructor blocks until the database query returns; a
            // failure inside is logged, not thrown, so construction still succeeds.
            RefreshSiteService();
        }

        private void RefreshSiteService()
        {
            try
            {
                // Blocks on the async query with .Result; any exception it raises is caught by the
                // handler at the end of this method.
                List<SiteModel> sitesNew = DBUtility.GetAllSitesForWatcher().Result;

                // A null result leaves both lists untouched instead of clearing them, so
                // previously loaded sites and services are kept.
                if (sitesNew == null)
                {
                    Utility.Log("No site data found!");
                    MessageHandler.SendMessageToAdmin("No site data found!");
                    return;
                }

                // Remove old sites
                for (int i = sitesToMonitor.Count - 1; i >= 0; i--)
                {
                    // The loop walks backwards so RemoveAt does not shift indexes that are still
                    // to be visited.
                    if (!sitesNew.Any(x => x.Id == sitesToMonitor[i].Id))
                    {
                        // Site is no longer in the list, remove it
                        sitesToMonitor.RemoveAt(i);
                    }
                }

                // Iterate through the RefFileWatcherServices to remove non existing services.
                var refServicesToRemove = RefFileWatcherServices.Where(f => sitesToMonitor.Any(s => s.Id == f.siteModel.Id) == false).ToList();
                // This runs after the site removal above, so a service is selected exactly when
                // its site Id is absent from the new data. The selection was materialised with
                // ToList, so removing from RefFileWatcherServices inside this loop does not break
                // enumeration.
                foreach (var fileWatcherService in refServicesToRemove)
                {
                    Utility.Log($"Service Stopped for site {fileWatcherService.siteModel.ShortName}");
                    MessageHandler.SendMessageToAdmin($"Service Stopped for site {fileWatcherService.siteModel.ShortName}");
                    RefFileWatcherServices.Remove(fileWatcherService);
                }

                // Add or update sites from sitesNew
                foreach (var site in sitesNew)
                {
                    if (!sitesToMonitor.Any(x => x.Id == site.Id))
                    {
                        // Site does not exist in sitesToMonitor, add it
                        sitesToMonitor.Add(site);
                    }
                }

                // Update existing sites in sitesToMonitor
                foreach (var site in sitesNew)
                {
                    // First cannot throw here, because the previous loop added every Id from
                    // sitesNew. With duplicate Ids in sitesNew, the later entry's values win.
                    var existingSite = sitesToMonitor.First(x => x.Id == site.Id);
                    // Update properties of existingSite with new values from site
                    existingSite.SiteName = site.SiteName;
                    existingSite.ShortName = site.ShortName;
                    existingSite.IsEnabled = site.IsEnabled;
                    existingSite.DownloadPath = site.DownloadPath;
                    existingSite.UploadPath = site.UploadPath;
                    existingSite.WatchPath = site.WatchPath;
                    existingSite.CreateOn = site.CreateOn;
                    existingSite.UpdateOn = site.UpdateOn;
                }

                // Iterate through sitesToMonitor to add new services or update existing services
                foreach (var site in sitesToMonitor)
                {
                    // Matching is by Id, so a site whose fields changed keeps its existing service
                    // and only has its siteModel updated; a new service is created only for an Id
                    // not seen before.
                    if (!RefFileWatcherServices.Any(f => f.siteModel.Id == site.Id))
                    {
                        // If a RefFWService with the same Id does not exist, create a new one
                        RefFileWatcherServices.Add(new FWService(site));
                        // Blocks the calling thread for 100 ms per newly created service, so a
                        // refresh that adds ten sites takes at least one extra second.
                        Task.Delay(100).Wait();
                        Utility.Log($"Service Started for site {site.ShortName}");
                        MessageHandler.SendMessageToAdmin($"Service Started for site {site.ShortName}");
                    }
                    else
                    {
                        // If a RefFWService with the same Id does exist, update it
                        var existingService = RefFileWatcherServices.First(f => f.siteModel.Id == site.Id);
                        existingService.siteModel.SiteName = site.SiteName;
                        existingService.siteModel.ShortName = site.ShortName;
                        existingService.siteModel.IsEnabled = site.IsEnabled;
                        existingService.siteModel.DownloadPath = site.DownloadPath;
                        existingService.siteModel.UploadPath = site.UploadPath;
                        existingService.siteModel.WatchPath = site.WatchPath;
                        existingService.siteModel.CreateOn = site.CreateOn;
                        existingService.siteModel.UpdateOn = site.UpdateOn;
                    }
                }

            }
            catch (Exception e)
            {
                // Errors are only logged here, with no admin message, and the lists may be left
                // partly updated.
                Utility.Log("Refresh Site Data Failed!");
                Utility.LogError(e);
            }
        }

        /// <summary>
        /// Returns after a fixed one-second wait, not after the services have started, because the
        /// Task.Run below is not awaited. The result only says whether any services exist, so true
        /// does not mean every start succeeded.
        /// </summary>
        public async Task<bool> StartAsync()
        {
            Task.Run(async () =>
            {
                foreach (var fWService in RefFileWatcherServices)
                {
                    try
                    {
                        // A null FSWatcher marks a service that has not been started yet; services
                        // that already have a watcher only reload credentials.
                        if (fWService.FSWatcher == null)
                        {
                            fWService.loadCredentials();
                            Utility.Log($"Start monitoring for site {fWService.siteModel.ShortName}");
                            MessageHandler.SendMessageToAdmin($"Service Started for site {fWService.siteModel.ShortName}");
                            await fWService.StartAsync(false);
                        }
                        else
                            fWService.loadCredentials();
                    }
                    catch (Exception e)
                    {
                        // A failure is logged per site and the loop moves on, so one bad site does
                        // not block the rest.
                        Utility.Log($"Start monitoring failed for site {fWService.siteModel.ShortName}");
                        Utility.LogError(e);
                    }
                }
            });

            await Task.Delay(1000);
            return RefFileWatcherServices.Count > 0;
        }

        public Task<bool> StopAsync()
        {
            // Stops services one at a time, blocking on each; at the first false the remaining
            // services are not stopped and false is returned. An empty list returns true.
            if (RefFileWatcherServices.Count > 0)
            {
                foreach (var service in RefFileWatcherServices)
                {
                    bool result = service.StopAsync().Result;
                    if (!result)
                    {
                        return Task.FromResult(false);
                    }
                }
            }
            return Task.FromResult(true);
        }
    }
}
