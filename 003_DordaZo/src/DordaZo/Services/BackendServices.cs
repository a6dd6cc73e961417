/*
 * Wraps one Windows service, looked up by name, in an observable object so a view can bind to its
 * name, display name and live state. The status is queried fresh on every read. Any failure to
 * query it is logged and shown as Stopped.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DordaZo.Helpers;

using System.ServiceProcess;

namespace DordaZo.Services
{
    public partial class BackendServices : ObservableObject
    {
        private ServiceController WinServiceControler;
        private string winServiceName;

        [ObservableProperty]
        private string winServiceDisplayName;

        public BackendServices(string _serviceName, string _displayName)
        {
            WinServiceName = _serviceName;
            WinServiceDisplayName = _displayName;
            WinServiceControler = new ServiceController(WinServiceName);
        }

        public string WinServiceName
        {
            get => winServiceName;
            set => SetProperty(ref winServiceName, value);
        }

        public ServiceControllerStatus WinServiceStatus
        {
            get
            {
                try
                {
                    // ServiceController caches Status from its last query, so without Refresh
                    // every read would return the same stale value.
                    WinServiceControler.Refresh();
                    return WinServiceControler.Status;
                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                }

                return ServiceControllerStatus.Stopped;
            }
        }
    }
}
