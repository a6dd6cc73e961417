using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Test helper shared by the net10.0 test projects (linked into each): runs a built server as <c>dotnet &lt;dll&gt;</c>
/// in its own temporary working folder, keeps its output for the failure message, and kills it and deletes the folder on dispose.
/// </summary>
public abstract partial class ServerProcess : IDisposable
{
    public readonly string Dir;
    public Process Process { get; private set; }
    readonly StringBuilder output = new StringBuilder();

    protected ServerProcess(string prefix) { Dir = Directory.CreateTempSubdirectory(prefix).FullName; }

    public string PathOf(string name) => Path.Combine(Dir, name);

    /// <summary>The dll of a project built in the same configuration as this test project:
    /// tests/X/bin/&lt;Configuration&gt;/net10.0 -> &lt;project&gt;/bin/&lt;Configuration&gt;/net10.0.</summary>
    protected static string BuiltDll(string project, string dll)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        return Path.Combine(bin.Parent.Parent.Parent.Parent.Parent.FullName, project, "bin", bin.Parent.Name, bin.Name, dll);
    }

    /// <summary>Writes an appSettings file (Settings.xml, AppDefaults.xml) at a path under the working folder.</summary>
    protected void WriteConfig(string name, Dictionary<string, string> values)
    {
        string file = PathOf(name);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration><appSettings>\n" +
            string.Concat(values.Select(v => $"<add key=\"{v.Key}\" value=\"{v.Value}\" />\n")) + "</appSettings></configuration>\n");
    }

    /// <summary>Starts the dll in the working folder and waits up to 60 s for a success from the health URL.</summary>
    protected void Start(string dll, string healthUrl)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(dll);
        Process = Process.Start(start);
        Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        using var http = new HttpClient();
        var until = DateTime.Now.AddSeconds(60);
        while (DateTime.Now < until && !Process.HasExited)
        {
            try { if (http.GetAsync(healthUrl).Result.IsSuccessStatusCode) return; } catch (Exception) { }
            Thread.Sleep(250);
        }
        try { Process.Kill(true); } catch (Exception) { }
        throw new InvalidOperationException("Server did not answer on " + healthUrl + ":\n" + output);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public virtual void Dispose()
    {
        try { Process?.Kill(true); Process?.WaitForExit(10000); } catch (Exception) { }
        try { Directory.Delete(Dir, true); } catch (Exception) { }
    }
}
