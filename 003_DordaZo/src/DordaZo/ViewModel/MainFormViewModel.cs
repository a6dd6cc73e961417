/*
 * Keeps bindable lists of devices, backend services, reference files, sync history and sync batch
 * history, plus two file-list tables, for a Windows Forms admin screen. Database, service and disk
 * work runs off the UI thread. Results are applied through RunOnUiThreadAsync, which posts to the
 * captured SynchronizationContext. The generic Reconcile merges new rows into the bound lists by
 * key, so existing row objects are updated in place rather than replaced. A form timer alternates
 * its ticks between messaging devices and refreshing both histories, and every tick also refreshes
 * the selected site's reference files.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DordaZo.DataServices;
using DordaZo.Database;
using DordaZo.Extensions;
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.Models.Api;
using DordaZo.Services;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebSocketSharp;

namespace DordaZo.ViewModel;

public partial class MainFormViewModel : ObservableObject, System.IAsyncDisposable
{
    /// <summary>
    /// Shared by GetSyncHistoryData and GetSyncBatchHistoryData, so the two history loads never run
    /// at the same time; each waits for the other to release.
    /// </summary>
    private SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Single-slot gate for RefreshRefFilesAsync and RefreshRefFilesLoadingStatusAsync; whichever
    /// holds it releases it in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _refFilesSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Raised on the UI thread, after the reference-file list has been reconciled or its record
    /// counts updated.
    /// </summary>
    public event EventHandler? ReferenceFilesRefreshed;
    /// <summary>
    /// Set to true while a reference-file refresh or status update holds _refFilesSemaphore, and
    /// reset to false in the same finally block that releases it.
    /// </summary>
    private bool _isReFileLoadBusy;
    private bool _isSyncHistLoadBusy;

    public SyncHistoryDataService SyncHistoryDataService => _syncHistoryDataService;
    private bool _isSyncBatchHistoryBusy;

    public SyncBatchHistoryDataService SyncBatchHistoryDataService => _syncBatchHistoryDataService;

    /// <summary>
    /// Stays 0 until LoadRefFilesAsync sets it; timer refreshes use it to choose the site, and
    /// RefreshRefFilesAsync uses it to drop results for a site no longer selected.
    /// </summary>
    private int _selectedRefSiteId = 0;

    public int SelectedRefSiteId
    {
        get => _selectedRefSiteId;
        private set => SetProperty(ref _selectedRefSiteId, value);
    }

    /// <summary>
    /// Last filters passed to the two history loads; timer ticks reuse them so periodic refreshes
    /// keep the user's device selection.
    /// </summary>
    private string _selectedSBHDevice = "<All Devices>";
    private string _selectedSHDevice = "<All Devices>";

    public BindingList<DeviceModel> DeviceListColl = new BindingList<DeviceModel>();

    public BindingList<BackendServices> BackendServiceColl = new BindingList<BackendServices>();
    private Dictionary<string, string> _backendServiceList = Constants.BackendServiceList;

    public BindingList<RefFileInfoModel> RefFileListColl = new BindingList<RefFileInfoModel>();

    private SyncHistoryDataService _syncHistoryDataService = new SyncHistoryDataService();
    public ThreadSafeSortableBindingList<SyncHistoryModel> SyncHistoryListColl = new ThreadSafeSortableBindingList<SyncHistoryModel>();

    public ThreadSafeSortableBindingList<SyncBatchHistoryModel> SyncBatchHistoryListColl = new ThreadSafeSortableBindingList<SyncBatchHistoryModel>();
    private SyncBatchHistoryDataService _syncBatchHistoryDataService = new SyncBatchHistoryDataService();

    private System.Data.DataTable _clientFiles;
    private System.Data.DataTable _serverLogFiles;
    private string _ipAddress;
    private string _registeredName;
    private string _registrationStatus;

    // Properties for file list
    public System.Data.DataTable ClientFiles
    {
        // The constructor assigns a table before this getter can be reached, which is why the
        // null-forgiving operator is used here.
        get => _clientFiles!;
        private set
        {
            _clientFiles = value;
            OnPropertyChanged(nameof(ClientFiles));
        }
    }

    public System.Data.DataTable ServerLogFiles
    {
        get => _serverLogFiles;
        private set
        {
            _serverLogFiles = value;
            OnPropertyChanged(nameof(ServerLogFiles));
        }
    }

    public string IPAddress
    {
        get => _ipAddress;
        set
        {
            if (_ipAddress != value)
            {
                _ipAddress = value;
                OnPropertyChanged(nameof(IPAddress));
            }
        }
    }

    public string RegisteredName
    {
        get => _registeredName;
        set
        {
            if (_registeredName != value)
            {
                _registeredName = value;
                OnPropertyChanged(nameof(RegisteredName));
            }
        }
    }

    public string RegistrationStatus
    {
        get => _registrationStatus;
        set
        {
            if (_registrationStatus != value)
            {
                _registrationStatus = value;
                OnPropertyChanged(nameof(RegistrationStatus));
            }
        }
    }
    private readonly SynchronizationContext _uiContext;

    public MainFormViewModel(SynchronizationContext uiContext)
    {
        // Every UI-bound update is posted through this context, so it must be the context of the
        // thread that owns the bound controls.
        _uiContext = uiContext ?? throw new ArgumentNullException(nameof(uiContext));
        
        // The first tick comes after shortTimer (5 s). Each tick then sets the interval to
        // longTimer, so later ticks arrive every 15 s.
        timer = new System.Windows.Forms.Timer();
        longTimer = 15000;  // 15 seconds
        shortTimer = 5000;  // 5 seconds

        activeTimer = 5000;

        // Initialize file tables
        ClientFiles = CreateFileListTable();
        ServerLogFiles = CreateFileListTable();

        IPAddress = string.Empty;
        RegisteredName = string.Empty;
        RegistrationStatus = string.Empty;

        // Initialise Backend service list with default information
        // so that information display on initial start
        // -------------------------------------------------------------
        foreach (var entry in Constants.BackendServiceList)
        {
            BackendServiceColl.Add(new BackendServices(entry.Key, entry.Value));
        }

        activeTimer = shortTimer;
        timer.Interval = activeTimer;
        // safety
        timer.Tick -= timer_Tick;
        timer.Tick += timer_Tick;
        // A Windows Forms timer raises Tick through the message loop of the thread that created
        // it, so timer_Tick runs on the UI thread when this is constructed there.
        timer.Start();
    }

    [RelayCommand]
    public void InitServiceList()
    {
        // Copies the entries before clearing, then rebuilds the bound collection with fresh
        // default entries.
        var serviceList = _backendServiceList.ToList();
        BackendServiceColl.Clear();
        foreach (var entry in serviceList)
        {
            BackendServiceColl.Add(new BackendServices(entry.Key, entry.Value));
            OnPropertyChanged(nameof(BackendServices));
        }
    }

    [RelayCommand]
    public void StartService(BackendServices service)
    {
    }

    /// <summary>
    /// Returns the status of the first entry whose WinServiceName matches. A null or empty name, or
    /// no match, yields Stopped.
    /// </summary>
    public ServiceControllerStatus GetServiceStatus(string servicename)
    {
        if (servicename.IsNullOrEmpty())
            return ServiceControllerStatus.Stopped;
        return BackendServiceColl
            .Where(s => s.WinServiceName == servicename)
            .FirstOrDefault()
            ?.WinServiceStatus ?? ServiceControllerStatus.Stopped;
    }

    /// <summary>
    /// Only the named server service is tested live: it counts as stable when a server-time request
    /// returns a non-empty body. Every other service returns stts unchanged. Any exception is
    /// logged and gives false.
    /// </summary>
    public async Task<bool> IsServiceStable(string serviceName, bool stts)
    {
        try
        {
            if (serviceName == "VELVATIXInStockSrvrService")
            {
                string body = await WinApiService.GetServerTime("Admin", "Admin");
                if (!body.IsNullOrEmpty())
                {
                    using var ms = Utility.GenerateStreamFromString(body);
                    Utility.Log(body);
                    await Task.Delay(200);
                    return true;
                }
                return false;
            }
            return stts; // service is stable
        }
        catch (Exception e)
        {
            Utility.Log(e.Message);
            return false;
        }
    }

    public async Task LoadDevicesAsync()
    {
        // ConfigureAwait(false) lets the query finish on a pool thread; only the reconcile step is
        // marshalled to the UI thread.
        List<DeviceModel> record = await DBUtility.LoadAllDeviceRec().ConfigureAwait(false);
        var latest = record.ToList(); // or record if Database returns a new list
        await RunOnUiThreadAsync(() => ReconcileDevices(latest));
    }

    public void SendDeviceStatusMessage()
    {
        // Iterates over a snapshot, because this runs on a pool thread from the timer while the UI
        // thread may reconcile DeviceListColl.
        foreach (var device in DeviceListColl.ToList())
        {
            // A device with no id is addressed as "Unknown".
            var message = new Models.Message("07") { From = "Admin", To = device.DV_DeviceId ?? "Unknown", Content = "Are you there?" };

            MessageHandler.Send(message);
            if (!device.DV_LastInfo.IsNullOrEmpty())
            {
                CheckAndUpdateDeviceAppInfo(device.DV_GUID, device.DV_AppVersion, device.DV_LastInfo);
            }
        }
    }

    /// <summary>
    /// Parses infoStr as a JSON array of key/value entries and finds the "App Version" entry. The
    /// database is written only when that value is non-empty and differs from currentVersion. For
    /// example, current "1.2" and info "1.3" give UpdateDeviceAppVersion(guid, "1.3"). The
    /// in-memory DeviceModel is not touched here; it changes on the next LoadDevicesAsync. Parse
    /// errors are written to the console.
    /// </summary>
    public void CheckAndUpdateDeviceAppInfo(string guid, string currentVersion, string infoStr)
    {
        if (infoStr.IsNullOrEmpty())
            return;

        try
        {
            var deviceInfo = JsonConvert.DeserializeObject<List<DeviceInfoModel>>(infoStr);
            var appVer = deviceInfo.Where(i => i.InfoKey.Equals("App Version")).FirstOrDefault();
            if (appVer != null && !appVer.InfoValue.IsNullOrEmpty())
            {
                if (!appVer.InfoValue.Equals(currentVersion))
                {
                    DBUtility.UpdateDeviceAppVersion(guid, appVer.InfoValue);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error parsing device info: " + ex.Message);
        }
    }

    /// <summary>
    /// Lists every file (".*") in the directory on a pool thread. An empty or missing path yields
    /// an empty table instead of an exception.
    /// </summary>
    public async Task LoadClientFilesAsync(string deviceDirectory)
    {
        var table = await Task.Run(() =>
        {
            if (!string.IsNullOrEmpty(deviceDirectory))
                return Directory.Exists(deviceDirectory) ? GetFileListDT(deviceDirectory, ".*", "") : CreateFileListTable();
            else
                return CreateFileListTable();
        });
        // Assigning on the UI thread raises PropertyChanged there, so controls bound to
        // ClientFiles rebind safely.
        await RunOnUiThreadAsync(() => ClientFiles = table);
    }

    /// <summary>
    /// Same as LoadClientFilesAsync, but only ".log" files are listed; the extension is compared
    /// ignoring case.
    /// </summary>
    public async Task LoadServerLogFilesAsync(string logPath)
    {
        var table = await Task.Run(() =>
        {
            if (!string.IsNullOrEmpty(logPath))
                return Directory.Exists(logPath) ? GetFileListDT(logPath, ".log", "") : CreateFileListTable();
            else
                return CreateFileListTable();
        });
        await RunOnUiThreadAsync(() => ServerLogFiles = table);
    }

    [RelayCommand]
    public async Task LoadRefFilesAsync(int siteid)
    {
        // The site is selected before querying, so the stale-result check in RefreshRefFilesAsync
        // compares against this new site.
        await RunOnUiThreadAsync(() => SelectedRefSiteId = siteid);
        // Passes skipIfBusy false, so a user request waits for any running load instead of being
        // dropped.
        await RefreshRefFilesAsync(siteid, skipIfBusy: false);
    }

    /// <summary>
    /// Used by the timer; with skipIfBusy true, a tick is skipped while another reference-file load
    /// holds the semaphore.
    /// </summary>
    public Task RefreshSelectedRefFilesAsync(bool skipIfBusy = true) =>
        RefreshRefFilesAsync(SelectedRefSiteId, skipIfBusy);

    /// <summary>
    /// Each call acquires the semaphore exactly once. Wait(0) tries without blocking and returns
    /// early when busy; that path never enters the try block, so it never releases. Otherwise
    /// WaitAsync blocks until the semaphore is free. The finally then releases the one acquisition.
    /// </summary>
    private async Task RefreshRefFilesAsync(int siteId, bool skipIfBusy)
    {
        if (skipIfBusy && !_refFilesSemaphore.Wait(0))
            return;

        if (!skipIfBusy)
            await _refFilesSemaphore.WaitAsync();

        _isReFileLoadBusy = true;

        try
        {
            // "ALL" is passed as the query's second argument for every refresh.
            var latest = await DBUtility.GetRefFileDataAsync(siteId, "ALL").ConfigureAwait(false);
            await RunOnUiThreadAsync(() =>
            {
                // Ignore stale results if the selected site changed while query was running.
                if (siteId != SelectedRefSiteId)
                    return;

                ReconcileRefFiles(latest);
                ReferenceFilesRefreshed?.Invoke(this, EventArgs.Empty);
            });
        }
        catch (Exception e)
        {
            Utility.LogError(e);
        }
        finally
        {
            _isReFileLoadBusy = false;
            _refFilesSemaphore.Release();
        }
    }

    /// <summary>
    /// Applies a JSON progress update to the matching row, found by site id and a case-insensitive
    /// file name. When no row matches, it starts a full reload of that site without awaiting it.
    /// That reload waits on the same semaphore, so it runs only after this method's finally block
    /// releases it. It is also dropped if that site is not the selected one.
    /// </summary>
    public async Task RefreshRefFilesLoadingStatusAsync(string status, bool skipIfBusy = true)
    {
        if (skipIfBusy && !_refFilesSemaphore.Wait(0))
            return;

        if (!skipIfBusy)
            await _refFilesSemaphore.WaitAsync();

        _isReFileLoadBusy = true;

        try
        {
            // Parse failures and other exceptions are caught below, and the semaphore is still
            // released.
            var stts = JsonConvert.DeserializeObject<FileLoadingStatus>(status);
            if (stts != null)
            {
                await RunOnUiThreadAsync(() =>
                {
                // Find the file in UI list
                var file = RefFileListColl
                        .Where(r => r.RF_SiteId == stts.SiteId &&
                                r.RF_FileName.ToLower() == stts.FileName.ToLower())
                        .FirstOrDefault();

                    if (file != null)
                    {
                        file.RF_Total_Records = stts.TotalRecords;
                        file.RF_Loaded_Records = stts.LoadedRecords;

                        ReconcileRefFiles(RefFileListColl);
                        // Listeners are notified after the record counts on the existing row
                        // object change.
                        ReferenceFilesRefreshed?.Invoke(this, EventArgs.Empty);

                    }
                    else
                    {
                        _ = RefreshRefFilesAsync(stts.SiteId, skipIfBusy: false); // optional: reload full table if file not found
                    }
                });
            }
        }
        catch (Exception)
        {
            // swallow parse errors
        }
        finally
        {
            _isReFileLoadBusy = false;
            _refFilesSemaphore.Release();
        }
    }

    [RelayCommand]
    public async Task GetSyncHistoryData(string filter)
    {
        await _semaphore.WaitAsync();
        _isSyncHistLoadBusy = true;

        this._selectedSHDevice = filter;
        try
        {
            var list = await this._syncHistoryDataService.GetData(filter).ConfigureAwait(false);

            // Materialises the result before the UI thread reconciles it.
            var latest = list.ToList(); // or record if Database returns a new list
            await RunOnUiThreadAsync(() => ReconcileSyncHistory(latest));
        }
        catch (Exception) { }
        finally
        {
            _isSyncHistLoadBusy = false;
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Raises PropertyChanged through SetProperty only when the value changes.
    /// </summary>
    public bool IsSyncBatchHistBusy
    {
        get { return _isSyncBatchHistoryBusy; }

        set { SetProperty(ref _isSyncBatchHistoryBusy, value); }
    }

    [RelayCommand]
    public async Task GetSyncBatchHistoryData(string filter)
    {
        await _semaphore.WaitAsync();
        IsSyncBatchHistBusy = true;

        this._selectedSBHDevice = filter;
        try
        {
            var list = await this._syncBatchHistoryDataService.GetData(filter).ConfigureAwait(false);

            var latest = list.ToList(); // or record if Database returns a new list
            await RunOnUiThreadAsync(() => ReconcileSyncBatchHistory(latest));
        }
        catch (Exception) { }
        finally
        {
            IsSyncBatchHistBusy = false;
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Runs the loads in sequence, not in parallel: devices, then client files, then server logs;
    /// IPAddress is set first.
    /// </summary>
    public async Task LoadAllAsync(string ipAddress, string logPath, string selectedDeviceDirectory)
    {
        IPAddress = ipAddress;
        await LoadDevicesAsync();
        await LoadClientFilesAsync(selectedDeviceDirectory);
        await LoadServerLogFilesAsync(logPath);
    }

    private int longTimer = 0;
    private int shortTimer = 0;
    private int activeTimer = 0;
    /// <summary>
    /// Static, so every instance of this view model shares the same toggle; it flips between 0 and
    /// 1 on each tick.
    /// </summary>
    private static int TimerProcessAlternate;

    private System.Windows.Forms.Timer timer;
    /// <summary>
    /// Tick pattern: the first tick (after 5 s) calls DoLogin and messages each device. The next
    /// tick, 15 s later, refreshes both histories. They keep alternating, and every tick ends with
    /// a reference-file refresh. Device messages and history refreshes are started without
    /// awaiting.
    /// </summary>
    private async void timer_Tick(object? sender, EventArgs e)
    {

        if (TimerProcessAlternate == 0)
        {
            WSClientService2.DoLogin();  // ensure the login of admin on-going
            TimerProcessAlternate = 1;
            // Offload heavy work to thread pool
            _ = Task.Run(() => SendDeviceStatusMessage()); // fire-and-forget pattern

        }
        else // TimerProcessAlternate == 1
        {
            TimerProcessAlternate = 0;
            // ContinueWith without options runs the reload after RefreshData finishes, even if it
            // fails, using the filter saved at that moment.
            _ = Task.Run(async () => await this._syncHistoryDataService.RefreshData().ConfigureAwait(false))
                  .ContinueWith(_ => GetSyncHistoryData(this._selectedSHDevice)); // fire-and-forget pattern

            _ = Task.Run(async () => await this._syncBatchHistoryDataService.RefreshData().ConfigureAwait(false))
                  .ContinueWith(_ => GetSyncBatchHistoryData(this._selectedSBHDevice)); // fire-and-forget pattern
        }

        // After the first tick the interval stays at longTimer.
        activeTimer = longTimer;
        timer.Interval = activeTimer;

        // RefreshRefFilesAsync catches its own exceptions, which matters because this is an async
        // void handler.
        await RefreshSelectedRefFilesAsync(skipIfBusy: true);
    }

    /// <summary>
    /// Posts the action to the UI context and returns a task that completes after it has run, or
    /// faults with its exception. RunContinuationsAsynchronously keeps the awaiting code from
    /// resuming inline inside the posted callback on the UI thread.
    /// </summary>
    private Task RunOnUiThreadAsync(Action action)
    {
        var completion = new TaskCompletionSource<object?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        _uiContext.Post(_ =>
        {
            try
            {
                action();
                completion.SetResult(null);
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        }, null);

        return completion.Task;
    }



    private void ReconcileDevices(IEnumerable<DeviceModel> latest)
    {
        // Devices whose GUID is null all share the empty-string key.
        Reconcile(
            DeviceListColl,
            latest,
            item => item.DV_GUID ?? string.Empty,
            (target, source) =>
            {
                target.DV_RowId = source.DV_RowId;
                target.DV_DeviceId = source.DV_DeviceId;
                target.DV_AppVersion = source.DV_AppVersion;
                target.DV_IsActive = source.DV_IsActive;
                target.DV_IsAuthorized = source.DV_IsAuthorized;
                target.DV_LastInfo = source.DV_LastInfo;
                target.DV_LastBatteryInfo = source.DV_LastBatteryInfo;
                target.DV_SiteId = source.DV_SiteId;
            });
    }

    private void ReconcileRefFiles(IEnumerable<RefFileInfoModel> latest)
    {
        // Rows are keyed by RF_RowId, so a renamed file keeps its row and has RF_FileName
        // overwritten.
        Reconcile(
            RefFileListColl,
            latest,
            item => item.RF_RowId,
            (target, source) =>
            {
                target.RF_FileName = source.RF_FileName;
                target.RF_UpdateOn = source.RF_UpdateOn;
                target.RF_HashCode = source.RF_HashCode;
                target.RF_FileSize = source.RF_FileSize;
                target.RF_Total_Records = source.RF_Total_Records;
                target.RF_Loaded_Records = source.RF_Loaded_Records;
                target.RF_DataStatus = source.RF_DataStatus;
                target.RF_SiteId = source.RF_SiteId;
            });
    }

    private void ReconcileSyncHistory(IEnumerable<SyncHistoryModel> latest)
    {
        Reconcile(
            SyncHistoryListColl,
            latest,
            item => item.SH_RowId,
            (target, source) =>
            {
                target.SH_DeviceId = source.SH_DeviceId;
                target.SH_GUID = source.SH_GUID;
                target.SH_SyncType = source.SH_SyncType;
                target.SH_SyncDate = source.SH_SyncDate;
                target.SH_FileName = source.SH_FileName;
                target.SH_RowsCount = source.SH_RowsCount;
                target.SH_FileSize = source.SH_FileSize;
                target.SH_SiteId = source.SH_SiteId;
            });
    }

    private void ReconcileSyncBatchHistory(IEnumerable<SyncBatchHistoryModel> latest)
    {
        Reconcile(
            SyncBatchHistoryListColl,
            latest,
            item => item.SBH_BatchId,
            (target, source) =>
            {
                target.SBH_DeviceId = source.SBH_DeviceId;
                target.SBH_GUID = source.SBH_GUID;
                target.SBH_OrigFileName = source.SBH_OrigFileName;
                target.SBH_SyncTime = source.SBH_SyncTime;
                target.SBH_ResyncTime = source.SBH_ResyncTime;
                target.SBH_ResyncCount = source.SBH_ResyncCount;
                target.SBH_ResyncEnable = source.SBH_ResyncEnable;
                target.SBH_FilePath = source.SBH_FilePath;
                target.SBH_TempFileName = source.SBH_TempFileName;
                target.SBH_SiteId = source.SBH_SiteId;
            });
    }


    /// <summary>
    /// Merges latest into the bound target without replacing it. Rows whose key is gone are
    /// removed, matching rows are updated in place, and new rows are appended at the end. For
    /// example, target keys {1,2,3} and latest {2,3,4} give: remove 1, update 2 and 3, append 4.
    /// Existing rows keep their positions and are not reordered to follow latest.
    /// </summary>
    private static void Reconcile<T, TKey>(
        BindingList<T> target,
        IEnumerable<T> latest,
        Func<T, TKey> keySelector,
        Action<T, T> update)
    {
        var latestList = latest.ToList();
        var latestKeys = latestList
            .Select(keySelector)
            .ToHashSet();

        // Remove rows no longer present
        for (int i = target.Count - 1; i >= 0; i--)
        {
            if (!latestKeys.Contains(keySelector(target[i])))
            {
                target.RemoveAt(i);
            }
        }

        // Built after the removals. ToDictionary throws if two remaining target rows share a key.
        // A key repeated in latest but absent from target is added once per occurrence.
        var existing = target.ToDictionary(keySelector);

        // Update existing or add new
        foreach (var item in latestList)
        {
            var key = keySelector(item);

            if (existing.TryGetValue(key, out var existingItem))
            {
                update(existingItem, item);
            }
            else
            {
                target.Add(item);
            }
        }
    }

    /// <summary>
    /// Stops the refresh timer when the form closes, so no tick starts a load for a closed form.
    /// </summary>
    public Task StopAsync()
    {
        timer.Stop();
        timer.Tick -= timer_Tick;
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // The timer is stopped and unhooked before the semaphores are disposed, so no new tick
        // starts a load.
        timer.Stop();
        timer.Tick -= timer_Tick; // Unsubscribe to prevent memory leaks
        timer.Dispose();

        _semaphore?.Dispose();
        _refFilesSemaphore?.Dispose();
        await Task.CompletedTask;
    }



    // Helpers
    // ---------------------------------------------------------------------
    public static DataTable GetFileListDT(string filepath, string fileTypes, string prefix)
    {
        // Filters by extension and name, then builds one row per file, newest first. fileTypes
        // needs its leading dot: ".log" matches "a.LOG" ignoring case, and ".*" matches all files.
        // A non-empty prefix is matched anywhere in the file name, ignoring case.
        System.Data.DataTable dataTable = CreateFileListTable(); ;

        var filteredFiles = Directory.EnumerateFiles(filepath)
            .AsParallel()
            .Select(file => new
            {
                file,
                info = new FileInfo(file)
            })
            .Where(entry =>
            {
                bool typeMatch =
                    entry.info.Extension.ToUpper() == fileTypes.ToUpper() ||
                    fileTypes == ".*";

                bool prefixMatch =
                    string.IsNullOrEmpty(prefix) ||
                    entry.info.Name.ToUpper().Contains(prefix.ToUpper());

                return typeMatch && prefixMatch;
            })
            .Select(entry => entry.file)
            .ToArray();

        // The parallel query does not keep enumeration order; the sort by time below sets the
        // final order.
        Models.FileList fileListInfo;
        List<Models.FileList> lstFiles = new List<Models.FileList>();
        foreach (string doc in filteredFiles)
        {
            var fi = new FileInfo(doc);

            fileListInfo = new Models.FileList();
            fileListInfo.FullName = fi.FullName;
            fileListInfo.Name = fi.Name;
            // The CreateTime column receives the file's last write time, not its creation time.
            fileListInfo.CreationTime = fi.LastWriteTime;
            // Size in kilobytes, rounded up: 1500 bytes gives 2, and 0 bytes gives 0.
            fileListInfo.Length = (long)Math.Ceiling((double)fi.Length / 1024);
            lstFiles.Add(fileListInfo);
        }

        foreach (var item in lstFiles.OrderByDescending(item => item.CreationTime))
        {
            System.Data.DataRow row = dataTable.NewRow();

            row["FullName"] = item.FullName;
            row["Name"] = item.Name;
            row["CreateTime"] = item.CreationTime;
            row["Length"] = item.Length; // already in KB
            dataTable.Rows.Add(row);
        }

        return dataTable;
    }

    /// <summary>
    /// Column names and types here must match the names the row-filling code writes, or DataRow
    /// indexing throws.
    /// </summary>
    private static DataTable CreateFileListTable()
    {
        System.Data.DataTable output = new System.Data.DataTable("FileList");
        output.Columns.Add("FullName", typeof(string));
        output.Columns.Add("Name", typeof(string));
        output.Columns.Add("CreateTime", typeof(DateTime));
        output.Columns.Add("Length", typeof(long));

        return output;
    }
}
