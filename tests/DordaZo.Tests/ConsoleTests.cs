using System;
using System.IO;
using System.Linq;
using DordaZo;
using DordaZo.Database;
using DordaZo.Helpers;
using DordaZo.Models.Api;
using Xunit;

namespace DordaZo.Tests
{
    public class ConsoleTests
    {
        public ConsoleTests()
        {
            Assert.NotNull(Data.Dir);
            if (!File.Exists(Data.ServerDb)) Data.Start();
        }

        [Fact]
        public void Start_creates_both_databases_with_their_tables_in_wal_mode_and_the_free_trial_is_the_licence_status()
        {
            Assert.Equal("wal", Data.Row(Data.ServerDb, "PRAGMA journal_mode"));
            Assert.Equal("wal", Data.Row(Data.ClientDb, "PRAGMA journal_mode"));
            foreach (var t in new[] { "App_control", "devices", "fileinfo", "synchistory", "app_settings", "Site", "ScheduleTask" })
                Assert.Equal(t, Data.Row(Data.ServerDb, $"select name from sqlite_master where type='table' and name='{t}'"));
            foreach (var t in new[] { "Product", "StoreLocation", "CostCentre", "Orders", "Stocktake" })
                Assert.Equal(t, Data.Row(Data.ClientDb, $"select name from sqlite_master where type='table' and name='{t}'"));
            foreach (var folder in new[] { "Database" })
                Assert.True(Directory.Exists(Path.Combine(Data.Dir, folder)), folder);

            // No licence was stored, so the console stored its three-day trial.
            Assert.Equal(EnumRegisterStatus.Trial, Program.AuthenticationStatusEventHandler.Status);
            Assert.True(Program.AuthenticationStatusEventHandler.IsAuthorized);
            Assert.Equal("Trial", Program.ApplicationLicence.licencetype);
            Assert.Equal(DateTime.Now.AddDays(3).ToString("yyyyMMdd"), Program.ApplicationLicence.expirydate);
            // Stored encrypted with the settings' AES pair, never as plain XML.
            var stored = Data.Row(Data.ServerDb, "select Control_Settings from App_control where Id=1");
            Assert.DoesNotContain("Trial", stored);
            Assert.Contains("<licencetype>Trial</licencetype>", Utility.DecryptStringAES(stored));
        }

        [Fact]
        public void A_table_whose_column_count_differs_is_rebuilt_keeping_its_rows_and_a_current_one_is_left_alone()
        {
            Data.Exec(Data.ClientDb, "drop table if exists CostCentre");
            Data.Exec(Data.ClientDb, "create table CostCentre (CostCentreId varchar primary key not null)");
            Data.Exec(Data.ClientDb, "insert into CostCentre values ('CC1')");
            Data.Exec(Data.ClientDb, "insert into Product (ProductId, QuickCode) values (7, 'Q7')");

            DBUtility.VerifyClientDBTables(1);

            Assert.Equal("2", Data.Row(Data.ClientDb, "select count(*) from pragma_table_info('CostCentre')"));
            Assert.Equal("CC1|", Data.Row(Data.ClientDb, "select CostCentreId, Description from CostCentre"));
            Assert.Equal("7|Q7", Data.Row(Data.ClientDb, "select ProductId, QuickCode from Product where ProductId = 7"));
        }

        [Fact]
        public void Settings_are_read_from_Settings_xml_which_is_seeded_from_the_resources_when_missing()
        {
            Assert.Equal("3003", Utility.getSettings("appSettings", "MsgPort"));
            Assert.Equal("", Utility.getSettings("appSettings", "NoSuchKey"));

            Utility.setSettings("appSettings", "MsgPort", "4003");
            Assert.Equal("4003", Utility.getSettings("appSettings", "MsgPort"));
            Assert.Throws<InvalidOperationException>(() => Utility.setSettings("appSettings", "NoSuchKey", "1"));

            var file = Path.Combine(Data.Dir, "Settings.xml");
            var saved = File.ReadAllText(file);
            try
            {
                File.Delete(file);
                Assert.Equal("3002", Utility.getSettings("appSettings", "FTPort"));
                Assert.Contains("key=\"AuthPort\"", File.ReadAllText(file));
            }
            finally
            {
                File.WriteAllText(file, saved);
            }
        }

