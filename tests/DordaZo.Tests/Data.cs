using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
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

    /// <summary>A built net10.0 program (dotnet &lt;dll&gt;) started in a folder, ready once its port takes connections; killed on dispose.</summary>
    public sealed class Server : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public Server(int port, string project, string dll, string dir, string args = "")
        {
            var bin = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            var path = Path.GetFullPath(Path.Combine(Data.SourceDir, "../../..", project, "bin", Path.GetFileName(bin), "net10.0", dll));
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{path}\" {args}")
            { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (var end = DateTime.Now.AddSeconds(60); ; Thread.Sleep(100))
            {
                try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { }
                if (process.HasExited || DateTime.Now > end)
                {
                    Dispose();
                    throw new InvalidOperationException($"{dll} did not start on port {port}:\n{output}");
                }
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            try { process.Kill(); process.WaitForExit(5000); } catch (Exception) { }
        }
    }
}
