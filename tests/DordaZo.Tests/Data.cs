using System;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using DordaZo;
using DordaZo.Database;
using DordaZo.Helpers;
using MTPControl.ViewModel;

namespace DordaZo.Tests
{
    /// <summary>
    /// One data folder for the whole run (the console keeps its settings and databases in static state): the
    /// working folder, which App.config's MainPath (".") names, with its own Settings.xml and random AES pair.
    /// </summary>
    public static class Data
    {
        public static readonly string Dir = Create();
        public static string ServerDb => Path.Combine(Dir, "Database", "iStockServerDB.db3");
        public static string ClientDb => Path.Combine(Dir, "Database", "1_inStockClientDB.db3");

        private static string Create()
        {
            var dir = Path.Combine(Path.GetTempPath(), "dordazo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var settings = File.ReadAllText(Path.Combine(SourceDir, "Resources", "Settings.xml"))
                .Replace("\"AesKey\" value=\"\"", $"\"AesKey\" value=\"{Hex(32)}\"")
                .Replace("\"AesIV\" value=\"\"", $"\"AesIV\" value=\"{Hex(16)}\"");
            File.WriteAllText(Path.Combine(dir, "Settings.xml"), settings);
            Directory.SetCurrentDirectory(dir);
            return dir;
        }

        public static string SourceDir => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../003_DordaZo/src/DordaZo"));

        private static string Hex(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        /// <summary>The console's start, as Program.Main joins it, up to the main window.</summary>
        public static void Start()
        {
            Program.TransFileWriterQueue = new QueueTransFileWriter();
            Program.mtpMainViewModel = new MainViewModel();
            DBUtility.CreateServerDBConnection();
            DBUtility.CreateClientDBConnection(1);
            DBUtility.InitializeServerDatabase();
            DBUtility.InitializeClientDatabase(1);
            Utility.GetAppStatusFromDB(); // as the main window does (without its dialogs)
        }

        /// <summary>First row of a query, columns joined by '|'; null when there is no row.</summary>
        public static string Row(string db, string sql)
        {
            using (var con = new SQLiteConnection("Data Source=" + db + ";"))
            {
                con.Open();
                var cmd = con.CreateCommand();
                cmd.CommandText = sql;
                using (var r = cmd.ExecuteReader())
                    return r.Read() ? string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => Convert.ToString(r.GetValue(i)))) : null;
            }
        }

        public static void Exec(string db, string sql) => Row(db, sql);
    }
}
