/*
 * Keeps one SQLite database file for the service: it builds or reshapes the schema, then reads and
 * writes device transfer history, resync queues, network credentials, sites and devices.
 * CreateConnection resolves the file from the DatabasePath setting. Each method that queries the
 * database opens and closes its own connection, so no connection is shared between calls;
 * validateTable instead reuses the command VerifyTables hands it. VerifyTables should run before
 * the data methods, because their SQL assumes the eleven tables and their column layouts already
 * exist. The CheckDBNull helpers turn NULL or blank columns into default values while models are
 * filled from readers.
 */
using System.Data.SQLite;
using System.Text.Json;
using InStockgRPCFileServiceCore.Models;

namespace InStockgRPCFileServiceCore.Helpers
{
    public static class DBUtility
    {
        /// <summary>
        /// File name only; the folder comes from the DatabasePath setting in CreateConnection.
        /// </summary>
        private static String DbfileName = "iStockServerDB.db3";

        /// <summary>
        /// Returns a connection that is not yet open, so each caller must call Open itself and
        /// dispose the connection when done.
        /// </summary>
        public static SQLiteConnection CreateConnection()
        {
            string p= Utility.getSettings("appSettings", "DatabasePath");
            string dbFile = Path.Combine(p,DbfileName);

            // A missing file is created empty, so a first start gets a database with no tables
            // until VerifyTables adds them.
            if (!File.Exists(dbFile))
            {
                Utility.Log("Database not found so creating it:" + dbFile);
                SQLiteConnection.CreateFile(dbFile);
            }
            SQLiteConnection sqlite_conn;
            string lstr= String.Format("Data Source={0};", dbFile);

            sqlite_conn = new SQLiteConnection(lstr);
            return sqlite_conn;
        }

