/*
 * Manages two kinds of SQLite files under the configured DatabasePath: one server database, and
 * one client database per site whose file name starts with the site id. The connection factories
 * create a missing file and at once build its tables through VerifyTables or VerifyClientDBTables.
 * Those methods call the same factory again, and because the file exists by then, the nested call
 * just returns a connection. validateTable keeps each existing table in step with its CREATE text
 * by rebuilding any table whose column count differs. Most other methods open their own
 * connection, run one task against devices, licence and App_control data, archives, settings,
 * sites or sync history, and then close it. The licence and settings writers reload the
 * App_control row into Program.ApplicationControl and Program.ApplicationLicence.
 */
using DordaZo.Helpers;
using DordaZo.Models;
using DordaZo.Models.Api;
using System.Configuration;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Xml;

namespace DordaZo.Database
{
    /// <summary>
    /// Has only static members. Methods that touch the database open their own connection, except
    /// validateTable, which works on the command it is given, so no two calls share a transaction.
    /// </summary>
    public static class DBUtility
    {

        #region "Server Tasks"

        /// <summary>
        /// Server database file name, joined to the configured DatabasePath by
        /// CreateServerDBConnection and InitializeServerDatabase.
        /// </summary>
        private static string DbfileName = "iStockServerDB.db3";
        /// <summary>
        /// Client database name; each site gets its own copy prefixed with the site id and an
        /// underscore, so site 3 uses "3_inStockClientDB.db3".
        /// </summary>
        private static string DbClientfileName = "inStockClientDB.db3";

        private static DataSet ds;
        private static SQLiteDataAdapter da;

        /// <summary>
        /// Returns an unopened connection that the caller opens and closes. On every call it makes
        /// sure the folder exists; on the first call it also creates the file and all server
        /// tables, then runs a lock probe before building the connection.
        /// </summary>
        public static SQLiteConnection CreateServerDBConnection()
        {
            string dbpath = Utility.getSettings("appSettings", "DatabasePath");
            string dbfile = Path.Combine(dbpath, DbfileName);

            // CreateDirectory does nothing when the folder already exists, so repeating it on
            // every call has no effect after the first.
            Directory.CreateDirectory(dbpath);
            if (!File.Exists(dbfile))
            {
                Utility.Log("Database not found so creating it:" + dbfile);
                // The file is created before VerifyTables runs because VerifyTables calls this
                // method again; with the file present, that nested call skips this block and
                // returns a plain connection instead of coming back here.
                SQLiteConnection.CreateFile(dbfile);
                VerifyTables();
                Task.Delay(2000).Wait();
            }

            string cs = string.Format("Data Source={0};Version=3;DefaultTimeout=5;", dbfile);

            // Runs a zero-timeout exclusive begin/commit probe. A busy database only makes it
            // return true, but any other SQLite error raised by the probe escapes from this method
            // to the caller.
            IsDatabaseLocked(cs);

            return new SQLiteConnection(cs);
        }

