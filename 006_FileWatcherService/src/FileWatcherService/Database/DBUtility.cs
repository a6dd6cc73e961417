/*
 * Manages the service's SQLite databases: one server database and one database per site, both in
 * the folder named by the DatabasePath app setting. Opening either connection first creates a
 * missing file and then brings its tables up to the expected layout. A table whose column count
 * differs from its CREATE statement is rebuilt through a tmp_ copy. The other methods each open
 * their own connection, run one query and close it. They read and save Site rows, read the
 * reference-file and network-access settings in App_Control row 1, report whether a site's
 * fileinfo rows are still pending, and run caller-supplied SQL. The CheckDBNull helpers turn NULL
 * fields into empty strings or zeros for these readers.
 */
using FileWatcherService.Helpers;
using FileWatcherService.Models;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;

namespace FileWatcherService.Database
{
    /// <summary>
    /// Keeps no open connection between calls. Each method builds its connection from the two path
    /// helpers below, opens it and disposes it before returning, so no reader or command is shared
    /// between calls.
    /// </summary>
    public static class DBUtility
    {
        /// <summary>
        /// File name of the single server database, joined to the configured DatabasePath folder by
        /// CreateServerDBConnection.
        /// </summary>
        private static string DbfileName = "iStockServerDB.db3";
        /// <summary>
        /// Base name of the per-site client databases; CreateClientDBConnection prefixes it with
        /// the site id and an underscore, so site 3 uses 3_inStockClientDB.db3.
        /// </summary>
        private static string DbClientfileName = "inStockClientDB.db3";

        /// <summary>
        /// Returns an unopened connection to the server database, which callers open and dispose.
        /// When the file is missing, it is created empty, VerifyServerDBTables builds its tables,
        /// and the call then blocks for two seconds before returning.
        /// </summary>
        public static SQLiteConnection CreateServerDBConnection()
        {
            string DbServerPath = Path.Combine(Utility.getSettings("appSettings", "DatabasePath"), DbfileName);
            if (!File.Exists(DbServerPath))
            {
                Utility.Log("Server Database not found so creating it:" + DbServerPath);
                // The file must exist before VerifyServerDBTables runs, because that method calls
                // back into this one; with the file in place, the nested call skips this branch
                // instead of recursing again.
                SQLiteConnection.CreateFile(DbServerPath);
                VerifyServerDBTables();
                // Blocks the calling thread for a fixed two seconds after table creation, even
                // when an async method is the caller.
                Task.Delay(2000).Wait();
            }
            // The connection string holds only the data source, so the file's location depends
            // wholly on the DatabasePath setting as read at each call.
            return new SQLiteConnection(String.Format("Data Source={0};", DbServerPath));
        }

        /// <summary>
        /// Same pattern as the server connection, but for one site's client database. Any int is
        /// accepted and simply becomes part of the file name, so each distinct siteId gets a file
        /// of its own.
        /// </summary>
        public static SQLiteConnection CreateClientDBConnection(int siteId)
        {
            string DbClientPath = Path.Combine(Utility.getSettings("appSettings", "DatabasePath"), siteId + "_" + DbClientfileName);
            if (!File.Exists(DbClientPath))
            {
                Utility.Log("Client Database not found so creating it:" + DbClientPath);
                // Created before VerifyClientDBTables(siteId), so that method's own call back into
                // this one finds the file and does not recurse.
                SQLiteConnection.CreateFile(DbClientPath);
                VerifyClientDBTables(siteId);
                Task.Delay(2000).Wait();
            }
            return new SQLiteConnection(String.Format("Data Source={0};", DbClientPath));
        }

