/*
 * Chooses the run mode: from an interactive session it calls StartDebug directly, otherwise it
 * hands the instance to the Service Control Manager.
 */
using System;
using System.ServiceProcess;

namespace IStockService
{
    static class Program
    {
        static void Main()
        {
            IStockService _service = new IStockService();
            if (Environment.UserInteractive) {
                _service.StartDebug();
            } else {
                ServiceBase.Run(new ServiceBase[]
                {
                    _service
                });
            }
        }
    }
}
