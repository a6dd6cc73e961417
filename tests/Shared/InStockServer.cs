using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Test helper shared by the gRPC server tests (005, 007; linked into each): the Settings.xml values both servers read,
/// with every data folder in the working folder and a random AES pair, and SQL on the server's database.
/// </summary>
public abstract partial class ServerProcess
{
    /// <summary>Loopback, the usual ports with one of them replaced, a random AES pair and a working-folder path for each data folder.</summary>
    protected Dictionary<string, string> InStockSettings(string portKey, int port)
    {
        var settings = new Dictionary<string, string> { ["IPAddress"] = "127.0.0.1", ["AuthPort"] = "3101", ["FTPort"] = "3102",
            ["MsgPort"] = "3103", ["DataPort"] = "3105",
            ["AesKey"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), ["AesIV"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) };
        settings[portKey] = port.ToString();
        foreach (var folder in new[] { "LogPath", "DownloadPath", "UploadPath", "ProcessPath", "DatabasePath", "AppPath", "DeviceFilePath", "PatchPath" })
            settings[folder] = PathOf(folder);
        return settings;
    }

    /// <summary>Runs SQL on the server's database; the values bind to the ? placeholders in order.</summary>
    public object Exec(string sql, params object[] values)
    {
        using var con = new SQLiteConnection("Data Source=" + Path.Combine(PathOf("DatabasePath"), "iStockServerDB.db3"));
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        foreach (var v in values) cmd.Parameters.Add(new SQLiteParameter { Value = v });
        return cmd.ExecuteScalar();
    }
}
