/*
 * Command-line entry point. The first argument is start, stop or restart, matched without regard
 * to case. Every further argument names a service to apply it to, each with a 2000 ms timeout. For
 * example, "restart SvcA SvcB" restarts SvcA and then SvcB.
 */
using System.Linq;
using System.Runtime.Versioning;
using MiriTix.Controls;
using MiriTix.Helpers;

namespace MiriTix
{
    class Program
    {
        [SupportedOSPlatform("windows")]
        static void Main(string[] args)
        {
            Utility.Log("Starting MiriTix...");
            string action = string.Empty;
            string serviceName = string.Empty;

            // check if args is argument for windows service name
            if (args.Length >= 2)
            {
                // With fewer than two arguments, nothing is done beyond the startup log line.
                action = args[0];

                string output = string.Empty;

                for (int i = 1; i < args.Count(); i++)
                {
                    serviceName = args[i];
                    System.Console.WriteLine($"Attempting [{serviceName} to [{action}]");

                    try
                    {
                    if (action.ToLower().Equals("start"))
                    {
                        ServiceUtility.StartService(serviceName, 2000);
                    }
                    else if (action.ToLower().Equals("stop"))
                    {
                        ServiceUtility.StopService(serviceName, 2000);
                    }
                    else if (action.ToLower().Equals("restart"))
                    {
                        ServiceUtility.RestartService(serviceName, 2000);
                    }
                    }
                    catch (System.InvalidOperationException ex)
                    {
                        // Catching here keeps one failing service, such as a name that is not
                        // installed, from ending the loop over the remaining names.
                        Utility.Log($"Could not [{action}] [{serviceName}]: {ex.Message}");
                    }
                }
            }
        }
    }
}
