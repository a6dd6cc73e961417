using InStockgRPCFileServiceCore.Helpers;
using Microsoft.Extensions.Logging.Abstractions;

namespace InStockgRPCFileServiceCore.Services
{
    /// <summary>
    /// Background work of the file transfer service: once a minute, from the start, it re-queues the transaction
    /// files the console marked for re-sync (DeviceTrans.resyncenable=1), as the checkPendingResync call does.
    /// </summary>
    public static class VELVATIXBackGroundService
    {
        private static Timer _timer;
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

        public static void Start()
        {
            var service = new WinfileServiceImpl(NullLogger<WinfileServiceImpl>.Instance);
            _timer = new Timer(_ =>
            {
                try
                {
                    service.CheckResyncData().Wait();
                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                }
            }, null, TimeSpan.Zero, Interval);
        }
    }
}