        /// <summary>
        /// Checks the listed server tables in order, passing each to validateTable with the CREATE
        /// statement chosen for its name. Tables that are not in the list are left as they are.
        /// </summary>
        public static void VerifyServerDBTables()
        {
            string[] tables = { "APP_CONTROL", "USERS", "DEVICES", "FILEINFO", "SYNCHISTORY", "APP_ARCHIVE", "APP_SETTINGS", "PATCH_ARCHIVE", "SCHEDULETASK", "DEVICETRANS", "SITE" };
            // The connection comes from CreateServerDBConnection. When this method is the first
            // call on a missing file, it therefore runs twice: once nested inside the file
            // creation, and then as the outer pass, which finds every table already matching.
            using (SQLiteConnection con = CreateServerDBConnection())
            using (SQLiteCommand command = con.CreateCommand())
            {
                con.Open();
                foreach (string tbl in tables)
                {
                    command.CommandText = @"SELECT upper(name) FROM sqlite_master WHERE upper(name)=$tbl";
                    command.Parameters.AddWithValue("$tbl", tbl);
                    command.ExecuteScalar();
                    // The CREATE statement replaces the lookup text on the same command;
                    // validateTable receives it as commandText and reuses the command for its own
                    // queries.
                    switch (tbl)
                    {
                        case "APP_CONTROL":
                            // Every definition uses IF NOT EXISTS, so running it against a table
                            // that is already there does nothing; validateTable relies on this
                            // when it runs the statement again after an error.
                            command.CommandText = "CREATE TABLE IF NOT EXISTS App_control " +
                                "(Id PRIMARY Key," +
                                "RegisteredName varchar(60), AuthKey varchar(60), ServerId varchar(60), " +
                                "Service_version varchar(12)," +
                                "AdminControl_version varchar(12)," +
                                "DeviceApp_Version varchar(12), Control_Settings TEXT, ThemeMode varchar(20), ServerName varchar(20), Wifi_Settings TEXT, RefFile_Settings TEXT, TZName varchar(60), NetAccess_Settings TEXT)";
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
                            command.CommandText = "CREATE TABLE IF NOT EXISTS " +
                                " DeviceTrans (BatchId INTEGER PRIMARY KEY AUTOINCREMENT, synctime varchar(30) , deviceId varchar(20), deviceguid varchar(30), fileName varchar(100), filePath varchar(150), origFileName vrchar(100), origFilePath vrchar(150), resynctime varchar(30), resynccount INT, resyncenable INT, SiteId INTEGER)";
                            break;
                        case "SITE":
                            command.CommandText = "CREATE TABLE IF NOT EXISTS " +
                                " Site (Id INTEGER PRIMARY KEY AUTOINCREMENT, SiteName varchar(100), ShortName varchar2(10), IsEnabled int(1), DownloadPath varchar(200), UploadPath varchar(200), WatchPath int(1), CreateOn varchar(20), UpdateOn varchar(20))";
                            break;
                        default:
                            break;
                    }
                    // Called whether or not the table exists; validateTable decides whether to
                    // create it, rebuild it or leave it alone.
                    validateTable(command, tbl, command.CommandText);

                }
                con.Close();
            }
        }
        /// <summary>
        /// Brings one table in line with commandText. It creates the table when absent, leaves it
        /// when its column count already equals the definition's, and otherwise rebuilds it,
        /// keeping the data of columns whose names the old and new layouts share. Only the number
        /// of columns is compared, so a change of names or types that keeps the count is not acted
        /// on.
        /// </summary>
        private static void validateTable(SQLiteCommand com, string table, string commandText)
        {
            // Each comma-separated piece counts as one column: the users definition has four
            // commas, so totalCount is 5. A comma inside a type or constraint would raise this
            // count above the real number of columns.
            string[] strArr = commandText.Split(',');

            com.CommandText = "SELECT * FROM  pragma_table_info('" + table + "') AS p ORDER BY p.cid; ";

            SQLiteDataReader reader = com.ExecuteReader();
            bool hasRows = reader.HasRows;
            int matchCount = 0;
            int totalCount = strArr.Count();
            if (hasRows)
            {
                string sColumnsList = "";
                string sCreateTable = "";
                while (reader.Read())
                {
                    matchCount++;
                    if (sColumnsList != "") { sColumnsList += ", "; sCreateTable += ", "; }
                    sColumnsList = sColumnsList + Convert.ToString(reader["name"]);
                    sCreateTable = sCreateTable + Convert.ToString(reader["name"]) + " " + Convert.ToString(reader["type"]);
                }
                reader.Close();

                // Example: a users table created with four columns gives matchCount 4 against
                // totalCount 5, so the code falls through to the rebuild; with all five columns
                // present, it returns here untouched.
                if (matchCount == totalCount)
                {
                    reader.Close();
                    return;
                }

                try
                {
                    // Copies every row and column into tmp_<table> before the original is dropped,
                    // so the data survives the drop.
                    com.CommandText = "Create table tmp_" + table + " as select * from " + table;
                    com.ExecuteNonQuery();
                }
                catch (Exception)
                {
                    // Any failure of the copy is handled by dropping tmp_<table> and copying
                    // again, which covers a tmp_ table left by an earlier rebuild that stopped
                    // part-way. If this retry throws, the exception leaves validateTable and
                    // reaches the caller.
                    com.CommandText = "drop table tmp_" + table;
                    com.ExecuteNonQuery();
                    com.CommandText = "Create table tmp_" + table + " as select * from " + table;
                    com.ExecuteNonQuery();
                }

                try
                {
                    // The order matters here: the old table must be gone before the new definition
                    // can be created, and the new table must exist before the shared-column query
                    // can read its layout.
                    com.CommandText = "drop table " + table;
                    com.ExecuteNonQuery();
                    com.CommandText = commandText;
                    com.ExecuteNonQuery();
                    // Copies back only the columns that exist in both the old and the new table, so
                    // columns new to the definition start as NULL and dropped columns are left out.
                    com.CommandText = "select group_concat(name) from pragma_table_info('" + table + "') where upper(name) in (select upper(name) from pragma_table_info('tmp_" + table + "'))";
                    sColumnsList = Convert.ToString(com.ExecuteScalar());
                    // The same list names the target and the source columns, so values move by
                    // column name, not by position. Names are compared in upper case and taken
                    // from the new table, so a column that only changed its letter case keeps its
                    // data.
                    com.CommandText = "insert into " + table + " (" + sColumnsList + ") select " + sColumnsList + " from tmp_" + table;
                    com.ExecuteNonQuery();
                    // tmp_<table> is removed only after the insert, so the copy is still there if
                    // any earlier step in this block throws.
                    com.CommandText = "drop table tmp_" + table;
                    com.ExecuteNonQuery();
                    return;
                }
                catch (Exception e)
                {
                    // On any failure during the rebuild, the error is logged and the definition is
                    // run again. If the drop had gone through but the create had not, this puts
                    // back the table with the new layout and no rows; otherwise IF NOT EXISTS
                    // makes it change nothing. tmp_<table> is not removed here.
                    Utility.LogError(e);
                    reader.Close();
                    com.CommandText = commandText;
                    com.ExecuteNonQuery();
                    return;
                }
            }
            else
            {
                // No columns reported means the table does not exist yet, so the definition is
                // simply run.
                reader.Close();
                com.CommandText = commandText;
                com.ExecuteNonQuery();
                return;
            }
        }

