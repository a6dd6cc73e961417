/*
 * Serves as the SQLite data layer for the service. Most public methods get a fresh connection from
 * CreateConnection, run one query, map rows to model objects with the CheckDBNull helpers, and
 * close the connection before returning. The first time the database file is missing,
 * CreateConnection creates it and builds the schema through VerifyTables, which rebuilds any table
 * whose column count differs from its CREATE statement. Settings come from App_Settings, with
 * configuration defaults as a fallback that is then saved. Reference-file settings are XML in the
 * App_Control row with Id 1, narrowed per site. Some methods log and swallow exceptions; others
 * let them reach the caller.
 */
using System.Data.SQLite;
using InStockgRPCServiceCore.Models;
using System.Net.Http.Json;
using System.Data.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Xml;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace InStockgRPCServiceCore.Helpers
{
    /// <summary>
    /// Holds no state apart from the database file name. Every database call is a separate
    /// connection, and no transaction spans calls.
    /// </summary>
    public static class DBUtility
    {
        /// <summary>
        /// Joined to the configured DatabasePath folder, so every connection targets this one file.
        /// </summary>
        private static string DbfileName = "iStockServerDB.db3";
        /// <summary>
        /// Returns an unopened connection, so each caller opens and closes it itself. When the file
        /// is missing, an empty file is created and VerifyTables builds the tables before the
        /// connection is returned. VerifyTables calls back into CreateConnection, but by then the
        /// file exists, so that inner call skips this branch and does not recurse.
        /// </summary>
        public static SQLiteConnection CreateConnection()
        {
            // Reads the folder from the DatabasePath key of the appSettings section.
            String dbPath = Utility.getSettings("appSettings", "DatabasePath");
            String dbFile = Path.Combine(dbPath, DbfileName);
            if (!File.Exists(dbFile))
            {
                Utility.Log("Database not found so creating it:" + dbFile);
                SQLiteConnection.CreateFile(dbFile);
                VerifyTables();
                // Blocks the calling thread for two seconds after the schema build, on first
                // creation only.
                Task.Delay(2000).Wait();
            }

            // Names only the data source, so every other connection option keeps the provider's
            // default.
            String connectString = String.Format("Data Source={0};", dbFile);
            SQLiteConnection sqlite_conn;
            sqlite_conn = new SQLiteConnection(connectString);
            return sqlite_conn;
        }

        /// <summary>
        /// Appends one synchistory row describing a device sync. When DeviceGUID is null or empty,
        /// the GUID is first looked up in devices by DeviceId on a separate connection. Any failure
        /// during the insert is logged and swallowed, so the caller gets no signal that the row was
        /// not written.
        /// </summary>
        public static void AddSyncHistory(String DeviceId, string DeviceGUID, String fileName, String synctype, Int32 rowcount, Int32 filesize, int siteId)
        {
            String guidCode;
            guidCode = DeviceGUID;
            if (guidCode == null || guidCode.Length == 0)
            {
                // Runs outside the try block, so an error in the GUID lookup reaches the caller
                // instead of being logged. An unknown device gives an empty string, which is then
                // stored.
                guidCode = GetDeviceGUID(DeviceId);
            }

            try
            {
                using (SQLiteConnection conn = DBUtility.CreateConnection())
                {
                    using (SQLiteCommand sqlite_cmd = conn.CreateCommand())
                    {
                        conn.Open();
                        // Uses local time in yyyyMMddHHmmss form, so the text sorts in the same
                        // order as the times.
                        String synctime = DateTime.Now.ToString("yyyyMMddHHmmss");
                        // Passes null for rowId so that SQLite assigns the next INTEGER PRIMARY
                        // KEY value.
                        sqlite_cmd.CommandText = @"insert into synchistory (rowId, deviceId, deviceGUID , syncType, synctime, filename, rowscount, filesize, SiteId) 
                                        values(null, $devid, $guid, $stype, $stime, $fname, $rcount, $fsize, $siteid)";
                        sqlite_cmd.Parameters.AddWithValue("$devid", DeviceId);
                        sqlite_cmd.Parameters.AddWithValue("$guid", guidCode);
                        sqlite_cmd.Parameters.AddWithValue("$stype", synctype);
                        sqlite_cmd.Parameters.AddWithValue("$stime", synctime);
                        sqlite_cmd.Parameters.AddWithValue("$fname", fileName);
                        sqlite_cmd.Parameters.AddWithValue("$rcount", rowcount);
                        sqlite_cmd.Parameters.AddWithValue("$fsize", filesize);
                        sqlite_cmd.Parameters.AddWithValue("$siteid", siteId);
                        Utility.Log("Runing query:" + sqlite_cmd.CommandText);
                        sqlite_cmd.ExecuteNonQuery();
                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Matches deviceid ignoring case on both sides, and treats a null argument as an empty
        /// string. If several rows match, the loop keeps the GUID of the last one read. Returns an
        /// empty string when no row matches. Returns a single space when the matched GUID is NULL
        /// or empty, because that is the default passed to CheckDBNullStr.
        /// </summary>
        public static String GetDeviceGUID(String deviceId)
        {
            String tempval = "";

            using (SQLiteConnection conn = DBUtility.CreateConnection())
            {
                using (SQLiteCommand sqlite_cmd = conn.CreateCommand())
                {
                    conn.Open();
                    sqlite_cmd.CommandText = "SELECT GUID FROM devices where lower(deviceid)=lower($devid)";
                    sqlite_cmd.Parameters.AddWithValue("$devid", deviceId ?? "");
                    Utility.Log("GetDeviceGUID executing query:" + sqlite_cmd.CommandText);
                    using (SQLiteDataReader rdr = sqlite_cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            tempval = CheckDBNullStr(rdr, "GUID", " ");
                        }
                    }
                    conn.Close();
                    return tempval;
                }
            }
        }

        /// <summary>
        /// Lists fileinfo rows for every site that shares the given site's DownloadPath, ordered by
        /// site and then file name, so sites using the same folder see each other's files. An
        /// unknown siteId, or a site whose DownloadPath is NULL, matches no site and gives an empty
        /// list. Columns are read by position and must follow the fileinfo definition in
        /// VerifyTables: 1 filename, 2 updateon, 3 hashcode, 4 size, 5 datastatus, 6 total_records,
        /// 7 loaded_records.
        /// </summary>
        public static List<FileInformation> GetFileInfo(int siteId)
        {
            FileInformation reftab;
            List<FileInformation> Lfinfo = new List<FileInformation>();

            using (SQLiteConnection conn = DBUtility.CreateConnection())
            {
                using (SQLiteCommand sqlite_cmd = conn.CreateCommand())
                {
                    conn.Open();
                    string sqlCmd = $"SELECT * FROM fileinfo a where SiteId in (select id from site b where DownloadPath in (select DownloadPath from site c where c.id = {siteId})) order by SiteId, filename";
                    sqlite_cmd.CommandText = sqlCmd;
                    Utility.Log("GetFileInfo executing query:" + sqlite_cmd.CommandText);
                    using (SQLiteDataReader rdr = sqlite_cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            reftab = new FileInformation();
                            reftab.FileName = CheckDBNullStr(rdr, 1, " ");
                            reftab.CopyDate = CheckDBNullStr(rdr, 2, " ");
                            reftab.HashCode = CheckDBNullStr(rdr, 3, " ");
                            reftab.FileSize = CheckDBNullInt32(rdr, 4);
                            // Set for each returned row without checking the file on disk.
                            reftab.FileExists = true;
                            reftab.DataStatus = CheckDBNullInt32(rdr, 5);
                            reftab.TotalRecords = CheckDBNullInt32(rdr, 6);
                            int loadedRecords = CheckDBNullInt32(rdr, 7);
                            // Keeps only fully loaded files. For example, datastatus 0 with 500 of
                            // 500 records is kept, while 499 of 500, or datastatus -1 after
                            // ResetRefFile, is skipped but still logged. NULL counters both read
                            // as 0, so they count as equal.
                            if (reftab.DataStatus == 0 && reftab.TotalRecords == loadedRecords)
                            {
                                Lfinfo.Add(reftab);
                            }
                            Utility.Log($"GetFileInfo Record found:{reftab.FileName}, {reftab.CopyDate}, {reftab.HashCode}, {reftab.FileSize}, {reftab.DataStatus}, {loadedRecords}/{reftab.TotalRecords}");
                        }
                    }
                    conn.Close();
                    return Lfinfo;
                }
            }
        }

        /// <summary>
        /// Marks fileinfo rows for reload by clearing the hash and size, setting datastatus to -1,
        /// and zeroing the record counters, which keeps GetFileInfo from returning them until they
        /// are loaded again. Returns false after logging any error. Returns true otherwise,
        /// including when no row matched.
        /// </summary>
        public static async Task<bool> ResetRefFile(int siteId, String pFilename)
        {
            Utility.Log("Resetting reference file [" + pFilename + "] to reload*****");
            try
            {
                using (SQLiteConnection conn = DBUtility.CreateConnection())
                {
                    using (SQLiteCommand sqlite_cmd = conn.CreateCommand())
                    {
                        conn.Open();
                        // Compares case-sensitively, so only the exact text "ALL" resets every
                        // file of the site. Any other value selects a single file by name.
                        if (pFilename == "ALL")
                            sqlite_cmd.CommandText = $"update fileinfo set hashcode='', size=0,datastatus=-1, total_records=0,loaded_records=0,skipped_records=0 where SiteId = {siteId}";
                        else
                        {
                            sqlite_cmd.CommandText = $"update fileinfo set hashcode='', size=0,datastatus=-1, total_records=0,loaded_records=0,skipped_records=0 where SiteId = {siteId} and upper(filename)=upper($fname)";
                            // Upper-cases the value here, and the SQL applies upper() to both
                            // sides, so the match ignores case. A null name throws at this call,
                            // inside the try, and the method returns false.
                            sqlite_cmd.Parameters.AddWithValue("$fname", pFilename.ToUpper());
                        }
                        sqlite_cmd.ExecuteNonQuery();
                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns every app_archive row with no filter or order. Text columns that are NULL become
        /// empty strings through Convert.ToString. A NULL FileSize makes Convert.ToInt64 throw,
        /// which is logged, and the rows read before it are still returned, so a failure can give a
        /// partial list.
        /// </summary>
        public static List<AppArchive> GetAppInfo()
        {
            Utility.Log("GetAppInfo: Enter");
            AppArchive reftab;
            List<AppArchive> Lfinfo = new List<AppArchive>();
            try
            {
                using (SQLiteConnection conn = DBUtility.CreateConnection())
                {
                    using (SQLiteCommand sqlite_cmd = conn.CreateCommand())
                    {
                        Utility.Log("GetAppInfo: Opening DB");
                        conn.Open();
                        Utility.Log("GetAppInfo: DB Open");
                        sqlite_cmd.CommandText = "SELECT * FROM app_archive";
                        Utility.Log($"GetAppInfo: command({sqlite_cmd.CommandText})");
                        bool recFound = false;
                        using (SQLiteDataReader rdr = sqlite_cmd.ExecuteReader())
                        {
                            recFound = rdr.HasRows;
                            while (rdr.Read())
                            {
                                reftab = new AppArchive();
                                reftab.FileName = Convert.ToString(rdr["FileName"]);
                                reftab.PackageName = Convert.ToString(rdr["PackageName"]);
                                reftab.VersionCode = Convert.ToString(rdr["VersionCode"]);
                                reftab.VersionName = Convert.ToString(rdr["VersionName"]);
                                reftab.PackageCreateTime = Convert.ToString(rdr["PackageCreateTime"]);
                                reftab.ArchiveTime = Convert.ToString(rdr["ArchiveTime"]);
                                reftab.FileSize = Convert.ToInt64(rdr["FileSize"]);
                                reftab.Hashcode = Convert.ToString(rdr["Hashcode"]);
                                Lfinfo.Add(reftab);
                            }
                        }
                        Utility.Log($"GetAppInfo: recFound({recFound})");
                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
            Utility.Log($"GetAppInfo: Lfinfo.Count({Lfinfo.Count})");
            return Lfinfo;
        }

        /// <summary>
        /// Walks a fixed list of eleven table names. For each one it sets that table's CREATE TABLE
        /// IF NOT EXISTS statement and passes it to validateTable, which creates the table or
        /// rebuilds it when its column count has changed. Every step shares one SQLiteCommand, so
        /// the statement is passed as an argument because validateTable overwrites CommandText with
        /// its own queries.
        /// </summary>
        public static void VerifyTables()
        {
            using (SQLiteConnection conn = DBUtility.CreateConnection())
            {
                using (SQLiteCommand sqlite_cmd = conn.CreateCommand())
                {
                    conn.Open();

                    String[] tableList = { "APP_CONTROL", "USERS", "DEVICES", "FILEINFO", "SYNCHISTORY", "APP_ARCHIVE", "APP_SETTINGS", "PATCH_ARCHIVE", "SCHEDULETASK", "DEVICETRANS", "SITE" };
                    foreach (String tab in tableList)
                    {
                        sqlite_cmd.CommandText = "SELECT upper(name) FROM sqlite_master WHERE upper(name)=$tbl";
                        sqlite_cmd.Parameters.AddWithValue("$tbl", tab);
                        Object obj = sqlite_cmd.ExecuteScalar();
                        switch (tab)
                        {
                            case "APP_CONTROL":
                                // Defines App_control, which holds the single row read elsewhere
                                // with Id=1, including the RefFile_Settings XML, the encrypted
                                // NetAccess_Settings value and TZName.
                                sqlite_cmd.CommandText = @"CREATE TABLE IF NOT EXISTS App_control (Id PRIMARY Key,RegisteredName varchar(60), AuthKey varchar(60), ServerId varchar(60), Service_version varchar(12),AdminControl_version varchar(12),DeviceApp_Version varchar(12), Control_Settings TEXT, ThemeMode varchar(20), ServerName varchar(20), Wifi_Settings TEXT, RefFile_Settings TEXT, TZName varchar(60), NetAccess_Settings TEXT)";
                                break;
                            case "DEVICES":
                                sqlite_cmd.CommandText = @"CREATE TABLE IF NOT EXISTS devices (rowID INTEGER PRIMARY KEY, deviceId VARCHAR(20), GUID VARCHAR(40),AppVersion varchar(30), isActive int(1), isAuthorized int(1), LastInfo varchar(2000), LastBatteryInfo varchar(1000), SiteId INTEGER)";
                                break;
                            case "USERS":
                                sqlite_cmd.CommandText = @"CREATE TABLE IF NOT EXISTS users (rowID INTEGER PRIMARY KEY, userId VARCHAR(12), name VARCHAR(25), passwd VARCHAR(20), isActive int(1))";
                                break;
                            case "FILEINFO":
                                sqlite_cmd.CommandText = @"CREATE TABLE IF NOT EXISTS fileinfo (rowID INTEGER PRIMARY KEY, filename VARCHAR(20), updateon VARCHAR(20), hashcode varchar(40), size int, datastatus int, total_records int, loaded_records int, Skipped_Records int, SiteId INTEGER)";
                                break;
                            case "SYNCHISTORY":
                                sqlite_cmd.CommandText = @"CREATE TABLE IF NOT EXISTS synchistory (rowID INTEGER PRIMARY KEY, deviceId VARCHAR(20), synctype varchar(10), synctime varchar(20), filename VARCHAR(20), rowscount int, filesize int, deviceGUID varchar(30), SiteId INTEGER)";
                                break;
                            case "APP_ARCHIVE":
                                sqlite_cmd.CommandText = @"CREATE TABLE IF NOT EXISTS app_archive (rowID INTEGER PRIMARY KEY, FileName VARCHAR(100), PackageName varchar(100),VersionCode varchar(20), VersionName varchar(20), PackageCreatetime varchar2(20), ArchiveTime varchar(20), FileSize int, HashCode varchar(40), AppName varchar(100), Platform varchar(50))";
                                break;
                            case "APP_SETTINGS":
                                sqlite_cmd.CommandText = @"CREATE TABLE IF NOT EXISTS app_settings (rowID INTEGER PRIMARY KEY, UpdateOn varchar(20), SettingKey varchar(60), SettingValue varchar(100), SettingValueType varchar(20))";
                                break;
                            case "PATCH_ARCHIVE":
                                sqlite_cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Patch_archive (rowID INTEGER PRIMARY KEY, FileName VARCHAR(100), DeviceModel varchar(100), AndroidVer varchar(20),VersionCode varchar(20), VersionName varchar(20), PatchCreateTime varchar2(20), ArchiveTime varchar(20), FileSize int, HashCode varchar(40), Manifest varchar(2000), Manufacturer varchar(200), BuildName varchar(500), MinSupportedSDK varchar(20)  )";
                                break;
                            case "SCHEDULETASK":
                                sqlite_cmd.CommandText = @"CREATE TABLE IF NOT EXISTS ScheduleTask (TaskId PRIMARY KEY, TaskType VARCHAR(30), TaskDeviceModel varchar(20), TaskAndroidVer varchar(20), TaskDateTime varchar(20), TaskInfo varchar2(2000), TaskStatus int(1), TaskRemarks varchar(500), TaskRestrictTimeBegin varchar(2), TaskRestrictTimeEnd varchar(20), IsRestrictTimeApplied int(1))";
                                break;
                            case "DEVICETRANS":
                                sqlite_cmd.CommandText = @"CREATE TABLE IF NOT EXISTS  DeviceTrans (BatchId INTEGER PRIMARY KEY AUTOINCREMENT, synctime varchar(30) , deviceId varchar(20), deviceguid varchar(30), fileName varchar(100), filePath varchar(150), origFileName vrchar(100), origFilePath vrchar(150), resynctime varchar(30), resynccount INT, resyncenable INT, SiteId INTEGER)";
                                break;
                            case "SITE":
                                sqlite_cmd.CommandText = @"CREATE TABLE IF NOT EXISTS  Site (Id INTEGER PRIMARY KEY AUTOINCREMENT, SiteName varchar(100), ShortName varchar2(10), IsEnabled int(1), DownloadPath varchar(200), UploadPath varchar(200), WatchPath int(1), CreateOn varchar(20), UpdateOn varchar(20))";
                                break;
                        }
                        // Passes text that validateTable splits on commas to count the intended
                        // columns. The first piece includes the "CREATE TABLE ... (" prefix, so
                        // App_control's 13 commas give 14 pieces for its 14 columns.
                        validateTable(sqlite_cmd, tab, sqlite_cmd.CommandText);
                    }
                    conn.Close();
                    validateData();
                }
            }
        }

        private static void validateTable(SQLiteCommand com, string table, string commandText)
        {
            String[] newfields = commandText.Split(',');

            com.CommandText = "SELECT * FROM  pragma_table_info('" + table + "') AS p ORDER BY p.cid; ";
            SQLiteDataReader reader = com.ExecuteReader();
            bool recFound = reader.HasRows;
            int existCount = 0;
            int totCount = newfields.Count();

            if (recFound)
            {
                String oldfields = "";
                String crteFields = "";
                while (reader.Read())
                {
                    existCount++;
                    if (oldfields != "")
                    {
                        oldfields += ", ";
                        crteFields += ", ";
                    }
                    oldfields += Convert.ToString(reader["name"]);
                    crteFields += Convert.ToString(reader["name"]) + " " + Convert.ToString(reader["type"]);
                }
                reader.Close();

                // For example, devices is defined with 9 columns. A file holding an 8-column
                // devices table gives 8 ≠ 9 and is rebuilt, while 9 = 9 leaves it untouched.
                if (existCount == totCount)
                {
                    reader.Close();
                    return;
                }

                // When tmp_<table> already exists, the first CREATE fails. The catch drops that
                // table and copies again, discarding whatever it held.
                try
                {
                    com.CommandText = "Create table tmp_" + table + " as select * from " + table;
                    com.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    com.CommandText = "drop table tmp_" + table;
                    com.ExecuteNonQuery();

                    com.CommandText = "Create table tmp_" + table + " as select * from " + table;
                    com.ExecuteNonQuery();
                }

                // Covers the steps from the drop through the copy-back. If any of them fails, the
                // error is logged and the IF NOT EXISTS statement runs again so the table exists
                // afterwards. On that path tmp_<table> is not dropped and keeps the old rows until
                // the next rebuild replaces it.
                try
                {
                    com.CommandText = "drop table " + table;
                    com.ExecuteNonQuery();

                    com.CommandText = commandText;
                    com.ExecuteNonQuery();

                    // Only the columns that both tables have are copied. Columns new to the
                    // definition are filled with NULL in the copied rows, and a column dropped from
                    // it is left out.
                    com.CommandText = "select group_concat(name) from pragma_table_info('" + table + "') where upper(name) in (select upper(name) from pragma_table_info('tmp_" + table + "'))";
                    // Gets a comma-separated list such as rowID,deviceId,GUID from group_concat.
                    // Names are taken from the new table, so they keep the spelling used in its
                    // CREATE statement.
                    oldfields = Convert.ToString(com.ExecuteScalar());
                    com.CommandText = $"insert into {table} ({oldfields}) select {oldfields} from tmp_{table}";
                    com.ExecuteNonQuery();

                    com.CommandText = "drop table tmp_" + table;
                    com.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                    reader.Close();
                    com.CommandText = commandText;
                    com.ExecuteNonQuery();
                }
            }
            else
            {
                reader.Close();
                com.CommandText = commandText;
                com.ExecuteNonQuery();
            }
        }

        private static void validateData()
        {
        }

        /// <summary>
        /// Replaces a setting by deleting any row with the same key and inserting a new one, so
        /// writes through this method keep one row per key. The local timestamp in yyyyMMddHHmmss
        /// form is also written back into the passed record. A null key, value or type is stored as
        /// an empty string, and errors are logged, not rethrown.
        /// </summary>
        public static async Task SaveAppSettings(SettingsModel record)
        {
            try
            {
                using (SQLiteConnection conn = DBUtility.CreateConnection())
                {
                    using (SQLiteCommand sqlite_cmd = conn.CreateCommand())
                    {
                        conn.Open();
                        DateTime updtm = DateTime.Now;
                        String updtime = updtm.ToString("yyyyMMddHHmmss");
                        record.UpdateOn = updtime;
                        sqlite_cmd.CommandText = "delete from App_Settings where SettingKey=$skey";
                        sqlite_cmd.Parameters.AddWithValue("$skey", record.SettingKey ?? "");
                        sqlite_cmd.ExecuteNonQuery();
                        // Reuses the $skey parameter already added for the delete, which is why it
                        // is not added a second time.
                        sqlite_cmd.CommandText =
                            "insert into App_Settings(UpdateOn, SettingKey, SettingValue, SettingValueType ) " +
                                    "values ($supd, $skey, $sval, $stype) ";
                        sqlite_cmd.Parameters.AddWithValue("$supd", record.UpdateOn ?? "");
                        sqlite_cmd.Parameters.AddWithValue("$sval", record.SettingValue ?? "");
                        sqlite_cmd.Parameters.AddWithValue("$stype", record.SettingValueType ?? "");
                        sqlite_cmd.ExecuteNonQuery();
                        conn.Close();
                        Utility.Log("App Settings " + record.SettingKey + " Saved");
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Reads the first App_Settings row for the key. When no row exists, the default comes from
        /// the appSettings configuration as "type:value". For example, "int:30" gives type int and
        /// value 30. Only the text between the first and second colon becomes the value, so
        /// "string:a:b" gives "a". A default without a colon leaves the record as newly constructed
        /// and saves nothing.
        /// </summary>
        public async static Task<SettingsModel> FindAppSettings(String key)
        {
            SettingsModel record = new SettingsModel();

            using (SQLiteConnection con = DBUtility.CreateConnection())
            {
                using (SQLiteCommand command = con.CreateCommand())
                {
                    con.Open();
                    command.CommandText = "SELECT * FROM App_Settings where SettingKey=$skey";
                    command.Parameters.AddWithValue("$skey", key ?? "");

                    bool recFound = false;
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        recFound = reader.HasRows;
                        if (reader.Read())
                        {
                            record.SettingKey = Convert.ToString(reader["SettingKey"]);
                            record.SettingValue = Convert.ToString(reader["SettingValue"]);
                            record.SettingValueType = Convert.ToString(reader["SettingValueType"]);
                            record.UpdateOn = Convert.ToString(reader["UpdateOn"]);
                        }
                    }

                    if (!recFound)
                    {
                        string[] values = Utility.getAppDefaultSettings("appSettings", key).Split(':');
                        if (values.Length > 1)
                        {
                            record.SettingKey = key;
                            record.SettingValue = values[1];
                            record.SettingValueType = values[0];
                            // Saves the default with a fresh UpdateOn, so later calls find the row
                            // and a later change to that configuration default no longer takes
                            // effect for this key.
                            await DBUtility.SaveAppSettings(record);
                        }
                    }


                    return record;
                }
            }
        }

        /// <summary>
        /// Performs the same lookup as FindAppSettings without the configuration fallback. A
        /// missing key returns a newly constructed record, and nothing is saved.
        /// </summary>
        public async static Task<SettingsModel> FindOtherSettings(String key)
        {
            SettingsModel record = new SettingsModel();

            using (SQLiteConnection con = DBUtility.CreateConnection())
            {
                using (SQLiteCommand command = con.CreateCommand())
                {
                    con.Open();
                    command.CommandText = "SELECT * FROM App_Settings where SettingKey=$skey";
                    command.Parameters.AddWithValue("$skey", key ?? "");

                    bool recFound = false;
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        recFound = reader.HasRows;
                        if (reader.Read())
                        {
                            record.SettingKey = Convert.ToString(reader["SettingKey"]);
                            record.SettingValue = Convert.ToString(reader["SettingValue"]);
                            record.SettingValueType = Convert.ToString(reader["SettingValueType"]);
                            record.UpdateOn = Convert.ToString(reader["UpdateOn"]);
                        }
                    }
                    return record;
                }
            }
        }

        /// <summary>
        /// Builds the list in two passes, first every key of the appSettings configuration section,
        /// then each extra key in AppOtherSetting. Both go through FindAppSettings, so missing keys
        /// are seeded from their defaults. A key found in both sources appears twice, and each key
        /// costs its own connection.
        /// </summary>
        public async static Task<List<SettingsModel>> LoadAllAppSettings()
        {
            String[] AppOtherSetting = { "Settings_Server.UploadQRCodeReq" };
            List<SettingsModel> records = new List<SettingsModel>();

            AppSettingsSection section = Utility.getAllAppDefaultSettings("appSettings");

            foreach (String key in section.Settings.AllKeys)
            {
                SettingsModel rec = await DBUtility.FindAppSettings(key);
                records.Add(rec);
            }

            foreach (String key in AppOtherSetting)
            {
                SettingsModel rec = await DBUtility.FindAppSettings(key);
                records.Add(rec);
            }

            return records;
        }

        /// <summary>
        /// Matches patch_archive rows whose device model equals modelName ignoring case and whose
        /// AndroidVer contains androidVer as a substring. For example, "1" matches both "11" and
        /// "12", and an empty or null androidVer matches every version. Only the first matching row
        /// is read, so the list has zero or one item. A null modelName throws inside the try, which
        /// is logged, and an empty list is returned.
        /// </summary>
        public static List<PatchArchive> GetPatchInfo(string modelName, string androidVer)
        {
            Utility.Log("GetPatchInfo: Enter");
            PatchArchive reftab;
            List<PatchArchive> Lfinfo = new List<PatchArchive>();
            try
            {
                using (SQLiteConnection conn = DBUtility.CreateConnection())
                {
                    using (SQLiteCommand sqlite_cmd = conn.CreateCommand())
                    {
                        conn.Open();
                        sqlite_cmd.CommandText = "SELECT * FROM patch_archive where lower(devicemodel)=$model and AndroidVer like '%' || $androidver || '%'";
                        sqlite_cmd.Parameters.AddWithValue("$model", modelName.ToLower());
                        sqlite_cmd.Parameters.AddWithValue("$androidver", androidVer ?? "");
                        bool recFound = false;
                        using (SQLiteDataReader rdr = sqlite_cmd.ExecuteReader())
                        {
                            recFound = rdr.HasRows;
                            if (rdr.Read())
                            {
                                reftab = new PatchArchive();
                                reftab.FileName = CheckDBNullStr(rdr, "FileName", " ");
                                reftab.DeviceModel = CheckDBNullStr(rdr, "DeviceModel", " ");
                                reftab.VersionCode = CheckDBNullStr(rdr, "VersionCode", " ");
                                reftab.AndroidVer = CheckDBNullStr(rdr, "AndroidVer", " ");
                                reftab.VersionName = CheckDBNullStr(rdr, "VersionName", " ");
                                reftab.PatchCreateTime = CheckDBNullStr(rdr, "PatchCreateTime", " ");
                                reftab.ArchiveTime = CheckDBNullStr(rdr, "ArchiveTime", " ");
                                reftab.FileSize = CheckDBNullInt64(rdr, "FileSize");
                                reftab.Hashcode = CheckDBNullStr(rdr, "Hashcode", " ");
                                Lfinfo.Add(reftab);
                            }
                        }
                        Utility.Log("GetPatchInfo: recFound(" + recFound.ToString() + ")");
                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
            Utility.Log($"GetPatchInfo: Lfinfo.Count({Lfinfo.Count})");
            return Lfinfo;
        }

        /// <summary>
        /// Returns every active task, meaning TaskStatus 1, whose model and Android version equal
        /// the device's ignoring case, or are stored as exactly "ALL". The "ALL" test uses SQLite's
        /// default case-sensitive comparison. A null model or version throws, which is logged, and
        /// an empty list is returned.
        /// </summary>
        public static List<ScheduleTask> GetScheduleTask(string modelName, string androidVer)
        {
            Utility.Log("GetScheduleTask: Enter");
            ScheduleTask reftab;
            List<ScheduleTask> Lfinfo = new List<ScheduleTask>();
            try
            {
                using (SQLiteConnection conn = DBUtility.CreateConnection())
                {
                    using (SQLiteCommand sqlite_cmd = conn.CreateCommand())
                    {
                        conn.Open();
                        sqlite_cmd.CommandText = "SELECT * FROM ScheduleTask where (lower(TaskDeviceModel)=$model OR TaskDeviceModel='ALL') and (lower(TaskAndroidVer) = $androidver OR TaskAndroidVer='ALL') and TaskStatus=1";
                        sqlite_cmd.Parameters.AddWithValue("$model", modelName.ToLower());
                        sqlite_cmd.Parameters.AddWithValue("$androidver", androidVer.ToLower());
                        bool recFound = false;
                        using (SQLiteDataReader rdr = sqlite_cmd.ExecuteReader())
                        {
                            recFound = rdr.HasRows;
                            while (rdr.Read())
                            {
                                reftab = new ScheduleTask();
                                reftab.TaskId = CheckDBNullStr(rdr, "TaskId", " ");
                                reftab.TaskType = CheckDBNullStr(rdr, "TaskType", " ");
                                reftab.TaskDeviceModel = CheckDBNullStr(rdr, "TaskDeviceModel", " ");
                                reftab.TaskAndroidVer = CheckDBNullStr(rdr, "TaskAndroidVer", " ");
                                reftab.TaskDateTime = CheckDBNullStr(rdr, "TaskDateTime", " ");
                                reftab.TaskInfo = CheckDBNullStr(rdr, "TaskInfo", " ");
                                reftab.TaskStatus = CheckDBNullInt32(rdr, "TaskStatus");
                                reftab.TaskRemarks = CheckDBNullStr(rdr, "TaskRemarks", " ");
                                reftab.TaskRestrictTimeBegin = CheckDBNullStr(rdr, "TaskRestrictTimeBegin", " ");
                                reftab.TaskRestrictTimeEnd = CheckDBNullStr(rdr, "TaskRestrictTimeEnd", " ");
                                reftab.IsRestrictTimeApplied = CheckDBNullInt32(rdr, "IsRestrictTimeApplied");
                                Lfinfo.Add(reftab);
                            }
                        }
                        Utility.Log("GetScheduleTask: recFound(" + recFound.ToString() + ")");
                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
            Utility.Log($"GetScheduleTask: Lfinfo.Count({Lfinfo.Count})");
            return Lfinfo;
        }

        /// <summary>
        /// Gives one entry per name in Constants.RefFileList, in that order. Each entry rereads and
        /// reparses the stored settings, so n files cost n database reads.
        /// </summary>
        public static async Task<List<SettingsRefFiles>> GetRefFileSettings(int siteId)
        {
            List<SettingsRefFiles> list = new List<SettingsRefFiles>();

            foreach (var fn in Constants.RefFileList)
            {
                SettingsRefFiles Ref = await DBUtility.CheckRefFileAttr(fn, siteId);
                list.Add(Ref);
            }
            return list;
        }

        /// <summary>
        /// Returns the stored settings for one file at one site, or new SettingsRefFiles(fn, 0,
        /// siteId) when nothing is stored. When App_Control has no usable XML,
        /// GetRefFileSettingFromDB returns a single space, and the length test here treats that as
        /// empty. File names are compared case-sensitively.
        /// </summary>
        public async static Task<SettingsRefFiles> CheckRefFileAttr(string fn, int siteId)
        {
            String refFileSettings;
            List<SettingsRefFiles> refs;

            refFileSettings = await GetRefFileSettingFromDB(siteId);

            if (refFileSettings == null || refFileSettings.Length <= 1)
            {
                return new SettingsRefFiles(fn, 0, siteId);
            }

            refs = await Utility.XMLToObjRefSettings("" + refFileSettings);
            //using the Linq syntax
            SettingsRefFiles  rec = refs.Where(i => i.SiteId == siteId && i.FileName == fn).FirstOrDefault();
            if (rec == null)
                rec = new SettingsRefFiles(fn, 0, siteId);


            return rec;
        }

        /// <summary>
        /// Reads TZName from the App_Control row with Id 1. Falls back to the Australia/Sydney zone
        /// name when that row is missing or an error has been logged. A NULL or empty TZName comes
        /// back as a single space, because CheckDBNullStr's " " default is not string.Empty, so the
        /// fallback is not used for it.
        /// </summary>
        public static async Task<string> GetTZNameFromDB()
        {
            String tzName = string.Empty;
            try
            {
                using (SQLiteConnection con = DBUtility.CreateConnection())
                {
                    using (SQLiteCommand command = con.CreateCommand())
                    {
                        con.Open();
                        command.CommandText = "SELECT TZName FROM App_Control WHERE Id=1";
                        SQLiteDataReader reader = command.ExecuteReader();
                        bool recFound = reader.HasRows;
                        while (reader.Read())
                        {
                            tzName = CheckDBNullStr(reader, "TZName", " ");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }

            if(tzName == string.Empty)
            {
                tzName ="Australia/Sydney";
            }
            return tzName;
        }

        /// <summary>
        /// Loads the RefFile_Settings XML from App_Control Id 1, but only when it contains the text
        /// "FileName", and narrows it to the given site through GetSiteRefAttribs. Returns a single
        /// space when no such row exists. An error logged after the XML was read but before it was
        /// narrowed leaves the unfiltered text as the result.
        /// </summary>
        public static async Task<String> GetRefFileSettingFromDB(int siteId)
        {
            string refFileSettings = " ";
            try
            {
                using (SQLiteConnection con = DBUtility.CreateConnection())
                {
                    using (SQLiteCommand command = con.CreateCommand())
                    {
                        con.Open();
                        // Maps a NULL column to ' ' with ifnull, which fails the LIKE test, so
                        // such a row counts as having no settings.
                        command.CommandText = "SELECT * FROM App_Control WHERE Id=1 and ifnull(RefFile_Settings,' ') like '%FileName%'";
                        SQLiteDataReader reader = command.ExecuteReader();
                        bool recFound = reader.HasRows;
                        if (recFound)
                        {
                            while (reader.Read())
                            {
                                refFileSettings = CheckDBNullStr(reader, "RefFile_Settings", " ");
                            }

                            refFileSettings = await GetSiteRefAttribs(refFileSettings, siteId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }

            return refFileSettings;
        }

        /// <summary>
        /// Parses the XML into records, keeps those belonging to the requested site with the first
        /// record per FileName winning, and serialises them back to XML. Site 1 takes over records
        /// with SiteId 0 when it has none of its own, and the relabelled list is saved. For
        /// example, {A,0},{B,0},{A,2} requested for site 1 become {A,1},{B,1},{A,2} and are stored,
        /// and the result holds A and B. A later call then finds site 1 records, so the relabel
        /// runs once.
        /// </summary>
        public static async Task<string> GetSiteRefAttribs(string xmlStr, int site)
        {
            string res = string.Empty;
            List<SettingsRefFiles> lsArr = new List<SettingsRefFiles>();

            if (xmlStr != null && xmlStr.Length > 0)
            {
                List<SettingsRefFiles> settings = await Utility.XMLToObjRefSettings(xmlStr);
                bool contains = settings.Any(i => i.SiteId == site);
                if (!contains)
                {
                    bool contains0 = settings.Any(i => i.SiteId == 0);
                    if (contains0 && site == 1)
                    {
                        foreach (var record in settings)
                        {
                            if(record.SiteId == 0)
                            {
                                record.SiteId = site;
                            }
                        }

                        var newdoc = await Utility.ObjToXML(settings);
                        SaveRefFileSettings(newdoc.InnerXml);
                    }
                }

                foreach (var item in settings)
                {
                    if (item.SiteId == site)
                    {
                        // Skips a repeated FileName within the site and keeps its first occurrence
                        // in document order.
                        bool contains1 = lsArr.Any(l => l.FileName == item.FileName);
                        if (!contains1)
                        {
                            lsArr.Add(item);
                        }
                    }
                }

                XmlDocument doc = Utility.ObjToXML(lsArr).Result;
                res = doc.InnerXml;
            }
            return res;
        }

        /// <summary>
        /// Overwrites RefFile_Settings on the App_Control row with Id 1. If that row does not
        /// exist, the update changes nothing and raises no error. A null argument is stored as an
        /// empty string.
        /// </summary>
        public static async Task SaveRefFileSettings(String settings)
        {
            try
            {

                using (SQLiteConnection conn = DBUtility.CreateConnection())
                {
                    using (SQLiteCommand sqlite_cmd = conn.CreateCommand())
                    {
                        conn.Open();
                        sqlite_cmd.CommandText = "update App_control set RefFile_Settings = $settings  where Id=1";
                        sqlite_cmd.Parameters.AddWithValue("$settings", settings ?? "");
                        sqlite_cmd.ExecuteNonQuery();
                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Returns def, a single space unless given, for a NULL or zero-length column. Otherwise
        /// returns the value's string form, so an INTEGER 42 gives "42". Because the default is not
        /// empty, callers testing for "" or string.Empty do not see NULL columns as empty.
        /// </summary>
        public static String CheckDBNullStr(SQLiteDataReader reader, int fieldName, String def = " ")
        {
            if (reader[fieldName].GetType() == typeof(DBNull))
                return def;
            if (Convert.ToString(reader[fieldName]) == null)
                return def;
            if (Convert.ToString(reader[fieldName]).Length == 0)
                return def;
            return Convert.ToString(reader[fieldName]);
        }

        /// <summary>
        /// Applies the same rule as the ordinal overload, looking the column up by name.
        /// </summary>
        public static String CheckDBNullStr(SQLiteDataReader reader, String fieldName, String def = " ")
        {
            if (reader[fieldName].GetType() == typeof(DBNull))
                return def;
            if (Convert.ToString(reader[fieldName]) == null)
                return def;
            if (Convert.ToString(reader[fieldName]).Length == 0)
                return def;
            return Convert.ToString(reader[fieldName]);
        }

        /// <summary>
        /// Turns NULL into 0, so a caller cannot tell NULL from a stored 0. Other values go through
        /// Convert.ToInt32, which throws on non-numeric text or on numbers outside the Int32 range.
        /// </summary>
        public static int CheckDBNullInt32(SQLiteDataReader reader, String fieldName)
        {
            if (!DBNull.Value.Equals(reader[fieldName]))
            {
                return Convert.ToInt32(reader[fieldName]);
            }
            return 0;
        }

        /// <summary>
        /// Applies the same NULL-to-0 rule, reading the column by position.
        /// </summary>
        public static int CheckDBNullInt32(SQLiteDataReader reader, int fieldName)
        {
            if (!DBNull.Value.Equals(reader[fieldName]))
            {
                return Convert.ToInt32(reader[fieldName]);
            }
            return 0;
        }

        /// <summary>
        /// Uses the 64-bit form so that file sizes above Int32.MaxValue convert without overflow.
        /// NULL still becomes 0.
        /// </summary>
        public static Int64 CheckDBNullInt64(SQLiteDataReader reader, string fieldName)
        {
            if (!DBNull.Value.Equals(reader[fieldName]))
            {
                return Convert.ToInt64(reader[fieldName]);
            }
            return 0;
        }

        /// <summary>
        /// Starts from a disabled credential set with blank fields. Replaces it only when
        /// App_Control Id 1 has a non-null NetAccess_Settings value that decrypts through
        /// Utility.DecryptStringAES to non-empty XML that XMLToNetCred parses. An empty stored
        /// value comes back from CheckDBNullStr as a single space and is still passed to
        /// decryption. Any error is logged, and the defaults are returned.
        /// </summary>
        public static async Task<SettingsNetCredentials> GetNetCredSettings()
        {
            SettingsNetCredentials setting = new SettingsNetCredentials();
            setting.IsActiveDownload = 0;
            setting.IsActiveUpload = 0;
            setting.Username = "";
            setting.DomainName = "";
            setting.Password = "";

            string outVal = string.Empty;
            try
            {
                using (SQLiteConnection con = DBUtility.CreateConnection())
                {
                    using (SQLiteCommand command = con.CreateCommand())
                    {
                        con.Open();
                        command.CommandText = "SELECT * FROM App_Control WHERE Id=1 and NetAccess_Settings is NOT null";
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            bool recFound = reader.HasRows;
                            if (reader.Read())
                            {
                                outVal = CheckDBNullStr(reader, "NetAccess_Settings", " ");
                                if (outVal != null && outVal.Length > 0)
                                {
                                    String xmlstring = Utility.DecryptStringAES(outVal);
                                    if(xmlstring != null && xmlstring.Length>0)
                                    {
                                        setting = await Utility.XMLToNetCred(xmlstring);
                                    }
                                }
                            }
                        }
                        con.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }

            return setting;
        }

        /// <summary>
        /// Compares lower(GUID) with the lowered argument, so the lookup ignores case. Returns the
        /// first matching device, or null when none matches. Columns are read by position and must
        /// follow the devices definition in VerifyTables. A null guid throws before the query runs,
        /// and nothing here catches exceptions.
        /// </summary>
        public static async Task<InStockgRPCServiceCore.Models.Devices> GetDeviceByGuId(string guid)
        {
            InStockgRPCServiceCore.Models.Devices? device = null;
            using (SQLiteConnection con = DBUtility.CreateConnection())
            {
                using (SQLiteCommand command = con.CreateCommand())
                {
                    con.Open();
                    command.CommandText = "SELECT * FROM devices where lower(GUID)=$guid";
                    command.Parameters.AddWithValue("$guid", guid.ToLower());
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        bool recFound = reader.HasRows;
                        if (reader.Read())
                        {
                            device = new InStockgRPCServiceCore.Models.Devices();
                            // Reads text columns with Convert.ToString, so NULL becomes an empty
                            // string here instead of CheckDBNullStr's single space.
                            device.RowId = Convert.ToInt32(reader[0]);
                            device.DeviceId = Convert.ToString(reader[1]);
                            device.GUID = Convert.ToString(reader[2]);
                            device.AppVersion = Convert.ToString(reader[3]);
                            // Convert.ToInt32 throws on a NULL column, so a device row with NULL
                            // isActive or isAuthorized throws.
                            device.IsActive = Convert.ToInt32(reader[4]);
                            device.IsAuthorized = Convert.ToInt32(reader[5]);
                            device.LastInfo = Convert.ToString(reader[6]);
                            device.LastBatteryInfo = Convert.ToString(reader[7]);
                            // Reads SiteId through CheckDBNullInt32, so a NULL SiteId becomes 0
                            // instead of throwing like the two integer columns above.
                            device.SiteId = CheckDBNullInt32(reader, 8);
                        }
                    }
                    con.Close();
                }
            }
            return device != null ? device : null;
        }

        /// <summary>
        /// Returns the Site row with this Id, or null when none exists. Id is the primary key, so
        /// at most one row can match. NULL text columns become a single space and NULL integer
        /// columns become 0. Exceptions are not caught here.
        /// </summary>
        public static async Task<SiteModel> GetSiteById(int siteId)
        {
            SiteModel? site = null;

            using (SQLiteConnection con = DBUtility.CreateConnection())
            {
                using (SQLiteCommand command = con.CreateCommand())
                {
                    con.Open();
                    command.CommandText = $"SELECT * FROM Site where Id = {siteId}";
                    int recCount = 0;
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            recCount++;
                            if (recCount == 1)
                            {
                                site = new SiteModel();
                                site.Id = CheckDBNullInt32(reader, "Id");
                                site.SiteName = CheckDBNullStr(reader, "SiteName");
                                site.ShortName = CheckDBNullStr(reader, "ShortName");
                                site.IsEnabled = CheckDBNullInt32(reader, "IsEnabled");
                                site.DownloadPath = CheckDBNullStr(reader, "DownloadPath");
                                site.UploadPath = CheckDBNullStr(reader, "UploadPath");
                                site.WatchPath = CheckDBNullInt32(reader, "WatchPath");
                                site.CreateOn = CheckDBNullStr(reader, "CreateOn");
                                site.UpdateOn = CheckDBNullStr(reader, "UpdateOn");
                            }
                        }
                    }
                    con.Close();
                }
            }
            return site != null ? site : null;
        }
    }
}