        /// <summary>
        /// Makes sure each of the eleven listed tables exists and has the column count of its
        /// CREATE statement, rebuilding any table whose count differs.
        /// </summary>
        public static void VerifyTables()
        {
            using (SQLiteConnection con = CreateConnection())
            {
                using (SQLiteCommand command = con.CreateCommand())
                {
                    // The connection is opened after the command is created but before any command
                    // runs, and every table check in the loop shares it.
                    con.Open();
                    // Every name here has a matching case below, so CommandText always holds a
                    // CREATE statement, not the lookup query, when validateTable is called.
                    String[] strArr = { "APP_CONTROL", "USERS", "DEVICES", "FILEINFO", "SYNCHISTORY", "APP_ARCHIVE", "APP_SETTINGS", "PATCH_ARCHIVE", "SCHEDULETASK", "DEVICETRANS","SITE" };
                    foreach (String strVal in strArr)
                    {
                        command.CommandText = "SELECT upper(name) FROM sqlite_master WHERE upper(name)=$tbl";
                        command.Parameters.AddWithValue("$tbl", strVal);
                        object result = command.ExecuteScalar();
                        // The chosen CREATE text is both the schema to compare against and the
                        // statement that builds or rebuilds the table. Its comma count is what
                        // validateTable uses as the expected number of columns.
                        switch (strVal)
                        {
                            case "APP_CONTROL":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS App_control (Id PRIMARY Key,RegisteredName varchar(60), AuthKey varchar(60), ServerId varchar(60), Service_version varchar(12),AdminControl_version varchar(12),DeviceApp_Version varchar(12), Control_Settings TEXT, ThemeMode varchar(20), ServerName varchar(20), Wifi_Settings TEXT, RefFile_Settings TEXT, TZName varchar(60), NetAccess_Settings TEXT)";
                                break;
                            case "DEVICES":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS devices (rowID INTEGER PRIMARY KEY, deviceId VARCHAR(20), GUID VARCHAR(40),AppVersion varchar(30), isActive int(1), isAuthorized int(1), LastInfo varchar(2000), LastBatteryInfo varchar(1000), SiteId INTEGER)";
                                break;
                            case "USERS":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS users (rowID INTEGER PRIMARY KEY, userId VARCHAR(12), name VARCHAR(25), passwd VARCHAR(20), isActive int(1))";
                                break;
                            case "FILEINFO":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS fileinfo (rowID INTEGER PRIMARY KEY, filename VARCHAR(20), updateon VARCHAR(20), hashcode varchar(40), size int, datastatus int, total_records int, loaded_records int, Skipped_Records int, SiteId INTEGER)";
                                break;
                            case "SYNCHISTORY":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS synchistory (rowID INTEGER PRIMARY KEY, deviceId VARCHAR(20), synctype varchar(10), synctime varchar(20), filename VARCHAR(20), rowscount int, filesize int, deviceGUID varchar(30), SiteId INTEGER)";
                                break;
                            case "APP_ARCHIVE":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS app_archive (rowID INTEGER PRIMARY KEY, FileName VARCHAR(100), PackageName varchar(100),VersionCode varchar(20), VersionName varchar(20), PackageCreatetime varchar2(20), ArchiveTime varchar(20), FileSize int, HashCode varchar(40), AppName varchar(100), Platform varchar(50))";
                                break;
                            case "APP_SETTINGS":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS app_settings (rowID INTEGER PRIMARY KEY, UpdateOn varchar(20), SettingKey varchar(60), SettingValue varchar(100), SettingValueType varchar(20))";
                                break;
                            case "PATCH_ARCHIVE":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS Patch_archive (rowID INTEGER PRIMARY KEY, FileName VARCHAR(100), DeviceModel varchar(100), AndroidVer varchar(20),VersionCode varchar(20), VersionName varchar(20), PatchCreateTime varchar2(20), ArchiveTime varchar(20), FileSize int, HashCode varchar(40), Manifest varchar(2000), Manufacturer varchar(200), BuildName varchar(500), MinSupportedSDK varchar(20)  )";
                                break;
                            case "SCHEDULETASK":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS ScheduleTask (TaskId PRIMARY KEY, TaskType VARCHAR(30), TaskDeviceModel varchar(20), TaskAndroidVer varchar(20), TaskDateTime varchar(20), TaskInfo varchar2(2000), TaskStatus int(1), TaskRemarks varchar(500), TaskRestrictTimeBegin varchar(2), TaskRestrictTimeEnd varchar(20), IsRestrictTimeApplied int(1))";
                                break;
                            case "DEVICETRANS":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS  DeviceTrans (BatchId INTEGER PRIMARY KEY AUTOINCREMENT, synctime varchar(30) , deviceId varchar(20), deviceguid varchar(30), fileName varchar(100), filePath varchar(150), origFileName vrchar(100), origFilePath vrchar(150), resynctime varchar(30), resynccount INT, resyncenable INT, SiteId INTEGER)";
                                break;
                            case "SITE":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS  Site (Id INTEGER PRIMARY KEY AUTOINCREMENT, SiteName varchar(100), ShortName varchar2(10), IsEnabled int(1), DownloadPath varchar(200), UploadPath varchar(200), WatchPath int(1), CreateOn varchar(20), UpdateOn varchar(20))";
                            break;
                                
                        }
                        // validateTable reuses this same command and replaces its CommandText
                        // several times, so the lookup query is set again at the top of each pass.
                        validateTable(command, strVal, command.CommandText);
                    }

                    con.Close();
                }
            }
        }
        private static void validateTable(SQLiteCommand com,string table,string commandText)
        {
            // The split pieces stand for columns because none of the type sizes in the definitions
            // contain a comma. For example, the users definition gives 5 pieces, one per column.
            var words= commandText.Split(',');
            com.CommandText = "SELECT * FROM  pragma_table_info('" + table + "') AS p ORDER BY p.cid; ";
            SQLiteDataReader reader = com.ExecuteReader();
            bool isHavingRows = reader.HasRows;
            int cnt = 0;
            int lens= words.Count();
            if (isHavingRows)
            {
                string lstrFields = "";                
                string lstrFieldsDef = "";

                // Counts the stored columns. The name lists built alongside are not used later,
                // because the shared column list is read again after the rebuild.
                while (reader.Read())
                {
                    cnt++;
                    if(lstrFields!="")
                    {
                        lstrFields = lstrFields + ", ";
                        lstrFieldsDef = lstrFieldsDef + ", ";
                    }
                    lstrFields = lstrFields + Convert.ToString(reader["name"]);
                    lstrFieldsDef = lstrFieldsDef + Convert.ToString(reader["name"])+" "+Convert.ToString(reader["type"]);
                }
                // The reader must be closed before this command runs anything else on the same
                // connection.
                reader.Close();

                // Equal counts mean the table is kept untouched. For example, a stored users table
                // with 5 columns matches the 5 pieces of its definition; one with 4 columns falls
                // through to the rebuild.
                if (cnt == lens)
                {
                    reader.Close();
                    return;
                }
                // The rows are copied to tmp_<table> first so they survive the drop below.
                try
                {
                    com.CommandText = "Create table tmp_" + table +" as select * from "+ table;
                    com.ExecuteNonQuery();
                }
                catch(Exception ex)
                {
                    // If the copy fails, for example because a tmp_ table is left over from an
                    // earlier run, that table is dropped and the copy is made again. A second
                    // failure here is not caught and leaves this method.
                    com.CommandText = "drop table tmp_" + table;
                    com.ExecuteNonQuery();
                    com.CommandText = "Create table tmp_" + table + " as select * from " + table;
                    com.ExecuteNonQuery();
                }
                // Rebuild order matters: drop the old table, create it from the new definition,
                // copy the shared columns back, then drop the tmp_ copy. Copying before the create
                // would have no target table.
                try
                    {
                    com.CommandText = "drop table " + table;
                    com.ExecuteNonQuery();
                    com.CommandText = commandText;
                    com.ExecuteNonQuery();
                    // Only the columns that both tables have are listed, so old and new tables are
                    // paired by name, not by position, and a column dropped from the definition is
                    // left out.
                    com.CommandText = "select group_concat(name) from pragma_table_info('" + table + "') where upper(name) in (select upper(name) from pragma_table_info('tmp_" + table + "'))";
                    lstrFields = Convert.ToString(com.ExecuteScalar());
                    com.CommandText = $"insert into {table} ({lstrFields}) select {lstrFields} from tmp_{table}";
                    com.ExecuteNonQuery();
                    com.CommandText =  "drop table tmp_" + table;
                    com.ExecuteNonQuery();
                    return;
                    }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                    reader.Close();

                    com.CommandText = commandText;
                    com.ExecuteNonQuery();
                    return;
                }
            }
            else
            {
                // No stored columns means the table is missing, so it is simply created from the
                // definition.
                reader.Close();
                com.CommandText = commandText;
                com.ExecuteNonQuery();
            }

        }
        /// <summary>
        /// Adds one devicetrans row for a file sent to a device. It is async void, so callers
        /// cannot await it or see its errors. Errors from the insert are only logged.
        /// </summary>
        public static async void AddExportHistory(String DeviceId, string DeviceGUID, DeviceTransModel dtrans)
        {

            string lstrGuid=DeviceGUID;
            // A null or empty GUID is looked up from the devices table by device id. The lookup
            // runs outside the try, so its errors reach the caller.
            if(lstrGuid==null || lstrGuid.Length==0)
            {
                lstrGuid= GetDeviceGUID(DeviceId);
            }

            try
            {
                using (SQLiteConnection con = CreateConnection())
                {
                    using (SQLiteCommand command = con.CreateCommand())
                    {
                        con.Open();

                        string TimeStamp = DateTime.Now.ToString("yyyyMMddHHmmss");

                        // Passing null for BatchId lets the AUTOINCREMENT key assign the next
                        // batch number.
                        command.CommandText = "insert into devicetrans (Batchid, deviceid, deviceGUID , synctime, filename, filePath, origFileName, OrigFilePath, resynctime, resynccount, resyncenable, siteid) \r\n" +
                            "                                                                 values(null, $devid,    $guid,       $stime,   $fname,   $fpath,     $ofname,    $ofpath,       $rstime,    $rscount, $rsenable, $siteid)";
                        command.Parameters.AddWithValue("$devid", DeviceId);
                        command.Parameters.AddWithValue("$guid", lstrGuid);
                        command.Parameters.AddWithValue("$stime", dtrans.SyncTime);
                        command.Parameters.AddWithValue("$fname", dtrans.FileName);
                        command.Parameters.AddWithValue("$fpath", dtrans.FilePath);
                        command.Parameters.AddWithValue("$ofname", dtrans.OrigFileName);
                        command.Parameters.AddWithValue("$ofpath", dtrans.OrigFilePath);
                        command.Parameters.AddWithValue("$rstime", dtrans.ReSyncTime);
                        command.Parameters.AddWithValue("$rscount", dtrans.ReSyncCount);
                        command.Parameters.AddWithValue("$rsenable", dtrans.ReSyncEnable);
                        command.Parameters.AddWithValue("$siteid", dtrans.SiteId);
                        await Utility.Log("Runing query:" + command.CommandText );
                        command.ExecuteNonQuery();
                        con.Close();
                    }
                }
            }
            catch(Exception ex)
            {
                await Utility.LogError(ex);
            }
        }
        /// <summary>
        /// Returns the GUID of the device whose id matches, ignoring case. It gives "" when no row
        /// matches and " " when the stored GUID is NULL or empty. If several rows match, the last
        /// one read wins.
        /// </summary>
        public static String GetDeviceGUID(String deviceId)
        {
            String lstrGuid = "";

            using (SQLiteConnection con = CreateConnection())
            {
                using (SQLiteCommand command = con.CreateCommand())
                {
                    con.Open();

                    command.CommandText = "SELECT GUID FROM devices where lower(deviceid)=lower($devid)";
                    command.Parameters.AddWithValue("$devid", deviceId);
                    Utility.Log("GetDeviceGUID executing query:"+command.CommandText);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            lstrGuid = CheckDBNullStr(reader, "GUID", " ");
                        }
                    }
                    con.Close();
                    return lstrGuid;
                }
            }
        }
        /// <summary>
        /// Takes a batch out of the resync queue. It adds one to resynccount (2 becomes 3), stamps
        /// resynctime with the current local time as yyyyMMddHHmmss, and sets resyncenable to 0.
        /// GetResyncRecords then no longer returns that batch.
        /// </summary>
        public static async void ResyncDataDisable(int batchid)
        {
            try
            {
                using (SQLiteConnection con = CreateConnection())
                {
                    using (SQLiteCommand command = con.CreateCommand())
                    {
                        con.Open();

                        string TimeStamp = DateTime.Now.ToString("yyyyMMddHHmmss");

                        command.CommandText = "update devicetrans set resynccount=resynccount+1, resynctime=$stime, resyncenable=0 where BatchId=$batch";
                        command.Parameters.AddWithValue("$batch", batchid);
                        command.Parameters.AddWithValue("$stime", TimeStamp);

                        await Utility.Log("Runing query:" + command.CommandText);
                        command.ExecuteNonQuery();
                        con.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
        }
        /// <summary>
        /// Lists every devicetrans row whose resyncenable is 1. If reading fails, the error is
        /// logged and the rows read so far are returned, so callers can get a partial list but
        /// never null.
        /// </summary>
        public static async Task<List<DeviceTransModel>> GetResyncRecords()
        {
            List<DeviceTransModel> list = new List<DeviceTransModel>();
            try
            {
                using (SQLiteConnection con = CreateConnection())
                {
                    using (SQLiteCommand command = con.CreateCommand())
                    {
                        con.Open();
                        command.CommandText = "SELECT BatchId, DeviceId, DeviceGUID , SyncTime, FileName, FilePath, OrigFileName, OrigFilePath, ResyncTime, ResyncCount, ResyncEnable, SiteId FROM devicetrans where resyncenable=1";

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // NULL text columns become " " and NULL number columns become 0
                                // through the CheckDBNull helpers.
                                DeviceTransModel model = new DeviceTransModel();
                                model.BatchId = CheckDBNullInt32(reader, "BatchId");
                                model.DeviceId = CheckDBNullStr(reader, "DeviceId", " ");
                                model.DeviceGUID = CheckDBNullStr(reader, "DeviceGUID", " ");
                                model.SyncTime = CheckDBNullStr(reader, "SyncTime", " ");
                                model.FileName = CheckDBNullStr(reader, "FileName", " ");
                                model.FilePath = CheckDBNullStr(reader, "FilePath", " ");
                                model.OrigFileName = CheckDBNullStr(reader, "OrigFileName", " ");
                                model.OrigFilePath = CheckDBNullStr(reader, "OrigFilePath", " ");
                                model.ReSyncTime = CheckDBNullStr(reader, "ResyncTime", " ");
                                model.ReSyncCount = CheckDBNullInt32(reader, "ResyncCount");
                                model.ReSyncEnable = CheckDBNullInt32(reader, "ReSyncEnable");
                                model.SiteId = CheckDBNullInt32(reader, "SiteId");

                                list.Add(model);
                            }
                        }
                        con.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
            return list;
        }
        /// <summary>
        /// Reads a column by position and returns def for a NULL or empty value. Any exception,
        /// such as an index out of range, is logged and also gives def. With the default, a NULL
        /// column comes back as " ".
        /// </summary>
        public static String CheckDBNullStr(SQLiteDataReader reader, int fieldName, String def = " ")
        {
            try
            {
                if (reader[fieldName].GetType() == typeof(DBNull))
                {
                    return def;
                }
                if (Convert.ToString(reader[fieldName]) == null)
                {
                    return def;
                }
                if (Convert.ToString(reader[fieldName]).Length == 0)
                {
                    return def;
                }
                return Convert.ToString(reader[fieldName]);
            }
            catch (Exception ex)
            {
                Utility.Log(ex.Message);
            }
            return def;
        }
        /// <summary>
        /// Same rules as the positional overload, but looks the column up by name.
        /// </summary>
        public static String CheckDBNullStr(SQLiteDataReader reader, string fieldName, String def = " ")
        {
            try
            {
                if (reader[fieldName].GetType() == typeof(DBNull))
                {
                    return def;
                }
                if (Convert.ToString(reader[fieldName]) == null)
                {
                    return def;
                }
                if (Convert.ToString(reader[fieldName]).Length == 0)
                {
                    return def;
                }
                return Convert.ToString(reader[fieldName]);
            }
            catch (Exception ex)
            {
                Utility.Log(ex.Message);
            }
            return def;
        }
        /// <summary>
        /// Returns 0 for NULL, so a stored 0 and a missing value look the same to callers. Values
        /// that Convert.ToInt32 cannot handle still throw.
        /// </summary>
        public static int CheckDBNullInt32(SQLiteDataReader reader, string fieldName)
        {
            if (!DBNull.Value.Equals(reader[fieldName]))
            {
                return Convert.ToInt32(reader[fieldName]);
            }
            return 0;
        }
        public static int CheckDBNullInt32(SQLiteDataReader reader, int fieldName)
        {
            if (!DBNull.Value.Equals(reader[fieldName]))
            {
                return Convert.ToInt32(reader[fieldName]);
            }
            return 0;
        }
        /// <summary>
        /// 64-bit form of the NULL-to-0 read, for columns that can go past the int range.
        /// </summary>
        public static long CheckDBNullInt64(SQLiteDataReader reader, string fieldName)
        {
            if (!DBNull.Value.Equals(reader[fieldName]))
            {
                return Convert.ToInt64(reader[fieldName]);
            }
            return 0;
        }
        /// <summary>
        /// Starts from a settings object with every flag 0 and every text "", then replaces it with
        /// the credentials stored in App_Control row 1. Those credentials are kept AES-encrypted
        /// XML. If the row is missing or the stored text decrypts to nothing, the defaults are
        /// returned.
        /// </summary>
        public static async Task<SettingsNetCredentials> GetNetCredSettings()
        {
            SettingsNetCredentials setting = new SettingsNetCredentials();
            setting.IsActiveDownload = 0;
            setting.IsActiveUpload = 0;
            setting.IsDHServiceDisabled = 0;
            setting.Username = "";
            setting.DomainName = "";
            setting.Password = "";

            String netAccessSettings = string.Empty;
            try
            {
                using (SQLiteConnection con = CreateConnection())
                {
                    using (SQLiteCommand command = con.CreateCommand())
                    {
                        con.Open();
                        // Only row Id 1 is read, and a row whose NetAccess_Settings is NULL is
                        // filtered out, so Read returns false and the defaults stand.
                        command.CommandText = "SELECT * FROM App_Control WHERE Id=1 and NetAccess_Settings is NOT null";

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            bool rowsFound = reader.HasRows;
                            if (reader.Read())
                            {
                                netAccessSettings = CheckDBNullStr(reader, "NetAccess_Settings", " ");
                                if (netAccessSettings != null && netAccessSettings.Length > 0)
                                {
                                    string lstrSettings = Utility.DecryptStringAES(netAccessSettings);

                                    if (lstrSettings == null || lstrSettings.Length == 0)
                                    {
                                        Utility.Log("Credentials settings was null****");
                                    }
                                    else
                                    {

                                        // The defaults are replaced by whatever XMLToNetCred
                                        // returns, so a null from it is passed on to the caller.
                                        setting = await Utility.XMLToNetCred(lstrSettings);
                                        if (setting == null || setting.DomainName == null)
                                        {
                                            Utility.Log("Credentials settings was empty**");
                                        }
                                        else
                                        {
                                            Utility.Log("Credentials settings found");
                                        }

                                    }
                                }
                                else
                                {
                                    Utility.Log("NetAccess_Settings was null****");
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
        /// Returns the Site row with this id, or null when none exists. siteId is an int, so
        /// putting it straight into the SQL text cannot change the query's shape.
        /// </summary>
        public static async Task<SiteModel> GetSiteById(int siteId)
        {

            SiteModel model = null;
            using (SQLiteConnection con = CreateConnection())
            {
                using (SQLiteCommand command = con.CreateCommand())
                {
                    con.Open();
                    command.CommandText = $"SELECT * FROM Site where Id = {siteId}";

                    int rowCntr = 0;
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // Only the first row is read; Id is the primary key, so at most one row
                        // can match.
                        if (reader.Read())
                        {
                            rowCntr++;
                            if (rowCntr == 1)
                            {
                                model = new SiteModel();
                                model.Id = CheckDBNullInt32(reader, "Id");
                                model.SiteName = CheckDBNullStr(reader, "SiteName", " ");
                                model.ShortName = CheckDBNullStr(reader, "ShortName", " ");
                                model.IsEnabled = CheckDBNullInt32(reader, "IsEnabled");
                                model.DownloadPath = CheckDBNullStr(reader, "DownloadPath", " ");
                                model.UploadPath = CheckDBNullStr(reader, "UploadPath", ""); // "" when unset, so callers fall back to the UploadPath setting
                                model.WatchPath = CheckDBNullInt32(reader, "WatchPath");
                                model.CreateOn = CheckDBNullStr(reader, "CreateOn", " ");
                                model.UpdateOn = CheckDBNullStr(reader, "UpdateOn", " ");
                            }
                        }
                    }
                    con.Close();
                    return model;
                }
            }
        }
        /// <summary>
        /// Finds the site whose fileinfo records serve the given site: any site sharing its
        /// DownloadPath. For example, if sites 3 and 5 share a DownloadPath and fileinfo holds rows
        /// only for site 5, asking for 3 returns site 5.
        /// </summary>
        public static async Task<SiteModel> GetSiteForRefFilesById(int siteId)
        {
            int site = 0;
            using (SQLiteConnection con = CreateConnection())
            {
                using (SQLiteCommand command = con.CreateCommand())
                {
                    con.Open();
                    command.CommandText = $"SELECT distinct SiteId FROM fileinfo where SiteId in (select id from site  where DownloadPath in (select DownloadPath from site c where c.id = {siteId}))";

                    int rowCntr = 0;
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // Only the first distinct SiteId is used, and with no ORDER BY the choice
                        // between several is up to SQLite. With no match, site stays 0.
                        if (reader.Read())
                        {
                            rowCntr++;
                            if (rowCntr == 1)
                            {
                                site = CheckDBNullInt32(reader, "SiteId");
                            }
                        }
                    }
                    con.Close();
                }
            }
            // With site 0 the result is whatever GetSiteById returns for id 0, which is null
            // unless a Site row with Id 0 exists.
            SiteModel site1 = await DBUtility.GetSiteById(site);
            return site1;
        }
        /// <summary>
        /// Finds a device by GUID, ignoring case, and returns null when none matches. A null guid
        /// throws at ToLower before any query runs.
        /// </summary>
        public static async Task<Devices> GetDeviceByGuId(string guid)
        {

            Devices model = null;
            using (SQLiteConnection con = CreateConnection())
            {
                using (SQLiteCommand command = con.CreateCommand())
                {
                    con.Open();

                    command.CommandText = "SELECT * FROM devices where lower(GUID)=$guid";
                    // The parameter is lowercased here and the column through lower() in the SQL,
                    // so both sides of the comparison are lowercase.
                    command.Parameters.AddWithValue("$guid", guid.ToLower());

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        bool rowsFound = reader.HasRows;
                        if (reader.Read())
                        {
                            model = new Devices();
                            // Columns are read by position and rely on the devices column order in
                            // VerifyTables; validateTable rebuilds tables in that same order.
                            // Convert.ToInt32 throws on a NULL value in the other int columns
                            // read here, so those columns need stored values.
                            model.RowId = Convert.ToInt32(reader[0]);
                            model.DeviceId = Convert.ToString(reader[1]);
                            model.GUID = Convert.ToString(reader[2]);
                            model.AppVersion = Convert.ToString(reader[3]);
                            model.IsActive = Convert.ToInt32(reader[4]);
                            model.IsAuthorized = Convert.ToInt32(reader[5]);
                            model.LastInfo = Convert.ToString(reader[6]);
                            model.LastBatteryInfo = Convert.ToString(reader[7]);
                            // SiteId is the only column read through a NULL check, so devices with
                            // no site get 0 instead of an exception.
                            model.SiteId =CheckDBNullInt32(reader, 8);
                        }
                    }
                    con.Close();
                    return model;
                }
            }
        }
    }
}
