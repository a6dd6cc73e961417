// Stand-in for the licence and app-store server that the console names by the placeholder host licensing.example
// (Settings.xml key LicenceServer points the console here). It holds no licences and always refuses: every
// request (licence query/activation, device activation, app info) gets 403 Forbidden.
// Usage: dotnet LicenceServer.dll [port]   (default 3009)
using System.Net;
using System.Text;

var port = args.Length > 0 ? args[0] : "3009";
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence server stand-in refusing all requests on port {port}");
while (true)
{
    var context = await listener.GetContextAsync();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath}: refused");
    var body = Encoding.UTF8.GetBytes("{\"Status\":\"Refused\",\"Message\":\"Licence refused\"}");
    context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}
