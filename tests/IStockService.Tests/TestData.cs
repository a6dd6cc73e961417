using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace IStockService.Tests
{
    /// <summary>A temporary data folder with its own Settings.xml (absolute paths, random AES pair).</summary>
    public static class TestData
    {
        public static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "istock-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Hex(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        public static void WriteSettings(string dir)
        {
            string Add(string key, string value) => $"    <add key=\"{key}\" value=\"{value}\" />\n";
            var keys = new[] { "LogPath", "DownloadPath", "UploadPath", "ProcessPath", "DatabasePath", "AppPath", "DeviceFilePath", "PatchPath" };
            File.WriteAllText(Path.Combine(dir, "Settings.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n" +
                Add("MainPath", dir) + string.Concat(keys.Select(k => Add(k, Path.Combine(dir, k.Replace("Path", ""))))) +
                Add("MsgPort", "9") + Add("AesKey", Hex(32)) + Add("AesIV", Hex(16)) +
                "  </appSettings>\n</configuration>\n");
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

        public static bool Eventually(Func<bool> done, int seconds = 40)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                try { if (done()) return true; } catch (Exception) { } // files and tables may not exist yet
                Thread.Sleep(250);
            }
            return false;
        }
    }
}
