using System.Diagnostics;
using System.IO;
using Xunit;
using static IStockService.Tests.TestData;

namespace IStockService.Tests
{
    public class ServiceRunTests
    {
        [Fact]
        public void Started_under_mono_service_it_seeds_the_default_site_loads_a_dropped_file_and_stops_on_SIGTERM()
        {
            var data = NewFolder();
            var start = Path.GetFullPath(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../../../002_IStockService/start.sh"));
            var p = Process.Start(new ProcessStartInfo("sh", $"\"{start}\" \"{data}\" --no-daemon") { UseShellExecute = false, RedirectStandardOutput = true });
            var log = Path.Combine(data, "Log", "inStockFW_" + System.DateTime.Now.ToString("yyyyMM") + ".log");
            string Log() => File.ReadAllText(log);
            var serverDb = Path.Combine(data, "Database", "iStockServerDB.db3");
            try
            {
                Assert.True(Eventually(() => Log().Contains("Start Monitoring [Download]")), "watcher not started");
                foreach (var folder in new[] { "Download", "Process", "Upload", "Database", "App", "DeviceFile", "Patch" })
                    Assert.True(Directory.Exists(Path.Combine(data, folder)), folder);
                Assert.Equal("1|Default Site|DFLT|1|Download", Row(serverDb, "select Id, SiteName, ShortName, IsEnabled, DownloadPath from Site"));

                File.WriteAllText(Path.Combine(data, "Download", "product.txt"),
                    "1\tQ1\tS1\tParacetamol\t500mg\tTab\t100\tPanadol\r\n2\tQ2\tS2\tIbuprofen\t200mg\tTab\t50\tNurofen\r\n");
                Assert.True(Eventually(() => Row(serverDb, "select datastatus, total_records, loaded_records from fileinfo where filename = 'product.txt'") == "0|2|2"), "file not loaded");
                Assert.True(File.Exists(Path.Combine(data, "Process", "DFLT", "product.txt")));
                Assert.Equal("2|Ibuprofen|Nurofen", Row(Path.Combine(data, "Database", "1_inStockClientDB.db3"), "select ProductId, Generic, Brand from Product where ProductId = 2"));

                Process.Start("kill", "-TERM " + p.Id).WaitForExit();
                Assert.True(p.WaitForExit(20000), "service did not end on SIGTERM");
                // OnStop waits for ServiceHandler.Stop, so the process ends only after it.
                Assert.Contains("Shutting down service", Log());
                Assert.Contains("Service stopped [1]", Log());
            }
            finally
            {
                if (!p.HasExited) p.Kill();
            }
        }
    }
}