        /// <summary>
        /// Switches the server file to write-ahead logging. SQLite stores this journal mode in the
        /// file, so one successful call keeps it for every later connection. Errors are only
        /// logged, and the method returns normally.
        /// </summary>
        public static void InitializeServerDatabase()
        {
            try
            {
                string dbpath = Utility.getSettings("appSettings", "DatabasePath");
                string dbfile = Path.Combine(dbpath, DbfileName);
                string cs = string.Format("Data Source={0};Version=3;Default Timeout=5;", dbfile);
                // Opening here creates an empty file if none exists, and CreateServerDBConnection
                // builds tables only when it finds no file. The first CreateServerDBConnection
                // call must therefore come before this one for the tables to be created.
                using (SQLiteConnection con = new SQLiteConnection(cs))
                {
                    con.Open();
                    using (SQLiteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA journal_mode=WAL;";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }


        }

        /// <summary>
        /// Same journal switch for one site's client file, picked by the site id prefix; siteId
        /// defaults to 1. The same order rule holds: opening here creates an empty file, and
        /// CreateClientDBConnection builds client tables only when the file is missing.
        /// </summary>
        public static void InitializeClientDatabase(int siteId=1)
        {
            try
            {
                string dbpath = Utility.getSettings("appSettings", "DatabasePath");
                string dbfile = Path.Combine(dbpath, siteId.ToString() + "_" + DbClientfileName);
                string cs = string.Format("Data Source={0};Version=3;Default Timeout=5;", dbfile);
                using (SQLiteConnection con = new SQLiteConnection(cs))
                {
                    con.Open();
                    using (SQLiteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA journal_mode=WAL;";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }

        }

        /// <summary>
        /// Returns an unopened connection to the site's client file and builds the file and its
        /// tables when the file is missing. Unlike CreateServerDBConnection, it creates no folder
        /// and runs no lock probe, so DatabasePath must already exist or CreateFile throws.
        /// </summary>
        public static SQLiteConnection CreateClientDBConnection(int siteId)
        {
            string dbpath = Utility.getSettings("appSettings", "DatabasePath");
            string dbfile = Path.Combine(dbpath, siteId.ToString() + "_" + DbClientfileName);
            if (!File.Exists(dbfile))
            {
                Utility.Log("Client Database not found so creating it:" + dbfile);
                // The file is created before verifying because VerifyClientDBTables calls this
                // method again and would otherwise land back in this block.
                SQLiteConnection.CreateFile(dbfile);
                VerifyClientDBTables(siteId);
                Task.Delay(2000).Wait();
            }

            string cs = string.Format("Data Source={0};Version=3;Default Timeout=5;", dbfile);

            return new SQLiteConnection(cs);
        }

        /// <summary>
        /// Builds or upgrades the client tables one by one on a single open connection. Each table
        /// runs in its own try, so a failure is logged and waited on, and the loop moves on to the
        /// next table instead of stopping.
        /// </summary>
        public static void VerifyClientDBTables(int siteId)
        {
            using (SQLiteConnection sqlCon = CreateClientDBConnection(siteId))
            {
                using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                {
                    sqlCon.Open();

                    // Keys for the switch below. Every key needs a matching case; a key without
                    // one would leave the sqlite_master query in CommandText, and that text would
                    // be handed to validateTable as if it were the table definition.
                    var TableItems = new List<string>() {
                    "COSTCENTRE",
                    "STORELOCATION",                    
                    "PRODUCT",
                    "PRODUCTUOM",
                    "IMPRESTLIST",
                    "IMPRESTITEM",
                    "IMPRESTLOCATION",
                    "DISTCREDIT",
                    "FREERETURN",
                    "GOODSREC",
                    "IMPREST",
                    "ORDERS",
                    "REQUEST",
                    "STOCKTAKE"
                    };

                    foreach (var t in TableItems)
                    {
                        try
                        {
                            Utility.Log("Verifying Database Table:" + t).Wait();

                            sqlComm.CommandText = "SELECT upper(name) FROM sqlite_master WHERE upper(name)=$tbl";
                            sqlComm.Parameters.AddWithValue("$tbl", t);
                            sqlComm.ExecuteScalar();

                            Utility.Log("Verifying Database Table:" + t).Wait();
                            // Each CREATE text is both run by validateTable and split on commas to
                            // count the expected columns. Commas may therefore only separate
                            // columns; a type such as decimal(10,2) would add a phantom column to
                            // the count and force a rebuild on every start.
                            switch (t)
                            {
                                case "COSTCENTRE":
                                    sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS CostCentre (CostCentreId varchar primary key not null ,Description varchar )";
                                    break;
                                case "STORELOCATION":
                                    sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS StoreLocation (LocationId integer primary key not null ,Description varchar ,Name varchar )";
                                    break;
                                case "PRODUCT":
                                    sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS Product (ProductId integer primary key not null ,QuickCode varchar ,ShortCode varchar ,Generic varchar ,Strength varchar ,Form varchar ,PackDescription varchar ,Brand varchar )";
                                    break;
                                case "PRODUCTUOM":
                                    sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS ProductUOM (Id integer primary key autoincrement not null ,ProductId integer ,UOMId integer ,UOMDescription varchar ,EANCode varchar )";
                                    break;
                                case "IMPRESTLIST":
                                    sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS ImprestList (ListId integer primary key not null ,CostCenterId varchar ,Description varchar )";
                                    break;
                                case "IMPRESTITEM":
                                    sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS ImprestItem (Id integer primary key autoincrement not null ,LocationId varchar ,ProductId integer ,ListId integer )";
                                    break;
                                case "IMPRESTLOCATION":
                                    sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS ImprestLocation (LocationId varchar primary key not null ,Description varchar )";
                                    break;
                                case "DISTCREDIT":
                                    sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS DistCredit (Id integer primary key autoincrement not null ,CostCentreId varchar ,StoreLocId integer ,ProductId integer ,Cdate varchar ,Qpacks integer ,Qunits integer ,Cost float ,Price float )";
                                    break;
                                case "FREERETURN":
                                    sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS FreeReturn (Id integer primary key autoincrement not null ,ReturnType varchar ,StoreLocId integer ,ProductId integer ,Cdate varchar ,Qpacks integer ,Qunits integer )";
                                    break;
                                case "GOODSREC":
                                    sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS GoodsReceipt (Id integer primary key autoincrement not null ,OrderId varchar ,OrderItemId integer ,StoreLocId integer ,ProductId integer ,Cdate varchar ,Qpacks integer ,Qunits integer )";
                                    break;
                                case "IMPREST":
                                    sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS Imprest (Id integer primary key autoincrement not null ,ImpListId integer ,CostCentreId varchar ,ImpLocId varchar ,ProductId integer ,Cdate varchar ,Qpacks integer ,Qunits integer )";
                                    break;
                                case "ORDERS":
                                    sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS Orders (Id integer primary key autoincrement not null ,StoreLocId integer ,ProductId integer ,Cdate varchar ,Qpacks integer ,Qunits integer )";
                                    break;
                                case "REQUEST":
                                    sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS Request (Id integer primary key autoincrement not null ,CostCentreId varchar ,ProductId integer ,Cdate varchar ,Qpacks integer ,Qunits integer )";
                                    break;
                                case "STOCKTAKE":
                                    sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS Stocktake (Id integer primary key autoincrement not null ,StoreLocId integer ,ProductId integer ,Cdate varchar ,Qpacks integer ,Qunits integer )";
                                    break;
                            }
                            validateTable(sqlComm, t, sqlComm.CommandText);
                        }
                        catch (Exception ex)
                        {
                            Utility.LogError(ex).Wait();
                        }
                    }

                    sqlCon.Close();
                }
            }
        }

        /// <summary>
        /// Fills a DataTable from the server database with the given SQL. For up to two named text
        /// columns, it then adds a DateTime twin named &lt;name&gt;_Date, parsed with the fixed
        /// 14-digit pattern yyyyMMddHHmmss. The adapter is created here and assigned through the
        /// ref parameter, with a SQLiteCommandBuilder attached for the duration of the using block.
        /// </summary>
        public static System.Data.DataTable GetDataTable(ref SQLiteDataAdapter adapter, string sql, string dateitem, string dateitem2 = null)
        {
            DateTime d, d2;
            DataTable dt = new DataTable();
            using (SQLiteConnection DBConnection = CreateServerDBConnection())
            using (adapter = new SQLiteDataAdapter(sql, DBConnection))
            using (SQLiteCommandBuilder commandBuilder = new SQLiteCommandBuilder(adapter))
            {
                try
                {
                    // A failed fill is logged and not rethrown. The caller gets an empty or partly
                    // filled table and no sign of the error.
                    adapter.Fill(dt);
                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                }
                DBConnection.Close();
            }
            // dateitem must name a column of the result, because row[dateitem] throws for an
            // unknown name. The new column is added before the loop, so every row has the slot
            // even when parsing fails.
            if (dateitem != null)
            {
                DataColumn col = new DataColumn(dateitem + "_Date", typeof(DateTime));
                dt.Columns.Add(col);
                foreach (DataRow row in dt.Rows)
                {
                    // Values that don't match the 14-digit pattern exactly leave the new cell as
                    // DBNull. This includes DBNull source values, which ToString turns into an
                    // empty string.
                    if (DateTime.TryParseExact(row[dateitem].ToString(), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                    {

                        row[dateitem + "_Date"] = d;
                    }
                }
            }
            // Same conversion for a second column. If both arguments name the same column, this
            // Add throws, because a column named <name>_Date already exists.
            if (dateitem2 != null)
            {
                DataColumn col1 = new DataColumn(dateitem2 + "_Date", typeof(DateTime));
                dt.Columns.Add(col1);
                foreach (DataRow row in dt.Rows)
                {
                    if (DateTime.TryParseExact(row[dateitem2].ToString(), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d2))
                    {

                        row[dateitem2 + "_Date"] = d2;
                    }
                }
            }


            return dt;
        }

        /// <summary>
        /// Builds or upgrades every server table on one connection, running each definition through
        /// validateTable. There is no try inside the loop, so the first failure stops the loop and
        /// propagates; when called from CreateServerDBConnection, it propagates out of connection
        /// creation too.
        /// </summary>
        public static void VerifyTables()
        {
            using (SQLiteConnection sqlCon = CreateServerDBConnection())
            {
                using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                {
                    sqlCon.Open();

                    // Keys for the switch below; each must match a case, for the same reason as in
                    // VerifyClientDBTables. The column-count rule for commas in the definitions
                    // applies here as well.
                    var TableItems = new List<string>(){
                    "APP_CONTROL",
                    "USERS",
                    "DEVICES",
                    "FILEINFO",
                    "SYNCHISTORY",
                    "APP_ARCHIVE",
                    "APP_SETTINGS",
                    "PATCH_ARCHIVE",
                    "SCHEDULETASK",
                    "DEVICETRANS",
                    "SITE"
                    };

                    foreach (var t in TableItems)
                    {
                        sqlComm.CommandText = "SELECT upper(name) FROM sqlite_master WHERE upper(name)=$tbl";
                        sqlComm.Parameters.AddWithValue("$tbl", t);
                        sqlComm.ExecuteScalar();

                        switch (t)
                        {
                            case "APP_CONTROL":
                                // Id has no declared type, so SQLite accepts any value in it.
                                // LoadAppControlSetting and the App_control writers always address
                                // the row with Id=1.
                                sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS App_control "
                                    + "(Id PRIMARY Key,"
                                    + "RegisteredName varchar(60), "
                                    + "AuthKey varchar(60), "
                                    + "ServerId varchar(60), "
                                    + "Service_version varchar(12),"
                                    + "AdminControl_version varchar(12),"
                                    + "DeviceApp_Version varchar(12), "
                                    + "Control_Settings TEXT, "
                                    + "ThemeMode varchar(20), "
                                    + "ServerName varchar(20), "
                                    + "Wifi_Settings TEXT, "
                                    + "RefFile_Settings TEXT, "
                                    + "TZName varchar(60), "
                                    + "NetAccess_Settings TEXT"
                                    + ")";
                                break;
                            case "DEVICES":
                                //LastInfo Field Contains --> DeviceId, AndroidId, Manufacturer, Brand, Model, BuildNumber, AndroidVer, SDK
                                //LastBatteryInfo field contains --> Battery%=Half,PowerSource=NoCharging
                                sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS devices (rowID INTEGER PRIMARY KEY, deviceId VARCHAR(20), GUID VARCHAR(40),"
                                        + "AppVersion varchar(30), "
                                        + "isActive int(1), isAuthorized int(1), LastInfo varchar(2000), "
                                        + "LastBatteryInfo varchar(1000), SiteId INTEGER)";
                                break;
                            case "USERS":
                                sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS users (rowID INTEGER PRIMARY KEY, "
                                    + "userId VARCHAR(12), name VARCHAR(25), passwd VARCHAR(20), isActive int(1))";
                                break;
                            case "FILEINFO":
                                sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS fileinfo (rowID INTEGER PRIMARY KEY, filename VARCHAR(20), "
                                    + "updateon VARCHAR(20), hashcode varchar(40), size int, datastatus int, "
                                    + "total_records int, loaded_records int, Skipped_Records int, SiteId INTEGER)";
                                break;
                            case "SYNCHISTORY":
                                //SyncTypes : ONLINE, OFFLINE 
                                sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS synchistory (rowID INTEGER PRIMARY KEY, deviceId VARCHAR(20), synctype varchar(10), "
                                   + "synctime varchar(20), filename VARCHAR(20), rowscount int, filesize int, deviceGUID varchar(30), SiteId INTEGER)";
                                break;
                            case "APP_ARCHIVE":
                                sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS app_archive (rowID INTEGER PRIMARY KEY, "
                                    + "FileName VARCHAR(100), PackageName varchar(100),"
                                    + "VersionCode varchar(20), VersionName varchar(20), "
                                    + "PackageCreatetime varchar2(20), "
                                    + "ArchiveTime varchar(20), "
                                    + "FileSize int, HashCode varchar(40), AppName varchar(100), Platform varchar(50))";
                                break;
                            case "APP_SETTINGS":
                                sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS app_settings (rowID INTEGER PRIMARY KEY, UpdateOn varchar(20), SettingKey varchar(60), "
                                    + "SettingValue varchar(100), SettingValueType varchar(20))";
                                break;

                            case "PATCH_ARCHIVE":
                                sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS Patch_archive (rowID INTEGER PRIMARY KEY, "
                                + "FileName VARCHAR(100), DeviceModel varchar(100), AndroidVer varchar(20),"
                                + "VersionCode varchar(20), VersionName varchar(20), PatchCreateTime varchar2(20), "
                                + "ArchiveTime varchar(20), "
                                + "FileSize int, HashCode varchar(40), Manifest varchar(2000), "
                                + "Manufacturer varchar(200), BuildName varchar(500), MinSupportedSDK varchar(20)  )";
                                break;

                            case "SCHEDULETASK":
                                // TaskId has no declared type; SaveScheduleTask binds it as a
                                // parameter and LoadScheduleTask reads it back as a string.
                                sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS ScheduleTask (TaskId PRIMARY KEY, "
                                + "TaskType VARCHAR(30), TaskDeviceModel varchar(20), TaskAndroidVer varchar(20), "
                                + "TaskDateTime varchar(20), TaskInfo varchar2(2000), TaskStatus int(1), "
                                + "TaskRemarks varchar(500), TaskRestrictTimeBegin varchar(2), TaskRestrictTimeEnd varchar(20), IsRestrictTimeApplied int(1))";
                                break;

                            case "DEVICETRANS":
                                // BatchId is AUTOINCREMENT, so SQLite does not reuse ids after
                                // deletes. ResyncDataEnable and ResyncDataDisable address rows by
                                // this id.
                                sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS  DeviceTrans (BatchId INTEGER PRIMARY KEY AUTOINCREMENT, synctime varchar(30) , deviceId varchar(20), "
                                    + "deviceguid varchar(30), fileName varchar(100), filePath varchar(150), "
                                    + "origFileName vrchar(100), origFilePath vrchar(150), resynctime varchar(30), resynccount INT, resyncenable INT, SiteId INTEGER)";
                                break;
                            case "SITE":
                                // Site ids come from AUTOINCREMENT and start at 1. SaveSiteSetting
                                // treats an Id of 0 as a new site, and GetAllSitesForWatcher
                                // groups rows on DownloadPath.
                                sqlComm.CommandText = "CREATE TABLE IF NOT EXISTS  Site (Id INTEGER PRIMARY KEY AUTOINCREMENT, SiteName varchar(100), ShortName varchar2(10), " +
                                    "IsEnabled int(1), DownloadPath varchar(200), UploadPath varchar(200), WatchPath int(1), CreateOn varchar(20), UpdateOn varchar(20))";
                                break;
                        }
                        validateTable(sqlComm, t, sqlComm.CommandText);
                    }

                    sqlCon.Close();
                }
            }
        }

        private static void validateTable(SQLiteCommand com, string table, string commandText)
        {
            // Only the number of pieces is used. The type text is never compared, so changing a
            // column's type without adding or removing a column leaves the existing table
            // untouched.
            string[] tmp = commandText.Split(',');
            com.CommandText = "SELECT * FROM  pragma_table_info('" + table + "') AS p ORDER BY p.cid; ";
            SQLiteDataReader rd = com.ExecuteReader();
            // HasRows is false when the table doesn't exist yet, which sends control to the plain
            // create in the else branch.
            bool flag = rd.HasRows;
            int cols = 0;
            int execols = tmp.Count();
            if (flag)
            {
                string flds = "";
                string tblflds = "";
                while (rd.Read())
                {
                    cols += 1;
                    if (flds != "")
                    {
                        flds += ", ";
                        tblflds += ", ";
                    }
                    // flds collects the current column names, such as "rowID, deviceId, GUID", and
                    // later serves as both the target and the source list of the copy back. Every
                    // old column must therefore still exist under the same name in the new
                    // definition, or that insert fails.
                    flds += Convert.ToString(rd["name"]);
                    tblflds += Convert.ToString(rd["name"]) + " " + Convert.ToString(rd["type"]);
                }
                // The reader must be closed before the same command runs another statement on this
                // connection.
                rd.Close();
                if (cols == execols)
                {
                    rd.Close();
                    return;
                }
                // CREATE TABLE AS SELECT copies rows and column names but no keys or constraints,
                // which is all a holding copy needs.
                try
                {
                    //Create a table copy
                    com.CommandText = "Create table tmp_" + table + " as select * from " + table;
                    com.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    //Delete existing table and create it again
                    com.CommandText = "drop table tmp_" + table;
                    // Reached when a tmp_ table left from an earlier attempt blocks the create; it
                    // is dropped and the copy is taken again. If this second attempt fails, the
                    // exception leaves validateTable.
                    com.ExecuteNonQuery();
                    com.CommandText = "Create table tmp_" + table + " as select * from " + table;
                    com.ExecuteNonQuery();
                }

                // From here the original table is gone. If any step fails, the catch below
                // recreates the table empty from commandText, and its old rows remain only in
                // tmp_<table>, which that path does not drop.
                try
                {
                    //Delete the original table
                    com.CommandText = "drop table " + table;
                    com.ExecuteNonQuery();

                    //Create a new table using current design
                    com.CommandText = commandText;
                    // The new definition may add columns; after the copy, old rows hold NULL in
                    // those columns unless the definition gives a default.
                    com.ExecuteNonQuery();


                    //Copy data from temp table to new one
                    com.CommandText = $"insert into {table} ({flds}) select {flds} from tmp_{table}";
                    // Only the old columns are listed, so new columns take their defaults. For an
                    // AUTOINCREMENT or INTEGER PRIMARY KEY column that existed before, the old key
                    // values are copied unchanged.
                    com.ExecuteNonQuery();

                    //Delete temp table whish we do not need now
                    com.CommandText = "drop table tmp_" + table;
                    com.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                    rd.Close();

                    // Every definition uses CREATE TABLE IF NOT EXISTS. If the failure came after
                    // the new table was created, this statement does nothing; if it came right
                    // after the drop, it creates the table empty.
                    com.CommandText = commandText;
                    com.ExecuteNonQuery();
                }
            }
            else
            {
                // No existing table: close the reader and run the definition as it is.
                rd.Close();
                com.CommandText = commandText;
                com.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes devices rows whose GUID matches without regard to case, by upper-casing both
        /// sides. It returns false only when an exception occurs, so a GUID that matches nothing
        /// still returns true. A null deviceGUID throws inside the try and also yields false.
        /// </summary>
        public static bool DeleteDeviceRecord(string deviceGUID)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        sqlComm.CommandText = "delete from Devices WHERE upper(GUID)=$devGUID";
                        sqlComm.Parameters.AddWithValue("$devGUID", deviceGUID.ToUpper());
                        sqlComm.ExecuteNonQuery();
                        sqlCon.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads every devices row by position, so it depends on the column order rowID, deviceId,
        /// GUID, AppVersion, isActive, isAuthorized, LastInfo, LastBatteryInfo, SiteId set in
        /// VerifyTables. The method has no await, so it runs to completion before returning its
        /// task. Exceptions are not caught here.
        /// </summary>
        public static async Task<List<DeviceModel>> LoadAllDeviceRec()
        {
            List<DeviceModel> lst = new List<DeviceModel>();

            using (SQLiteConnection sqlCon = CreateServerDBConnection())
            {
                using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                {
                    sqlCon.Open();
                    sqlComm.CommandText = "SELECT * FROM devices";
                    using (SQLiteDataReader drd = sqlComm.ExecuteReader())
                    {
                        bool flag = drd.HasRows;

                        while (drd.Read())
                        {
                            DeviceModel rec = new DeviceModel() { };
                            rec.DV_RowId = Convert.ToInt32(drd[0]);
                            // Convert.ToString turns DBNull into an empty string, so the text
                            // fields never come back null.
                            rec.DV_DeviceId = Convert.ToString(drd[1]);
                            rec.DV_GUID = Convert.ToString(drd[2]);
                            rec.DV_AppVersion = Convert.ToString(drd[3]);
                            // Convert.ToInt32 throws on DBNull, so a row with a NULL isActive,
                            // isAuthorized or SiteId ends the whole read with an exception. Rows
                            // copied by a validateTable rebuild hold NULL in any column added by
                            // that rebuild.
                            rec.DV_IsActive = Convert.ToInt32(drd[4]);
                            rec.DV_IsAuthorized = Convert.ToInt32(drd[5]);
                            rec.DV_LastInfo = Convert.ToString(drd[6]);
                            rec.DV_LastBatteryInfo = Convert.ToString(drd[7]);
                            rec.DV_SiteId = Convert.ToInt32(drd[8]);
                            lst.Add(rec);
                        }
                    }
                    sqlCon.Close();
                }
            }
            return lst;
        }

        /// <summary>
        /// Matches deviceid exactly, case included, and fills the result only from the first row.
        /// With no match, it returns a DeviceModel whose fields keep their defaults rather than
        /// null, so a miss can't be detected with a null check.
        /// </summary>
        public static async Task<DeviceModel> GetDeviceByDeviceId(string deviceId)
        {
            DeviceModel rec = new DeviceModel() { };

            using (SQLiteConnection sqlCon = CreateServerDBConnection())
            {
                using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                {
                    sqlCon.Open();
                    sqlComm.CommandText = "SELECT * FROM devices where deviceid=$devid";
                    sqlComm.Parameters.AddWithValue("$devid", deviceId);
                    using (SQLiteDataReader drd = sqlComm.ExecuteReader())
                    {
                        bool flag = drd.HasRows;

                        if (drd.Read())
                        {
                            rec.DV_RowId = Convert.ToInt32(drd[0]);
                            rec.DV_DeviceId = Convert.ToString(drd[1]);
                            rec.DV_GUID = Convert.ToString(drd[2]);
                            rec.DV_AppVersion = Convert.ToString(drd[3]);
                            rec.DV_IsActive = Convert.ToInt32(drd[4]);
                            rec.DV_IsAuthorized = Convert.ToInt32(drd[5]);
                            rec.DV_LastInfo = Convert.ToString(drd[6]);
                            rec.DV_LastBatteryInfo = Convert.ToString(drd[7]);
                            rec.DV_SiteId = Convert.ToInt32(drd[8]);
                        }
                    }
                    sqlCon.Close();
                }
            }
            return rec;
        }

        /// <summary>
        /// Writes info into LastInfo when infoType is "DeviceInfo", or into LastBatteryInfo when it
        /// is "BatteryInfo", matching deviceid exactly. Single quotes in info become backticks
        /// before saving, so "it's" is stored as "it`s". A null info throws before the try and
        /// reaches the caller; other failures return false.
        /// </summary>
        public static bool UpdateDeviceInfo(string devid, string infoType, string info)
        {
            //LastInfo Field Contains --> DeviceId, AndroidId, Manufacturer, Brand, Model, BuildNumber, AndroidVer, SDK
            //LastBatteryInfo field contains --> Battery%=Half,PowerSource=NoCharging
            string res = info.Replace("'", "`");
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        // Equals is case-sensitive, so "deviceinfo" or any other spelling selects
                        // neither column, and no update statement is set up.
                        if (infoType.Equals("DeviceInfo"))
                        {
                            sqlComm.CommandText = "update Devices set LastInfo = $info WHERE deviceid=$devid";
                        }
                        else if (infoType.Equals("BatteryInfo"))
                        {
                            sqlComm.CommandText = "update Devices set LastBatteryInfo = $info WHERE deviceid=$devid";
                        }

                        if (sqlComm.CommandText != null)
                        {
                            sqlComm.Parameters.AddWithValue("$info", res);
                            sqlComm.Parameters.AddWithValue("$devid", devid);
                            sqlComm.ExecuteNonQuery();
                        }
                        sqlCon.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// With isSwitch true, status is taken as the current value and its opposite is written: 1
        /// becomes 0, and any other value, such as 0 or 5, becomes 1. With isSwitch false, status
        /// is written unchanged. Rows are matched by lower-cased GUID, and false is returned only
        /// on an exception.
        /// </summary>
        public static bool AuthorizeDevice(string dguid, int status, bool isSwitch = true)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        int isauthorizedstatus = status;
                        if (isSwitch)
                        {
                            if (status == 1)
                            {
                                isauthorizedstatus = 0;
                            }
                            else
                            {
                                isauthorizedstatus = 1;
                            }
                        }
                        // The status is an int, so only a number ends up in the SQL text; the GUID
                        // goes through a parameter.
                        sqlComm.CommandText = $"update Devices set isAuthorized = {isauthorizedstatus} WHERE lower(guid)=$guid";
                        sqlComm.Parameters.AddWithValue("$guid", dguid.ToLower());
                        sqlComm.CommandTimeout = 60;
                        sqlComm.ExecuteNonQuery();
                        sqlCon.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same toggle rule as AuthorizeDevice, applied to isActive: with isSwitch true, 1 becomes
        /// 0 and anything else becomes 1. Rows are matched by upper-cased deviceid, not by GUID.
        /// Returns false only on an exception, including a null devid.
        /// </summary>
        public static bool ActiveDeactiveDevice(string devid, int status, bool isSwitch = true)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        int isactivestatus = status;
                        if (isSwitch)
                        {
                            if (status == 1)
                            {
                                isactivestatus = 0;
                            }
                            else
                            {
                                isactivestatus = 1;
                            }
                        }

                        sqlComm.CommandText = "update Devices set isActive = $newstatus WHERE upper(deviceid)=$devid";
                        sqlComm.Parameters.AddWithValue("$newstatus", isactivestatus);
                        sqlComm.Parameters.AddWithValue("$devid", devid.ToUpper());
                        sqlComm.ExecuteNonQuery();
                        sqlCon.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves a device row to another site. A zero rowid or siteId is refused up front with
        /// false; after that, false means an exception occurred. A rowid that matches no row still
        /// returns true.
        /// </summary>
        public static bool UpdateDeviceSite(int rowid, int siteId)
        {
            if (rowid == 0 || siteId == 0)
            {
                return false;
            }

            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
 
                        // rowId is the INTEGER PRIMARY KEY of devices, the same value that
                        // LoadAllDeviceRec returns as DV_RowId.
                        sqlComm.CommandText = "update Devices set SiteId = $newsite WHERE rowId=$rowid";
                        sqlComm.Parameters.AddWithValue("$newsite", siteId);
                        sqlComm.Parameters.AddWithValue("$rowid", rowid);
                        sqlComm.ExecuteNonQuery();
                        sqlCon.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the single App_control row with Id 1 into a Settings_App_Control. A stored
        /// Control_Settings value is decrypted only after VerifyLicence accepts it; otherwise it
        /// becomes empty. When the row is missing or Control_Settings ends up empty, the method
        /// inserts a default row if needed, builds a free licence, hands it to
        /// VerifyAndSaveAppControlEncryptedSetting, and reads the row again. Exceptions are logged,
        /// and whatever has been filled in so far is returned.
        /// </summary>
        public static async Task<Settings_App_Control> LoadAppControlSetting()
        {
            Settings_App_Control appc = new Settings_App_Control();
            string strsettings = string.Empty;

            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        sqlComm.CommandText = "SELECT * FROM App_Control WHERE Id=1";
                        // flag records whether the row exists. It later decides between inserting
                        // a default row and only replacing the licence.
                        bool flag = false;
                        using (SQLiteDataReader drd = sqlComm.ExecuteReader())
                        {
                            flag = drd.HasRows;

                            if (drd.Read())
                            {

                                // The CheckDBNull helpers turn NULL columns into "" or 0, so none
                                // of these fields end up null.
                                appc.Id = DBUtility.CheckDBNullInt32(drd, "Id");
                                appc.RegisteredName = DBUtility.CheckDBNullStr(drd, "RegisteredName");
                                appc.AuthKey = DBUtility.CheckDBNullStr(drd, "AuthKey");
                                appc.ServerId = DBUtility.CheckDBNullStr(drd, "ServerId");
                                appc.Service_version = DBUtility.CheckDBNullStr(drd, "Service_version");
                                appc.AdminControl_version = DBUtility.CheckDBNullStr(drd, "AdminControl_version");
                                appc.DeviceApp_Version = DBUtility.CheckDBNullStr(drd, "DeviceApp_Version");
                                appc.ThemeMode = DBUtility.CheckDBNullStr(drd, "ThemeMode");
                                appc.ServerName = DBUtility.CheckDBNullStr(drd, "ServerName");
                                appc.Wifi_Settings = DBUtility.CheckDBNullStr(drd, "Wifi_Settings");
                                appc.RefFile_Settings = DBUtility.CheckDBNullStr(drd, "RefFile_Settings");
                                appc.TZName = DBUtility.CheckDBNullStr(drd, "TZName");
                                appc.NetAccess_Settings = DBUtility.CheckDBNullStr(drd, "NetAccess_Settings");
                                // An empty TZName is filled from the local time zone, converted
                                // from a Windows id to an IANA name when the converter knows it,
                                // and written back. The update has no WHERE clause, so it sets
                                // TZName on every App_control row.
                                if (appc.TZName == null || appc.TZName.Length == 0)
                                {
                                    string tzname = TimeZoneConverter.TZConvert.TryWindowsToIana(TimeZoneInfo.Local.Id, out string ianaName) ? ianaName : TimeZoneInfo.Local.Id; // off Windows the local id is already IANA
                                    appc.TZName = tzname;
                                    using (SQLiteCommand tzComm = sqlCon.CreateCommand())
                                    {
                                        tzComm.CommandText = "update App_control set TZName='" + tzname + "'";
                                        tzComm.ExecuteNonQuery();
                                    }
                                }
                                
                                // CheckDBNullStr never returns null, so Length can be read
                                // directly.
                                strsettings = DBUtility.CheckDBNullStr(drd, "Control_Settings");
                                if (strsettings.Length > 0)
                                {
                                    // VerifyLicence decrypts the stored value and checks its
                                    // application name and server id. A value that fails leaves
                                    // Control_Settings empty, which leads into the free-licence
                                    // block below, so a stored licence for another processor id
                                    // gets replaced by a new free one if that one passes.
                                    if (await VerifyLicence(strsettings))
                                    {
                                        appc.Control_Settings = Utility.DecryptStringAES(strsettings);
                                    }
                                    else
                                    {
                                        appc.Control_Settings = "";
                                    }
                                }
                                else
                                {
                                    appc.Control_Settings = "";
                                }
                            }

                        }
                        // appc is created at the top and never reassigned, so this test comes down
                        // to a missing row or an empty Control_Settings. The second case also
                        // covers a licence that failed verification.
                        if (!flag || appc == null || appc.Control_Settings.Length==0)
                        {//Add your Free3DayLicence --> This is done when DB is initially created and No App_Control Setting has been retrieved
                            Utility.Log("Registration details not found, adding Free3DayLicence!");

                            // Only a missing row gets the default insert. An existing row keeps
                            // its other columns and only has its licence replaced.
                            if (!flag)
                            {
                                Settings_App_Control freeDaysApp = new Settings_App_Control();
                                DateTime CurrentDtTime = DateTime.Now;
                                string dtandtime = CurrentDtTime.ToString("yyyyMMddHHmmss");

                                Version? version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                                freeDaysApp.Id = 1;
                                freeDaysApp.RegisteredName = "Unregistered";
                                freeDaysApp.AuthKey = "";
                                // ServerId holds this machine's processor id, the value the
                                // licence checks later compare with the licence's serverid.
                                freeDaysApp.ServerId = Utility.GetProcessorID();
                                freeDaysApp.AdminControl_version = version.ToString();
                                freeDaysApp.Service_version = "";
                                freeDaysApp.DeviceApp_Version = "";
                                freeDaysApp.Control_Settings = "";
                                freeDaysApp.ThemeMode = "Default";
                                freeDaysApp.ServerName = "";
                                string tzname = TimeZoneConverter.TZConvert.TryWindowsToIana(TimeZoneInfo.Local.Id, out string ianaName) ? ianaName : TimeZoneInfo.Local.Id; // off Windows the local id is already IANA
                                freeDaysApp.TZName = tzname;
                                // Default reference-file settings: one entry for each name in
                                // Constants.RefFileList, marked required, for site 1.
                                var refsettings =await GetDefaultRefFileSettings();
                                freeDaysApp.RefFile_Settings = refsettings;



                                // Values are placed into the SQL text inside single quotes.
                                // NetAccess_Settings is null on the new object and interpolates as
                                // an empty string; Wifi_Settings is not listed, so it stays NULL.
                                sqlComm.CommandText = $"INSERT INTO App_control(Id, RegisteredName, AuthKey, ServerId, Service_version, AdminControl_version, DeviceApp_Version, Control_Settings, ThemeMode, ServerName, RefFile_Settings, TZName, NetAccess_Settings ) VALUES" +
                                    $"({freeDaysApp.Id}, '{freeDaysApp.RegisteredName}', '{freeDaysApp.AuthKey}', '{freeDaysApp.ServerId}', '{freeDaysApp.Service_version}', '{freeDaysApp.AdminControl_version}', '{freeDaysApp.DeviceApp_Version}', '{freeDaysApp.Control_Settings}', '{freeDaysApp.ThemeMode}','{freeDaysApp.ServerName}', '{freeDaysApp.RefFile_Settings}', '{freeDaysApp.TZName}', '{freeDaysApp.NetAccess_Settings}' )";
                                sqlComm.ExecuteNonQuery();
                            }

                            // The free licence is serialized to XML, encrypted, and sent through
                            // the same checks as any other licence. If it passes, it is stored and
                            // this method runs again from inside the save, now finding a non-empty
                            // Control_Settings. If it fails, nothing is stored, and the reread
                            // below still finds Control_Settings empty.
                            XmlDocument xmlRes = await Utility.ObjToXML(Utility.CreateFreeLic());
                            var res = await VerifyAndSaveAppControlEncryptedSetting(Utility.EncryptStringAES(xmlRes.InnerXml));


                            // Reread after the save; this time the stored value is decrypted
                            // without calling VerifyLicence again.
                            sqlComm.CommandText = "SELECT * FROM App_Control WHERE Id=1";
                            using (SQLiteDataReader drd = sqlComm.ExecuteReader())
                            {
                                if (drd.Read())
                                {
                                    appc.Id = DBUtility.CheckDBNullInt32(drd, "Id");
                                    appc.RegisteredName = DBUtility.CheckDBNullStr(drd, "RegisteredName");
                                    appc.AuthKey = DBUtility.CheckDBNullStr(drd, "AuthKey");
                                    appc.ServerId = DBUtility.CheckDBNullStr(drd, "ServerId");
                                    appc.Service_version = DBUtility.CheckDBNullStr(drd, "Service_version");
                                    appc.AdminControl_version = DBUtility.CheckDBNullStr(drd, "AdminControl_version");
                                    appc.DeviceApp_Version = DBUtility.CheckDBNullStr(drd, "DeviceApp_Version");
                                    appc.ThemeMode = DBUtility.CheckDBNullStr(drd, "ThemeMode");
                                    appc.ServerName = DBUtility.CheckDBNullStr(drd, "ServerName");
                                    appc.Wifi_Settings = DBUtility.CheckDBNullStr(drd, "Wifi_Settings");
                                    appc.TZName = DBUtility.CheckDBNullStr(drd, "TZName");
                                    strsettings = DBUtility.CheckDBNullStr(drd, "Control_Settings");
                                    appc.RefFile_Settings = DBUtility.CheckDBNullStr(drd, "RefFile_Settings");
                                    if (strsettings.Length > 0)
                                    {
                                        appc.Control_Settings = Utility.DecryptStringAES(strsettings);
                                    }
                                    else
                                    {
                                        appc.Control_Settings = "";
                                    }
                                }
                            }
                        }

                        sqlCon.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
            return appc;
        }

        /// <summary>
        /// Builds one SettingsRefFiles per name in Constants.RefFileList, each with IsNotRequired 0
        /// and SiteId 1, and returns the XML text of that list. It blocks on ObjToXML through
        /// .Result and has no await, so it completes synchronously.
        /// </summary>
        public static async Task<string> GetDefaultRefFileSettings()
        {
            List<SettingsRefFiles> lst = new List<SettingsRefFiles>() { };
            foreach (var f in Constants.RefFileList)
            {
                SettingsRefFiles srf = new SettingsRefFiles() { };
                srf.FileName = f;
                srf.IsNotRequired = 0;
                srf.SiteId = 1;
                lst.Add(srf);
            }
            XmlDocument xmlRes = Utility.ObjToXML(lst).Result;
            return xmlRes.InnerXml;
        }

        /// <summary>
        /// Writes the registration name, key and control_settings to the Id 1 row, then reloads the
        /// row and refreshes Program.ApplicationControl and Program.ApplicationLicence. With a
        /// non-null settings object, the name and key come from it and control_settings gets its
        /// XML text from ObjToXML. With null, pregisteredname and pauthkey are used and
        /// control_settings is set to NULL, which sends the reload into its free-licence path.
        /// </summary>
        public static async Task SaveAppControlSetting(Api_LicenceQryResp settings, string pcompname, string pregisteredname, string pauthkey)
        {
            // Serialization runs before the try, so an exception from ObjToXML reaches the caller
            // instead of being logged.
            XmlDocument xmlRes = await Utility.ObjToXML(settings);
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();

                        DateTime CurrentDtTime = DateTime.Now;
                        string dtandtime = CurrentDtTime.ToString("yyyyMMddHHmmss");

                        if (settings != null)
                        {
                            sqlComm.CommandText = "update App_control set RegisteredName = $regname, AuthKey = $authkey, control_settings = $ctrl  where Id=1";
                            sqlComm.Parameters.AddWithValue("$regname", settings.registeredname);
                            sqlComm.Parameters.AddWithValue("$authkey", settings.authkey);
                            sqlComm.Parameters.AddWithValue("$ctrl", xmlRes.InnerXml.ToString());
                        }
                        else
                        {
                            sqlComm.CommandText = "update App_control set RegisteredName = $regname, AuthKey = $authkey, control_settings = null  where Id=1";
                            sqlComm.Parameters.AddWithValue("$regname", pregisteredname);
                            sqlComm.Parameters.AddWithValue("$authkey", pauthkey);
                        }

                        sqlComm.ExecuteNonQuery();
                        sqlCon.Close();
                        // The reload is waited on with Wait. LoadAppControlSetting catches its own
                        // exceptions, so Result holds its possibly partial object instead of
                        // throwing.
                        var res = LoadAppControlSetting(); res.Wait();
                        Program.ApplicationControl = res.Result;
                        // ApplicationLicence is parsed from Control_Settings as
                        // LoadAppControlSetting returned it, which is either the decrypted text or
                        // an empty string.
                        Program.ApplicationLicence = Utility.XmlToLicenceResp(Program.ApplicationControl.Control_Settings);
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }

        }

        /// <summary>
        /// Finds the reference-file setting for one file name and site in the XML held in
        /// Program.ApplicationControl.RefFile_Settings. It returns null when ApplicationControl
        /// isn't loaded or site is 0 or less. Otherwise it returns the first matching entry, or a
        /// new SettingsRefFiles(fn, 0, site) when nothing matches or no settings are stored. The
        /// default exists in memory only, and name matching is exact and case-sensitive.
        /// </summary>
        public static async Task<SettingsRefFiles> CheckRefFileAttr(string fn, int site)
        {
            SettingsRefFiles s;
            if (Program.ApplicationControl != null)
            {
                if (site > 0)
                {
                    string appsettings = Program.ApplicationControl.RefFile_Settings;
                    if (appsettings != null && appsettings.Length > 0)
                    {
                        var lst = await Utility.XMLToObjRefSettings(appsettings);
                        s = lst.Where(i => i.SiteId == site && i.FileName == fn).FirstOrDefault();
                    }
                    else
                    {
                        s = new SettingsRefFiles(fn, 0, site);
                    }
                    if (s == null)
                    {
                        s = new SettingsRefFiles(fn, 0, site);

                    }
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Stores the Wifi_Settings text as given on the Id 1 row, then reloads the row into
        /// Program.ApplicationControl and ApplicationLicence. Unlike SaveAppControlSetting and
        /// SaveRefFileSettings, which only log, it rethrows any exception after logging it.
        /// </summary>
        public static void SaveAppControlWifiSetting(string settings)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        DateTime CurrentDtTime = DateTime.Now;
                        string dtandtime = CurrentDtTime.ToString("yyyyMMddHHmmss");
                        sqlComm.CommandText = "update App_control set Wifi_Settings = $wifi  where Id=1";
                        sqlComm.Parameters.AddWithValue("$wifi", settings);
                        sqlComm.ExecuteNonQuery();
                        sqlCon.Close();
                        var res = LoadAppControlSetting(); res.Wait();
                        Program.ApplicationControl = res.Result;
                        Program.ApplicationLicence = Utility.XmlToLicenceResp(Program.ApplicationControl.Control_Settings);
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
                throw;
            }

        }

        /// <summary>
        /// Decrypts encryptedData, parses the licence XML, and saves only when the licence's
        /// appname equals the expected application name and its serverid equals this machine's
        /// processor id. On success, it stores the registered name, the auth key and the
        /// still-encrypted text on the Id 1 row, reloads App_control, and sets ApplicationLicence.
        /// It returns false on a null parse, on a mismatch, or after a logged exception.
        /// </summary>
        public static async Task<bool> VerifyAndSaveAppControlEncryptedSetting(string encryptedData)
        {
            string pcid = string.Empty;
            pcid = Utility.GetProcessorID();
            try
            {
                Api_LicenceQryResp appctrlResp = Utility.XmlToLicenceResp(Utility.DecryptStringAES(encryptedData));

                if (appctrlResp != null)
                {
                    // Both checks are exact, case-sensitive string comparisons, so a licence
                    // issued for another processor id is rejected.
                    if ((appctrlResp.appname != "VELVATIXInStock") || (appctrlResp.serverid != pcid))
                    {
                        await Utility.Log("VerifyAndSaveAppControlEncryptedSetting: License is invalid.********");
                        return false;
                    }
                    else
                    {
                        using (SQLiteConnection sqlCon = CreateServerDBConnection())
                        {
                            using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                            {
                                sqlCon.Open();
                                DateTime CurrentDtTime = DateTime.Now;
                                string dtandtime = CurrentDtTime.ToString("yyyyMMddHHmmss");
                                sqlComm.CommandText = "update App_control set RegisteredName = $regname, AuthKey = $authkey, control_settings = $ctrl  where Id=1";
                                sqlComm.Parameters.AddWithValue("$regname", appctrlResp.registeredname);
                                sqlComm.Parameters.AddWithValue("$authkey", appctrlResp.authkey);
                                sqlComm.Parameters.AddWithValue("$ctrl", encryptedData);
                                sqlComm.ExecuteNonQuery();
                                sqlCon.Close();

                                // The reload runs VerifyLicence on the value just stored and
                                // decrypts it into Program.ApplicationControl.Control_Settings.
                                var res = LoadAppControlSetting(); res.Wait();
                                Program.ApplicationControl = res.Result;
                                // ApplicationLicence takes the object parsed above, not a second
                                // parse of the reloaded text.
                                Program.ApplicationLicence = appctrlResp;
                            }
                        }
                        return true;
                    }
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }

            return false;

        }

        /// <summary>
        /// Runs the same decrypt, parse and two-field check as
        /// VerifyAndSaveAppControlEncryptedSetting but writes nothing to the database. It returns
        /// true only when both fields match; a null parse, a mismatch or a logged exception gives
        /// false. Each call also logs whether the check passed.
        /// </summary>
        public static async Task<bool> VerifyLicence(string encryptedData)
        {
            string pcid = string.Empty;
            // GetProcessorID runs before the try, so an exception there reaches the caller instead
            // of becoming false.
            pcid = Utility.GetProcessorID();

            try
            {
                Api_LicenceQryResp appctrlResp = Utility.XmlToLicenceResp(Utility.DecryptStringAES(encryptedData));

                if (appctrlResp != null)
                {
                    if ((appctrlResp.appname != "VELVATIXInStock") || (appctrlResp.serverid != pcid))
                    {
                        await Utility.Log("VerifyLicence: License is invalid.********");
                        return false;
                    }
                    else
                    {
                        await Utility.Log("VerifyLicence: License is valid.");
                        return true;
                    }

                }

            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
            return false;

        }

        /// <summary>
        /// Keeps one app_archive row per package name by deleting the old row and then inserting
        /// the new one. The two statements are not in a transaction, so a failed insert leaves the
        /// package with no row. Errors are logged and thrown on to the caller.
        /// </summary>
        public static async Task SaveApkSettings(AppArchive apk)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();

                        sqlComm.CommandText = "delete from app_archive where packagename=$pkg";
                        // This $pkg parameter stays in the collection and is reused by the insert
                        // below, which is why the insert doesn't add it again.
                        sqlComm.Parameters.AddWithValue("$pkg", apk.PackageName);
                        sqlComm.ExecuteNonQuery();

                        // FileSize is cast to int and written into the SQL text, while the other
                        // values are parameters. rowID is not listed, so SQLite assigns a new one.
                        sqlComm.CommandText = $"insert into app_archive(AppName, fileName, Platform, PackageName, VersionCode, versionName, packageCreatetime, archivetime, filesize, hashcode) " +
                            $"values ($appname, $filename, $platform, $pkg, $vcode, $vname, $pcreatetime, $archivetime, {(int)apk.FileSize}, $hashcode) ";
                        sqlComm.Parameters.AddWithValue("$appname", apk.AppName);
                        sqlComm.Parameters.AddWithValue("$filename", apk.FileName);
                        sqlComm.Parameters.AddWithValue("$platform", apk.Platform);
                        sqlComm.Parameters.AddWithValue("$vcode", apk.VersionCode);
                        sqlComm.Parameters.AddWithValue("$vname", apk.VersionName);
                        sqlComm.Parameters.AddWithValue("$pcreatetime", apk.PackageCreateTime);
                        sqlComm.Parameters.AddWithValue("$archivetime", apk.ArchiveTime);
                        sqlComm.Parameters.AddWithValue("$hashcode", apk.Hashcode);
                        sqlComm.ExecuteNonQuery();

                        sqlCon.Close();
                        Utility.Log("App archived hashcode="+apk.Hashcode);
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Deletes the app_archive row with the given rowId; file is used only in the log line. It
        /// returns true once the delete runs, whether or not a row matched, and false after a
        /// logged exception. Only the database row is removed here.
        /// </summary>
        public static async Task<bool> DeleteApkSetting(int fileId, string file)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();

                        sqlComm.CommandText = $"delete from app_archive where rowId={fileId}";
                        sqlComm.ExecuteNonQuery();
                        Utility.Log("App " + file + " has been deleted from store.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
            return false;
        }

        /// <summary>
        /// Returns every app_archive row as an AppArchive, with NULLs turned into empty strings or
        /// 0 by the CheckDBNull helpers. An exception while reading rows ends the loop, and the
        /// rows gathered so far are returned. An exception while opening or querying reaches the
        /// caller.
        /// </summary>
        public static async Task<List<AppArchive>> GetApkSettings()
        {
            List<AppArchive> applst = new List<AppArchive>();

            using (SQLiteConnection sqlCon = CreateServerDBConnection())
            {
                using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                {
                    sqlCon.Open();
                    sqlComm.CommandText = "SELECT * FROM app_archive";
                    int ctr = 0;
                    using (SQLiteDataReader drd = sqlComm.ExecuteReader())
                    {
                        try
                        {
                            while (drd.Read())
                            {
                                ctr++;
                                AppArchive apk = new AppArchive();

                                apk.AppName = CheckDBNullStr(drd, "AppName");
                                apk.FileName = CheckDBNullStr(drd, "FileName");
                                apk.Platform = CheckDBNullStr(drd, "Platform");
                                apk.PackageName = CheckDBNullStr(drd, "PackageName");
                                apk.VersionCode = CheckDBNullStr(drd, "VersionCode");
                                apk.VersionName = CheckDBNullStr(drd, "VersionName");
                                apk.PackageCreateTime = CheckDBNullStr(drd, "PackageCreateTime");
                                apk.ArchiveTime = CheckDBNullStr(drd, "ArchiveTime");
                                // FileSize is read as a 64-bit value here, although
                                // SaveApkSettings writes it through an int cast.
                                apk.FileSize = CheckDBNullInt64(drd, "FileSize");
                                apk.Hashcode = CheckDBNullStr(drd, "Hashcode");
                                applst.Add(apk);
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    sqlCon.Close();
                }
            }
            return applst;
        }

        /// <summary>
        /// Removes patch_archive rows for the same device model and any Android version listed in
        /// pfile.AndroidVer, then inserts pfile as one row. That row holds the whole
        /// comma-separated version list. Errors are logged and rethrown.
        /// </summary>
        public static async Task SavePatchSettings(PatchArchive pfile)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();

                        // Each listed version gets its own delete. LIKE '%v%' is a substring test:
                        // "10,11" removes rows of that model whose AndroidVer contains "10" or
                        // "11", including a stored "9,10". A short value such as "1" also matches
                        // "10" and "11", and "10, 11" splits into "10" and " 11" with the leading
                        // space kept.
                        foreach (string apav in pfile.AndroidVer.Split(','))
                        {
                            // AddWithValue appends to the collection, so it is cleared on each
                            // pass before $DevModel and $apav are added again.
                            sqlComm.Parameters.Clear();
                            sqlComm.CommandText = "delete from patch_archive where DeviceModel=$DevModel and AndroidVer like '%' || $apav || '%'";
                            sqlComm.Parameters.AddWithValue("$DevModel", pfile.DeviceModel);
                            sqlComm.Parameters.AddWithValue("$apav", apav);
                            sqlComm.ExecuteNonQuery();
                        }

                        // Cleared again so that the insert's $DevModel doesn't collide with the
                        // one left over from the last delete.
                        sqlComm.Parameters.Clear();
                        sqlComm.CommandText = $"insert into patch_archive(fileName, DeviceModel, AndroidVer, VersionCode, versionName, PatchCreateTime, archivetime, filesize, hashcode, Manifest, Manufacturer, BuildName, MinSupportedSDK) " +
                            $"values ($filename, $DevModel, $androidver, $vcode, $vname, $pcreatetime, $archivetime, {(int)pfile.FileSize}, $hashcode, $manifest, $manufacturer, $buildname, $minsdk) ";
                        sqlComm.Parameters.AddWithValue("$filename", pfile.FileName);
                        sqlComm.Parameters.AddWithValue("$DevModel", pfile.DeviceModel);
                        sqlComm.Parameters.AddWithValue("$androidver", pfile.AndroidVer);
                        sqlComm.Parameters.AddWithValue("$vcode", pfile.VersionCode);
                        sqlComm.Parameters.AddWithValue("$vname", pfile.VersionName);
                        sqlComm.Parameters.AddWithValue("$pcreatetime", pfile.PatchCreateTime);
                        sqlComm.Parameters.AddWithValue("$archivetime", pfile.ArchiveTime);
                        sqlComm.Parameters.AddWithValue("$hashcode", pfile.Hashcode);
                        sqlComm.Parameters.AddWithValue("$manifest", pfile.Manifest);
                        sqlComm.Parameters.AddWithValue("$manufacturer", pfile.Manufacturer);
                        sqlComm.Parameters.AddWithValue("$buildname", pfile.BuildName);
                        sqlComm.Parameters.AddWithValue("$minsdk", pfile.MinSupportedSDK);
                        sqlComm.ExecuteNonQuery();

                        sqlCon.Close();
                        await Utility.Log("Patch file archived FileName=" + pfile.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Loads the patch_archive row with the given rowid. When no row matches, it returns a
        /// PatchArchive with default values rather than null. Errors are not caught here.
        /// </summary>
        public static async Task<PatchArchive> LoadPatchSettings(int rid)
        {
            PatchArchive pfile = new PatchArchive();

            using (SQLiteConnection sqlCon = CreateServerDBConnection())
            {
                using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                {
                    sqlCon.Open();
                    sqlComm.CommandText = $"SELECT * FROM patch_archive where rowid=$rowid";
                    sqlComm.Parameters.AddWithValue("$rowid", rid);
                    int ctr = 0;
                    using (SQLiteDataReader drd = sqlComm.ExecuteReader())
                    {
                        if (drd.Read())
                        {
                            ctr++;
                            if (ctr == 1)
                            {
                                pfile.FileName = CheckDBNullStr(drd, "FileName");
                                pfile.DeviceModel = CheckDBNullStr(drd, "DeviceModel");
                                pfile.AndroidVer = CheckDBNullStr(drd, "AndroidVer");
                                pfile.VersionCode = CheckDBNullStr(drd, "VersionCode");
                                pfile.VersionName = CheckDBNullStr(drd, "VersionName");
                                pfile.PatchCreateTime = CheckDBNullStr(drd, "PatchCreateTime");
                                pfile.ArchiveTime = CheckDBNullStr(drd, "ArchiveTime");
                                pfile.FileSize = CheckDBNullInt64(drd, "FileSize");
                                pfile.Hashcode = CheckDBNullStr(drd, "Hashcode");
                                pfile.Manufacturer = CheckDBNullStr(drd, "Manufacturer");
                                pfile.BuildName = CheckDBNullStr(drd, "BuildName");
                                pfile.MinSupportedSDK = CheckDBNullStr(drd, "MinSupportedSDK");
                            }
                        }
                    }
                    sqlCon.Close();
                }
            }
            return pfile;
        }

        /// <summary>
        /// Same as the rowid overload but matches FileName exactly, case included. When several
        /// rows share the name, only the first row SQLite returns is used.
        /// </summary>
        public static async Task<PatchArchive> LoadPatchSettings(string fileName)
        {
            PatchArchive pfile = new PatchArchive();

            using (SQLiteConnection sqlCon = CreateServerDBConnection())
            {
                using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                {
                    sqlCon.Open();
                    sqlComm.CommandText = $"SELECT * FROM patch_archive where FileName=$filename";
                    sqlComm.Parameters.AddWithValue("$filename", fileName);
                    int ctr = 0;
                    using (SQLiteDataReader drd = sqlComm.ExecuteReader())
                    {
                        if (drd.Read())
                        {
                            ctr++;
                            if (ctr == 1)
                            {
                                pfile.FileName = CheckDBNullStr(drd, "FileName");
                                pfile.DeviceModel = CheckDBNullStr(drd, "DeviceModel");
                                pfile.AndroidVer = CheckDBNullStr(drd, "AndroidVer");
                                pfile.VersionCode = CheckDBNullStr(drd, "VersionCode");
                                pfile.VersionName = CheckDBNullStr(drd, "VersionName");
                                pfile.PatchCreateTime = CheckDBNullStr(drd, "PatchCreateTime");
                                pfile.ArchiveTime = CheckDBNullStr(drd, "ArchiveTime");
                                pfile.FileSize = CheckDBNullInt64(drd, "FileSize");
                                pfile.Hashcode = CheckDBNullStr(drd, "Hashcode");
                                pfile.Manufacturer = CheckDBNullStr(drd, "Manufacturer");
                                pfile.BuildName = CheckDBNullStr(drd, "BuildName");
                                pfile.MinSupportedSDK = CheckDBNullStr(drd, "MinSupportedSDK");
                            }
                        }
                    }
                    sqlCon.Close();
                }
            }
            return pfile;
        }

        /// <summary>
        /// Replaces the App_Settings row for record.SettingKey by deleting every row with that key
        /// and inserting one new row. It stamps record.UpdateOn on the caller's own object with the
        /// current local time as yyyyMMddHHmmss. The two statements don't run in a transaction, and
        /// errors are logged and rethrown.
        /// </summary>
        public static void SaveAppSettings(SettingsModel record)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        DateTime CurrentDtTime = DateTime.Now;
                        string dtandtime = CurrentDtTime.ToString("yyyyMMddHHmmss");
                        record.UpdateOn = dtandtime;

                        sqlComm.CommandText = "delete from App_Settings where SettingKey=$key";
                        sqlComm.Parameters.AddWithValue("$key", record.SettingKey);
                        sqlComm.ExecuteNonQuery();

                        sqlComm.CommandText = $"insert into App_Settings(UpdateOn, SettingKey, SettingValue, SettingValueType ) " +
                            $"values ($updateon, $key, $value, $valuetype) ";
                        sqlComm.Parameters.AddWithValue("$updateon", record.UpdateOn);
                        sqlComm.Parameters.AddWithValue("$value", record.SettingValue);
                        sqlComm.Parameters.AddWithValue("$valuetype", record.SettingValueType);
                        sqlComm.ExecuteNonQuery();

                        sqlCon.Close();
                        Utility.Log("App Settings " + record.SettingKey + " Saved");
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Deletes the patch_archive row with the given rowId; fileName is used only in the log
        /// line. It returns true once the delete runs, whether or not a row matched, and false
        /// after a logged exception.
        /// </summary>
        public static async Task<bool> DeletePatchSetting(int fileId, string fileName)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();

                        sqlComm.CommandText = $"delete from patch_archive where rowId={fileId}";
                        sqlComm.ExecuteNonQuery();
                        Utility.Log("Patch file [" + fileName + "] has been deleted from store.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
            return false;
        }

        /// <summary>
        /// Returns one SettingsModel for each key in the appSettings section that
        /// Utility.getAllAppDefaultSettings reports, in that section's key order. Each key goes
        /// through FindAppSettings, so keys missing from App_Settings are seeded from their
        /// configured defaults along the way. An exception from FindAppSettings ends the loop and
        /// reaches the caller.
        /// </summary>
        public static async Task<List<SettingsModel>> LoadAllAppSettings()
        {
            List<SettingsModel> setLst = new List<SettingsModel>();

            AppSettingsSection appSettings = Utility.getAllAppDefaultSettings("appSettings");

            string[] keys = appSettings.Settings.AllKeys;

            foreach (var k in keys)
            {
                SettingsModel rec = await FindAppSettings(k);
                setLst.Add(rec);
            }
            return setLst;

        }

        /// <summary>
        /// Reads the App_Settings row for key. When no row exists, it takes the key's configured
        /// default in the form type:value and saves it through SaveAppSettings; "int:30" becomes
        /// SettingValueType "int" and SettingValue "30". Only the first two colon-separated parts
        /// are used, so "string:a:b" stores "a". A default without a colon is not saved, and the
        /// record returns without key or value.
        /// </summary>
        public static async Task<SettingsModel> FindAppSettings(string key)
        {
            SettingsModel rec = new SettingsModel();

            using (SQLiteConnection sqlCon = CreateServerDBConnection())
            {
                using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                {
                    try
                    {
                        sqlCon.Open();
                        sqlComm.CommandText = "SELECT * FROM App_Settings where SettingKey=$key";
                        sqlComm.Parameters.AddWithValue("$key", key);
                        bool blnkeyfound = false;
                        using (SQLiteDataReader drd = sqlComm.ExecuteReader())
                        {
                            if (drd.Read())
                            {
                                blnkeyfound = true;
                                rec.SettingKey = CheckDBNullStr(drd, "SettingKey");
                                rec.SettingValue = CheckDBNullStr(drd, "SettingValue");
                                rec.SettingValueType = CheckDBNullStr(drd, "SettingValueType");
                                rec.UpdateOn = CheckDBNullStr(drd, "UpdateOn");
                            }
                        }
                        // The connection is closed here, before any default is saved;
                        // SaveAppSettings opens a separate connection of its own.
                        sqlCon.Close();
                        if (!blnkeyfound)
                        {
                            //Add default setting to database
                            try
                            {
                                string[] tmp = Utility.getAppDefaultSettings("appSettings", key).Split(':');
                                if (tmp.Length > 1)
                                {
                                    rec.SettingKey = key;
                                    rec.SettingValue = tmp[1];
                                    rec.SettingValueType = tmp[0];
                                    // SaveAppSettings also stamps rec.UpdateOn, so the returned
                                    // record carries the save time.
                                    SaveAppSettings(rec);
                                }
                            }
                            catch (Exception ex)
                            {
                                Utility.LogError(ex);
                                throw;
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        Utility.LogError(ex);
                        throw;
                    }
                }
            }
            return rec;
        }

        /// <summary>
        /// Replaces the ScheduleTask row for stask.TaskId by deleting and then inserting, reusing
        /// the $TaskId parameter added for the delete. TaskStatus and IsRestrictTimeApplied are
        /// written into the SQL text as numbers; the other fields are parameters. Errors are logged
        /// and not rethrown, so the caller can't tell that a save failed.
        /// </summary>
        public static async Task SaveScheduleTask(ScheduleTask stask)
        {

            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        sqlComm.CommandText = "delete from ScheduleTask where TaskId=$TaskId";
                        sqlComm.Parameters.AddWithValue("$TaskId", stask.TaskId);
                        sqlComm.ExecuteNonQuery();

                        sqlComm.CommandText = $"insert into ScheduleTask(TaskId, TaskType, TaskDeviceModel, TaskAndroidVer, TaskDateTime, TaskInfo, TaskStatus, TaskRemarks, TaskRestrictTimeBegin, TaskRestrictTimeEnd, IsRestrictTimeApplied  ) " +
                            $"values ($TaskId, $TaskType, $TaskDeviceModel, $TaskAndroidVer, $TaskDateTime, $TaskInfo, {stask.TaskStatus}, $TaskRemarks, $TaskRestrictTimeBegin, $TaskRestrictTimeEnd, {stask.IsRestrictTimeApplied}) ";
                        sqlComm.Parameters.AddWithValue("$TaskType", stask.TaskType);
                        sqlComm.Parameters.AddWithValue("$TaskDeviceModel", stask.TaskDeviceModel);
                        sqlComm.Parameters.AddWithValue("$TaskAndroidVer", stask.TaskAndroidVer);
                        sqlComm.Parameters.AddWithValue("$TaskDateTime", stask.TaskDateTime);
                        sqlComm.Parameters.AddWithValue("$TaskInfo", stask.TaskInfo);
                        sqlComm.Parameters.AddWithValue("$TaskRemarks", stask.TaskRemarks);
                        sqlComm.Parameters.AddWithValue("$TaskRestrictTimeBegin", stask.TaskRestrictTimeBegin);
                        sqlComm.Parameters.AddWithValue("$TaskRestrictTimeEnd", stask.TaskRestrictTimeEnd);
                        sqlComm.ExecuteNonQuery();

                        sqlCon.Close();
                        await Utility.Log($"Task added TaskType:{stask.TaskType}, TaskId={stask.TaskId},TaskDeviceModel:{stask.TaskDeviceModel}, TaskAndroidVer:{stask.TaskAndroidVer}, TaskDateTime:{stask.TaskDateTime} , Status:{stask.TaskStatus} ");
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Loads the ScheduleTask row whose taskid equals rid. An unmatched id returns a
        /// ScheduleTask with default values rather than null, and NULL columns come back as empty
        /// strings or 0.
        /// </summary>
        public static async Task<ScheduleTask> LoadScheduleTask(string rid)
        {
            ScheduleTask stask = new ScheduleTask();

            using (SQLiteConnection sqlCon = CreateServerDBConnection())
            {
                using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                {
                    sqlCon.Open();
                    sqlComm.CommandText = $"SELECT * FROM ScheduleTask where taskid=$tid";
                    sqlComm.Parameters.AddWithValue("$tid", rid);
                    int ctr = 0;
                    using (SQLiteDataReader drd = sqlComm.ExecuteReader())
                    {
                        if (drd.Read())
                        {
                            ctr++;
                            if (ctr == 1)
                            {
                                stask.TaskId = CheckDBNullStr(drd, "TaskId");
                                stask.TaskType = CheckDBNullStr(drd, "TaskType");
                                stask.TaskDeviceModel = CheckDBNullStr(drd, "TaskDeviceModel");
                                stask.TaskAndroidVer = CheckDBNullStr(drd, "TaskAndroidVer");
                                stask.TaskDateTime = CheckDBNullStr(drd, "TaskDateTime");
                                stask.TaskInfo = CheckDBNullStr(drd, "TaskInfo");
                                stask.TaskStatus = CheckDBNullInt32(drd, "TaskStatus");
                                stask.TaskRemarks = CheckDBNullStr(drd, "TaskRemarks");
                                stask.TaskRestrictTimeBegin = CheckDBNullStr(drd, "TaskRestrictTimeBegin");
                                stask.TaskRestrictTimeEnd = CheckDBNullStr(drd, "TaskRestrictTimeEnd");
                                stask.IsRestrictTimeApplied = CheckDBNullInt32(drd, "IsRestrictTimeApplied");
                            }
                        }
                    }
                    sqlCon.Close();
                }
            }
            return stask;
        }

        /// <summary>
        /// Returns the column as a string, or an empty string for DBNull. Any exception, such as a
        /// column name the reader doesn't have, is logged by its message and also yields an empty
        /// string, so callers get "" rather than an error for an unknown name.
        /// </summary>
        public static string CheckDBNullStr(SQLiteDataReader reader, string fieldName)
        {
            try
            {
                if (!System.DBNull.Value.Equals(reader[fieldName]))
                {
                    return Convert.ToString(reader[fieldName]);
                }
            }
            catch (Exception ex)
            {
                Utility.Log(ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns 0 for DBNull. Unlike CheckDBNullStr it has no try, so an unknown column name
        /// throws to the caller. Convert.ToInt32 turns text "12" into 12, but throws an
        /// OverflowException for a stored 3000000000, which exceeds the int range.
        /// </summary>
        public static int CheckDBNullInt32(SQLiteDataReader reader, string fieldName)
        {

            if (!System.DBNull.Value.Equals(reader[fieldName]))
            {
                return Convert.ToInt32(reader[fieldName]);
            }
            return 0;
        }

        /// <summary>
        /// Same as CheckDBNullInt32 for 64-bit values; used for file sizes.
        /// </summary>
        public static Int64 CheckDBNullInt64(SQLiteDataReader reader, string fieldName)
        {

            if (!System.DBNull.Value.Equals(reader[fieldName]))
            {
                return Convert.ToInt64(reader[fieldName]);
            }
            return 0;
        }

        /// <summary>
        /// Lists one reference-file setting for each name in Constants.RefFileList for siteId,
        /// using stored entries that CheckRefFileAttr finds and defaults otherwise. A siteId of 0
        /// or less returns an empty list. So does an unloaded Program.ApplicationControl, because
        /// every lookup then returns null.
        /// </summary>
        public static async Task<List<SettingsRefFiles>> GetRefFileSetting(int siteId)
        {
            List<SettingsRefFiles> lst = new List<SettingsRefFiles>();
            if (siteId > 0)
            {
                foreach (var rl in Constants.RefFileList)
                {
                    var frf = await DBUtility.CheckRefFileAttr(rl, siteId); //This will ensure missing files are added in settings
                    if (frf != null)
                    {
                        lst.Add(frf);
                    }

                }
            }
            return lst;
        }

        /// <summary>
        /// Same for every row of the Site table, in Id order. The result holds sites times names
        /// entries when ApplicationControl is loaded; for example, 2 sites and 5 names give 10
        /// entries.
        /// </summary>
        public static async Task<List<SettingsRefFiles>> GetRefFileSettings()
        {
            List<SettingsRefFiles> lst = new List<SettingsRefFiles>();

            List<SiteModel> sitelst = await DBUtility.GetAllSites();
            foreach (SiteModel s in sitelst)
            {
                foreach (var rl in Constants.RefFileList)
                {
                    var frf = await DBUtility.CheckRefFileAttr(rl, s.Id); //This will ensure missing files are added in settings
                    if (frf != null)
                    {
                        lst.Add(frf);
                    }
                }
            }

            return lst;
        }

        /// <summary>
        /// Stores the full RefFile_Settings XML text on the Id 1 row, replacing what was there, and
        /// reloads App_control into the Program fields. Errors are only logged.
        /// </summary>
        public static async Task SaveRefFileSettings(string settings)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        sqlComm.CommandText = "update App_control set RefFile_Settings = $settings  where Id=1";
                        sqlComm.Parameters.AddWithValue("$settings", settings);
                        sqlComm.ExecuteNonQuery();
                        sqlCon.Close();
                        var res = LoadAppControlSetting(); res.Wait();
                        Program.ApplicationControl = res.Result;
                        Program.ApplicationLicence = Utility.XmlToLicenceResp(Program.ApplicationControl.Control_Settings);
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Returns fileinfo rows for every site that shares siteId's DownloadPath, not only siteId
        /// itself, ordered by SiteId and then file name. The query replaces NULLs, shows a NULL
        /// SiteId as 1, and converts size from bytes to whole kilobytes. Errors are logged, and the
        /// rows read so far are returned.
        /// </summary>
        public static async Task<List<RefFileInfoModel>> GetRefFileDataAsync(int siteId, string fileName = "ALL")
        {
            List<RefFileInfoModel> lst = new List<RefFileInfoModel>();

            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();

                        // The all-files branch is chosen by Contains, not equality, so any
                        // fileName containing the text ALL takes it. The filter compares
                        // IFNULL(SiteId,0), so a row with a NULL SiteId matches only if a site
                        // with Id 0 shares the path.
                        if (fileName.Contains("ALL"))
                        {
                            // round(size*1.0/1024, 0): 1536 bytes gives 1.5 and rounds to 2, while
                            // 500 bytes gives about 0.49 and rounds to 0. The *1.0 forces real
                            // division; integer division would give 1 and 0 before any rounding.
                            sqlComm.CommandText = $"SELECT IFNULL(rowid,0) rowid, IFNULL(filename,'') filename,  IFNULL(updateon,'') updateon, IFNULL(hashcode,'') hashcode," +
                                $"round(((IFNULL(size,0)*1.0)/1024),0) size, IFNULL(total_records,0) total_records, IFNULL(loaded_records,0) loaded_records, IFNULL(datastatus,0) datastatus, IfNull(SiteId,1) Ref_SiteId FROM fileinfo a where IFNULL(SiteId,0) in (select id from site b where DownloadPath in (select DownloadPath from site c where c.id = {siteId})) order by SiteId, filename";
                        }
                        else
                        {
                            sqlComm.CommandText = $"SELECT IFNULL(rowid,0) rowid, IFNULL(filename,'') filename,  IFNULL(updateon,'') updateon, IFNULL(hashcode,'') hashcode," +
                                $"round(((IFNULL(size,0)*1.0)/1024),0) size, IFNULL(total_records,0) total_records, IFNULL(loaded_records,0) loaded_records, IFNULL(datastatus,0) datastatus, IfNull(SiteId,1) Ref_SiteId FROM fileinfo a where IFNULL(SiteId,0) in (select id from site b where DownloadPath in (select DownloadPath from site c where c.id = {siteId})) AND lower(filename)=lower($fname) order by SiteId, filename";
                            // Both sides go through lower(), so the file name comparison ignores
                            // ASCII case.
                            sqlComm.Parameters.AddWithValue("$fname", fileName);
                        }

                        using (SQLiteDataReader drd = sqlComm.ExecuteReader())
                        {
                            while (drd.Read())
                            {
                                RefFileInfoModel ff = new RefFileInfoModel()
                                {
                                    RF_RowId = Convert.ToInt32(drd[0]),
                                    RF_FileName = Convert.ToString(drd[1]),
                                    RF_UpdateOn = Convert.ToString(drd[2]),
                                    RF_HashCode = Convert.ToString(drd[3]),
                                    RF_FileSize = Convert.ToDouble(drd[4]),
                                    RF_Total_Records = Convert.ToInt32(drd[5]),
                                    RF_Loaded_Records = Convert.ToInt32(drd[6]),
                                    RF_DataStatus = Convert.ToInt32(drd[7]),
                                    RF_SiteId = Convert.ToInt32(drd[8])
                                };

                                lst.Add(ff);
                            }
                        }
                        sqlCon.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Utility.LogError(e);
            }
            return lst;
        }

        /// <summary>
        /// Returns true only when fileName contains ALL and the site has at least one fileinfo row
        /// whose datastatus is not 0. With a specific file name, the query runs, but the result
        /// stays false whatever it finds. Exceptions are logged and give false.
        /// </summary>
        public static bool CheckRefFilesLoadStatus(int siteId, string fileName = "ALL")
        {
            bool blnresult = false;
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        if (fileName.Contains("ALL"))
                        {
                            // Unlike GetRefFileDataAsync, this checks only siteId's own rows, not
                            // those of sites sharing its DownloadPath.
                            sqlComm.CommandText = $"SELECT * FROM fileinfo WHERE SiteId = {siteId} and datastatus!=0";
                        }
                        else
                        {
                            sqlComm.CommandText = $"SELECT * FROM fileinfo WHERE siteId={siteId} AND lower(filename)=lower($fname)";
                            sqlComm.Parameters.AddWithValue("$fname", fileName);
                        }
                        using (SQLiteDataReader drd = sqlComm.ExecuteReader())
                        {
                            if (drd.Read() && fileName.Contains("ALL"))
                            {
                                blnresult = true;
                            }
                        }
                        sqlCon.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Utility.LogError(e);
                return blnresult;
            }
            return blnresult;
        }

        /// <summary>
        /// Resets fileinfo rows of one site: it clears the stored hash, size and all record
        /// counters and sets datastatus to -1. pFilename must equal "ALL" exactly to cover every
        /// file of the site, unlike the Contains test in the readers; any other name matches one
        /// file, ignoring ASCII case. Returns false after a logged exception, and true otherwise
        /// even if nothing matched.
        /// </summary>
        public static async Task<bool> ResetRefFile(int siteId, string pFilename)
        {
            Utility.Log("Resetting reference file [" + pFilename + "] to reload*****");
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        if (pFilename == "ALL")
                        {
                            // Rows reset here carry datastatus -1, which CheckRefFilesLoadStatus
                            // counts in its ALL case because it tests datastatus != 0.
                            sqlComm.CommandText = $"update fileinfo set hashcode='', size=0,datastatus=-1, total_records=0,loaded_records=0,skipped_records=0 where SiteId = {siteId}";
                        }
                        else
                        {
                            sqlComm.CommandText = $"update fileinfo set hashcode='', size=0,datastatus=-1, total_records=0,loaded_records=0,skipped_records=0 where SiteId = {siteId} and upper(filename)=upper($fname)";
                            sqlComm.Parameters.AddWithValue("$fname", pFilename.ToUpper());
                        }
                        sqlComm.ExecuteNonQuery();
                        sqlCon.Close();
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
        /// Deletes fileinfo rows instead of resetting them. pFilename defaults to "ALL", which
        /// removes every row of the site. Matching and return values follow the same rules as
        /// ResetRefFile.
        /// </summary>
        public static async Task<bool> RemoveRefFile(int siteId, string pFilename = "ALL")
        {
            Utility.Log("Resetting reference file [" + pFilename + "] to reload*****");
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        if (pFilename == "ALL")
                        {
                            sqlComm.CommandText = $"delete from fileinfo where SiteId = {siteId}";
                        }
                        else
                        {
                            sqlComm.CommandText = $"delete from fileinfo where SiteId = {siteId} and upper(filename)=upper($fname)";
                            sqlComm.Parameters.AddWithValue("$fname", pFilename.ToUpper());
                        }
                        sqlComm.ExecuteNonQuery();
                        sqlCon.Close();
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
        /// Encrypts the network-credential settings text and stores it in NetAccess_Settings of the
        /// Id 1 row, where GetNetCredSettings decrypts it again. Unlike the other App_control
        /// savers, it doesn't reload Program.ApplicationControl. Errors are logged and rethrown.
        /// </summary>
        public static void SaveNetCredSettings(string settings)
        {
            try
            {
                string encryptedSettings = Utility.EncryptStringAES(settings);
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        sqlComm.CommandText = "update App_control set NetAccess_Settings = '" + encryptedSettings + "'  where Id=1";
                        sqlComm.ExecuteNonQuery();
                        sqlCon.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Starts from a SettingsNetCredentials with zero flags and empty strings, and replaces it
        /// with the decrypted, parsed settings when a non-empty NetAccess_Settings is stored. A
        /// missing row, a NULL column, an empty decryption or a logged exception all return the
        /// defaults. If XMLToNetCred returns null, that null is what the caller gets.
        /// </summary>
        public static async Task<SettingsNetCredentials> GetNetCredSettings()
        {
            SettingsNetCredentials sNetAccessSetting = new SettingsNetCredentials();

            sNetAccessSetting.IsActiveDownload = 0;
            sNetAccessSetting.IsActiveUpload = 0;
            sNetAccessSetting.IsDHServiceDisabled = 0;
            sNetAccessSetting.Username = "";
            sNetAccessSetting.DomainName = "";
            sNetAccessSetting.Password = "";
            try
            {
                string strX = string.Empty;
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();

                        sqlComm.CommandText = "SELECT * FROM App_Control WHERE Id=1 and NetAccess_Settings is NOT null";
                        using (SQLiteDataReader drd = sqlComm.ExecuteReader())
                        {
                            _ = drd.HasRows;
                            if (drd.Read())
                            {

                                strX = DBUtility.CheckDBNullStr(drd, "NetAccess_Settings");
                                if (strX != null && strX.Length > 0)
                                {
                                    strX = Utility.DecryptStringAES(strX);
                                    if (strX != null && strX.Length > 0)
                                    {
                                        sNetAccessSetting = await Utility.XMLToNetCred(strX);
                                    }
                                }
                            }
                        }
                        sqlCon.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }


            return sNetAccessSetting;
        }

        /// <summary>
        /// Sets resyncenable to 1 for one devicetrans batch and stamps resynctime with the current
        /// local time as yyyyMMddHHmmss. Returns true once the update runs, whether or not BatchId
        /// matched, and false after a logged exception.
        /// </summary>
        public static async Task<bool> ResyncDataEnable(int batchid)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        DateTime CurrentDtTime = DateTime.Now;
                        string dtandtime = CurrentDtTime.ToString("yyyyMMddHHmmss");
                        sqlComm.CommandText = $"update devicetrans set resynctime=$stime, resyncenable=1 where BatchId=$batch";
                        sqlComm.Parameters.AddWithValue("$batch", batchid);
                        sqlComm.Parameters.AddWithValue("$stime", dtandtime);
                        // The logged SQL text shows the $ placeholders, not the bound batch id or
                        // time.
                        await Utility.Log("Runing query:" + sqlComm.CommandText);
                        sqlComm.ExecuteNonQuery();
                        sqlCon.Close();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);

            }
            return false;
        }

        /// <summary>
        /// Counterpart to ResyncDataEnable: it clears resyncenable, stamps resynctime and adds one
        /// to resynccount. It is async void, so callers can't await it or observe failures, which
        /// are only logged. A NULL resynccount stays NULL, since NULL + 1 is NULL in SQL.
        /// </summary>
        public static async void ResyncDataDisable(int batchid)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        DateTime CurrentDtTime = DateTime.Now;
                        string dtandtime = CurrentDtTime.ToString("yyyyMMddHHmmss");
                        sqlComm.CommandText = $"update devicetrans set resynccount=resynccount+1, resynctime=$stime, resyncenable=0 where BatchId=$batch";
                        sqlComm.Parameters.AddWithValue("$batch", batchid);
                        sqlComm.Parameters.AddWithValue("$stime", dtandtime);
                        await Utility.Log("Runing query:" + sqlComm.CommandText);
                        sqlComm.ExecuteNonQuery();
                        sqlCon.Close();

                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }

        }

        /// <summary>
        /// Runs one statement that returns no rows. It targets the server database when db is
        /// exactly "SERVER", and the client file of siteId for any other value, creating that file
        /// and its tables first if missing. Returns false after a logged exception and true
        /// otherwise.
        /// </summary>
        public static async Task<bool> ExecuteQry(string db, string qry, int siteId = 1)
        {
            try
            {

                if (db.Equals("SERVER"))
                {
                    using (SQLiteConnection sqlCon = CreateServerDBConnection())
                    {
                        sqlCon.Open();
                        SQLiteCommand cmd = sqlCon.CreateCommand();

                        cmd.CommandText = qry;
                        cmd.ExecuteNonQuery();
                        sqlCon.Close();
                    }
                }
                else
                {
                    using (SQLiteConnection sqlCon = CreateClientDBConnection(siteId))
                    {
                        sqlCon.Open();
                        SQLiteCommand cmd = sqlCon.CreateCommand();

                        cmd.CommandText = qry;
                        cmd.ExecuteNonQuery();
                        sqlCon.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Renames a device by writing newName into deviceId of the row whose GUID equals devid.
        /// This GUID match is exact and case-sensitive, unlike DeleteDeviceRecord and
        /// AuthorizeDevice, which normalise case. Returns false only on an exception.
        /// </summary>
        public static bool UpdateDeviceName(string devid, string newName)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        sqlComm.CommandText = "update Devices set deviceId = $newname WHERE GUID=$guid";
                        if (sqlComm.CommandText != null)
                        {
                            sqlComm.Parameters.AddWithValue("$newname", newName);
                            sqlComm.Parameters.AddWithValue("$guid", devid);
                            sqlComm.ExecuteNonQuery();
                        }
                        sqlCon.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns every Site row in Id order, with NULLs mapped to empty strings or 0. Exceptions
        /// are not caught here.
        /// </summary>
        public static async Task<List<SiteModel>> GetAllSites()
        {
            List<SiteModel> lst = new List<SiteModel>();
            using (SQLiteConnection conn = CreateServerDBConnection())
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = "SELECT * FROM Site Order by Id";
                int ctr = 0;
                using (SQLiteDataReader drd = cmd.ExecuteReader())
                {
                    while (drd.Read())
                    {
                        ctr++;
                        SiteModel rec = new SiteModel()
                        {
                            Id = CheckDBNullInt32(drd, "Id"),
                            SiteName = CheckDBNullStr(drd, "SiteName"),
                            ShortName = CheckDBNullStr(drd, "ShortName"),
                            IsEnabled = CheckDBNullInt32(drd, "IsEnabled"),
                            DownloadPath = CheckDBNullStr(drd, "DownloadPath"),
                            UploadPath = CheckDBNullStr(drd, "UploadPath"),
                            WatchPath=CheckDBNullInt32(drd, "WatchPath"),
                            CreateOn=CheckDBNullStr(drd, "CreateOn"),
                            UpdateOn=CheckDBNullStr(drd, "UpdateOn")
                        };
                        lst.Add(rec);
                    }
                }
                conn.Close();
            }
            return lst;
        }

        /// <summary>
        /// Returns one site per distinct DownloadPath: the lowest Id among enabled sites with that
        /// path, where a NULL IsEnabled counts as enabled. Example: sites 1 and 2 on path A, both
        /// enabled, and site 3 on path B with IsEnabled 0, give only site 1. Grouping uses SQLite's
        /// default binary comparison, so paths differing only in case form separate groups.
        /// </summary>
        public static async Task<List<SiteModel>> GetAllSitesForWatcher()
        {
            List<SiteModel> lst = new List<SiteModel>();
            using (SQLiteConnection conn = CreateServerDBConnection())
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = "select * from site where id in (select min(id) from site where IFNULL(isenabled,1)=1 group by DownloadPath) order by Id";
                int ctr = 0;
                using (SQLiteDataReader drd = cmd.ExecuteReader())
                {
                    while (drd.Read())
                    {
                        ctr++;
                        SiteModel rec = new SiteModel()
                        {
                            Id = CheckDBNullInt32(drd, "Id"),
                            SiteName = CheckDBNullStr(drd, "SiteName"),
                            ShortName = CheckDBNullStr(drd, "ShortName"),
                            IsEnabled = CheckDBNullInt32(drd, "IsEnabled"),
                            DownloadPath = CheckDBNullStr(drd, "DownloadPath"),
                            UploadPath = CheckDBNullStr(drd, "UploadPath"),
                            WatchPath = CheckDBNullInt32(drd, "WatchPath"),
                            CreateOn = CheckDBNullStr(drd, "CreateOn"),
                            UpdateOn = CheckDBNullStr(drd, "UpdateOn")
                        };
                        lst.Add(rec);
                    }
                }
                conn.Close();
            }
            return lst;
        }

        /// <summary>
        /// Returns the Site with this Id, or null when there is none. Unlike the device, patch and
        /// task loaders, a miss here gives null rather than an empty object.
        /// </summary>
        public static async Task<SiteModel> GetSiteById(int siteId)
        {
            SiteModel rec = null;
            using (SQLiteConnection conn = CreateServerDBConnection())
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = $"SELECT * FROM Site where Id = {siteId}";
                int ctr = 0;
                using (SQLiteDataReader drd = cmd.ExecuteReader())
                {
                    if (drd.Read())
                    {
                        ctr++;
                        if (ctr == 1)
                        {
                            rec = new SiteModel()
                            {
                                Id = CheckDBNullInt32(drd, "Id"),
                                SiteName = CheckDBNullStr(drd, "SiteName"),
                                ShortName = CheckDBNullStr(drd, "ShortName"),
                                IsEnabled = CheckDBNullInt32(drd, "IsEnabled"),
                                DownloadPath = CheckDBNullStr(drd, "DownloadPath"),
                                UploadPath = CheckDBNullStr(drd, "UploadPath"),
                                WatchPath = CheckDBNullInt32(drd, "WatchPath"),
                                CreateOn = CheckDBNullStr(drd, "CreateOn"),
                                UpdateOn = CheckDBNullStr(drd, "UpdateOn")
                            };
                        }

                    }
                }
                conn.Close();
            }
            return rec;
        }

        /// <summary>
        /// Matches SiteName without regard to case by lowering both sides, and returns the first
        /// matching row or null. SQLite's lower() folds only ASCII letters, while ToLower folds all
        /// letters, so a stored name with upper-case non-ASCII letters never matches.
        /// </summary>
        public static async Task<SiteModel> GetSiteByName(string text)
        {
            SiteModel rec = null;
            using (SQLiteConnection conn = CreateServerDBConnection())
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = "SELECT * FROM Site where lower(SiteName) = $name";
                cmd.Parameters.AddWithValue("$name", text.ToLower());
                int ctr = 0;
                using (SQLiteDataReader drd = cmd.ExecuteReader())
                {
                    if (drd.Read())
                    {
                        ctr++;
                        if (ctr == 1)
                        {
                            rec = new SiteModel()
                            {
                                Id = CheckDBNullInt32(drd, "Id"),
                                SiteName = CheckDBNullStr(drd, "SiteName"),
                                ShortName = CheckDBNullStr(drd, "ShortName"),
                                IsEnabled = CheckDBNullInt32(drd, "IsEnabled"),
                                DownloadPath = CheckDBNullStr(drd, "DownloadPath"),
                                UploadPath = CheckDBNullStr(drd, "UploadPath"),
                                WatchPath = CheckDBNullInt32(drd, "WatchPath"),
                                CreateOn = CheckDBNullStr(drd, "CreateOn"),
                                UpdateOn = CheckDBNullStr(drd, "UpdateOn")
                            };
                        }

                    }
                }
                conn.Close();
            }
            return rec;
        }

        /// <summary>
        /// Matches ShortName by upper-casing both sides and returns the first matching row or null;
        /// the same ASCII-only folding on the SQL side applies.
        /// </summary>
        public static async Task<SiteModel> GetSiteByShortName(string text)
        {
            SiteModel rec = null;
            using (SQLiteConnection conn = CreateServerDBConnection())
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = "SELECT * FROM Site where upper(ShortName) = $shortname";
                cmd.Parameters.AddWithValue("$shortname", text.ToUpper());
                int ctr = 0;
                using (SQLiteDataReader drd = cmd.ExecuteReader())
                {
                    if (drd.Read())
                    {
                        ctr++;
                        if (ctr == 1)
                        {
                            rec = new SiteModel()
                            {
                                Id = CheckDBNullInt32(drd, "Id"),
                                SiteName = CheckDBNullStr(drd, "SiteName"),
                                ShortName = CheckDBNullStr(drd, "ShortName"),
                                IsEnabled = CheckDBNullInt32(drd, "IsEnabled"),
                                DownloadPath = CheckDBNullStr(drd, "DownloadPath"),
                                UploadPath = CheckDBNullStr(drd, "UploadPath"),
                                WatchPath = CheckDBNullInt32(drd, "WatchPath"),
                                CreateOn = CheckDBNullStr(drd, "CreateOn"),
                                UpdateOn = CheckDBNullStr(drd, "UpdateOn")
                            };
                        }

                    }
                }
                conn.Close();
            }
            return rec;
        }

        /// <summary>
        /// Matches DownloadPath by lower-casing both sides. Because of the ORDER BY, several sites
        /// sharing a path yield the one with the lowest Id; no match gives null.
        /// </summary>
        public static async Task<SiteModel> GetSiteByDownloadPath(string text)
        {
            SiteModel rec = null;
            using (SQLiteConnection conn = CreateServerDBConnection())
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = "SELECT * FROM Site where lower(DownloadPath) = $path order by Id";
                cmd.Parameters.AddWithValue("$path", text.ToLower());
                int ctr = 0;
                using (SQLiteDataReader drd = cmd.ExecuteReader())
                {
                    if (drd.Read())
                    {
                        ctr++;
                        if (ctr == 1)
                        {
                            rec = new SiteModel()
                            {
                                Id = CheckDBNullInt32(drd, "Id"),
                                SiteName = CheckDBNullStr(drd, "SiteName"),
                                ShortName = CheckDBNullStr(drd, "ShortName"),
                                IsEnabled = CheckDBNullInt32(drd, "IsEnabled"),
                                DownloadPath = CheckDBNullStr(drd, "DownloadPath"),
                                UploadPath = CheckDBNullStr(drd, "UploadPath"),
                                WatchPath = CheckDBNullInt32(drd, "WatchPath"),
                                CreateOn = CheckDBNullStr(drd, "CreateOn"),
                                UpdateOn = CheckDBNullStr(drd, "UpdateOn")
                            };
                        }

                    }
                }
                conn.Close();
            }
            return rec;
        }

        /// <summary>
        /// Inserts a new Site when settings.Id is 0, stamping CreateOn and UpdateOn with the
        /// current local time as yyyyMMddHHmmss; any other Id updates that row and only its
        /// UpdateOn. It is async void, so callers can't await completion or see errors, which are
        /// only logged. IsEnabled and WatchPath go into the SQL text as numbers, and an Id with no
        /// row updates nothing.
        /// </summary>
        public static async void SaveSiteSetting(SiteModel settings)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        
                        if (settings.Id != 0)
                        {
                            sqlComm.CommandText = $"update Site set SiteName=$sitename, ShortName=$shortname, IsEnabled={settings.IsEnabled}, DownloadPath=$downloadpath, UploadPath=$uploadpath, WatchPath={settings.WatchPath}, UpdateOn='{DateTime.Now.ToString("yyyyMMddHHmmss")}' where Id={settings.Id}";
                            sqlComm.Parameters.AddWithValue("$sitename", settings.SiteName);
                            sqlComm.Parameters.AddWithValue("$shortname", settings.ShortName);
                            sqlComm.Parameters.AddWithValue("$downloadpath", settings.DownloadPath);
                            sqlComm.Parameters.AddWithValue("$uploadpath", settings.UploadPath);
                            sqlComm.ExecuteNonQuery();
                        }
                        else
                        {
                            sqlComm.CommandText = $"insert into Site(SiteName, ShortName, IsEnabled, DownloadPath, UploadPath, WatchPath, CreateOn, UpdateOn) " +
                            $"values ($sitename, $shortname, {settings.IsEnabled}, $downloadpath, $uploadpath, {settings.WatchPath}, '{DateTime.Now.ToString("yyyyMMddHHmmss")}', '{DateTime.Now.ToString("yyyyMMddHHmmss")}') ";
                            sqlComm.Parameters.AddWithValue("$sitename", settings.SiteName);
                            sqlComm.Parameters.AddWithValue("$shortname", settings.ShortName);
                            sqlComm.Parameters.AddWithValue("$downloadpath", settings.DownloadPath);
                            sqlComm.Parameters.AddWithValue("$uploadpath", settings.UploadPath);
                            sqlComm.ExecuteNonQuery();
                        }



                        sqlCon.Close();
                        await Utility.Log($"Site setting saved SiteName:{settings.SiteName}, ShortName:{settings.ShortName}, IsEnabled:{settings.IsEnabled}, DownloadPath:{settings.DownloadPath}, UploadPath:{settings.UploadPath}, WatchPath:{settings.WatchPath} ");
                    }
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Writes version into AppVersion of the row whose GUID equals devid exactly, case
        /// included. Returns false only on an exception.
        /// </summary>
        public static bool UpdateDeviceAppVersion(string devid, string version)
        {
            try
            {
                using (SQLiteConnection sqlCon = CreateServerDBConnection())
                {
                    using (SQLiteCommand sqlComm = sqlCon.CreateCommand())
                    {
                        sqlCon.Open();
                        sqlComm.CommandText = "update Devices set AppVersion = $version WHERE GUID=$guid";
                        if (sqlComm.CommandText != null)
                        {
                            sqlComm.Parameters.AddWithValue("$version", version);
                            sqlComm.Parameters.AddWithValue("$guid", devid);
                            sqlComm.ExecuteNonQuery();
                        }
                        sqlCon.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns all synchistory rows, newest synctime first, with NULLs replaced in SQL and
        /// filesize turned into whole kilobytes as in GetRefFileDataAsync. Values are read by
        /// position, so the order of the select list is what maps them to the SH_ fields.
        /// </summary>
        public static async Task<List<SyncHistoryModel>> GetAllSyncHistRec()
        {
            List<SyncHistoryModel> lst = new List<SyncHistoryModel>();
            using (SQLiteConnection conn = CreateServerDBConnection())
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                conn.Open();
                // synctime is sorted as text, which gives time order only when every stamp shares
                // one fixed-width format.
                cmd.CommandText = "select RowId,IFNULL(deviceId,'') DeviceId, IFNULL(deviceguid,'') GUID, IFNULL(synctype,'') SyncType, IFNULL(synctime, '') SyncTime,IFNULL(filename, '') FileName ,IFNULL(rowscount,0) RowsCount, round(((IFNULL(filesize,0)*1.0)/1024),0) FileSize, IFNULL(SiteId,0) SiteId from synchistory order by synctime desc";
                using (SQLiteDataReader drd = cmd.ExecuteReader())
                {
                    bool flag = drd.HasRows;

                    while (drd.Read())
                    {
                        SyncHistoryModel histrec = new SyncHistoryModel()
                        {
                            SH_RowId = Convert.ToInt32(drd[0]),
                            SH_DeviceId = Convert.ToString(drd[1]),
                            SH_GUID = Convert.ToString(drd[2]),
                            SH_SyncType = Convert.ToString(drd[3]),
                            SH_SyncDate = Convert.ToString(drd[4]),
                            SH_FileName = Convert.ToString(drd[5]),
                            SH_RowsCount = Convert.ToInt32(drd[6]),
                            SH_FileSize = Convert.ToInt32(drd[7]),
                            SH_SiteId = Convert.ToInt32(drd[8])
                        };
                        lst.Add(histrec);
                    }
                }
                conn.Close();
            }
            return lst;
        }

        /// <summary>
        /// Returns every devicetrans batch, newest SyncTime first. FileName is exposed as
        /// SBH_TempFileName and OrigFileName as SBH_OrigFileName. The IFNULL defaults mean the
        /// Convert calls never see DBNull.
        /// </summary>
        public static async Task<List<SyncBatchHistoryModel>> GetAllSyncBatchHistRec()
        {
            List<SyncBatchHistoryModel> lst = new List<SyncBatchHistoryModel>();
            string tempTableName = "devicetrans";
            using (SQLiteConnection conn = CreateServerDBConnection())
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                conn.Open();
                // Read by position: the eleven selected columns map in order to the SBH_ fields
                // below, so adding or reordering a column here means changing the indexes too.
                cmd.CommandText = $"select IFNULL(BatchId,0) BatchId, IFNULL(deviceId,'') DeviceId, IFNULL(deviceguid,'') GUID, IFNULL(OrigFileName, '') OrigFileName,IFNULL(SyncTime,'') SyncTime,IFNULL(ResyncTime,'') ResyncTime, IFNULL(ResyncCount,0) ResyncCount, IFNULL(ResyncEnable,0) ResyncEnable, IFNULL(FilePath,'') FilePath, IFNULL(FileName,'') TempFileName, IFNULL(SiteId,0) SiteId from {tempTableName} Order by SyncTime desc";
                using (SQLiteDataReader drd = cmd.ExecuteReader())
                {
                    bool flag = drd.HasRows;

                    while (drd.Read())
                    {
                        SyncBatchHistoryModel histrec = new SyncBatchHistoryModel()
                        {
                            SBH_BatchId = Convert.ToInt32(drd[0]),
                            SBH_DeviceId = Convert.ToString(drd[1]),
                            SBH_GUID = Convert.ToString(drd[2]),
                            SBH_OrigFileName = Convert.ToString(drd[3]),
                            SBH_SyncTime = Convert.ToString(drd[4]),
                            SBH_ResyncTime = Convert.ToString(drd[5]),
                            SBH_ResyncCount = Convert.ToInt32(drd[6]),
                            SBH_ResyncEnable = Convert.ToInt32(drd[7]),
                            SBH_FilePath = Convert.ToString(drd[8]),
                            SBH_TempFileName = Convert.ToString(drd[9]),
                            SBH_SiteId = Convert.ToInt32(drd[10])
                        };
                        lst.Add(histrec);
                    }
                }
                conn.Close();
            }
            return lst;
        }

        /// <summary>
        /// Tries to take and release an exclusive lock on the database with the busy timeout forced
        /// to 0, so the attempt fails at once instead of waiting. Returns true only for a Busy
        /// error and false when the lock was taken and committed. Any other exception propagates
        /// after the connection is closed in finally.
        /// </summary>
        public static bool IsDatabaseLocked(string connectionString)
        {
            SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder(connectionString);
            // DefaultTimeout 0 overrides the five seconds in the given connection string, for this
            // probe connection only.
            sb.DefaultTimeout = 0;
            using (SQLiteConnection conn = new SQLiteConnection(sb.ConnectionString))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        // In WAL mode, which InitializeServerDatabase sets, SQLite treats
                        // EXCLUSIVE like IMMEDIATE, so only another writer makes this busy; in
                        // rollback mode, active readers block it too. The COMMIT right after
                        // releases the lock with nothing written.
                        cmd.CommandText = "BEGIN EXCLUSIVE;";
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "COMMIT;";
                        cmd.ExecuteNonQuery();
                    }
                    return false;
                }
                catch (SQLiteException ex) when (ex.ResultCode == SQLiteErrorCode.Busy || ex.ErrorCode == (int)SQLiteErrorCode.Busy)
                {
                    return true;
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        #endregion

    }
}
