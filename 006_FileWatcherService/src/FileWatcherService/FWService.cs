/*
 * Watches one site's download folder and turns file events into entries on a FileProcessQueue,
 * with a timer as the fallback. The constructor builds the queue, loads network settings from the
 * database into a static field, sets the timer to 120000 ms and checks the folder layout through
 * FileHandler. Start runs the watcher only when settings were loaded, IsDHServiceDisabled is 0 and
 * FileWatcherIsEnabled is true. In that case it opens a shared-folder connection first for UNC
 * paths with IsActiveDownload 1, and it queues a "trigger" entry after a delay. Otherwise it falls
 * back to the timer, which queues "dummy.trigger". SuppressChangeEvent is shared by the Created,
 * Changed and timer handlers.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using FileWatcherService.Database;
using FileWatcherService.Helpers;
using FileWatcherService.Models;
using FileWatcherService.Services;

namespace FileWatcherService
{
    public class FWService
    {
        /************************************* Class Variable*************************************************/
        private static UNCAccessWithCredentials unc = null;
        private static bool IsFileCopying = false;
        /// <summary>
        /// Written from watcher event threads and the timer thread. Created sets it so the Changed
        /// event that follows the same new file is not queued a second time, and Changed and the
        /// timer handler clear it again.
        /// </summary>
        private volatile bool SuppressChangeEvent = false;
        public FileSystemWatcher FSWatcher;
        public bool IsServiceRunning;
        public FileProcessQueue FileQueue;
        /// <summary>
        /// Static, so every FWService instance shares one copy and each constructor reloads it for
        /// all of them.
        /// </summary>
        public static SettingsNetCredentials settingsNetCredentials;
        public Timer tmrExport;
        /// <summary>
        /// Lower bound for ExportTimeout, in milliseconds: 120000 ms is two minutes.
        /// </summary>
        private int mimumInterval = 120000;
        public SiteModel siteModel;
        public FileHandler fileHandler;
	    /// <summary>
	    /// Shared switch for all instances. When true, Start uses a FileSystemWatcher and
	    /// tryStartTimer does nothing. When false, the timer drives processing.
	    /// </summary>
	    public static bool FileWatcherIsEnabled = true;

        /// <summary>
        /// The queue is created before anything else so it exists before any event or timer tick
        /// can fire. siteModel is assigned before FileHandler is built from it.
        /// </summary>
        public FWService(SiteModel site)
        {
            FileQueue = new FileProcessQueue(this);
            siteModel = site;
            loadCredentials();
            tmrExport = new Timer();
            int interval = 120000;
            // Clamps the interval to the minimum: 60000 would become 120000, and 120000 stays
            // 120000. Setting Interval does not start the timer, and only tryStartTimer starts it.
            ExportTimeout = interval < mimumInterval ? mimumInterval : interval;
            tmrExport.Elapsed += tmrExportTimeout_Elapsed;
            fileHandler = new FileHandler(siteModel);
            fileHandler.CheckDirectoryStruct();
        }

        /// <summary>
        /// Blocks on the asynchronous database call through .Result. Because the target field is
        /// static, a reload here changes the settings every instance sees.
        /// </summary>
        public void loadCredentials()
        {
            {
                settingsNetCredentials = DBUtility.GetNetCredSettings()
                            .Result;
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread when the timer fires. If no Created event set the suppress
        /// flag since the last tick, it queues "dummy.trigger" and stops the timer until
        /// tryStartTimer runs again. If the flag was set, the timer keeps running and the cleared
        /// flag lets the next tick queue.
        /// </summary>
        private void tmrExportTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                Utility.Log("Timer Expired, Site(" + siteModel.ShortName + ")******");
                // The returned Task is not awaited, so the connection attempt continues in the
                // background while this handler goes on.
                WSClientService.DoLogin();
                if (!SuppressChangeEvent)
                {
                    FileQueue.AddtoQueue(new QueueFileModel(siteModel.Id, "dummy.trigger"));
					tmrExport.Stop();
                }
                SuppressChangeEvent = false;
            }
            catch (Exception exception)
            {
                Utility.LogError(exception);
                SuppressChangeEvent = false;
            }
        }
        /// <summary>
        /// Starts the timer only when the watcher is switched off. With FileWatcherIsEnabled true,
        /// calls from Start's fallback and error paths start nothing.
        /// </summary>
        public void tryStartTimer()
        {
            if(!FileWatcherIsEnabled)
            {
                tmrExport.Start();
                Utility.Log("Timer started!");
            }
        }

        /// <summary>
        /// Maps straight onto the timer's Interval in milliseconds; the getter truncates the double
        /// to int.
        /// </summary>
        public int ExportTimeout
        {
            get => (int)tmrExport.Interval;
            set => tmrExport.Interval = value;
        }

        /// <summary>
        /// Returns true when watcher or timer mode is started or already running. Returns false
        /// when the service is disabled or an exception occurs. With restart, the existing watcher
        /// is disposed so a fresh one is built below.
        /// </summary>
        public bool Start(bool restart=false)
        {
            try {  
                if (FSWatcher != null & restart)
                {
                    FSWatcher.Dispose();
                    FSWatcher = null;
                }

                // Early return keeps a running watcher from being set up and announced again.
                if (FSWatcher != null && IsServiceRunning)
                {
                    return true;
                }

                Utility.Log("****Service Starting for Site "+ siteModel.ShortName + "****");
                MessageHandler.SendMessageToAdmin("Service Starting for Monitoring Site [" + siteModel.ShortName + "], path [" + fileHandler.G_downloadPath + "]****");
                // If the database returned no settings (null), control skips to the disabled path
                // below.
                if (settingsNetCredentials != null && settingsNetCredentials.IsDHServiceDisabled == 0)
                {
					if (FileWatcherIsEnabled)
					{
						IsServiceRunning = true;
						Utility.Log("Using File Watcher Service for Site " + siteModel.ShortName + "****");

						// The credentialed connection is used only for UNC paths when
						// IsActiveDownload is 1; local paths go to the else branch.
						if (settingsNetCredentials != null && settingsNetCredentials.IsActiveDownload == 1 && fileHandler.IsUNCPath)
						{
							Utility.Log("Using credentials to access path [" + fileHandler.G_downloadPath + "]");
							MessageHandler.SendMessageToAdmin("Using credentials to access path [" + fileHandler.G_downloadPath + "]");
							var domain = settingsNetCredentials.DomainName;
							var username = settingsNetCredentials.Username;
							var password = settingsNetCredentials.Password;
							var credentials = new NetworkCredential(username, password, domain);

							// The watcher is created while the share connection is open, and the
							// connection object is disposed when this block ends.
							using (new ConnectToSharedFolder(fileHandler.G_downloadPath, credentials))
							{
								if (FSWatcher == null)
								{
									FSWatcher = new FileSystemWatcher();
									FSWatcher.Path = fileHandler.G_downloadPath;
									FSWatcher.Filter = "*.*";
									FSWatcher.IncludeSubdirectories = true;
									FSWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
																					| NotifyFilters.LastWrite
																					| NotifyFilters.CreationTime;
									// Removing each handler before adding it keeps every handler
									// attached exactly once.
									FSWatcher.Created -= FSWatcher_Created;
									FSWatcher.Created += FSWatcher_Created;
									FSWatcher.Deleted -= FSWatcher_Deleted;
									FSWatcher.Deleted += FSWatcher_Deleted;
									FSWatcher.Renamed -= FSWatcher_Renamed;
									FSWatcher.Renamed += FSWatcher_Renamed;
									FSWatcher.Changed -= FSWatcher_Changed;
									FSWatcher.Changed += FSWatcher_Changed;
									FSWatcher.Error -= OnError;
									FSWatcher.Error += OnError;
									// Raising is enabled last so no event arrives before all
									// handlers are attached.
									FSWatcher.EnableRaisingEvents = true;
								}

								Utility.Log("Access credentials succeeded!");
								MessageHandler.SendMessageToAdmin("Access granted using credentials for Site " + siteModel.ShortName);
							}
						}
						else
						{
							// Same watcher setup as above, without opening a share connection.
							if (FSWatcher == null)
							{
								FSWatcher = new FileSystemWatcher();
								FSWatcher.Path = fileHandler.G_downloadPath;
								FSWatcher.Filter = "*.*";
								FSWatcher.IncludeSubdirectories = true;
								FSWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
																				| NotifyFilters.LastWrite
																				| NotifyFilters.CreationTime;
								FSWatcher.Created -= FSWatcher_Created;
								FSWatcher.Created += FSWatcher_Created;
								FSWatcher.Deleted -= FSWatcher_Deleted;
								FSWatcher.Deleted += FSWatcher_Deleted;
								FSWatcher.Renamed -= FSWatcher_Renamed;
								FSWatcher.Renamed += FSWatcher_Renamed;
								FSWatcher.Changed -= FSWatcher_Changed;
								FSWatcher.Changed += FSWatcher_Changed;
								FSWatcher.Error -= OnError;
								FSWatcher.Error += OnError;
								FSWatcher.EnableRaisingEvents = true;
							}
						}

						Log("Start Monitoring [" + fileHandler.G_downloadPath + "] ******");
						MessageHandler.SendMessageToAdmin("Start Monitoring [" + fileHandler.G_downloadPath + "] ******");
						// DelayStart blocks for about 10 s, so Start returns true only after the
						// "trigger" entry has been queued.
						DelayStart();
						return true;
					}
					else
					{
						Utility.Log("****Using Timer Service****");
                        MessageHandler.SendMessageToAdmin("Start Monitoring [" + fileHandler.G_downloadPath + "], using timer ******");
                        tryStartTimer();
						return true;
					}
                }

                // Reached when the settings are null or IsDHServiceDisabled is non-zero.
                Utility.Log("Service is DISABLED, Not monitoring DownloadFolder****");
                MessageHandler.SendMessageToAdmin("Service is DISABLED, Admin Console is Monitoring folder [" + fileHandler.G_downloadPath + "]****");
                tryStartTimer();
                return false;
            }
            catch (Exception ex)
            {
                Utility.Log("Service start failed for Site " + siteModel.ShortName + "******");
                MessageHandler.SendMessageToAdmin("DataService start failed for Site "+ siteModel.ShortName + "******");
                Utility.LogError(ex);
                // The share connection is disposed only if it was set, and the running flag is
                // cleared so a later Start builds everything again.
                if(unc!=null)
                    unc.Dispose();
                IsServiceRunning = false;
                tryStartTimer();
                return false;

            }
            
        }

        /// <summary>
        /// Only logs the watcher's exception; the watcher is not recreated here.
        /// </summary>
        private void OnError(object sender, ErrorEventArgs e)
        {
            Utility.LogError(e.GetException());
        }

        /// <summary>
        /// Waits ms milliseconds on a pool task, then the continuation queues "trigger". The final
        /// Wait blocks the caller for the full delay, which is 10000 ms by default.
        /// </summary>
        private void DelayStart(int ms=10000)
        {
            Task.Run(async () =>
            {
                await Task.Delay(ms);
            }).ContinueWith((aa) =>
            {
                FileQueue.AddtoQueue(new QueueFileModel(siteModel.Id,"trigger"));
            }).Wait();
        }
        /// <summary>
        /// Sets the suppress flag before queuing, so a Changed event raised while the new file is
        /// written is skipped once. e.Name is relative to the watched path and can include a
        /// subfolder because subdirectories are watched.
        /// </summary>
        private void FSWatcher_Created(object sender, FileSystemEventArgs e)
        {
            {
                SuppressChangeEvent = true;
                try
                {
                    Utility.Log("******Site " + siteModel.ShortName + ",  New File Added:" + e.Name + ", ChangeType:" + e.ChangeType.ToString() + " ******");
                    MessageHandler.SendMessageToAdmin("Site [" + siteModel.ShortName + "], File detected [" + e.Name + "] ******");
                    FileQueue.AddtoQueue(new QueueFileModel(siteModel.Id, e.Name));
                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                }
            }
        }

        /// <summary>
        /// Queues the file unless the flag is set, then always clears the flag. For example,
        /// creating a.txt queues it and sets the flag; the following Changed for a.txt is skipped
        /// and clears the flag; a later edit queues a.txt again.
        /// </summary>
        private void FSWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            {
                try
                {
                    Utility.Log("****** File Changed or Copied:" + e.Name + ", ChangeType:" + e.ChangeType.ToString() + ", SuppressChangeEvent:" + SuppressChangeEvent.ToString() + " ******");
                    if (!SuppressChangeEvent)
                    {
                        MessageHandler.SendMessageToAdmin("Site [" + siteModel.ShortName + "], File detected [" + e.Name + "] ******");
                        FileQueue.AddtoQueue(new QueueFileModel(siteModel.Id, e.Name));
                    }
                    SuppressChangeEvent = false;
                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                    SuppressChangeEvent = false;
                }
            }
        }

        /// <summary>
        /// Deletions are only logged; nothing is queued.
        /// </summary>
        private void FSWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            Utility.Log("******Site "+ siteModel.ShortName+", File Deleted:" + e.Name + " ******");
        }

        /// <summary>
        /// Renames are only logged, and e.Name here is the new name.
        /// </summary>
        private void FSWatcher_Renamed(object sender, FileSystemEventArgs e)
        {
            Utility.Log("******Site "+ siteModel.ShortName+", File Renamed:" + e.Name + " ******");
        }
        /// <summary>
        /// Uses the local clock: Saturday and Sunday give 16, and every other day gives 5.
        /// Task.FromResult makes the await complete at once.
        /// </summary>
        public static async Task<int> GetLeisureHoursAsync()
        {
            var day = await Task.FromResult(DateTime.Now.DayOfWeek);

            return day == DayOfWeek.Saturday || day == DayOfWeek.Sunday ? 16 : 5;
        }
        /// <summary>
        /// async void, so callers cannot await it, and an exception from Utility.Log does not reach
        /// them.
        /// </summary>
        public static async void Log(string msg)
        {
            await Utility.Log(msg);
        }
    }
}
