/*
 * Loads one tab-separated text file into the matching table of a per-site SQLite database,
 * replacing that table's rows, and reports total, loaded and skipped line counts as it goes. A
 * caller builds a DataHandler with the file name, path and site id, then calls Start, which turns
 * the file name into a table name and awaits ProcessDataImport. That method opens the site
 * connection, deletes the table's rows inside a transaction, stores the matching INSERT text in
 * _insertCommand and hands off to one per-file loader. Each loader splits the file into lines and
 * fields and cleans each field with Escape. It inserts the rows through one reused parameterized
 * command and pushes counts through SetFileProcessRecords. _tableName and _insertCommand must be
 * set before a loader runs, and the records field is the shared cursor of whichever loader runs.
 */
using FileWatcherService.Database;
using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Schema;

namespace FileWatcherService.Helpers
{
    /// <summary>
    /// Holds the state of one load of one file. Start writes _tableName, ProcessDataImport writes
    /// _insertCommand, and the loaders read both along with the records cursor, so the calls must
    /// come in that order.
    /// </summary>
    public class DataHandler
    {
        /// <summary>
        /// Used both to open the site's database and to pick the fileinfo row in every progress
        /// update.
        /// </summary>
        int _siteId;
        /// <summary>
        /// Line cursor for the loader loops. It starts at zero, moves once per line whether that
        /// line is loaded or skipped, and is never reset, so each instance should run one load; a
        /// second Start would begin its loop where the first one ended.
        /// </summary>
        int records;
        string _fileName = string.Empty;
        string _filePath = string.Empty;
        string _tableName = string.Empty;
        /// <summary>
        /// Chosen by ProcessDataImport just before the loader is called. Its $p1..$pN placeholders
        /// must match the parameters that loader creates.
        /// </summary>
        string _insertCommand = string.Empty;
        /// <summary>
        /// Fields are split with StringSplitOptions.None, so empty fields keep their place and
        /// column positions stay fixed; "5\t\tBox" splits into three fields, the middle one empty.
        /// </summary>
        public static string[] stringSeparators = new string[] { "\t"};
        /// <summary>
        /// Only CRLF ends a line, so a file with bare LF endings is read as one long line. Blank
        /// lines are dropped by RemoveEmptyEntries and are not counted anywhere.
        /// </summary>
        private static string[] lineSeparators = new string[] { "\r\n" };
        /// <summary>
        /// fname picks the table and the loader and is compared in lower case; fpath is the file
        /// actually read.
        /// </summary>
        public DataHandler(string fname, string fpath, int siteId)
        {
            _fileName = fname;
            _filePath = fpath;
            _siteId = siteId;
        }

