// Stand-in for the licence and app-store server that the console names by the placeholder host licensing.example
// (Settings.xml key LicenceServer points the console here). It holds no licences and always refuses: every licence
// and device request gets 403 Forbidden, and so does the app store's app info (unpaid), unless a test has called
// PUT /stand-in/store?appname=NAME&file=FILE itself: from then on app info for NAME (header appname) answers with
// FILE from the app folder, its fields computed from the file (size, SHA-256, the manifest's package and versions).
// The cloud file server stand-in (stubs/CloudFileServer) serves the same folder.
// Usage: dotnet LicenceServer.dll [port] [app folder]   (defaults 3009, ./apps)
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? args[0] : "3009";
var appFolder = Path.GetFullPath(args.Length > 1 ? args[1] : "apps");
var store = new Dictionary<string, string>(); // app name -> file in appFolder; set only by a test's own call
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence server stand-in on port {port}: licences refused, app store unpaid (app folder {appFolder})");
while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var path = request.Url?.AbsolutePath ?? "";
    var (status, body) = (403, "{\"Status\":\"Refused\",\"Message\":\"Licence refused\"}");
    try
    {
        if (request.HttpMethod == "PUT" && path == "/stand-in/store")
        {
            store[request.QueryString["appname"] ?? ""] = Path.GetFileName(request.QueryString["file"] ?? "");
            (status, body) = (200, "{}");
        }
        else if (path.EndsWith("/appstore/appinfo") && store.TryGetValue(request.Headers["appname"] ?? "", out var file))
            (status, body) = (200, AppInfo(request.Headers["appname"]!, Path.Combine(appFolder, file)));
    }
    catch (Exception ex)
    {
        (status, body) = (500, JsonSerializer.Serialize(new { Message = ex.Message }));
    }
    Console.WriteLine($"{request.HttpMethod} {path}: {status}");
    try
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
    catch (ObjectDisposedException)
    {
        // Already answered by HttpListener itself (411 for a PUT without Content-Length).
    }
}

// The app store's answer for one file, in the shape RestService.GetAppInfo reads ({"items":[...]}).
static string AppInfo(string appName, string file)
{
    var info = new FileInfo(file);
    var manifest = Manifest(file);
    var time = info.LastWriteTime.ToString("yyyyMMddHHmmss");
    using var stream = info.OpenRead();
    var item = new
    {
        AppName = appName, FileName = info.Name, Platform = "ANDROID", PackageName = manifest.GetValueOrDefault("package"),
        VersionCode = manifest.GetValueOrDefault("versionCode"), VersionName = manifest.GetValueOrDefault("versionName"),
        PackageCreateTime = time, ArchiveTime = time, FileSize = info.Length,
        Hashcode = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), FullPath = info.Name
    };
    return JsonSerializer.Serialize(new { items = new[] { item } });
}

// Attributes of the first element (<manifest>) of the apk's binary AndroidManifest.xml: the string pool (UTF-16) comes
// first, then chunks; a start tag (0x00100102) holds its attribute count at +28 and 20-byte attributes from +36
// (name, string value or -1, type, data).
static Dictionary<string, string> Manifest(string apk)
{
    using var zip = ZipFile.OpenRead(apk);
    using var memory = new MemoryStream();
    using (var entry = zip.GetEntry("AndroidManifest.xml")!.Open()) entry.CopyTo(memory);
    var x = memory.ToArray();
    int Word(int off) => BitConverter.ToInt32(x, off);
    string Str(int i)
    {
        int at = 8 + Word(28) + Word(36 + 4 * i);
        return Encoding.Unicode.GetString(x, at + 2, BitConverter.ToUInt16(x, at) * 2);
    }
    var values = new Dictionary<string, string>();
    for (int off = 8 + Word(12); off + 36 <= x.Length; off += Word(off + 4))
    {
        if (Word(off) != 0x00100102) continue;
        for (int a = 0, at = off + 36; a < (Word(off + 28) & 0xffff); a++, at += 20)
            values[Str(Word(at + 4))] = Word(at + 8) != -1 ? Str(Word(at + 8)) : Word(at + 16).ToString();
        break;
    }
    return values;
}
