/*
 * Keeps an in-memory list of sync history records from DBUtility. GetData filters copies of that
 * list by SH_GUID, and "<All Devices>" or a null or empty filter returns every record. RefreshData
 * reloads the list under a one-slot semaphore, so two reloads never overlap. IsBusy is true while
 * the database read runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DordaZo.Database;
using DordaZo.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;

namespace DordaZo.DataServices;

public class SyncHistoryDataService : ObservableObject
{
    
    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public int RecordCount => RecordsList.Count;

    readonly SemaphoreSlim _semaphore = new(1, 1);

    public List<SyncHistoryModel> RecordsList = new();

    public SyncHistoryDataService()
    {
    }

    public async Task<List<SyncHistoryModel>> GetData(string dataFilter, bool refresh = false)
    {
        string filter = dataFilter.IsNullOrEmpty() ? "<All Devices>" : dataFilter;
        // An empty cache counts as not loaded, so an empty table is queried again on every call.
        if (refresh || RecordsList.Count == 0)
            await RefreshData();
        if (filter.Equals("<All Devices>"))
            return RecordsList.ToList();
        else
            return RecordsList.Where(i => i.SH_GUID.Equals(filter)).ToList();
    }

    public async Task<int> RefreshData()
    {
        await _semaphore.WaitAsync();
        try
        {
            IsBusy = true;
            RecordsList = await DBUtility.GetAllSyncHistRec();
        }
        finally
        {
            IsBusy = false;
            _semaphore.Release();
        }
        OnPropertyChanged(nameof(RecordsList));
        OnPropertyChanged(nameof(RecordCount));
        return RecordCount;
    }
}
