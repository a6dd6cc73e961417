/*
 * Watches a site's download folder for reference files and feeds each detected file into a
 * per-site processing queue, with a periodic timer as a fallback trigger. The constructor loads
 * the shared network credentials, starts a two-minute timer and prepares the directory structure.
 * StartAsync builds the FileSystemWatcher, with a credentialed connection when the path is a UNC
 * path, and StopAsync gives the queue a short drain before tearing the watcher down. Created,
 * Changed and timer events share the SuppressChangeEvent flag, so a new file is queued once rather
 * than twice. GrpcChannelService hands out gRPC clients and builds a fresh channel on each
 * property access.
 */
using CommunityToolkit.Mvvm.Collections;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.RefData;
using DordaZo.RefData.Helpers;
using QRCoder;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Controls;
using static System.Net.Mime.MediaTypeNames;

namespace DordaZo.Services
{
 /// <summary>
 /// Backend fileWatcher handler
 /// </summary>
 public partial class FWService
 {
  private static UNCAccessWithCredentials unc = null;

  public System.Timers.Timer tmrExport;
  public bool IsServiceRunning;
  public FileSystemWatcher FSWatcher;
  public static bool FileWatcherIsEnabled = true;
  private bool IsFileCopying;
  private bool SuppressChangeEvent;

  public QueueRefFileProcess FileQueue;
  public static SettingsNetCredentials settingsNetCredentials;

  public SiteModel siteModel;

  /// <summary>
  /// Lower bound in milliseconds (two minutes) that the constructor applies to the export timer
  /// interval.
  /// </summary>
  private int mimumInterval = 120000;

  public RefFileHandler fileHandler;

  public FWService(SiteModel site)
  {
   FileQueue = new QueueRefFileProcess(this);
   siteModel = site;
   // The credentials field is static, so each new instance reloads the value shared by every
   // FWService.
   loadCredentials();
   tmrExport = new System.Timers.Timer();

   // 2 * 60 * 1000 = 120000 ms, which equals mimumInterval, so the clamp leaves the timer at two
   // minutes.
   int interval = 2 * 60 * 1000;
   ExportTimeout = interval < mimumInterval ? mimumInterval : interval;
   tmrExport.Elapsed += tmrExportTimeout_Elapsed;
   // The timer starts before any watcher exists, so the fallback trigger can fire even if
   // StartAsync is never called.
   tmrExport.Start();
   fileHandler = new RefFileHandler(siteModel);
   fileHandler.CheckDirectoryStruct();
  }

  public int ExportTimeout
  {
   get
   {
    return (int)tmrExport.Interval;
   }
   set
   {
    tmrExport.Interval = value;
   }
  }

  public void loadCredentials()
  {
   // Waits synchronously on the database call, so the constructor does not return until the
   // settings are read.
   settingsNetCredentials = DBUtility.GetNetCredSettings().Result;
  }

  /// <summary>
  /// Gives the queue one processing pass, then waits 10 s if items remain or 1 s otherwise, then
  /// detaches every handler and disposes the watcher. It returns true only when the queue is empty
  /// at the end, and it blocks on .Result instead of awaiting.
  /// </summary>
  public async Task<bool> StopAsync()
  {
   return Task.Run(async () =>
   {
    //wait for processing in the queue
    FileQueue.ProcessQueue();
    if (FileQueue.QueueCount() > 0)
    {
     await Task.Delay(10000);
    }
    else
    {
     await Task.Delay(1000);
    }

   })
   .ContinueWith((aa) =>
   {
    if (FSWatcher != null)
    {
     Utility.Log("Reference file monitoring service stopping****");
     MessageHandler.SendMessageToAdmin("Service Stopped for site " + siteModel.ShortName);
     FSWatcher.Created -= FSWatcher_Created;
     FSWatcher.Deleted -= FSWatcher_Deleted;
     FSWatcher.Renamed -= FSWatcher_Renamed;
     FSWatcher.Changed -= FSWatcher_Changed;
     FSWatcher.Error -= OnError;
     FSWatcher.Dispose();
     FSWatcher = null;
     IsServiceRunning = false;
     return FileQueue.QueueCount() == 0;
    }
    // With no watcher there is nothing to detach, but the running flag and the queue result are
    // reported the same way.
    IsServiceRunning = false;
    return FileQueue.QueueCount() == 0;
   }).Result;
  }

