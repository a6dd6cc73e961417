/*
 * Caches sync batch history records read through DBUtility and hands callers filtered copies of
 * them. GetData reloads the cache when asked to, or when it is empty, and then returns either
 * every record or only the records whose SBH_GUID equals the filter. RefreshData replaces the list
 * while holding a one-slot semaphore, so only one reload runs at a time. It also raises change
 * notifications for IsBusy, RecordsList and RecordCount.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DordaZo.Database;
using DordaZo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;

namespace DordaZo.DataServices
{
    public class SyncBatchHistoryDataService : ObservableObject
    {
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public int RecordCount => RecordsList.Count;

        readonly SemaphoreSlim _semaphore = new(1, 1);

        List<SyncBatchHistoryModel> RecordsList = new();

        public SyncBatchHistoryDataService()
        {
        }

        public async Task<List<SyncBatchHistoryModel>> GetData(string dataFilter, bool refresh = false)
        {
            // A null or empty filter becomes the "<All Devices>" sentinel, which returns the whole
            // list; a filter of "abc" keeps only rows whose SBH_GUID is "abc".
            string filter = dataFilter.IsNullOrEmpty() ? "<All Devices>" : dataFilter;
            if (refresh || RecordsList.Count == 0)
                await RefreshData();
            if (filter.Equals("<All Devices>"))
                return RecordsList.ToList();
            else
                return RecordsList.Where(i => i.SBH_GUID.Equals(filter)).ToList();
        }

        public async Task<int> RefreshData()
        {
            await _semaphore.WaitAsync();
            try
            {
                IsBusy = true;
                RecordsList = await DBUtility.GetAllSyncBatchHistRec();
            }
            finally
            {
                IsBusy = false;
                _semaphore.Release();
            }
            // These notifications fire only after the new list is in place and the semaphore is
            // released.
            OnPropertyChanged(nameof(RecordsList));
            OnPropertyChanged(nameof(RecordCount));
            return RecordCount;
        }
    }
}
