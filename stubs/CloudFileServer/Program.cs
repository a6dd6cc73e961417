// Stand-in for the cloud file server that the console names by the placeholder host fileserver.example:7000
// (GRPCSpringbootService.FileService; Settings.xml key FileServer points the console here). downloadFile streams the
// named file from the files folder in 32 KiB chunks; a file not in the folder ends the call with NotFound.
// The licence server stand-in (stubs/LicenceServer) names files of the same folder in its app store answers.
// Usage: dotnet CloudFileServer.dll [port] [files folder]   (defaults 3010, ./apps)
using Google.Protobuf;
using Grpc.Core;
using GRPCSpringbootService;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var port = args.Length > 0 ? int.Parse(args[0]) : 3010;
FileServiceImpl.Folder = Path.GetFullPath(args.Length > 1 ? args[1] : "apps");
var builder = WebApplication.CreateBuilder();
// gRPC without TLS: HTTP/2 only, as the console's Grpc.Core channel speaks it.
builder.WebHost.ConfigureKestrel(options => options.ListenLocalhost(port, listen => listen.Protocols = HttpProtocols.Http2));
builder.Services.AddGrpc();
var app = builder.Build();
app.MapGrpcService<FileServiceImpl>();
Console.WriteLine($"Cloud file server stand-in serving {FileServiceImpl.Folder} on port {port}");
app.Run();

class FileServiceImpl : FileService.FileServiceBase
{
    public static string Folder = "";

    public override async Task downloadFile(DownloadFileRequest request, IServerStreamWriter<DownloadFileResponse> responseStream, ServerCallContext context)
    {
        var file = Path.Combine(Folder, Path.GetFileName(request.FileName));
        if (!File.Exists(file)) throw new RpcException(new Status(StatusCode.NotFound, "No file " + request.FileName));
        using var stream = File.OpenRead(file);
        var buffer = new byte[32 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, context.CancellationToken)) > 0)
            await responseStream.WriteAsync(new DownloadFileResponse { Data = ByteString.CopyFrom(buffer, 0, read) });
    }
}