  /// <summary>
  /// Returns true when monitoring is already active or has just started, and false when it is
  /// disabled or fails. Any exception, including the credential failure rethrown below, reaches the
  /// outer catch, which releases the UNC connection and stops the watcher.
  /// </summary>
  public async Task<bool> StartAsync(bool restart=false)
  {
   try
   {
    // restart forces a new watcher even when one already exists.
    if (FSWatcher != null && restart)
    {
     FSWatcher.Dispose();
     FSWatcher = null;
    }
    if (FSWatcher != null && IsServiceRunning)
    {
     return true;
    }
    else 
    if (settingsNetCredentials != null && settingsNetCredentials.IsDHServiceDisabled == 1)
    {
     if (FSWatcher != null)
     {
      return true;
     }
     if (FileWatcherIsEnabled)
     {
      Utility.Log("Using Admin Console File Watcher Service****");
      MessageHandler.SendMessageToAdmin("Using Admin Console Service for Monitoring Reference Files for site " + siteModel.ShortName);
      // Credentials are applied only when active download is on and the download path is a UNC
      // path. A failure is rethrown, so the whole start is aborted.
      if (settingsNetCredentials != null && settingsNetCredentials.IsActiveDownload == 1 && fileHandler.IsUNCPath)
      {
       try
       {
        Utility.Log($"Using credentials to access path [{fileHandler.G_downloadPath}]");
        MessageHandler.SendMessageToAdmin($"Using credentials to access path [{fileHandler.G_downloadPath}]");
        string domain = settingsNetCredentials.DomainName;
        string username = settingsNetCredentials.Username;
        string password = settingsNetCredentials.Password;
        var netcreds = new NetworkCredential(username, password, domain);
        // The connection object is scoped to this try block and is disposed when the block exits.
        using var networkDetail = new ConnectToSharedFolder(fileHandler.G_downloadPath, netcreds);

        if(FSWatcher==null)
        {
         FSWatcher = new FileSystemWatcher
         {
          Path = fileHandler.G_downloadPath,
          Filter = "*.*",
          IncludeSubdirectories = true,
          NotifyFilter = NotifyFilters.CreationTime
                   | NotifyFilters.LastWrite
                   | NotifyFilters.FileName
                   | NotifyFilters.DirectoryName
         };
         // Removing each handler before adding it keeps every handler attached only once.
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

        Utility.Log($"Access credentials applied successfully for path {fileHandler.G_downloadPath}!");
        MessageHandler.SendMessageToAdmin($"Access credentials applied successfully for path {fileHandler.G_downloadPath}!");
       }
       catch (Exception ex)
       {
        Utility.LogError(ex);
        Utility.Log($"Access credentials failed for UNC path {fileHandler.G_downloadPath}!");
        MessageHandler.SendMessageToAdmin($"Access credentials failed for UNC path {fileHandler.G_downloadPath}!");
        throw new Exception($"Access credentials failed for UNC path {fileHandler.G_downloadPath}!");
       }
      }
      
      {
       // This block runs for both UNC and local paths. When the credential branch has already
       // created the watcher, it is skipped.
       if (FSWatcher == null)
       {
        FSWatcher = new FileSystemWatcher
        {
         Path = fileHandler.G_downloadPath,
         Filter = "*.*",
         IncludeSubdirectories = true,
         NotifyFilter = NotifyFilters.CreationTime
                 | NotifyFilters.LastWrite
                 | NotifyFilters.FileName
                 | NotifyFilters.DirectoryName
        };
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

      Utility.Log($"Start Monitoring [{fileHandler.G_downloadPath}] using Admin console ******");
      MessageHandler.SendMessageToAdmin($"Start Monitoring [{fileHandler.G_downloadPath}] using Admin console ******");

      //send the dummy message
      DelayStart(5000);

      return true;
     }

     Utility.Log($"FileWatcher for site {siteModel.ShortName} is Disabled****");
     return false;
    }
    else
    {
     Utility.Log("Backend service is DISABLED, Not monitoring DownloadFolder****");
     return false;
    }
   }
   catch (Exception ex)
   {
    Utility.Log("Service start failed!");
    Utility.LogError(ex);
    if (unc != null)
    {
     unc.Dispose();
    }
    if (FSWatcher != null)
    {
     await StopAsync();
    }
    IsServiceRunning = false;
    return false;
   }
  }

  private void OnError(object sender, ErrorEventArgs e)
  {
   Utility.LogError(e.GetException());
  }

  /// <summary>
  /// Wait() makes the caller block for ms milliseconds. The continuation adds the "trigger" entry
  /// for this site whatever state the delay task ends in.
  /// </summary>
  private void DelayStart(int ms)
  {
   //wait for some time to allow file monitoring service to start first
   Task.Run(async () =>
   {
    await Task.Delay(ms);
   }).ContinueWith((aa) =>
   {
    FileQueue.AddtoQueue(new QueueRefFileModel(siteModel.Id, "trigger"));
   }).Wait();
  }

  private void FSWatcher_Created(object sender, FileSystemEventArgs e)
  {
   // Set before queuing, so the Changed event that follows a creation does not queue the same file
   // again.
   SuppressChangeEvent = true;

   try
   {
    Utility.Log($"****** Site {siteModel.ShortName}, New File Added:{e.Name}, ChangeType:{e.ChangeType.ToString()} ******");
    MessageHandler.SendMessageToAdmin($"Site [{siteModel.ShortName}], File detected [{e.Name}] ******");
    FileQueue.AddtoQueue(new QueueRefFileModel(siteModel.Id, e.Name));
   }
   catch (Exception ex)
   {
    Utility.LogError(ex);
   }
  }

  private void FSWatcher_Changed(object sender, FileSystemEventArgs e)
  {
   try
   {
    Utility.Log($"****** Site {siteModel.ShortName}, File Changed or Copied:{e.Name}, ChangeType:{e.ChangeType.ToString()}, SuppressChangeEvent:{SuppressChangeEvent.ToString()} ******");
    // Queues only when no Created event came before it, and clears the flag either way. Example:
    // Created(a.txt) queues a.txt and sets the flag; the next Changed(a.txt) is skipped and clears
    // the flag; a later Changed(a.txt) queues it again.
    if (!SuppressChangeEvent)
    {
     MessageHandler.SendMessageToAdmin($"Site [{siteModel.ShortName}], File detected [{e.Name}] ******");
     FileQueue.AddtoQueue(new QueueRefFileModel(siteModel.Id, e.Name));
    }
    SuppressChangeEvent = false;
   }
   catch (Exception ex)
   {
    Utility.LogError(ex);
    SuppressChangeEvent = false;
   }
  }

  private void FSWatcher_Deleted(object sender, FileSystemEventArgs e)
  {
   Utility.Log($"****** Site {siteModel.ShortName}, File Deleted:{e.Name} ******");
  }

  private void FSWatcher_Renamed(object sender, FileSystemEventArgs e)
  {
   Utility.Log($"****** Site {siteModel.ShortName}, File Renamed:{e.Name} ******");
  }

  /// <summary>
  /// Returns 16 on Saturday or Sunday and 5 on any other day, going by the local clock.
  /// </summary>
  public async static Task<int> GetLeisureHoursAsync()
  {
   var days = await Task.FromResult((int)DateTime.Now.DayOfWeek) == (int)DayOfWeek.Saturday || (int)DayOfWeek.Sunday == (int)DateTime.Now.DayOfWeek ? 16 : 5;
   return days;
  }

  /// <summary>
  /// If no file event has set the flag, queues a "dummy.trigger" entry and stops the timer, so this
  /// fallback fires once. If the flag was set, it only clears the flag and the timer keeps firing.
  /// </summary>
  private void tmrExportTimeout_Elapsed(object sender, ElapsedEventArgs e)
  {
   try
   {
    Utility.Log($"****** Timer Expired Site({siteModel.ShortName})******");

    if (!SuppressChangeEvent)
    {
     FileQueue.AddtoQueue(new QueueRefFileModel(siteModel.Id, "dummy.trigger"));
     tmrExport.Stop();
    }
    SuppressChangeEvent = false;
   }
   catch(Exception ex)
   {
    Utility.LogError(ex);
    SuppressChangeEvent = false;
   }
  }
 }

 /// <summary>
 /// Every property access creates a new client on a new plaintext gRPC channel, so the caller
 /// should keep the client it receives.
 /// </summary>
 public class GrpcChannelService
 {
  public static InStockgRPCFileServiceCore.Protos.WinFileService.WinFileServiceClient fileServiceClientWin
  {
   get
   {
    // The address is built as "IPAddress:FTPort" from the appSettings section.
    var ipaddress = Utility.getSettings("appSettings", "IPAddress").ToString();
    var FTPort = Utility.getSettings("appSettings", "FTPort");
    string FTPaddress = ipaddress + ":" + FTPort;
    // Enables HTTP/2 without TLS for the whole process, which matches the insecure channel
    // credentials below.
    AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2UnencryptedSupport", true);
    return new InStockgRPCFileServiceCore.Protos.WinFileService.WinFileServiceClient(
       new Grpc.Core.Channel(
        FTPaddress,
         Grpc.Core.ChannelCredentials.Insecure
        ));
   }
  }

  public static GRPCSpringbootService.FileService.FileServiceClient fileServiceClient47
  {
   get
   {
    // Settings.xml key FileServer ("host:port"), when set, names the server
    var FTPaddress = Utility.getSettings("appSettings", "FileServer") is { Length: > 0 } fileServer ? fileServer : "fileserver.example:7000";

    AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2UnencryptedSupport", true);
    return new GRPCSpringbootService.FileService.FileServiceClient(
       new Grpc.Core.Channel(
        FTPaddress,
         Grpc.Core.ChannelCredentials.Insecure
        ));
   }
  }

  public static InStockgRPCServiceCore.Protos.WinStockService.WinStockServiceClient winServerServiceClient
  {
   get
   {
    string FTPaddress = Constants.WingRPCServerUrlFull;

    // Each access creates a new channel for the address in Constants (host:port, without the scheme).
    return new InStockgRPCServiceCore.Protos.WinStockService.WinStockServiceClient(
     new Grpc.Core.Channel(new Uri(FTPaddress).Authority, Grpc.Core.ChannelCredentials.Insecure)
     );
   }
  }

  /// <summary>
  /// file transfer handler for winUi Agent
  /// </summary>
  public static InStockgRPCFileServiceCore.Protos.WinFileService.WinFileServiceClient winFileTransferClient
  {
   get
   {
    string FTPaddress = Constants.WingRPCFileTransferUrlFull;

    return new InStockgRPCFileServiceCore.Protos.WinFileService.WinFileServiceClient
     (new Grpc.Core.Channel(new Uri(FTPaddress).Authority, Grpc.Core.ChannelCredentials.Insecure));
   }
  }
 }
}