        /// <summary>
        /// Client counterpart of VerifyServerDBTables for one site's database. Here each table is
        /// handled inside its own try block, so a failure is logged and the remaining tables are
        /// still checked.
        /// </summary>
        public static void VerifyClientDBTables(int siteId)
        {
            string[] tables = { "COSTCENTRE", "STORELOCATION", "PRODUCT", "PRODUCTUOM", "IMPRESTLIST", "IMPRESTITEM", "IMPRESTLOCATION", "DISTCREDIT", "FREERETURN", "GOODSRECEIPT", "IMPREST", "ORDERS", "REQUEST", "STOCKTAKE" };
            using (SQLiteConnection con = CreateClientDBConnection(siteId))
            using (SQLiteCommand command = con.CreateCommand())
            {
                con.Open();
                foreach (string tbl in tables)
                {
                    try
                    {
                        // Log and LogError are waited on synchronously in this method, blocking
                        // the thread until each returned task completes.
                        Utility.Log(string.Format("Verifying Client Database Site:{0}, Table:{1}", siteId, tbl)).Wait();
                        command.CommandText = @"SELECT upper(name) FROM sqlite_master WHERE upper(name)=$tbl";
                        command.Parameters.AddWithValue("$tbl", tbl);
                        command.ExecuteScalar();
                        switch (tbl)
                        {
                            case "COSTCENTRE":
                                // Each definition here separates columns with " ," and has no
                                // comma inside a type, which keeps validateTable's comma count
                                // equal to the column count.
                                command.CommandText = "CREATE TABLE IF NOT EXISTS CostCentre (CostCentreId varchar primary key not null ,Description varchar )";
                                break;
                            case "STORELOCATION":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS StoreLocation (LocationId integer primary key not null ,Description varchar ,Name varchar )";
                                break;
                            case "PRODUCT":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS Product (ProductId integer primary key not null ,QuickCode varchar ,ShortCode varchar ,Generic varchar ,Strength varchar ,Form varchar ,PackDescription varchar ,Brand varchar )";
                                break;
                            case "PRODUCTUOM":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS ProductUOM (Id integer primary key autoincrement not null ,ProductId integer ,UOMId integer ,UOMDescription varchar ,EANCode varchar )";
                                break;
                            case "IMPRESTLIST":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS ImprestList (ListId integer primary key not null ,CostCenterId varchar ,Description varchar )";
                                break;
                            case "IMPRESTITEM":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS ImprestItem (Id integer primary key autoincrement not null ,LocationId varchar ,ProductId integer ,ListId integer )";
                                break;
                            case "IMPRESTLOCATION":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS ImprestLocation (LocationId varchar primary key not null ,Description varchar )";
                                break;
                            case "DISTCREDIT":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS DistCredit (Id integer primary key autoincrement not null ,CostCentreId varchar ,StoreLocId integer ,ProductId integer ,Cdate varchar ,Qpacks integer ,Qunits integer ,Cost float ,Price float )";
                                break;
                            case "FREERETURN":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS FreeReturn (Id integer primary key autoincrement not null ,ReturnType varchar ,StoreLocId integer ,ProductId integer ,Cdate varchar ,Qpacks integer ,Qunits integer )";
                                break;
                            case "GOODSRECEIPT":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS GoodsReceipt (Id integer primary key autoincrement not null ,OrderId varchar ,OrderItemId integer ,StoreLocId integer ,ProductId integer ,Cdate varchar ,Qpacks integer ,Qunits integer )";
                                break;
                            case "IMPREST":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS Imprest (Id integer primary key autoincrement not null ,ImpListId integer ,CostCentreId varchar ,ImpLocId varchar ,ProductId integer ,Cdate varchar ,Qpacks integer ,Qunits integer )";
                                break;
                            case "ORDERS":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS Orders (Id integer primary key autoincrement not null ,StoreLocId integer ,ProductId integer ,Cdate varchar ,Qpacks integer ,Qunits integer )";
                                break;
                            case "REQUEST":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS Request (Id integer primary key autoincrement not null ,CostCentreId varchar ,ProductId integer ,Cdate varchar ,Qpacks integer ,Qunits integer )";
                                break;
                            case "STOCKTAKE":
                                command.CommandText = "CREATE TABLE IF NOT EXISTS Stocktake (Id integer primary key autoincrement not null ,StoreLocId integer ,ProductId integer ,Cdate varchar ,Qpacks integer ,Qunits integer )";
                                break;
                            default:
                                break;
                        }
                        validateTable(command, tbl, command.CommandText);
                    }
                    catch (Exception e)
                    {
                        Utility.LogError(e).Wait();
                    }
                }
                con.Close();
            }
        }

