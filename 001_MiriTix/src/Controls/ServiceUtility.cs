/*
 * Starts, stops or restarts a Windows service by name through ServiceController, waiting up to a
 * caller-given number of milliseconds for the target state. Each method logs its progress through
 * Utility.Log. Any exception caught in a method's try block goes to Trace and Utility.LogError and
 * is not rethrown. StartService and StopService return the service's status name as text, so
 * callers can see whether the change took effect.
 */
using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;
using MiriTix.Helpers;

namespace MiriTix.Controls
{
    public static class ServiceUtility
    {
        [SupportedOSPlatform("windows")]
        public static string StartService(string serviceName, int timeoutMilliseconds)
        {
            var service = new ServiceController(serviceName);
            // Status is read before the try, so a name with no installed service throws
            // InvalidOperationException to the caller instead of being logged here. The enum name,
            // such as "Stopped", is also the value returned if the start fails.
            string result = service.Status.ToString();

            try
            {
                Utility.Log("Service starting " + serviceName);
                // Only a Stopped service is started; any other state, including StartPending or
                // Paused, is returned unchanged.
                if (result.Equals("Stopped"))
                {
                    Utility.Log("Service " + serviceName + " is Stopped");

                    int startInMilliSeconds = 0;
                    int tickCountStart = Environment.TickCount;

                    // Start the service if the current status is stopped.
                    var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - startInMilliSeconds);

                    service.Start();
                    // If Running is not reached in time, WaitForStatus throws a timeout exception,
                    // which is caught below, and the method returns the earlier "Stopped" text.
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);

                    result = service.Status.ToString();
                    Utility.Log("Service " + serviceName + " is " + result);
                }
                return result;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Utility.LogError(ex);
            }
            return result;



        }


        [SupportedOSPlatform("windows")]
        public static string StopService(string serviceName, int timeoutMilliseconds)
        {
            var service = new ServiceController(serviceName);
            string result = service.Status.ToString();
            Utility.Log("Service Stopping " + serviceName);
            try
            {
                // As in StartService, only a Running service is stopped, and any other state is
                // returned as read.
                if (result.Equals("Running"))
                {
                    Utility.Log("Service " + serviceName + " is Running");
                    int startInMilliSeconds = 0;
                    int tickCountStart = Environment.TickCount;

                    var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - startInMilliSeconds);

                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                    result = service.Status.ToString();
                    Utility.Log("Service " + serviceName + " is Stopped");
                }
                return result;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Utility.LogError(ex);
            }
            return result;
        }
        [SupportedOSPlatform("windows")]
        public static void RestartService(string serviceName, int timeoutMilliseconds)
        {
            var service = new ServiceController(serviceName);
            Utility.Log("Service Restarting");
            try
            {
                int tickCountStart = Environment.TickCount;
                TimeSpan timeout;

                // Here Status is read inside the try, so an unknown service is logged, not thrown.
                // A service that is not Running skips the stop and is only started.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    Utility.Log("Service " + serviceName + " is Running");
                    tickCountStart = Environment.TickCount;

                    timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }

                int tickCountEnd = Environment.TickCount;
                // The start wait gets what is left of the budget after stopping: with 2000 ms and
                // a stop that took 700 ms, Running must be reached within 1300 ms.
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (tickCountEnd - tickCountStart));
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);

                Utility.Log("Service " + serviceName + " Restarted");
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Utility.LogError(ex);
            }


        }
    }
}
