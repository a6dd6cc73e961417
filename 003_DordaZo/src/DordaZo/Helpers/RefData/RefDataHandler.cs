/*
 * Imports one tab-separated reference-data file into a site's SQLite client database, replacing
 * the whole contents of the matching table. Start maps the file name to a table name and calls
 * ProcessDataImport, which opens the site connection, begins a transaction, deletes the table's
 * rows, resets its autoincrement counter, picks the INSERT text and hands off to the loader
 * written for that file's column layout. Each loader reads the file into lines, splits them on
 * tabs, binds fields to one reused parameterised command and counts inserted and skipped lines. It
 * pushes those counts through SetFileProcessRecords to a fileinfo row and an admin status message.
 * _tableName, _insertCommand and the records cursor are instance state passed between these steps,
 * so Start has to run first; exceptions thrown in the loaders or ProcessDataImport are logged and
 * turned into a false result rather than reaching the caller of Start.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DordaZo.Database;

namespace DordaZo.Helpers.RefData
{
    /// <summary>
    /// One instance handles one file for one site; the constructor only stores its arguments and
    /// all work begins in Start.
    /// </summary>
    public class RefDataHandler
    {
        #region Variables
        /// <summary>
        /// Lines are split on CRLF only, so a file with bare LF line endings is read as one long
        /// line; blank lines are dropped by RemoveEmptyEntries at each split.
        /// </summary>
        private static string[] lineSeparators = new[] { "\r\n" };
        /// <summary>
        /// Fields are separated by a single tab, and splits use StringSplitOptions.None, so
        /// consecutive tabs yield empty fields and column positions stay fixed.
        /// </summary>
        public static string[] stringSeparators = new[] { "\t" };
        private string _fileName = string.Empty;
        private string _filePath = string.Empty;
        private string _tableName = string.Empty;
        /// <summary>
        /// Set by ProcessDataImport just before it calls a loader; the loader uses it as the text
        /// of its one reused command, so it must name exactly the $pN parameters that loader
        /// creates.
        /// </summary>
        private string _insertCommand = string.Empty;
        private int _siteId = 0;
        /// <summary>
        /// Line cursor shared by the loaders: it indexes the split lines and advances once per
        /// line, whether inserted or skipped. Nothing resets it, so a second import on the same
        /// instance starts from where the first one stopped.
        /// </summary>
        private int records = 0;
        #endregion

        #region Properties
        #endregion

        #region Constructor
        /// <summary>
        /// fname selects the table and loader by its lower-cased value, while fpath is the file
        /// that is actually checked and read.
        /// </summary>
        public RefDataHandler(string fname, string fpath, int siteId)
        {
            _fileName = fname;
            _filePath = fpath;
            _siteId = siteId;
        }
        #endregion

        #region public functions
        /// <summary>
        /// true means only that no exception escaped ProcessDataImport; that method's own bool
        /// result is not read here. false comes from the catches below, for instance a null
        /// _fileName failing at ToLower.
        /// </summary>
        public async Task<bool> Start()
        {
            try
            {
                // A name outside these seven leaves _tableName empty, so the DELETE that
                // ProcessDataImport builds has no table name and fails inside its try, which logs
                // the error and reports the load as failed.
                switch (_fileName.ToLower())
                {
                    case "product.txt":
                        _tableName = "PRODUCT";
                        break;
                    case "str_loc.txt":
                        _tableName = "StoreLocation";
                        break;
                    case "prod_uom.txt":
                        _tableName = "ProductUOM";
                        break;
                    case "cst_cntr.txt":
                        _tableName = "CostCentre";
                        break;
                    case "imp_item.txt":
                        _tableName = "ImprestItem";
                        break;
                    case "imp_id.txt":
                        _tableName = "ImprestList";
                        break;
                    case "imp_loc.txt":
                        _tableName = "ImprestLocation";
                        break;
                }
                await ProcessDataImport(_siteId);

                return true;
            }
            catch (OperationCanceledException e)
            {
                // OperationCanceledException is caught before the general case because it derives
                // from Exception; both paths log and return false and differ only in the console
                // text.
                Console.WriteLine("Task Canceled by user, GetList ex {0}", e.Message);
                Utility.LogError(e);
                return false;
            }
            catch (Exception g)
            {
                Console.WriteLine("Task Canceled by error, GetList ex {0}", g.Message);
                Utility.LogError(g);
                return false;
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Runs the whole replace for one file on a single connection: check the file, wipe the
        /// table, load it, then commit. The siteId argument picks the client database, while
        /// progress reports use _siteId, which Start passes in as the same value.
        /// </summary>
        private async Task<bool> ProcessDataImport(int siteId)
        {
            string filepath = _filePath;
            try
            {
                // A missing file returns false before any connection is opened, so the existing
                // table contents stay untouched.
                if (File.Exists(_filePath))
                {
                    Console.WriteLine($"Tables verified");
                    // The using disposes the connection even when an exception leaves the block
                    // before Close is reached.
                    using (SQLiteConnection con = DBUtility.CreateClientDBConnection(siteId))
                    {
                        con.Open();
                        // This command serves only the delete and the sequence reset; each loader
                        // creates its own insert command.
                        SQLiteCommand command = con.CreateCommand();
                        Utility.Log($"Data loading:{_fileName}");
                        MessageHandler.SendMessageToAdmin($"Loading data from File {_fileName}");

                        // The delete, the sequence reset and the load all run after this
                        // transaction begins and are committed only at tran.Commit below; if any
                        // step throws, control jumps to the catch blocks and Commit is never
                        // reached.
                        SQLiteTransaction tran = con.BeginTransaction();
                        // delete table data for the file being imported
                        command.CommandText = $"DELETE FROM {_tableName}";
                        command.ExecuteNonQuery();
                        // For a table declared with AUTOINCREMENT, SQLite keeps the last id it
                        // used in sqlite_sequence; setting it to 0 makes generated ids start again
                        // from 1 after the wipe. upper() on both sides makes the name match ignore
                        // case.
                        command.CommandText = $"UPDATE sqlite_sequence SET seq = 0 WHERE upper(name) = upper('{_tableName}')";
                        command.ExecuteNonQuery();
                        // Uses the same lower-cased name as Start, so each case here pairs with a
                        // case there; each INSERT lists its columns in $p1..$pN order, matching
                        // the parameters its loader binds.
                        switch (_fileName.ToLower())
                        {
                            case "str_loc.txt":
                                _insertCommand = "INSERT INTO StoreLocation (LocationId, Description, Name) values($p1, $p2, $p3);";
                                await ProcessStoreLoc(con);
                                break;
                            case "prod_uom.txt":
                                _insertCommand = "INSERT INTO ProductUOM (ProductId, UOMId, UOMDescription, EANCode) values($p1, $p2, $p3, $p4);";
                                await ProcessProductUOM(con);
                                break;
                            case "cst_cntr.txt":
                                _insertCommand = "INSERT INTO CostCentre (CostCentreId, Description) values($p1, $p2);";
                                await ProcessCostCentre(con);
                                break;
                            case "imp_item.txt":
                                _insertCommand = "INSERT INTO ImprestItem (LocationId, ProductId, ListId) values($p1, $p2, $p3);";
                                await ProcessImprestItem(con);
                                break;
                            case "imp_id.txt":
                                _insertCommand = "INSERT INTO ImprestList (ListId, CostCenterId, Description) values($p1, $p2, $p3);";
                                await ProcessImprestId(con);
                                break;
                            case "imp_loc.txt":
                                _insertCommand = "INSERT INTO ImprestLocation (LocationId, Description) values($p1, $p2);";
                                await ProcessImprestLoc(con);
                                break;
                            case "product.txt":
                                _insertCommand = "INSERT INTO PRODUCT (ProductId, QuickCode, ShortCode, Generic, Strength, Form, PackDescription, Brand) values($p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8);";
                                await ProcessProduct(con);
                                break;
                        }
                        // The loaders contain no await, so the awaited call has already inserted
                        // every row by the time this commit runs.
                        tran.Commit();
                        con.Close();
                    }
                    Utility.Log($"Data load finished:{_fileName}");
                    MessageHandler.SendMessageToAdmin($"Loading data from File {_fileName} finished");
                }
                else
                {
                    Utility.Log($"Data load file Not Exists:{_fileName}");
                    MessageHandler.SendMessageToAdmin($"File {_fileName} does not exist, cancel loading*****");
                    return false;
                }
                return true;
            }
            catch (OperationCanceledException e)
            {
                Console.WriteLine("Task Canceled by user, GetList ex {0}", e.Message);
                Utility.LogError(e);
                MessageHandler.SendMessageToAdmin($"File {_fileName} loading failed*****");
                return false;
            }
            catch (Exception g)
            {
                // Loader failures arrive here as plain Exception carrying only the original
                // message; the admin gets a failure notice and the caller gets false.
                Console.WriteLine("Task Canceled by error, GetList ex {0}", g.Message);
                Utility.LogError(g);
                MessageHandler.SendMessageToAdmin($"File {_fileName} loading failed*****");
                return false;
            }

        }
        /// <summary>
        /// Loads prod_uom.txt: each line with at least four fields becomes a ProductUOM row, the
        /// first two fields parsed as integers. It has no await, so it runs to completion on the
        /// calling thread before its task is returned. The other loaders follow this pattern and
        /// differ only in field count, field positions and which values are parsed.
        /// </summary>
        private async Task<bool> ProcessProductUOM(SQLiteConnection con)
        {
            int counter = 0;
            try
            {
                // The whole file is read into memory at once; total counts only non-empty lines,
                // and the progress figures refer to those.
                string[] lines = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int total = lines.Count();
                int loaded = 0, totalloaded = 0, skiploaded = 0;

                using (SQLiteTransaction tran = con.BeginTransaction())
                {
                    using (SQLiteCommand command = con.CreateCommand())
                    {
                        // The command text and its parameters are set up once and re-executed per
                        // line with new values, instead of building SQL text for every row.
                        command.CommandText = _insertCommand;
                        SQLiteParameter p1 = command.CreateParameter();
                        p1.ParameterName = "$p1";
                        command.Parameters.Add(p1);
                        SQLiteParameter p2 = command.CreateParameter();
                        p2.ParameterName = "$p2";
                        command.Parameters.Add(p2);
                        SQLiteParameter p3 = command.CreateParameter();
                        p3.ParameterName = "$p3";
                        command.Parameters.Add(p3);
                        SQLiteParameter p4 = command.CreateParameter();
                        p4.ParameterName = "$p4";
                        command.Parameters.Add(p4);
                        while (records < total)
                        {
                            string[] fields = lines[records].Split(stringSeparators, StringSplitOptions.None);
                            // A line with fewer than four fields is skipped: the cursor advances
                            // but no count changes. Fields past the fourth are ignored.
                            if (fields.Count() >= 4)
                            {
                                // Escape drops commas and trims, so " 1,234 " parses as 1234; a
                                // value wrapped in double quotes keeps them and, like any other
                                // non-numeric text, makes int.Parse throw, which aborts the whole
                                // file through the catch below.
                                p1.Value = int.Parse(Escape(fields[0]));
                                p2.Value = int.Parse(Escape(fields[1]));
                                p3.Value = Escape(fields[2]);
                                p4.Value = Escape(fields[3]);
                                // ExecuteNonQuery returns the number of rows changed, 1 for a
                                // successful single-row INSERT; a constraint violation throws
                                // instead of returning 0.
                                loaded = command.ExecuteNonQuery();
                                records++;
                                totalloaded += loaded;
                                // skiploaded adds the current gap records - totalloaded after
                                // every inserted line, so it is a running sum of gaps, not a
                                // count. Example: one short line then two good lines gives records
                                // 1, 2, 3, totalloaded 0, 1, 2 and skiploaded 0, 1, 2; with no
                                // short lines the gap is always 0.
                                skiploaded += records - totalloaded;
                                counter++;
                                // counter reaches 11 before this fires, so progress is published
                                // on every eleventh inserted line; skipped lines do not advance
                                // it.
                                if (counter > 10)
                                {
                                    // SetFileProcessRecords is async void and is not awaited, so
                                    // its database update can still be in progress while this loop
                                    // carries on.
                                    SetFileProcessRecords(_fileName, total, totalloaded, skiploaded, _siteId);
                                    counter = 0;
                                }
                            }
                            else
                            {
                                records++;
                            }
                        }
                    }
                    tran.Commit();
                }
                // Publishes the final counts after the commit, covering the lines inserted since
                // the last eleven-line batch.
                SetFileProcessRecords(_fileName, total, totalloaded, skiploaded, _siteId);
                return true;
            }
            catch (Exception e)
            {
                // Rethrowing with only the message drops the original exception type and stack
                // trace before ProcessDataImport logs it.
                Console.WriteLine(e.Message);
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Loads product.txt into PRODUCT: a line needs at least eight fields, the first is parsed
        /// as an integer and the other seven are bound as cleaned text.
        /// </summary>
        private async Task<bool> ProcessProduct(SQLiteConnection con)
        {
            int counter = 0;
            try
            {
                string[] lines = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int total = lines.Count();
                int loaded = 0, totalloaded = 0, skiploaded = 0;

                using (SQLiteTransaction tran = con.BeginTransaction())
                {
                    using (SQLiteCommand command = con.CreateCommand())
                    {
                        command.CommandText = _insertCommand;
                        SQLiteParameter p1 = command.CreateParameter();
                        p1.ParameterName = "$p1";
                        command.Parameters.Add(p1);
                        SQLiteParameter p2 = command.CreateParameter();
                        p2.ParameterName = "$p2";
                        command.Parameters.Add(p2);
                        SQLiteParameter p3 = command.CreateParameter();
                        p3.ParameterName = "$p3";
                        command.Parameters.Add(p3);
                        SQLiteParameter p4 = command.CreateParameter();
                        p4.ParameterName = "$p4";
                        command.Parameters.Add(p4);
                        SQLiteParameter p5 = command.CreateParameter();
                        p5.ParameterName = "$p5";
                        command.Parameters.Add(p5);
                        SQLiteParameter p6 = command.CreateParameter();
                        p6.ParameterName = "$p6";
                        command.Parameters.Add(p6);
                        SQLiteParameter p7 = command.CreateParameter();
                        p7.ParameterName = "$p7";
                        command.Parameters.Add(p7);
                        SQLiteParameter p8 = command.CreateParameter();
                        p8.ParameterName = "$p8";
                        command.Parameters.Add(p8);
                        while (records < total)
                        {
                            string[] fields = lines[records].Split(stringSeparators, StringSplitOptions.None);
                            if (fields.Count() >= 8)
                            {
                                p1.Value = int.Parse(Escape(fields[0]));
                                p2.Value = Escape(fields[1]);
                                p3.Value = Escape(fields[2]);
                                p4.Value = Escape(fields[3]);
                                p5.Value = Escape(fields[4]);
                                p6.Value = Escape(fields[5]);
                                p7.Value = Escape(fields[6]);
                                p8.Value = Escape(fields[7]);
                                loaded = command.ExecuteNonQuery();
                                records++;
                                totalloaded += loaded;
                                skiploaded += records - totalloaded;
                                counter++;
                                if (counter > 10)
                                {
                                    SetFileProcessRecords(_fileName, total, totalloaded, skiploaded, _siteId);
                                    counter = 0;
                                }
                            }
                            else
                            {
                                records++;
                            }
                        }
                    }
                    tran.Commit();
                }
                SetFileProcessRecords(_fileName, total, totalloaded, skiploaded, _siteId);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Loads str_loc.txt into StoreLocation from the first three fields, the first parsed as an
        /// integer.
        /// </summary>
        private async Task<bool> ProcessStoreLoc(SQLiteConnection con)
        {
            int counter = 0;
            try
            {
                string[] lines = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int total = lines.Count();
                int loaded = 0, totalloaded = 0, skiploaded = 0;

                using (SQLiteTransaction tran = con.BeginTransaction())
                {
                    using (SQLiteCommand command = con.CreateCommand())
                    {

                        command.CommandText = _insertCommand;
                        SQLiteParameter p1 = command.CreateParameter();
                        p1.ParameterName = "$p1";
                        command.Parameters.Add(p1);
                        SQLiteParameter p2 = command.CreateParameter();
                        p2.ParameterName = "$p2";
                        command.Parameters.Add(p2);
                        SQLiteParameter p3 = command.CreateParameter();
                        p3.ParameterName = "$p3";
                        command.Parameters.Add(p3);
                        while (records < total)
                        {
                            string[] fields = lines[records].Split(stringSeparators, StringSplitOptions.None);
                            if (fields.Count() >= 3)
                            {
                                p1.Value = int.Parse(Escape(fields[0]));
                                p2.Value = Escape(fields[1]);
                                p3.Value = Escape(fields[2]);

                                loaded = command.ExecuteNonQuery();
                                records++;
                                totalloaded += loaded;
                                skiploaded += records - totalloaded;
                                counter++;
                                if (counter > 10)
                                {
                                    SetFileProcessRecords(_fileName, total, totalloaded, skiploaded, _siteId);
                                    counter = 0;
                                }
                            }
                            else
                            {
                                records++;
                            }
                        }
                    }
                    tran.Commit();
                }
                SetFileProcessRecords(_fileName, total, totalloaded, skiploaded, _siteId);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Loads cst_cntr.txt into CostCentre from the first two fields; both stay text, so no line
        /// here fails on number parsing.
        /// </summary>
        private async Task<bool> ProcessCostCentre(SQLiteConnection con)
        {
            int counter = 0;
            try
            {
                string[] lines = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int total = lines.Count();
                int loaded = 0, totalloaded = 0, skiploaded = 0;

                using (SQLiteTransaction tran = con.BeginTransaction())
                {
                    using (SQLiteCommand command = con.CreateCommand())
                    {

                        command.CommandText = _insertCommand;
                        SQLiteParameter p1 = command.CreateParameter();
                        p1.ParameterName = "$p1";
                        command.Parameters.Add(p1);
                        SQLiteParameter p2 = command.CreateParameter();
                        p2.ParameterName = "$p2";
                        command.Parameters.Add(p2);
                        while (records < total)
                        {
                            string[] fields = lines[records].Split(stringSeparators, StringSplitOptions.None);
                            if (fields.Count() >= 2)
                            {
                                p1.Value = Escape(fields[0]);
                                p2.Value = Escape(fields[1]);
                                loaded = command.ExecuteNonQuery();
                                records++;
                                totalloaded += loaded;
                                skiploaded += records - totalloaded;
                                counter++;
                                if (counter > 10)
                                {
                                    SetFileProcessRecords(_fileName, total, totalloaded, skiploaded, _siteId);
                                    counter = 0;
                                }
                            }
                            else
                            {
                                records++;
                            }
                        }
                    }
                    tran.Commit();
                }
                SetFileProcessRecords(_fileName, total, totalloaded, skiploaded, _siteId);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Loads imp_item.txt into ImprestItem. It reads scattered columns, so a line needs at
        /// least nine fields even though only three are stored.
        /// </summary>
        private async Task<bool> ProcessImprestItem(SQLiteConnection con)
        {
            int counter = 0;
            try
            {
                string[] lines = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int total = lines.Count();
                int loaded = 0, totalloaded = 0, skiploaded = 0;

                using (SQLiteTransaction tran = con.BeginTransaction())
                {
                    using (SQLiteCommand command = con.CreateCommand())
                    {

                        command.CommandText = _insertCommand;
                        SQLiteParameter p1 = command.CreateParameter();
                        p1.ParameterName = "$p1";
                        command.Parameters.Add(p1);
                        SQLiteParameter p2 = command.CreateParameter();
                        p2.ParameterName = "$p2";
                        command.Parameters.Add(p2);
                        SQLiteParameter p3 = command.CreateParameter();
                        p3.ParameterName = "$p3";
                        command.Parameters.Add(p3);

                        while (records < total)
                        {
                            string[] fields = lines[records].Split(stringSeparators, StringSplitOptions.None);
                            if (fields.Count() >= 9)
                            {
                                // Fields 1, 3 and 8 feed LocationId, ProductId and ListId; the
                                // columns between them are passed over.
                                p1.Value = Escape(fields[1]);
                                p2.Value = int.Parse(Escape(fields[3]));
                                p3.Value = int.Parse(Escape(fields[8]));
                                loaded = command.ExecuteNonQuery();
                                records++;
                                totalloaded += loaded;
                                skiploaded += records - totalloaded;
                                counter++;
                                if (counter > 10)
                                {
                                    SetFileProcessRecords(_fileName, total, totalloaded, skiploaded, _siteId);
                                    counter = 0;
                                }
                            }
                            else
                            {
                                records++;
                            }
                        }
                    }
                    tran.Commit();
                }
                SetFileProcessRecords(_fileName, total, totalloaded, skiploaded, _siteId);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Loads imp_id.txt into ImprestList from the first three fields; only the first is parsed
        /// as an integer, so CostCenterId is bound as text.
        /// </summary>
        private async Task<bool> ProcessImprestId(SQLiteConnection con)
        {
            int counter = 0;
            try
            {
                string[] lines = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int total = lines.Count();
                int loaded = 0, totalloaded = 0, skiploaded = 0;

                using (SQLiteTransaction tran = con.BeginTransaction())
                {
                    using (SQLiteCommand command = con.CreateCommand())
                    {

                        command.CommandText = _insertCommand;
                        SQLiteParameter p1 = command.CreateParameter();
                        p1.ParameterName = "$p1";
                        command.Parameters.Add(p1);
                        SQLiteParameter p2 = command.CreateParameter();
                        p2.ParameterName = "$p2";
                        command.Parameters.Add(p2);
                        SQLiteParameter p3 = command.CreateParameter();
                        p3.ParameterName = "$p3";
                        command.Parameters.Add(p3);
                        while (records < total)
                        {
                            string[] fields = lines[records].Split(stringSeparators, StringSplitOptions.None);
                            if (fields.Count() >= 3)
                            {
                                p1.Value = int.Parse(Escape(fields[0]));
                                p2.Value = Escape(fields[1]);
                                p3.Value = Escape(fields[2]);
                                loaded = command.ExecuteNonQuery();
                                records++;
                                totalloaded += loaded;
                                skiploaded += records - totalloaded;
                                counter++;
                                if (counter > 10)
                                {
                                    SetFileProcessRecords(_fileName, total, totalloaded, skiploaded, _siteId);
                                    counter = 0;
                                }
                            }
                            else
                            {
                                records++;
                            }
                        }
                    }
                    tran.Commit();
                }
                SetFileProcessRecords(_fileName, total, totalloaded, skiploaded, _siteId);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Loads imp_loc.txt into ImprestLocation from the first two fields, both bound as text.
        /// </summary>
        private async Task<bool> ProcessImprestLoc(SQLiteConnection con)
        {
            int counter = 0;
            try
            {
                string[] lines = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int total = lines.Count();
                int loaded = 0, totalloaded = 0, skiploaded = 0;

                using (SQLiteTransaction tran = con.BeginTransaction())
                {
                    using (SQLiteCommand command = con.CreateCommand())
                    {

                        command.CommandText = _insertCommand;
                        SQLiteParameter p1 = command.CreateParameter();
                        p1.ParameterName = "$p1";
                        command.Parameters.Add(p1);
                        SQLiteParameter p2 = command.CreateParameter();
                        p2.ParameterName = "$p2";
                        command.Parameters.Add(p2);
                        while (records < total)
                        {
                            string[] fields = lines[records].Split(stringSeparators, StringSplitOptions.None);
                            if (fields.Count() >= 2)
                            {
                                p1.Value = Escape(fields[0]);
                                p2.Value = Escape(fields[1]);
                                loaded = command.ExecuteNonQuery();
                                records++;
                                totalloaded += loaded;
                                skiploaded += records - totalloaded;
                                counter++;
                                if (counter > 10)
                                {
                                    SetFileProcessRecords(_fileName, total, totalloaded, skiploaded, _siteId);
                                    counter = 0;
                                }
                            }
                            else
                            {
                                records++;
                            }
                        }
                    }
                    tran.Commit();
                }
                SetFileProcessRecords(_fileName, total, totalloaded, skiploaded, _siteId);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Reads a text file into a DataTable through the Jet 4.0 OLE DB text driver, where the
        /// file's folder is the data source and the file name is queried as a table. HDR=No makes
        /// the first line a data row rather than column names.
        /// </summary>
        public static DataTable GetDataTableFromCsv(string path)
        {
            string path_file_name = Path.GetDirectoryName(path);
            string file_name = Path.GetFileName(path);
            string select_Qry = "SELECT * FROM [" + file_name + "]";
            string connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path_file_name + @";Mode=Read;Extended Properties=""Text;HDR=No""";
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                using (OleDbCommand command = new OleDbCommand(select_Qry, connection))
                {
                    using (OleDbDataAdapter adapter = new OleDbDataAdapter(command))
                    {
                        DataTable dt = new DataTable();
                        dt.Locale = System.Globalization.CultureInfo.CurrentCulture;
                        // Fill opens and closes the connection itself, so no explicit Open is
                        // needed.
                        adapter.Fill(dt);
                        // Only a lower-case .txt suffix is removed: PRODUCT.txt gives the table
                        // name PRODUCT, while PRODUCT.TXT keeps its extension.
                        dt.TableName = file_name.EndsWith(".txt") ? file_name.Substring(0, file_name.Length - 4) : file_name;
                        return dt;
                    }
                }
            }
        }

        /// <summary>
        /// Publishes progress in two ways: it updates the site's fileinfo row and sends a status
        /// message to the admin. Being async void, it returns to its caller at the first await that
        /// does not finish at once, and the caller can neither await it nor catch its exceptions.
        /// </summary>
        public static async void SetFileProcessRecords(string fileName, int ttl_rec, int ldd_rec, int skip_rec, int siteId)
        {
            string qry;
            // Lower-cases the name and doubles single quotes so it can sit inside a SQL string
            // literal; the WHERE clause lower-cases the stored name too, and the SET rewrites it
            // in lower case.
            string safeFileName = fileName.ToLower().Replace("'", "''");
            // Counts and siteId are ints interpolated directly, so only the file name needs
            // quoting.
            qry = $@"update fileinfo set total_records = {ttl_rec}, loaded_records={ldd_rec}, skipped_records={skip_rec}, filename = '{safeFileName}' where lower(filename)= '{safeFileName}' AND SiteId = {siteId}";
            await DBUtility.ExecuteQry("SERVER", qry, 1);
            // The status is a JSON object built by concatenation, for example {"SiteId": 5,
            // "FileName": "product.txt", "TotalRecords": 100, "LoadedRecords": 98,
            // "SkippedRecords": 2}, with the file name in its original casing.
            MessageHandler.SendLoadingStatusToAdmin("{" + @"""SiteId"": " + siteId.ToString()
                                                + @", ""FileName"": """ + fileName
                                                + @""", ""TotalRecords"": " + ttl_rec.ToString()
                                                + @", ""LoadedRecords"": " + ldd_rec.ToString()
                                                + @", ""SkippedRecords"": " + skip_rec.ToString() + "}");
            // Prints one star on the console per report as a progress mark.
            Console.Write("*");
        }
        #endregion

        #region helpers
        /// <summary>
        /// Cleans one field before it is bound. Null or empty input is returned unchanged. All
        /// commas are removed first. A value that begins and ends with a double quote is then
        /// returned with its quotes. Any other value has its double quotes turned into spaces and is
        /// trimmed. Example: O'Brien, Ltd becomes O'Brien Ltd, and
        /// "A,B" becomes "AB". A single " character counts as both starting and ending with a
        /// quote, so it is returned as it is.
        /// </summary>
        private string Escape(string str)
        {
            // Values reach SQLite as bound parameters, so this only normalises text and does no
            // SQL quoting.
            if ((str != null) && (str.Length > 0))
            {
                str = str.Replace(",", "");
                // Only the first and last characters are checked: "abc, with no closing quote,
                // goes on to the replace and becomes abc.
                if (str[0].Equals('"'))
                {
                    if (str[(str.Length - 1)].Equals('"'))
                    {
                        return str;
                    }
                }
                // Trim runs only on this path, so a value returned with its quotes keeps any
                // spaces inside them.
                str = str.Replace('"', ' ').Trim();
                return str;
            }
            return str;
        }
        #endregion
    }
}
