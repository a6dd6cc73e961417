/*
 * Creates the SQLite database on first use, keeps its ten tables matched to the schemas written
 * here, and records sync events. CreateConnection builds the file path from the DatabasePath
 * setting. When the file is missing, it creates the file and runs VerifyTables, which gets its own
 * connection through CreateConnection again; by then the file exists, so the nested call skips
 * setup. VerifyTables walks a fixed list of table keys, picks the CREATE statement for each and
 * hands it to validateTable, which rebuilds any table whose column count differs. AddSyncHistory
 * inserts one row per sync into synchistory.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WebSocketService.Helpers;

namespace WebSocketService.Database
{
    public static class DBUtility
    {

        /// <summary>
        /// Joined to the DatabasePath setting, so there is one database file per configured folder.
        /// </summary>
        static string DbfileName = "iStockServerDB.db3";
        /// <summary>
        /// Returns the connection unopened; each caller opens it and disposes it. If DatabasePath
        /// reads as empty, Path.Combine yields just the file name, which resolves against the
        /// working directory.
        /// </summary>
        public static SQLiteConnection CreateConnection()
        {

            string path = Path.Combine(Utility.getSettings("appSettings", "DatabasePath"), DbfileName);
            Utility.Log("Database path:" + path);

            if (!File.Exists(path)) // first-time setup: create the database file and its tables
            {
                Utility.Log("Database not found so creating it:" + path);
                SQLiteConnection.CreateFile(path);
                // Runs before any connection is returned, so a new file already holds every table
                // when the caller first opens it.
                DBUtility.VerifyTables();
                // Blocks the calling thread for two seconds after first-time setup, before the
                // connection is built.
                Task.Delay(2000).Wait();
            }

            // Only the data source is set, so every other connection option keeps the library
            // default.
            string sqlConnectionSt = String.Format("Data Source={0};",
              path);
            Utility.Log("Database Connectstring:" + sqlConnectionSt);
            var connection = new SQLiteConnection(sqlConnectionSt);
            Utility.Log("Opening Database connection:" + sqlConnectionSt);
            return connection;
        }

        /// <summary>
        /// rowcount and filesize are stored as int, and the deviceGUID column of synchistory is not
        /// set here, so it stays NULL.
        /// </summary>
        public static void AddSyncHistory(String DeviceId, String fileName, string synctype, int rowcount, int filesize)
        {
            using (var conn = CreateConnection())
            {
                using (var com = conn.CreateCommand())
                {
                    conn.Open();
                    // Local time as 14-digit yyyyMMddHHmmss text, so sorting these strings gives
                    // time order within one time zone.
                    string _datetimeNow = DateTime.Now.ToString("yyyyMMddHHmmss");

                    // Passing null for rowId lets the INTEGER PRIMARY KEY column take the next
                    // rowid.
                    com.CommandText = @"insert into synchistory (rowId, deviceId, syncType, synctime, filename, rowscount, filesize) 
                                        values(null, $devid, $stype, $stime, $fname, $rcount, $fsize)";

                    // Values are bound by name and never spliced into the SQL text.
                    com.Parameters.AddWithValue("$devid", DeviceId);
                    com.Parameters.AddWithValue("$stype", synctype);
                    com.Parameters.AddWithValue("$stime", _datetimeNow);
                    com.Parameters.AddWithValue("$fname", fileName);
                    com.Parameters.AddWithValue("$rcount", rowcount);
                    com.Parameters.AddWithValue("$fsize", filesize);
                    com.ExecuteNonQuery();
                    conn.Close();

                }
            }

        }

        public static void VerifyTables()
        {
            using (var conn = CreateConnection())
            {
                using (var com = conn.CreateCommand())
                {
                    conn.Open();
                    List<string> _reqTables = new List<string>() { "APP_CONTROL", "USERS", "DEVICES", "FILEINFO", "SYNCHISTORY", "APP_ARCHIVE", "APP_SETTINGS", "PATCH_ARCHIVE", "SCHEDULETASK", "DEVICETRANS" };

                    foreach (var r in _reqTables)
                    {
                        // One command object serves every statement in the loop, so CommandText is
                        // overwritten at each step.
                        com.CommandText = "SELECT upper(name) FROM sqlite_master WHERE upper(name)=$tbl";
                        com.Parameters.AddWithValue("$tbl", r);
                        var _name = com.ExecuteScalar();

                        // Each CREATE TABLE IF NOT EXISTS is harmless when the table exists. Its
                        // text is also the target schema for validateTable, so column definitions
                        // must stay comma-separated with no comma inside any single definition.
                        switch (r)
                        {
                            case "APP_CONTROL":
                                com.CommandText = @"CREATE TABLE IF NOT EXISTS App_control (Id PRIMARY Key,RegisteredName varchar(60), AuthKey varchar(60), ServerId varchar(60), Service_version varchar(12),AdminControl_version varchar(12),DeviceApp_Version varchar(12), Control_Settings TEXT, ThemeMode varchar(20), ServerName varchar(20), Wifi_Settings TEXT, RefFile_Settings TEXT, TZName varchar(60), NetAccess_Settings TEXT)";
                                break;
                            case "DEVICES":
                                com.CommandText = @"CREATE TABLE IF NOT EXISTS devices (rowID INTEGER PRIMARY KEY, deviceId VARCHAR(20), GUID VARCHAR(40),AppVersion varchar(30), isActive int(1), isAuthorized int(1), LastInfo varchar(2000), LastBatteryInfo varchar(1000))";
                                break;
                            case "USERS":
                                com.CommandText = @"CREATE TABLE IF NOT EXISTS users (rowID INTEGER PRIMARY KEY, userId VARCHAR(12), name VARCHAR(25), passwd VARCHAR(20), isActive int(1))";
                                break;
                            case "FILEINFO":
                                com.CommandText = @"CREATE TABLE IF NOT EXISTS fileinfo (rowID INTEGER PRIMARY KEY, filename VARCHAR(20), updateon VARCHAR(20), hashcode varchar(40), size int, datastatus int, total_records int, loaded_records int, Skipped_Records int)";
                                break;
                            case "SYNCHISTORY":
                                com.CommandText = @"CREATE TABLE IF NOT EXISTS synchistory (rowID INTEGER PRIMARY KEY, deviceId VARCHAR(20), synctype varchar(10), synctime varchar(20), filename VARCHAR(20), rowscount int, filesize int, deviceGUID varchar(30))";
                                break;
                            case "APP_ARCHIVE":
                                com.CommandText = @"CREATE TABLE IF NOT EXISTS app_archive (rowID INTEGER PRIMARY KEY, FileName VARCHAR(100), PackageName varchar(100),VersionCode varchar(20), VersionName varchar(20), PackageCreatetime varchar2(20), ArchiveTime varchar(20), FileSize int, HashCode varchar(40), AppName varchar(100), Platform varchar(50))";
                                break;
                            case "APP_SETTINGS":
                                com.CommandText = @"CREATE TABLE IF NOT EXISTS app_settings (rowID INTEGER PRIMARY KEY, UpdateOn varchar(20), SettingKey varchar(60), SettingValue varchar(100), SettingValueType varchar(20))";
                                break;
                            case "PATCH_ARCHIVE":
                                com.CommandText = @"CREATE TABLE IF NOT EXISTS Patch_archive (rowID INTEGER PRIMARY KEY, FileName VARCHAR(100), DeviceModel varchar(100), AndroidVer varchar(20),VersionCode varchar(20), VersionName varchar(20), PatchCreateTime varchar2(20), ArchiveTime varchar(20), FileSize int, HashCode varchar(40), Manifest varchar(2000), Manufacturer varchar(200), BuildName varchar(500), MinSupportedSDK varchar(20)  )";
                                break;
                            case "SCHEDULETASK":
                                com.CommandText = @"CREATE TABLE IF NOT EXISTS ScheduleTask (TaskId PRIMARY KEY, TaskType VARCHAR(30), TaskDeviceModel varchar(20), TaskAndroidVer varchar(20), TaskDateTime varchar(20), TaskInfo varchar2(2000), TaskStatus int(1), TaskRemarks varchar(500), TaskRestrictTimeBegin varchar(2), TaskRestrictTimeEnd varchar(20), IsRestrictTimeApplied int(1))";
                                break;
                            case "DEVICETRANS":
                                // AUTOINCREMENT keeps SQLite from reusing a BatchId after rows are
                                // deleted.
                                com.CommandText = @"CREATE TABLE IF NOT EXISTS  DeviceTrans (BatchId INTEGER PRIMARY KEY AUTOINCREMENT, synctime varchar(30) , deviceId varchar(20), deviceguid varchar(30), fileName varchar(100), filePath varchar(150), origFileName vrchar(100), origFilePath vrchar(150), resynctime varchar(30), resynccount INT, resyncenable INT)";
                                break;
                        }

                        // The upper-case key is passed as the table name, so a rebuild works
                        // through a copy named like tmp_DEVICES.
                        validateTable(com, r, com.CommandText);
                    }


                    conn.Close();

                }
            }


        }

        /// <summary>
        /// Makes the table match commandText. It counts the existing columns and creates the table
        /// when it is missing. When the count differs from the definition, it copies the data
        /// aside, drops and recreates the table, then copies the shared columns back.
        /// </summary>
        private static void validateTable(SQLiteCommand com, String table, String commandText)
        {
            // Column count is taken as the number of comma-separated pieces. For example, the
            // users statement splits into 5 pieces; an existing 4-column users table gives 4 ≠ 5,
            // which triggers a rebuild.
            String[] colarray = commandText.Split(',');
            // The table name is concatenated into the SQL; here it always comes from the fixed key
            // list.
            com.CommandText = @"SELECT * FROM  pragma_table_info('" + table + "') AS p ORDER BY p.cid; ";
            var r = com.ExecuteReader();
            // No rows means the table does not exist, which leads to the plain create branch
            // below.
            bool hasRow = r.HasRows;
            int colcount = 0;
            int reqcolcount = colarray.Count();
            if (hasRow)
            {
                // _cols collects the existing column names, comma-separated, and becomes the
                // column list for copying rows back.
                string _cols = "";
                string _cols2 = "";
                while (r.Read())
                {
                    colcount = colcount + 1;
                    if (_cols != "")
                    {
                        _cols = _cols + ", ";
                        _cols2 = _cols2 + ", ";
                    }
                    _cols = _cols + Convert.ToString(r["name"]);
                    _cols2 = _cols2 + Convert.ToString(r["name"]) + " " + Convert.ToString(r["type"]);
                }
                // The reader must be closed before the same command runs another statement.
                r.Close();
                // Only counts are compared, so a table with the same number of differently named
                // columns is left as it is.
                if (colcount != reqcolcount)
                {
                    try
                    {
                        com.CommandText = @"Create table tmp_" + table + " as select * from " + table + "";
                        com.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // A tmp_ table left behind, for example by a failed copy-back, makes the
                        // create fail; it is dropped and the copy is taken again.
                        com.CommandText = @"drop table tmp_" + table;
                        com.ExecuteNonQuery();
                        com.CommandText = @"Create table tmp_" + table + " as select * from " + table + "";
                        com.ExecuteNonQuery();
                    }

                    try
                    {
                        // Columns new in the schema come back as NULL. An old column missing from
                        // the new definition makes the insert fail.
                        com.CommandText = @"drop table " + table;
                        com.ExecuteNonQuery();
                        com.CommandText = commandText;
                        com.ExecuteNonQuery();
                        com.CommandText = @"insert into " + table + " (" + _cols + ") select " + _cols + " from tmp_" + table;
                        com.ExecuteNonQuery();
                        com.CommandText = @"drop table tmp_" + table;
                        com.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // The create statement is run again so the table exists even when the
                        // copy-back failed. The rows then remain in the tmp_ table, because its
                        // drop never ran.
                        Utility.LogError(ex);
                        r.Close();
                        com.CommandText = commandText;
                        com.ExecuteNonQuery();
                    }
                }else
                    r.Close();
            }
            else
            {
                r.Close();
                com.CommandText = commandText;
                com.ExecuteNonQuery();
            }
        }

    }
}