        /// <summary>
        /// Runs one caller-supplied statement that returns no rows, executing the text as given
        /// with no parameters. db must equal "SERVER" exactly, case included; any other value,
        /// "server" among them, selects the client database of siteId, which defaults to 1. Returns
        /// true when the statement ran. It returns false after logging any exception, including one
        /// from creating or opening the file or from a null db.
        /// </summary>
        public static async Task<bool> ExecuteQry(string db, string qry, int siteId = 1)
        {
            try
            {
                if (db.Equals("SERVER"))
                {
                    using (SQLiteConnection con = CreateServerDBConnection())
                    {
                        con.Open();
                        SQLiteCommand command = con.CreateCommand();
                        command.CommandText = qry;
                        command.ExecuteNonQuery();
                        con.Close();
                    }
                }
                else
                {
                    using (SQLiteConnection con = CreateClientDBConnection(siteId))
                    {
                        con.Open();
                        SQLiteCommand command = con.CreateCommand();
                        command.CommandText = qry;
                        command.ExecuteNonQuery();
                        con.Close();
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                await Utility.LogError(e);
                return false;
            }
        }

        /// <summary>
        /// Builds one SettingsRefFiles per entry of Constants.RefFileList, in that order. Each
        /// entry goes through CheckRefFileAttr, which reads App_Control and parses the XML again,
        /// so the list costs one database read per file. Entries without stored settings come back
        /// with 0.
        /// </summary>
        public static async Task<List<SettingsRefFiles>> GetRefFileSettings()
        {
            List<SettingsRefFiles> settings = new List<SettingsRefFiles>();

            foreach (string sFile in Constants.RefFileList)
            {
                var f = await CheckRefFileAttr(sFile);
                settings.Add(f);
            }

            return settings;
        }

        /// <summary>
        /// Looks up the stored settings for the file name fn, matched by exact, case-sensitive
        /// string equality. With no stored XML or no matching entry, it returns a new
        /// SettingsRefFiles(fn, 0); when several entries share the name, the first in the XML wins.
        /// </summary>
        public static async Task<SettingsRefFiles> CheckRefFileAttr(string fn)
        {
            string sRefFileSettings = await GetRefFileSettingFromDB();
            if (sRefFileSettings == null || sRefFileSettings.Length == 0)
            {
                return new SettingsRefFiles(fn, 0);
            }
            var ret = (await Utility.XMLToObjRefSettings(sRefFileSettings)).Where(i => i.FileName == fn).FirstOrDefault();
            if (ret == null)
            {
                ret = new SettingsRefFiles(fn, 0);
            }
            return ret;
        }

        /// <summary>
        /// Returns the RefFile_Settings text of App_Control row 1. When the row or value is
        /// missing, or the read fails and is logged, it returns XML serialised from a default list
        /// that gives every RefFileList name the value 0. That default is only returned, not
        /// written back here.
        /// </summary>
        public static async Task<string> GetRefFileSettingFromDB()
        {
            string refFileSettings = string.Empty;
            try
            {
                using (SQLiteConnection con = CreateServerDBConnection())
                using (SQLiteCommand command = con.CreateCommand())
                {
                    con.Open();
                    command.CommandText = "SELECT * FROM App_Control WHERE Id=1";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        bool hasRows = reader.HasRows;
                        // If more than one row comes back, the value of the last row read is kept.
                        while (reader.Read())
                        {
                            refFileSettings = CheckDBNullStr(reader, "RefFile_Settings");
                        }
                    }
                    con.Close();
                }
            }
            catch (Exception e)
            {
                await Utility.LogError(e);
            }
            // CheckDBNullStr turns NULL into string.Empty, so a NULL column and an empty one both
            // lead to the default XML.
            if (refFileSettings == string.Empty)
            {
                List<SettingsRefFiles> defaultSettings = new List<SettingsRefFiles>();
                foreach (string sFile in Constants.RefFileList)
                {
                    defaultSettings.Add(new SettingsRefFiles(sFile, 0));
                }
                XmlDocument xd = await Utility.ObjToXML(defaultSettings);
                refFileSettings = xd.InnerXml;
            }
            return refFileSettings;
        }

        /// <summary>
        /// Returns the network-access settings from App_Control row 1. The stored text is decrypted
        /// with Utility.DecryptStringAES, and the resulting XML becomes a SettingsNetCredentials.
        /// Until that succeeds, the result keeps the defaults set here: every flag 0 and every
        /// string empty. Any exception, including a failed decryption, is logged, and the settings
        /// held at that moment are returned.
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
            string sEN = string.Empty;
            try
            {
                using (SQLiteConnection con = CreateServerDBConnection())
                using (SQLiteCommand command = con.CreateCommand())
                {
                    con.Open();
                    command.CommandText = "SELECT * FROM App_Control WHERE Id=1 and NetAccess_Settings is NOT null";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        bool hasRows = reader.HasRows;
                        // Only the first matching row is read.
                        if (reader.Read())
                        {
                            sEN = CheckDBNullStr(reader, "NetAccess_Settings");
                            if (sEN != null && sEN.Length > 0)
                            {
                                string s = Utility.DecryptStringAES(sEN);
                                if (s != null && s.Length > 0)
                                {
                                    setting = await Utility.XMLToNetCred(s);
                                }
                            }
                        }
                    }
                    con.Close();
                }
            }
            catch (Exception e)
            {
                await Utility.LogError(e);
            }
            return setting;
        }

