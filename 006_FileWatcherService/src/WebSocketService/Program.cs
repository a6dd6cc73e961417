using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WebSocketService;
using WebSocketService.Helpers;

// The host of the message server: starts it on the MsgPort setting and stops it on Ctrl+C or SIGTERM.
var stop = new TaskCompletionSource();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
WSServerService.Start(Utility.getURL("MessageService") + "/");
await stop.Task;
await WSServerService.StopAsync();
