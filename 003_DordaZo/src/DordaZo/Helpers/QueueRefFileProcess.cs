/*
 * Runs a background loop that takes queued reference-file entries one at a time and hands each to
 * a RefFileHandler to copy, logging and messaging the admin as it goes. The queue is static, so
 * all instances share it, while the IsProcessing and IsOwnLoadingSession flags belong to each
 * instance. ProcessQueue starts once from the constructor and again five seconds after each
 * AddtoQueue call, and IsProcessing makes a call made during a running loop return after its
 * status message. Entries are dequeued only while this instance owns the load session or the
 * database reports no load under way for its site.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using DordaZo.Models;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Services;
using DordaZo.RefData.Helpers;

namespace DordaZo.Helpers
{
    public class QueueRefFileProcess
    {
        /// <summary>
        /// Static, so every QueueRefFileProcess drains the same queue, whatever service it was
        /// built with.
        /// </summary>
        static ConcurrentQueue<QueueRefFileModel> _FileQueue = new ConcurrentQueue<QueueRefFileModel>();

        private CancellationTokenSource _source;
        private CancellationToken _token;

        /// <summary>
        /// Set when a loop starts and cleared on each path that leaves the loop.
        /// </summary>
        private bool IsProcessing;

        /// <summary>
        /// Once true, later passes skip the database load-status check, so this instance keeps
        /// draining the queue until it is empty.
        /// </summary>
        private bool IsOwnLoadingSession;

        FWService fWservice;

        public QueueRefFileProcess(FWService service)
        {
            _source = new CancellationTokenSource();
            fWservice = service;
            _token = _source.Token;
            // Start a task to process the queue continuously.

            Task.Run(() => ProcessQueue(), _token);
        }

        public void AddtoQueue(QueueRefFileModel qf)
        {
            // Duplicates are matched case-insensitively on FileName, so with "A.CSV" waiting,
            // "a.csv" is not added again.
            if (!_FileQueue.Where(f => f.FileName.ToLower() == qf.FileName.ToLower()).Any())
            {
                _FileQueue.Enqueue(qf);
                Utility.Log($"File [{qf.FileName}] added to the Queue, Count:{QueueCount()}");
                MessageHandler.SendMessageToAdmin($"File [{qf.FileName}] added to the Queue. Count:{QueueCount()}");
            }
            // Runs whether or not the file was enqueued; if a loop is already running on this
            // instance, the call returns early.
            Task.Delay(5000).ContinueWith(p =>
            {
                ProcessQueue();
            });
        }
        public int QueueCount() => _FileQueue.Count;

        public async void  ProcessQueue()
        {
            try
            {
                MessageHandler.SendMessageToAdmin($"ProcessQueue: Checking File Queue Count:{QueueCount()}, Site {fWservice.siteModel.ShortName}, IsProcessing:{IsProcessing.ToString()}");
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
            if(IsProcessing)
            {
                return;
            }

            IsProcessing = true;
            #pragma warning disable CS8600
            while (true)
            {
                try
                {
                    #pragma warning disable CS8618
                    QueueRefFileModel qf;

                    if (_token.IsCancellationRequested)
                    {
                        await Utility.Log("ProcessQueue: File Queue Cancelled!");
                        IsProcessing = false;
                        MessageHandler.SendMessageToAdmin("ProcessQueue: File Queue Cancelled!, Site " + fWservice.siteModel.ShortName + "****");
                        break;
                    }

                    // The load-status check runs only while this instance does not yet own the
                    // session; a true result means another load is under way, so the loop exits.
                    if (IsOwnLoadingSession || !DBUtility.CheckRefFilesLoadStatus(fWservice.siteModel.Id, "ALL"))
                    {
                        IsOwnLoadingSession = true;

                        if (_FileQueue.TryDequeue(out qf!))
                        {
                            await Utility.Log($"ProcessQueue: File [{qf.FileName}] found in the Queue");
                            MessageHandler.SendMessageToAdmin($"ProcessQueue: File [{qf.FileName}] found in the Queue, Site {fWservice.siteModel.ShortName}");

                            // The handler is built from the entry's own SiteId, which may differ
                            // from the service's site.
                            RefFileHandler fileHandler = new RefFileHandler(await DBUtility.GetSiteById(qf.SiteId));
                                                     
                            // The one-second delay runs first, then CopyFiles is unwrapped and
                            // awaited, so the next entry is taken only after the copy and the
                            // finished message complete; ContinueWith runs on any outcome, so the
                            // message is sent even if the copy faults.
                            await Task.Delay(1000).ContinueWith(p =>
                            {
                                return fileHandler.CopyFiles(qf.FileName, false);
                            }).Unwrap().ContinueWith(l =>
                            {
                                Utility.Log("ProcessQueue: Processing [" + qf.FileName + "] is finished");
                                MessageHandler.SendMessageToAdmin("ProcessQueue: Processing [" + qf.FileName + "] is finished, Site " + fWservice.siteModel.ShortName);
                            });
                        }
                        else
                        {
                            // An empty queue ends the session, so the next call checks the
                            // database again.
                            IsProcessing = false;
                            IsOwnLoadingSession = false;
                            break;
                        }
                    }
                    else
                    {
                       await Utility.Log($"ProcessQueue: Data already being loaded!***");
                       IsProcessing = false;
                       break;
                    }
                    
                    continue;
                   
                }
                catch (Exception ex)
                {
                    // Inside an owned session the loop goes on to the next entry after logging.
                    await Utility.LogError(ex);

                    MessageHandler.SendMessageToAdmin("ProcessQueue: Error occurred while processing file, Site " + fWservice.siteModel.ShortName + "******");

                    // An error before any load has started leaves the queue for a later call.
                    if (!IsOwnLoadingSession)
                    {
                        IsProcessing = false;
                        break;
                    }
                }
            }
            #pragma warning restore CS8600
        }

    }
}
