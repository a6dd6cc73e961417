using System;
using System.IO;
using System.Linq;
using FileWatcherService.Database;
using FileWatcherService.Helpers;
using FileWatcherService.Models;
using Xunit;
using static IStockService.Tests.TestData;

namespace IStockService.Tests
{
    /// <summary>The working folder holds the Settings.xml that App.config's MainPath (".") points at.</summary>
    public class DataFolder
    {
        public readonly string Dir = NewFolder();
        public DataFolder()
        {
            WriteSettings(Dir);
            Directory.SetCurrentDirectory(Dir);
            Utility.VerifyFolders(this); // as the service's OnStart does
        }
    }

    public class FileWatcherTests : IClassFixture<DataFolder>
    {
        private readonly string dir;
        private string ServerDb => Path.Combine(dir, "Database", "iStockServerDB.db3");
        private string ClientDb(int site) => Path.Combine(dir, "Database", site + "_inStockClientDB.db3");

        public FileWatcherTests(DataFolder folder) { dir = folder.Dir; }

        private FileHandler Site(int id)
        {
            var fh = new FileHandler(new SiteModel { Id = id, ShortName = "S" + id, DownloadPath = Path.Combine(dir, "dl" + id) });
            fh.CheckDirectoryStruct();
            return fh;
        }

        private static void Deliver(FileHandler fh, string name, string content = null)
        {
            if (content != null) File.WriteAllText(Path.Combine(fh.G_downloadPath, name), content);
            fh.CopyFiles(name).Wait();
            Assert.True(Eventually(() => !fh.IsFileCopying), "copy did not finish");
        }

        private string FileRow(int site, string name) =>
            Row(ServerDb, $"select datastatus, total_records, loaded_records, skipped_records from fileinfo where SiteId = {site} and filename = '{name}'");

        [Fact]
        public void A_short_row_is_passed_over_and_counted_as_skipped_and_a_row_with_a_bad_id_voids_its_whole_file()
        {
            var fh = Site(11);
            Deliver(fh, "product.txt", "1\tQ1\tS1\tG1\t1mg\tTab\t10\tB1\r\n2\tshort\r\n3\tQ3\tS3\tG3\t3mg\tCap\t30\tB3\r\n4\tQ4\tS4\tG4\t4mg\tCap\t40\tB4\r\n");
            Assert.Equal("0|4|3|1", FileRow(11, "product.txt"));
            Assert.Equal("1,3,4", Row(ClientDb(11), "select group_concat(ProductId) from Product"));
            Assert.True(File.Exists(Path.Combine(fh.G_processPath, "product.txt")));
            // A short row at the end is skipped too.
            Deliver(fh, "cst_cntr.txt", "C1\tWard\r\nshort\r\n");
            Assert.Equal("0|2|1|1", FileRow(11, "cst_cntr.txt"));
            // A quote in a field is stored as it is: the values are bound as parameters.
            Deliver(fh, "cst_cntr.txt", "C2\tSt Mary's\r\n");
            Assert.Equal("St Mary's", Row(ClientDb(11), "select Description from CostCentre"));

            // int.Parse throws inside the transaction: nothing of the file is kept and the table keeps its old rows,
            // yet the load reports success.
            Deliver(fh, "str_loc.txt", "10\tWard A\tWA\r\n");
            Deliver(fh, "str_loc.txt", "20\tWard B\tWB\r\nX\tBad id\tBI\r\n");
            Assert.Equal("10", Row(ClientDb(11), "select group_concat(LocationId) from StoreLocation"));
            Assert.StartsWith("0|", FileRow(11, "str_loc.txt"));
        }

        [Fact]
        public void An_unchanged_file_is_not_loaded_again_a_changed_one_is_and_other_names_are_not_copied()
        {
            var fh = Site(12);
            Deliver(fh, "str_loc.txt", "10\tWard A\tWA\r\n");
            Assert.Equal("10|Ward A|WA", Row(ClientDb(12), "select LocationId, Description, Name from StoreLocation"));

            DBUtility.ExecuteQry("CLIENT", "delete from StoreLocation", 12).Wait();
            Deliver(fh, "str_loc.txt");
            Assert.Equal("0", Row(ClientDb(12), "select count(*) from StoreLocation"));

            File.WriteAllText(Path.Combine(fh.G_downloadPath, "str_loc.txt"), "20\tWard B\tWB\r\n21\tWard C\tWC\r\n");
            File.WriteAllText(Path.Combine(fh.G_downloadPath, "notes.txt"), "1\t2\t3\r\n");
            Deliver(fh, "dummy.trigger");
            Assert.Equal("20,21", Row(ClientDb(12), "select group_concat(LocationId) from StoreLocation"));
            Assert.Equal("0|2|2|0", FileRow(12, "str_loc.txt"));
            Assert.False(File.Exists(Path.Combine(fh.G_processPath, "notes.txt")));
            Assert.Null(FileRow(12, "notes.txt"));
        }

        [Fact]
        public void The_default_site_is_seeded_once_and_the_watcher_takes_one_enabled_site_per_download_folder()
        {
            DBUtility.ExecuteQry("SERVER", "insert into fileinfo (filename, SiteId) values ('marker', 99)").Wait();
            Utility.CheckSiteData();
            Utility.CheckSiteData();
            // Seeding also clears fileinfo, in the background.
            Assert.True(Eventually(() => Row(ServerDb, "select count(*) from fileinfo where filename = 'marker'") == "0"));
            var sites = DBUtility.GetAllSites().Result;
            Assert.Equal("1 DFLT " + Path.Combine(dir, "Download"), string.Join(";", sites.Select(s => $"{s.Id} {s.ShortName} {s.DownloadPath}")));

            DBUtility.SaveSiteSetting(new SiteModel { SiteName = "Same folder", ShortName = "SAME", IsEnabled = 1, DownloadPath = sites[0].DownloadPath });
            DBUtility.SaveSiteSetting(new SiteModel { SiteName = "Off", ShortName = "OFF", IsEnabled = 0, DownloadPath = Path.Combine(dir, "off") });
            DBUtility.SaveSiteSetting(new SiteModel { SiteName = "Other", ShortName = "OTHR", IsEnabled = 1, DownloadPath = Path.Combine(dir, "other") });
            Assert.Equal("DFLT,OTHR", string.Join(",", DBUtility.GetAllSitesForWatcher().Result.Select(s => s.ShortName)));
        }

        [Fact]
        public void Share_credentials_stored_encrypted_are_read_back_with_the_settings_key()
        {
            var cred = new SettingsNetCredentials { IsActiveDownload = 1, DomainName = "corp", Username = "svc", Password = "p@ss" };
            var encrypted = Utility.EncryptStringAES(Utility.ObjToXML(cred).Result.InnerXml);
            DBUtility.GetNetCredSettings().Wait(); // creates the server database
            DBUtility.ExecuteQry("SERVER", $"insert or replace into App_Control (Id, NetAccess_Settings) values (1, '{encrypted}')").Wait();

            var read = DBUtility.GetNetCredSettings().Result;
            Assert.Equal("1 corp svc p@ss", $"{read.IsActiveDownload} {read.DomainName} {read.Username} {read.Password}");
        }
    }
}