        /// <summary>
        /// Resolves the table name and runs the import. It returns false only when an exception
        /// reaches its own handlers, because the bool from ProcessDataImport is not inspected.
        /// </summary>
        public async Task<bool> Start()
        {
            try
            {
                switch (_fileName.ToLower())
                {
                    case "product.txt":
                        _tableName = "PRODUCT"; break;
                    case "str_loc.txt":
                        _tableName = "StoreLocation"; break;
                    case "prod_uom.txt":
                        _tableName = "ProductUOM"; break;
                    case "cst_cntr.txt":
                        _tableName = "CostCentre"; break;
                    case "imp_item.txt":
                        _tableName = "ImprestItem"; break;
                    case "imp_id.txt":
                        _tableName = "ImprestList"; break;
                    case "imp_loc.txt":
                        _tableName = "ImprestLocation"; break;
                    // Any other name leaves _tableName empty, so the later "DELETE FROM " names no
                    // table, SQLite rejects it, and ProcessDataImport reports the load as failed.
                    default: break;
                }

                await ProcessDataImport(_siteId);
                return true;
            }
            catch (OperationCanceledException ex)
            {
                Console.WriteLine("Task Canceled by user, GetList ex {0}", ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Task Canceled by error, GetList ex {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Replaces the table's contents with the file's rows on one connection. Returns false when
        /// the file is missing or any step throws, and true after the loader and the outer
        /// transaction have committed.
        /// </summary>
        private async Task<bool> ProcessDataImport(int siteId)
        {
            try
            {
                // A missing file leaves the table untouched; the admin is told and false is
                // returned.
                if (File.Exists(_filePath))
                {
                    Console.WriteLine("Tables verified");
                    // The using block disposes this connection, so if an exception is thrown the
                    // uncommitted transaction is rolled back when the connection closes.
                    SQLiteConnection con = DBUtility.CreateClientDBConnection(siteId);
                    using (con)
                    {
                        con.Open();
                        // This command runs only the DELETE and the sequence reset; each loader
                        // creates its own insert command.
                        SQLiteCommand cmd = con.CreateCommand();

                        Utility.Log("Data loading:" + _fileName);
                        MessageHandler.SendMessageToAdmin("Loading data from File " + _fileName);
                        // The DELETE runs in this transaction, and the loader's own transaction
                        // nests in it: if the loader throws, nothing is committed and the table
                        // keeps its old rows.
                        var transaction = con.BeginTransaction();
                        // _tableName is always one of the fixed names from Start's switch, or
                        // empty.
                        cmd.CommandText = "DELETE FROM " + _tableName;
                        cmd.ExecuteNonQuery();
                        // Resets the AUTOINCREMENT counter of the cleared table, if it has a row
                        // in sqlite_sequence, so new rows number from 1 again. sqlite_sequence
                        // exists only when some table uses AUTOINCREMENT; without it this
                        // statement throws and the load fails.
                        cmd.CommandText = "UPDATE sqlite_sequence SET seq = 0 WHERE name = '" + _tableName + "'";
                        cmd.ExecuteNonQuery();

                        // Uses the same cases as Start, so any name that gets this far has a
                        // loader; unknown names have already failed at the DELETE above.
                        switch (_fileName.ToLower())
                        {
                            case "product.txt":
                                // Each insert text pairs with the loader below it: the count of
                                // $pN placeholders equals the parameters that loader binds.
                                _insertCommand = "INSERT INTO PRODUCT (ProductId, QuickCode, ShortCode, Generic, Strength, Form, PackDescription, Brand) values($p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8);";
                                await ProcessProduct(con);
                                break;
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
                            default: break;
                        }
                        // Commits the DELETE and the loader's rows together. This line is reached
                        // only if the loader returned without throwing.
                        transaction.Commit();

                        con.Close();
                        
                    }
                    // Runs after the using block has disposed the connection.
                    Utility.Log("Data load finished:" + _fileName);
                    MessageHandler.SendMessageToAdmin("Loading data from File " + _fileName + " finished");

                }
                else
                {
                    Utility.Log("Data load file Not Exists:" + _fileName);
                    MessageHandler.SendMessageToAdmin("File " + _fileName + " does not exist, cancel loading*****");
                    return false;
                }

                return true;
            }
            catch (System.OperationCanceledException ex)
            {
                Console.WriteLine("Task Canceled by user, GetList ex {0}", ex.Message);
                Utility.LogError(ex);
                MessageHandler.SendMessageToAdmin("File " + _fileName + " loading failed*****");
                return false;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Task Canceled by error, GetList ex {0}", ex.Message);
                Utility.LogError(ex);
                MessageHandler.SendMessageToAdmin("File " + _fileName + " loading failed*****");
                return false;
            }

        }

        /// <summary>
        /// Loads ProductUOM rows with four fields each: two integers, then two strings. Nothing
        /// inside is awaited, so it runs synchronously and returns a completed task; an exception
        /// is stored in that task and rethrown at the await in ProcessDataImport. The loaders below
        /// follow the same pattern and differ only in field count and in which fields are parsed.
        /// </summary>
        private async Task<bool> ProcessProductUOM(SQLiteConnection con)
        {
            int counter = 0;
            try
            {
                string[] header;
                // The whole file is read into memory at once. Each non-empty CRLF-delimited line
                // is one record, the first line included, so a header line would be treated as
                // data.
                string[] text = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                // This is the total in every progress report. It counts short lines too, so at the
                // end total always equals loaded plus skipped.
                int totalRecords = text.Count();
                int str_rec = 0, ldd_rec = 0, skp_rec = 0;
                // Committing this transaction does not make the rows permanent; that waits for the
                // commit in ProcessDataImport.
                using (var transaction = con.BeginTransaction())
                {
                    using (var command = con.CreateCommand())
                    {
                        // One command and one set of parameters are reused for every row; only the
                        // parameter values change from line to line.
                        command.CommandText = _insertCommand;
                        var p1 = command.CreateParameter();
                        p1.ParameterName = "$p1";
                        command.Parameters.Add(p1);
                        var p2 = command.CreateParameter();
                        p2.ParameterName = "$p2";
                        command.Parameters.Add(p2);
                        var p3 = command.CreateParameter();
                        p3.ParameterName = "$p3";
                        command.Parameters.Add(p3);
                        var p4 = command.CreateParameter();
                        p4.ParameterName = "$p4";
                        command.Parameters.Add(p4);
                        while (records < totalRecords)
                        {
                            header = text[records].Split(stringSeparators, StringSplitOptions.None);
                            // Lines with fewer than four fields are skipped and counted as
                            // skipped, and fields after the fourth are ignored; "12\t3\tBox" has
                            // three fields and is skipped.
                            if (header.Count() >= 4)
                            {
                                // int.Parse throws on a non-numeric or still-quoted field. For
                                // example, "\"12\"" keeps its quotes after Escape, and that one
                                // line fails the whole file load.
                                p1.Value = int.Parse(Escape(header[0]));
                                p2.Value = int.Parse(Escape(header[1]));
                                p3.Value =Escape(header[2]);
                                p4.Value = Escape(header[3]);
                                // ExecuteNonQuery returns the number of rows the INSERT affected,
                                // and ldd_rec grows by that count.
                                str_rec = command.ExecuteNonQuery();
                                records++;
                                ldd_rec = ldd_rec + str_rec;
                                // Skipped is the rows read so far less the rows loaded; it is
                                // worked out once more after the loop for short rows at the end.
                                skp_rec = records - ldd_rec;
                                counter++;
                                // Reports after every 11th loaded line: counter runs 1 to 11,
                                // reports at 11, then restarts. With 30 good lines, updates go out
                                // after the 11th and 22nd plus the final one; skipped lines do not
                                // advance counter.
                                if (counter > 10)
                                {
                                    DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                                    counter = 0;
                                }
                            }
                            else
                            {
                                records++;
                            }
                        }
                        skp_rec = records - ldd_rec;
                        transaction.Commit();                      
                    }
                }
                // Final report after the inner commit. For 100 lines of which 3 are short, it
                // sends total 100, loaded 97 and skipped 3.
                DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Loads PRODUCT rows from lines of at least eight fields. Only the first, the product id,
        /// is parsed as an integer; the other seven are bound as cleaned strings.
        /// </summary>
        private async Task<bool> ProcessProduct(SQLiteConnection con)
        {
            int counter = 0;
            try
            {
                string[] header;
                string[] text = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int totalRecords = text.Count();
                int str_rec = 0, ldd_rec = 0, skp_rec = 0;
                using (var transaction = con.BeginTransaction())
                {
                    using (var command = con.CreateCommand())
                    {
                        command.CommandText = _insertCommand;
                        var p1 = command.CreateParameter();
                        p1.ParameterName = "$p1";
                        command.Parameters.Add(p1);
                        var p2 = command.CreateParameter();
                        p2.ParameterName = "$p2";
                        command.Parameters.Add(p2);
                        var p3 = command.CreateParameter();
                        p3.ParameterName = "$p3";
                        command.Parameters.Add(p3);
                        var p4 = command.CreateParameter();
                        p4.ParameterName = "$p4";
                        command.Parameters.Add(p4);
                        var p5 = command.CreateParameter();
                        p5.ParameterName = "$p5";
                        command.Parameters.Add(p5);
                        var p6 = command.CreateParameter();
                        p6.ParameterName = "$p6";
                        command.Parameters.Add(p6);
                        var p7 = command.CreateParameter();
                        p7.ParameterName = "$p7";
                        command.Parameters.Add(p7);
                        var p8 = command.CreateParameter();
                        p8.ParameterName = "$p8";
                        command.Parameters.Add(p8);
                        while (records < totalRecords)
                        {
                            header = text[records].Split(stringSeparators, StringSplitOptions.None);
                            // A line with seven fields is skipped, and any field after the eighth
                            // is ignored.
                            if (header.Count() >= 8)
                            {
                                p1.Value = int.Parse(Escape(header[0]));
                                // Escape removes commas from every field, so a description such as
                                // "Tabs, 10mg" is stored as "Tabs 10mg".
                                p2.Value = Escape(header[1]);
                                p3.Value = Escape(header[2]);
                                p4.Value = Escape(header[3]);
                                p5.Value = Escape(header[4]);
                                p6.Value = Escape(header[5]);
                                p7.Value =Escape(header[6]);
                                p8.Value = Escape(header[7]);
                                str_rec = command.ExecuteNonQuery();
                                records++;
                                ldd_rec = ldd_rec + str_rec;
                                skp_rec = records - ldd_rec;
                                counter++;
                                if (counter > 10)
                                {
                                    DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                                    counter = 0;
                                }
                            }
                            else
                            {
                                records++;
                            }
                        }
                        skp_rec = records - ldd_rec;
                        transaction.Commit();
                    }
                }
                DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Loads StoreLocation rows from lines of at least three fields: an integer location id and
        /// two strings.
        /// </summary>
        private async Task<bool> ProcessStoreLoc(SQLiteConnection con)
        {
            int counter = 0;
            try
            {
                string[] header;
                string[] text = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int totalRecords = text.Count();
                int str_rec = 0, ldd_rec = 0, skp_rec = 0;
                using (var transaction = con.BeginTransaction())
                {
                    using (var command = con.CreateCommand())
                    {
                        command.CommandText = _insertCommand;
                        var p1 = command.CreateParameter();
                        p1.ParameterName = "$p1";
                        command.Parameters.Add(p1);
                        var p2 = command.CreateParameter();
                        p2.ParameterName = "$p2";
                        command.Parameters.Add(p2);
                        var p3 = command.CreateParameter();
                        p3.ParameterName = "$p3";
                        command.Parameters.Add(p3);
                        while (records < totalRecords)
                        {
                            header = text[records].Split(stringSeparators, StringSplitOptions.None);
                            if (header.Count() >= 3)
                            {
                                p1.Value = int.Parse(Escape(header[0]));
                                p2.Value = Escape(header[1]);
                                p3.Value = Escape(header[2]);
                                str_rec = command.ExecuteNonQuery();
                                records++;
                                ldd_rec = ldd_rec + str_rec;
                                skp_rec = records - ldd_rec;
                                counter++;
                                if (counter > 10)
                                {
                                    DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                                    counter = 0;
                                }
                            }
                            else
                            {
                                records++;
                            }
                        }
                        skp_rec = records - ldd_rec;
                        transaction.Commit();                        
                    }
                }
                DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Loads CostCentre rows from lines of at least two fields. Neither field is parsed, so no
        /// line can fail on number format, and the id is bound as a string.
        /// </summary>
        private async Task<bool> ProcessCostCentre(SQLiteConnection con)
        {
            int counter = 0;
            try
            {
                string[] header;
                string[] text = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int totalRecords = text.Count();
                int str_rec = 0, ldd_rec = 0, skp_rec = 0;
                using (var transaction = con.BeginTransaction())
                {
                    using (var command = con.CreateCommand())
                    {
                        command.CommandText = _insertCommand;
                        var p1 = command.CreateParameter();
                        p1.ParameterName = "$p1";
                        command.Parameters.Add(p1);
                        var p2 = command.CreateParameter();
                        p2.ParameterName = "$p2";
                        command.Parameters.Add(p2);
                        while (records < totalRecords)
                        {
                            header = text[records].Split(stringSeparators, StringSplitOptions.None);
                            if (header.Count() >= 2)
                            {
                                p1.Value = Escape(header[0]);
                                p2.Value = Escape(header[1]);
                                str_rec = command.ExecuteNonQuery();
                                records++;
                                ldd_rec = ldd_rec + str_rec;
                                skp_rec = records - ldd_rec;
                                counter++;
                                if (counter > 10)
                                {
                                    DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                                    counter = 0;
                                }
                            }
                            else
                            {
                                records++;
                            }
                        }
                        skp_rec = records - ldd_rec;
                        transaction.Commit();                        
                    }
                }
                DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Loads ImprestItem rows from lines of at least nine fields, using only the zero-based
        /// fields 1, 3 and 8; the others are read but ignored.
        /// </summary>
        private async Task<bool> ProcessImprestItem(SQLiteConnection con)
        {
            int counter = 0;
            try
            {
                string[] header;
                string[] text = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int totalRecords = text.Count();
                int str_rec = 0, ldd_rec = 0, skp_rec = 0;
                using (var transaction = con.BeginTransaction())
                {
                    using (var command = con.CreateCommand())
                    {
                        command.CommandText = _insertCommand;
                        var p1 = command.CreateParameter();
                        p1.ParameterName = "$p1";
                        command.Parameters.Add(p1);
                        var p2 = command.CreateParameter();
                        p2.ParameterName = "$p2";
                        command.Parameters.Add(p2);
                        var p3 = command.CreateParameter();
                        p3.ParameterName = "$p3";
                        command.Parameters.Add(p3);
                        while (records < totalRecords)
                        {
                            header = text[records].Split(stringSeparators, StringSplitOptions.None);
                            // Nine fields are required because index 8 is read, so a line with
                            // eight fields is skipped rather than partly loaded.
                            if (header.Count() >= 9)
                            {
                                // The location id is bound as a string, while the product and list
                                // ids are parsed as integers.
                                p1.Value = Escape(header[1]);
                                p2.Value = int.Parse(Escape(header[3]));
                                p3.Value = int.Parse(Escape(header[8]));
                                str_rec = command.ExecuteNonQuery();
                                records++;
                                ldd_rec = ldd_rec + str_rec;
                                skp_rec = records - ldd_rec;
                                counter++;
                                if (counter > 10)
                                {
                                    DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                                    counter = 0;
                                }
                            }
                            else
                            {
                                records++;
                            }
                        }
                        skp_rec = records - ldd_rec;
                        transaction.Commit();  
                       
                    }
                }
                DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Loads ImprestList rows from lines of at least three fields. The list id is parsed as an
        /// integer; the cost centre and the description stay strings.
        /// </summary>
        private async Task<bool> ProcessImprestId(SQLiteConnection con)
        {
            int counter = 0;
            try
            {
                string[] header;
                string[] text = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int totalRecords = text.Count();
                int str_rec = 0, ldd_rec = 0, skp_rec = 0;
                using (var transaction = con.BeginTransaction())
                {
                    using (var command = con.CreateCommand())
                    {
                        command.CommandText = _insertCommand;
                        var p1 = command.CreateParameter();
                        p1.ParameterName = "$p1";
                        command.Parameters.Add(p1);
                        var p2 = command.CreateParameter();
                        p2.ParameterName = "$p2";
                        command.Parameters.Add(p2);
                        var p3 = command.CreateParameter();
                        p3.ParameterName = "$p3";
                        command.Parameters.Add(p3);
                        while (records < totalRecords)
                        {
                            header = text[records].Split(stringSeparators, StringSplitOptions.None);
                            if (header.Count() >= 3)
                            {
                                p1.Value = int.Parse(Escape(header[0]));
                                p2.Value = Escape(header[1]);
                                p3.Value = Escape(header[2]);
                                str_rec = command.ExecuteNonQuery();
                                records++;
                                ldd_rec = ldd_rec + str_rec;
                                skp_rec = records - ldd_rec;
                                counter++;
                                if (counter > 10)
                                {
                                    DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                                    counter = 0;
                                }
                            }
                            else
                            {
                                records++;
                            }
                        }
                        skp_rec = records - ldd_rec;
                        transaction.Commit();                      
                    }
                }
                DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Loads ImprestLocation rows from lines of at least two fields, with both fields bound as
        /// strings.
        /// </summary>
        private async Task<bool> ProcessImprestLoc(SQLiteConnection con)
        {
            int counter = 0;
            try
            {
                string[] header;
                string[] text = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                int totalRecords = text.Count();
                int str_rec = 0, ldd_rec = 0, skp_rec = 0;
                using (var transaction = con.BeginTransaction())
                {
                    using (var command = con.CreateCommand())
                    {
                        command.CommandText = _insertCommand;
                        var p1 = command.CreateParameter();
                        p1.ParameterName = "$p1";
                        command.Parameters.Add(p1);
                        var p2 = command.CreateParameter();
                        p2.ParameterName = "$p2";
                        command.Parameters.Add(p2);
                        while (records < totalRecords)
                        {
                            header = text[records].Split(stringSeparators, StringSplitOptions.None);
                            if (header.Count() >= 2)
                            {
                                p1.Value = Escape(header[0]);
                                p2.Value = Escape(header[1]);
                                str_rec = command.ExecuteNonQuery();
                                records++;
                                ldd_rec = ldd_rec + str_rec;
                                skp_rec = records - ldd_rec;
                                counter++;
                                if (counter > 10)
                                {
                                    DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                                    counter = 0;
                                }
                            }
                            else
                            {
                                records++;
                            }
                        }
                        skp_rec = records - ldd_rec;
                        transaction.Commit();
                        
                    }
                }
                DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// Clears the table and loads every line as four values bound as int, int, string, string,
        /// whatever _insertCommand holds. Unlike ProcessDataImport, it sends no admin messages and
        /// writes only to the console.
        /// </summary>
        private async Task<bool> ProcessDataImport1(int siteId)
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    int counter = 0;
                    Console.WriteLine("Tables verified");
                    SQLiteConnection con = DBUtility.CreateClientDBConnection(siteId);
                    con.Open();
                    SQLiteCommand cmd = con.CreateCommand();
                    cmd.CommandText = "select * from fileinfo where upper(filename)= $fname";
                    cmd.Parameters.AddWithValue("$fname", _fileName.ToUpper());
                    using (con)
                    {
                        Console.WriteLine("Data loading:" + _fileName);

                        // These statements run before any transaction is opened, so the rows are
                        // gone as soon as they execute, even if the load below then fails.
                        cmd.CommandText = "DELETE FROM " + _tableName;
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "UPDATE sqlite_sequence SET seq = 0 WHERE name = '" + _tableName + "'";
                        cmd.ExecuteNonQuery();
                        DataTable t = GetDataTableFromCsv(_filePath);

                        int totalRecords = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries).Count();

                        int str_rec = 0, ldd_rec = 0, skp_rec = 0;
                        // Only the inserts are inside this transaction. If the loop throws, the
                        // using disposes the transaction uncommitted and the rows inserted so far
                        // are rolled back.
                        using (var transaction = con.BeginTransaction())
                        {
                            using (var command = con.CreateCommand())
                            {

                                string[] header;
                                string[] text = File.ReadAllText(_filePath).Split(lineSeparators, StringSplitOptions.RemoveEmptyEntries);
                                totalRecords = text.Count();
                                str_rec = 0;
                                ldd_rec = str_rec;
                                skp_rec = str_rec;
                                command.CommandText = _insertCommand;
                                var p1 = command.CreateParameter();
                                p1.ParameterName = "$p1";
                                command.Parameters.Add(p1);
                                var p2 = command.CreateParameter();
                                p2.ParameterName = "$p2";
                                command.Parameters.Add(p2);
                                var p3 = command.CreateParameter();
                                p3.ParameterName = "$p3";
                                command.Parameters.Add(p3);
                                var p4 = command.CreateParameter();
                                p4.ParameterName = "$p4";
                                command.Parameters.Add(p4);
                                var p5 = command.CreateParameter();
                                p5.ParameterName = "$p5";
                                command.Parameters.Add(p5);
                                var p6 = command.CreateParameter();
                                p6.ParameterName = "$p6";
                                command.Parameters.Add(p6);
                                var p7 = command.CreateParameter();
                                p7.ParameterName = "$p7";
                                command.Parameters.Add(p7);
                                var p8 = command.CreateParameter();
                                p8.ParameterName = "$p8";
                                command.Parameters.Add(p8);
                                // There is no field-count check here. A line with fewer than four
                                // fields throws IndexOutOfRangeException, which ends the load with
                                // false.
                                while (records < totalRecords)
                                {
                                    header = text[records].Split(stringSeparators, StringSplitOptions.None);
                                        p1.Value = int.Parse(Escape(header[0]));
                                        p2.Value = int.Parse(Escape(header[1]));
                                        p3.Value = Escape(header[2]);
                                        p4.Value = Escape(header[3]);
                                        str_rec = command.ExecuteNonQuery();
                                        records++;
                                        ldd_rec = ldd_rec + str_rec;
                                        // Adds the running difference on each line. With every
                                        // INSERT affecting one row, records minus ldd_rec stays 0,
                                        // so skp_rec stays 0 for the whole run.
                                        skp_rec = skp_rec + records - ldd_rec;
                                        counter++;
                                        if (counter > 10)
                                        {
                                            DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                                            counter = 0;
                                        }
                                    
                                }

                                transaction.Commit();

                            }
                        }
                        // The connection is closed before the final report, which does not use
                        // this connection; it goes through SetFileProcessRecords.
                        con.Close();
                        DataHandler.SetFileProcessRecords(_fileName, totalRecords, ldd_rec, skp_rec, _siteId);
                    }
                    Console.WriteLine("Data load finished:" + _fileName);

                }
                else
                {
                    Console.WriteLine("Data load file Not Exists:" + _fileName);
                    return false;
                }

                return true;
            }
            catch (System.OperationCanceledException ex)
            {
                Console.WriteLine("Task Canceled by user, GetList ex {0}", ex.Message);
                return false;
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Task Canceled by error, GetList ex {0}", ex.Message);
                return false;
            }

        }
        /// <summary>
        /// Reads a text file into a DataTable through the Jet OLE DB text driver. The file's folder
        /// is treated as the database and the file name as the table.
        /// </summary>
        public static DataTable GetDataTableFromCsv(string path)
        {
            string folder = Path.GetDirectoryName(path);
            string fileName = Path.GetFileName(path);
            string sql = "SELECT * FROM [" + fileName + "]";
            // HDR=No makes the first line data rather than column names, and Mode=Read opens the
            // source read-only.
            using (OleDbConnection cn = new OleDbConnection(@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + folder + ";" + @"Mode=Read;Extended Properties=""Text;HDR=No"""))
            using (OleDbCommand cmd = new OleDbCommand(sql, cn))
            using (OleDbDataAdapter da = new OleDbDataAdapter(cmd))
            {
                DataTable dt = new DataTable();
                dt.Locale = CultureInfo.CurrentCulture;
                da.Fill(dt);
                // TrimEnd strips any trailing run of '.', 't' and 'x' characters, not the ".txt"
                // suffix as a unit. "str_loc.txt" becomes "str_loc", but "product.txt" becomes
                // "produc".
                dt.TableName = fileName.TrimEnd(new char[] { '.', 't', 'x', 't' });
                return dt;
            }
        }
        /// <summary>
        /// Declared async void, so callers continue once it reaches its first incomplete await.
        /// They cannot observe when it finishes or whether it failed; the loaders call it many
        /// times this way.
        /// </summary>
        public static async void SetFileProcessRecords(string fileName, int ttl_rec, int ldd_rec, int skip_rec, int siteId)
        {
            // Doubling single quotes keeps an apostrophe inside the SQL string literal; "x'y.txt"
            // becomes "x''y.txt".
            string safeName = fileName.Replace("'", "''");
            // The row is matched on the lower-cased file name plus the site id, and its filename
            // column is rewritten in lower case. The counts are inserted as plain integers.
            string qrFile = string.Format("update fileinfo set total_records = {0}, loaded_records={1}, skipped_records={2}, filename = '{3}' where lower(filename)= '{4}' AND siteId = {5}", ttl_rec, ldd_rec, skip_rec, safeName.ToLower(), safeName.ToLower(), siteId);
            await DBUtility.ExecuteQry("SERVER", qrFile, 1);
            // Sends the same counts to the admin as a JSON-shaped string built by concatenation,
            // using the file name as given rather than the quote-doubled one.
            MessageHandler.SendLoadingStatusToAdmin("{\"SiteId\": " + siteId.ToString() + ", \"FileName\": \"" + fileName + "\", \"TotalRecords\": " + ttl_rec.ToString() + ", \"LoadedRecords\": " + ldd_rec.ToString() + ", \"SkippedRecords\": " + skip_rec.ToString() + "}");
            // Writes one asterisk to the console for each report, as a progress trace.
            Console.Write("*");
        }

        /// <summary>
        /// Removes every comma. A value wrapped in double quotes at both ends is returned with its
        /// quotes. Otherwise quotes become spaces and the value is trimmed. Null and empty strings
        /// come back unchanged. A lone double quote counts as
        /// wrapped, because its first and last characters are the same.
        /// </summary>
        private string Escape(string str)
        {
            if (str != null)
            {
                if (str.Length > 0)
                {
                    // Commas go before the quote check, so "\"1,234\"" comes back as "\"1234\""
                    // with its quotes kept.
                    str = str.Replace(",", "");
                    if (str[0].Equals('"'))
                    {
                        if (str[str.Length - 1].Equals('"'))
                            return str;
                    }
                    // A value quoted at one end only, or with quotes inside, has its quotes turned
                    // into spaces and is trimmed: "\"abc" becomes "abc" and a"b becomes "a b".
                    str = str.Replace('"', ' ').Trim();
                    return str;
                }
            }
            return str;
        }
    }
}