        [Fact]
        public void An_app_setting_not_in_the_database_takes_its_type_value_default_from_AppDefaults_xml()
        {
            Utility.VerifyFolders(null); // seeds AppDefaults.xml beside Settings.xml
            var rec = DBUtility.FindAppSettings("Settings_Application.Module_Orders").Result;
            Assert.Equal("bool|1", rec.SettingValueType + "|" + rec.SettingValue);
            Assert.Equal("bool|1", Data.Row(Data.ServerDb, "select SettingValueType, SettingValue from App_Settings where SettingKey = 'Settings_Application.Module_Orders'"));

            // A key without a default ("0" has no type) is neither returned nor stored.
            Assert.Null(DBUtility.FindAppSettings("Settings_Nothing.Here").Result.SettingKey);
            Assert.Null(Data.Row(Data.ServerDb, "select * from App_Settings where SettingKey = 'Settings_Nothing.Here'"));
        }

        private static string Licence(string type, string expiry, string serverid = "") =>
            $"<Api_LicenceQryResp><serverid>{serverid}</serverid><registeredname>R</registeredname><licencetype>{type}</licencetype>" +
            $"<Status>OK</Status><validfrom>20200101</validfrom><expirydate>{expiry}</expirydate><appname>VELVATIXInStock</appname></Api_LicenceQryResp>";

        [Fact]
        public void Licence_status_an_expired_trial_is_Expired_and_a_licence_for_another_server_is_replaced_by_a_new_trial()
        {
            var trial = Data.Row(Data.ServerDb, "select Control_Settings from App_control where Id = 1");
            try
            {
                // A row from an older version, without a time zone name: the name is filled in and the licence still reads.
                Data.Exec(Data.ServerDb, "update App_control set TZName = '' where Id = 1");
                Utility.GetAppStatusFromDB();
                Assert.Equal(EnumRegisterStatus.Trial, Program.AuthenticationStatusEventHandler.Status);
                Assert.NotEqual("", Data.Row(Data.ServerDb, "select TZName from App_control where Id = 1"));

                Assert.True(DBUtility.VerifyAndSaveAppControlEncryptedSetting(Utility.EncryptStringAES(Licence("Trial", DateTime.Now.ToString("yyyyMMdd")))).Result);
                Utility.GetAppStatusFromDB();
                Assert.Equal(EnumRegisterStatus.Expired, Program.AuthenticationStatusEventHandler.Status);
                Assert.False(Program.AuthenticationStatusEventHandler.IsAuthorized);
                Assert.Equal("Expired", Program.AuthenticationStatusEventHandler.StatusString);

                // Not this server's licence: it is not saved, and one found stored is not trusted.
                var foreign = Utility.EncryptStringAES(Licence("Standard", "29991231", "OTHER-CPU"));
                Assert.False(DBUtility.VerifyLicence(foreign).Result);
                Assert.False(DBUtility.VerifyAndSaveAppControlEncryptedSetting(foreign).Result);
                Data.Exec(Data.ServerDb, $"update App_control set Control_Settings = '{foreign}' where Id = 1");
                Utility.GetAppStatusFromDB();
                Assert.Equal(EnumRegisterStatus.Trial, Program.AuthenticationStatusEventHandler.Status);
                Assert.Equal("", Program.ApplicationLicence.serverid);

                // An unreadable expiry reads as DateTime.MinValue, so Expired; no licence text gives no status (Unregistered).
                Assert.Equal("Expired", Utility.XmlToLicenceResp(Licence("Trial", "soon")).Status);
                Assert.Null(Utility.XmlToLicenceResp("").Status);
            }
            finally
            {
                Data.Exec(Data.ServerDb, $"update App_control set Control_Settings = '{trial}' where Id = 1");
                Utility.GetAppStatusFromDB();
            }
        }
    }
}
