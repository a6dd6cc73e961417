/*
 * Keeps the main form's grids and view model in step with their data. RefreshAllDataAsync awaits
 * the file-info grid refresh, then refreshes the other grids one after another, then calls the
 * web-service client's login. DisposeViewModel awaits the view model's async disposal before
 * disposing each binding source. Refresh updates the service grid's binding list from the view
 * model's service collection, matching entries by WinServiceName.
 */
using CommunityToolkit.Mvvm.Input;
using FontAwesome.Sharp;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.Services;
using DordaZo.ViewModel;
using Microsoft.VisualBasic;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static System.Resources.ResXFileRef;


namespace DordaZo
{
    public partial class MainForm : Form
    {
        #region Data Load and Save   
        private async Task RefreshAllDataAsync()
        {
            await this.gridFileInfo_Refresh();
            gridDevices_DataRefresh(true);
            gridClientDataFiles_Refresh();
            gridSyncHist_Refresh();

            gridSyncBatchHist_Refresh();
            Task.Delay(1000);

            WSClientService2.DoLogin();
        }

        private async void DisposeViewModel()
        {
            await viewModel.DisposeAsync();

            devicesBinding.Dispose();
            servicesBinding.Dispose();
            bindingSyncHistSource.Dispose();
            bindingSyncBatchHistSource.Dispose();
            clientFilesBinding.Dispose();
            serverLogsBinding.Dispose();
        }

        /// <summary>
        /// The Task&lt;Task&gt; parameter and Task&lt;int&gt; result fit a ContinueWith
        /// continuation, and RefreshBatchHistoryGrid accepts the Task&lt;Task&lt;int&gt;&gt; such a
        /// chain produces.
        /// </summary>
        private Task<int> RefreshBatchHistoryData(Task<Task> aa)
        {
            return viewModel.SyncBatchHistoryDataService.RefreshData();
        }
        private void RefreshBatchHistoryGrid(Task<Task<int>> aa)
        {
            this.InvokeRefreshBatchHistGrid();
        }
        #endregion

        #region ServiceDataGrid
        public async Task Refresh()
        {

            // Takes a snapshot so the loops below iterate over a fixed copy.
            var existingServices = this.viewModel.BackendServiceColl.ToList();

            // Remove services not in the new list
            if (existingServices.Count != this.gridServices.Rows.Count)
            {
                this.bindingServiceList.Clear();
            }
            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (int i = bindingServiceList.Count - 1; i >= 0; i--)
            {
                if (!existingServices.Any(x => x.WinServiceName == bindingServiceList[i].WinServiceName))
                    bindingServiceList.RemoveAt(i);
            }


            // Add or update services from the new list
            foreach (var service in existingServices)
            {
                if (!this.bindingServiceList.Any(x => x.WinServiceName == service.WinServiceName))
                {
                    this.bindingServiceList.Add(service);
                }
            }
            foreach (var service in existingServices)
            {

                // First always finds a match, because the loop above added every service missing
                // from the list.
                var gridservice = this.bindingServiceList.First(x => x.WinServiceName == service.WinServiceName);
                gridservice.WinServiceDisplayName = service.WinServiceDisplayName;
            }
        }
        #endregion
    }
}