        /// <summary>
        /// Returns the field as a string, or string.Empty when it holds DBNull. Any exception from
        /// reading or converting the field is logged by its message and also yields string.Empty,
        /// so callers cannot tell an error from an empty value.
        /// </summary>
        public static string CheckDBNullStr(SQLiteDataReader reader, string fieldName)
        {
            try
            {
                if (!DBNull.Value.Equals(reader[fieldName]))
                    return Convert.ToString(reader[fieldName]);
                else
                    return string.Empty;
            }
            catch (Exception e)
            {
                Utility.Log(e.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the field as an int, or 0 when it holds DBNull. There is no try block, so a
        /// value Convert.ToInt32 cannot handle, such as non-numeric text or a number above
        /// int.MaxValue, throws to the caller.
        /// </summary>
        public static int CheckDBNullInt32(SQLiteDataReader reader, string fieldName)
        {
            if (!DBNull.Value.Equals(reader[fieldName]))
                return Convert.ToInt32(reader[fieldName]);
            else
                return 0;
        }

        /// <summary>
        /// Int64 form of CheckDBNullInt32: 0 for DBNull and no exception handling. SQLite stores
        /// integers in 64 bits, so stored integer values fit here.
        /// </summary>
        public static Int64 CheckDBNullInt64(SQLiteDataReader reader, string fieldName)
        {
            if (!DBNull.Value.Equals(reader[fieldName]))
                return Convert.ToInt64(reader[fieldName]);
            else
                return 0;
        }

        /// <summary>
        /// Returns true when at least one fileinfo row of siteId has a nonzero value in its sixth
        /// column. It returns false when all such values are zero, when the site has no rows, or
        /// when an error occurs before the check.
        /// </summary>
        public static bool CheckRefFilesLoadStatus(int siteId)
        {
            Utility.Log("Checking reference files loading status*****");
            bool retValue = false;
            int fileCount = 0;
            int notLoaded = 0;
            try
            {
                using (SQLiteConnection con = CreateServerDBConnection())
                using (SQLiteCommand command = con.CreateCommand())
                {
                    con.Open();
                    command.CommandText = string.Format("SELECT * FROM fileinfo where SiteId={0}", siteId);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        bool hasRows = reader.HasRows;
                        while (reader.Read())
                        {
                            fileCount++;
                            // Column 5 is read by position. In the fileinfo layout built by
                            // VerifyServerDBTables (rowID, filename, updateon, hashcode, size,
                            // datastatus), that is datastatus. Example: three rows with datastatus
                            // 0, 2 and 0 give fileCount 3 and notLoaded 1, so the method returns
                            // true.
                            if (reader.GetInt32(5) != 0) notLoaded++;
                        }
                    }
                    Utility.Log(string.Format("CheckRefFilesLoadStatus: TotalFiles:{0}, NotLoaded:{1}", fileCount, notLoaded));
                    if (notLoaded > 0) { retValue = true; }
                    con.Close();
                }
            }
            catch (Exception e)
            {
                // The error is logged and retValue is returned, which is still false unless the
                // failure came after the count was checked.
                Utility.LogError(e);
                return retValue;
            }
            return retValue;
        }

        /// <summary>
        /// Reads Site ordered by Id but advances the reader only once, so the list holds at most
        /// the site with the lowest Id and is empty when the table has no rows. ShortName is not
        /// filled in, unlike in GetSiteById and GetAllSites. Nothing is awaited, so the method
        /// completes synchronously, and its exceptions surface through the returned task.
        /// </summary>
        public static async Task<List<SiteModel>> GetAllSite()
        {
            List<SiteModel> d = new List<SiteModel>();
            var stockData = new SiteModel();
            using (SQLiteConnection con = CreateServerDBConnection())
            using (SQLiteCommand command = con.CreateCommand())
            {
                con.Open();
                command.CommandText = "SELECT * FROM Site Order by Id";
                int RowCount = 0;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        RowCount++;
                        if (RowCount == 1)
                        {
                            stockData.Id = CheckDBNullInt32(reader, "Id");
                            stockData.SiteName = CheckDBNullStr(reader, "SiteName");
                            stockData.IsEnabled = CheckDBNullInt32(reader, "IsEnabled");
                            stockData.DownloadPath = CheckDBNullStr(reader, "DownloadPath");
                            stockData.UploadPath = CheckDBNullStr(reader, "UploadPath");
                            stockData.WatchPath = CheckDBNullInt32(reader, "WatchPath");
                            stockData.CreateOn = CheckDBNullStr(reader, "CreateOn");
                            stockData.UpdateOn = CheckDBNullStr(reader, "UpdateOn");
                            d.Add(stockData);
                        }
                    }
                }
                con.Close();
            }
            return d;
        }
        /// <summary>
        /// Inserts a new Site row when settings.Id is 0; otherwise it updates the row with that Id,
        /// and an update that matches no row changes nothing. Null strings are stored as empty
        /// strings. Timestamps are local time in the 14-digit yyyyMMddHHmmss form, so text order
        /// follows time order. Being async void, it gives callers nothing to await and reports
        /// failures only through LogError. The write runs before the first await, so it has
        /// finished when control returns to the caller.
        /// </summary>
        public static async void SaveSiteSetting(SiteModel settings)
        {
            try
            {
                using (SQLiteConnection con = CreateServerDBConnection())
                using (SQLiteCommand command = con.CreateCommand())
                {
                    con.Open();
                    command.Parameters.AddWithValue("$siteName", settings.SiteName ?? string.Empty);
                    command.Parameters.AddWithValue("$shortName", settings.ShortName ?? string.Empty);
                    command.Parameters.AddWithValue("$isEnabled", settings.IsEnabled);
                    command.Parameters.AddWithValue("$downloadPath", settings.DownloadPath ?? string.Empty);
                    command.Parameters.AddWithValue("$uploadPath", settings.UploadPath ?? string.Empty);
                    command.Parameters.AddWithValue("$watchPath", settings.WatchPath);
                    // An Id of 0 marks a new site; the id SQLite assigns to the inserted row is
                    // not passed back to the caller.
                    if (settings.Id != 0)
                    {
                        command.CommandText = "update Site set SiteName=$siteName, ShortName=$shortName, IsEnabled=$isEnabled, DownloadPath=$downloadPath, UploadPath=$uploadPath, WatchPath=$watchPath, UpdateOn=$updateOn where Id=$id";
                        command.Parameters.AddWithValue("$updateOn", DateTime.Now.ToString("yyyyMMddHHmmss"));
                        command.Parameters.AddWithValue("$id", settings.Id);
                        command.ExecuteNonQuery();
                    }
                    else
                    {
                        command.CommandText = "insert into Site(SiteName, ShortName, IsEnabled, DownloadPath, UploadPath, WatchPath, CreateOn, UpdateOn) " +
                            "values ($siteName, $shortName, $isEnabled, $downloadPath, $uploadPath, $watchPath, $createOn, $updateOn) ";
                        command.Parameters.AddWithValue("$createOn", DateTime.Now.ToString("yyyyMMddHHmmss"));
                        command.Parameters.AddWithValue("$updateOn", DateTime.Now.ToString("yyyyMMddHHmmss"));
                        command.ExecuteNonQuery();
                    }
                    con.Close();
                    await Utility.Log(string.Format("Site setting saved SiteName:{0}, IsEnabled:{1}, DownloadPath:{2}, UploadPath:{3}, WatchPath:{4} ",
                        settings.SiteName, settings.IsEnabled, settings.DownloadPath, settings.UploadPath, settings.WatchPath));
                }
            }
            catch (Exception e)
            {
                await Utility.LogError(e);
            }
        }
        /// <summary>
        /// Returns the site whose Id equals siteId with every column filled in, or null when no row
        /// matches. Exceptions from the connection or the query are not caught and surface through
        /// the returned task.
        /// </summary>
        public static async Task<SiteModel> GetSiteById(int siteId)
        {
            SiteModel d = null;
            using (SQLiteConnection con = CreateServerDBConnection())
            using (SQLiteCommand command = con.CreateCommand())
            {
                con.Open();
                command.CommandText = string.Format("SELECT * FROM Site where Id = {0}", siteId);
                int RowCount = 0;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        RowCount++;
                        if (RowCount == 1)
                        {
                            d = new SiteModel();
                            d.Id = CheckDBNullInt32(reader, "Id");
                            d.SiteName = CheckDBNullStr(reader, "SiteName");
                            d.ShortName = CheckDBNullStr(reader, "ShortName");
                            d.IsEnabled = CheckDBNullInt32(reader, "IsEnabled");
                            d.DownloadPath = CheckDBNullStr(reader, "DownloadPath");
                            d.UploadPath = CheckDBNullStr(reader, "UploadPath");
                            d.WatchPath = CheckDBNullInt32(reader, "WatchPath");
                            d.CreateOn = CheckDBNullStr(reader, "CreateOn");
                            d.UpdateOn = CheckDBNullStr(reader, "UpdateOn");
                        }
                    }
                }
                con.Close();
            }
            return d;
        }
        /// <summary>
        /// Returns every Site row, lowest Id first, each as its own SiteModel with all columns
        /// including ShortName; an empty table gives an empty list. Nothing is awaited, so it
        /// completes synchronously, and exceptions are not caught here.
        /// </summary>
        public static async Task<List<SiteModel>> GetAllSites()
        {
            List<SiteModel> d = new List<SiteModel>();
            using (SQLiteConnection con = CreateServerDBConnection())
            using (SQLiteCommand command = con.CreateCommand())
            {
                con.Open();
                command.CommandText = "SELECT * FROM Site Order by Id";
                int RowCount = 0;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        RowCount++;
                        var stockData = new SiteModel();
                        stockData.Id = CheckDBNullInt32(reader, "Id");
                        stockData.SiteName = CheckDBNullStr(reader, "SiteName");
                        stockData.ShortName = CheckDBNullStr(reader, "ShortName");
                        stockData.IsEnabled = CheckDBNullInt32(reader, "IsEnabled");
                        stockData.DownloadPath = CheckDBNullStr(reader, "DownloadPath");
                        stockData.UploadPath = CheckDBNullStr(reader, "UploadPath");
                        stockData.WatchPath = CheckDBNullInt32(reader, "WatchPath");
                        stockData.CreateOn = CheckDBNullStr(reader, "CreateOn");
                        stockData.UpdateOn = CheckDBNullStr(reader, "UpdateOn");
                        d.Add(stockData);
                    }
                }
                con.Close();
            }
            return d;
        }
        /// <summary>
        /// Returns the sites to be watched, one per download folder and ordered by Id, using the
        /// filter in the query below.
        /// </summary>
        public static async Task<List<SiteModel>> GetAllSitesForWatcher()
        {
            List<SiteModel> d = new List<SiteModel>();
            using (SQLiteConnection con = CreateServerDBConnection())
            using (SQLiteCommand command = con.CreateCommand())
            {
                con.Open();
                // Keeps only sites whose IsEnabled is 1 or NULL, since IFNULL treats a missing
                // flag as enabled. From each group sharing a DownloadPath, it takes the lowest Id,
                // so no folder appears twice. Example: site 1 (path A, enabled), site 2 (path A,
                // enabled), site 3 (path B, NULL) and site 4 (path C, 0) yield sites 1 and 3.
                // Paths are compared as stored text, so a different letter case or a trailing
                // separator forms a separate group.
                command.CommandText = "select * from site where id in (select min(id) from site where IFNULL(isenabled,1)=1 group by DownloadPath) order by Id";
                int RowCount = 0;
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        RowCount++;
                        var stockData = new SiteModel();
                        stockData.Id = CheckDBNullInt32(reader, "Id");
                        stockData.SiteName = CheckDBNullStr(reader, "SiteName");
                        stockData.ShortName = CheckDBNullStr(reader, "ShortName");
                        stockData.IsEnabled = CheckDBNullInt32(reader, "IsEnabled");
                        stockData.DownloadPath = CheckDBNullStr(reader, "DownloadPath");
                        stockData.UploadPath = CheckDBNullStr(reader, "UploadPath");
                        stockData.WatchPath = CheckDBNullInt32(reader, "WatchPath");
                        stockData.CreateOn = CheckDBNullStr(reader, "CreateOn");
                        stockData.UpdateOn = CheckDBNullStr(reader, "UpdateOn");
                        d.Add(stockData);
                    }
                }
                con.Close();
            }
            return d;
        }
    }
}
