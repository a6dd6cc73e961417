/*
 * Runs a WebSocket relay server on HttpListener, with all state held in static fields. Start
 * registers the given prefix and a wildcard prefix for the same scheme and port, then starts a
 * background accept loop. That loop answers plain HTTP requests with a JSON health payload, a
 * small HTML page or 400. It upgrades WebSocket requests into ConnectedClient entries in the
 * shared Clients dictionary, and each entry gets its own receive loop. That loop joins message
 * fragments, takes the client's user name from its first message, forwards raw text to the clients
 * named in To, and sends online and offline notices to clients named "Admin". StopAsync closes the
 * sockets first, then cancels the accept loop and stops the listener.
 */
using DordaZo.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebSocketService.Helpers;
using WebSocketService.Models;

namespace WebSocketService
{
    public static class WSServerService
    {
        /// <summary>
        /// Created in Start; StopAsync does nothing unless this listener exists and is listening.
        /// </summary>
        private static HttpListener Listener;
        /// <summary>
        /// Incremented atomically, so accepted sockets get ids 1, 2, 3 and so on, even when two
        /// requests race; it is never reset, so a removed client's id is not handed out again.
        /// </summary>
        private static int SocketCounter = 0;
        /// <summary>
        /// Set to false only by StopAsync; after that, the accept loop answers its next request
        /// with 409 and exits, and listener exceptions are no longer caught and logged.
        /// </summary>
        private static bool ServerIsRunning = true;
        /// <summary>
        /// Shared by every receive loop, which passes its token to ReceiveAsync;
        /// CloseAllSocketsAsync cancels it once all entries have been removed.
        /// </summary>
        private static CancellationTokenSource SocketLoopTokenSource;
        private static CancellationTokenSource ListenerLoopTokenSource;
        /// <summary>
        /// Keyed by socket id. Entries are added by the accept loop and removed by either the
        /// receive loop's finally block or CloseAllSocketsAsync; only the caller whose TryRemove
        /// succeeds disposes the socket, so no socket is disposed twice.
        /// </summary>
        private static ConcurrentDictionary<int, ConnectedClient> Clients = new ConcurrentDictionary<int, ConnectedClient>();
        private static WebSocket adminSocket;
        /// <summary>
        /// Null until Start runs; the health response reports the elapsed time since this value.
        /// </summary>
        public static DateTime? UpTime;

        public static void Start(string uriPrefix)
        {
            // Both token sources are created before the accept loop starts, because the loops read
            // their tokens from these fields.
            SocketLoopTokenSource = new CancellationTokenSource();
            ListenerLoopTokenSource = new CancellationTokenSource();
            Utility.LogStartupSign();
            Listener = new HttpListener();
            Listener.Prefixes.Add(uriPrefix);
            UpTime = DateTime.Now;

            // Also add wildcard prefix to listen on all networks
            try
            {
                var uri = new Uri(uriPrefix);
                string scheme = uri.Scheme;
                int port = uri.Port;
                string wildcardPrefix = $"{scheme}://+:{port}/";

                if (!Listener.Prefixes.Contains(wildcardPrefix))
                {
                    Listener.Prefixes.Add(wildcardPrefix);
                }
            }
            catch (Exception ex)
            {
                // An invalid first prefix has already thrown at Prefixes.Add above, so this catch
                // only covers the wildcard step; the listener still starts with the original
                // prefix.
                Utility.LogError(ex);
            }

            try
            {
                Utility.Log("Starting Msg Service On:" + uriPrefix);
                // Listener.Start throws if a prefix cannot be registered; the catch below logs
                // this, and then no accept loop is started.
                Listener.Start();
                if (Listener.IsListening)
                {
                    Utility.Log("Connect browser for a basic echo-back web page.");
                    Utility.Log("Server listening: " + uriPrefix);
                    // The loop's task is not awaited, so Start returns at once and exceptions from
                    // the loop do not reach the caller.
                    _ = Task.Run(() => ListenerProcessingLoopAsync().ConfigureAwait(false));
                }
                else
                {
                    Utility.Log("Server failed to start.");
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
        }

        public static async Task StopAsync()
        {
            // A second call, or a call before Start, finds the listener not listening and returns
            // without doing anything.
            if (Listener?.IsListening == true)
            {
                Utility.LogShutdownSign();
                ServerIsRunning = false;
                // Sockets are closed while the accept loop is still alive, so the admin offline
                // notices go out before the listener stops.
                await CloseAllSocketsAsync();
                ListenerLoopTokenSource.Cancel();
                // Stopping the listener makes the pending GetContextAsync throw. Because
                // ServerIsRunning is already false, the loop's catch filter does not match, and
                // the exception ends the unobserved loop task.
                Listener.Stop();
                Listener.Close();
            }
        }

        private static async Task ListenerProcessingLoopAsync()
        {
            var cancellationToken = ListenerLoopTokenSource.Token;

            try
            {
                // The token is only checked between requests; a loop waiting in GetContextAsync is
                // ended by Listener.Stop, not by the cancellation.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Every connection is accepted with an empty user name; the receive loop fills
                    // it in from the From field of the first completed message.
                    string socketUser = "";
                    // Requests are taken one at a time and HTTP replies are written inline, so a
                    // slow HTTP client delays the next accept; WebSocket clients get their own
                    // task.
                    var context = await Listener.GetContextAsync();

                    if (ServerIsRunning)
                    {
                        Utility.Log("Server is running.");

                        // WebSocket upgrade request
                        if (context.Request.IsWebSocketRequest)
                        {
                            HttpListenerWebSocketContext webSocketContext = null;
                            try
                            {
                                // A null subProtocol accepts the upgrade without agreeing on any
                                // subprotocol.
                                webSocketContext = await context.AcceptWebSocketAsync(subProtocol: null);
                                int socketId = Interlocked.Increment(ref SocketCounter);
                                ConnectedClient client = new ConnectedClient(socketId, socketUser, webSocketContext.WebSocket);
                                Clients.TryAdd(socketId, client);

                                Utility.Log(string.Format("Socket {0}:{1}: New connection.", socketId, socketUser));
                                // The receive loop runs on its own task; the accept loop does not
                                // wait for it and goes straight back to GetContextAsync.
                                _ = Task.Run(() => SocketProcessingLoopAsync(client).ConfigureAwait(false));
                            }
                            catch (Exception ex)
                            {
                                Utility.LogError(ex);
                                // If the upgrade fails, the response is closed with 500 and the
                                // loop carries on with the next request.
                                context.Response.StatusCode = 500;
                                context.Response.StatusDescription = "WebSocket upgrade failed";
                                Utility.Log("WebSocket upgrade failed");
                                context.Response.Close();

                                continue;
                            }
                        }
                        else
                        {
                            // Handle HTTP requests
                            try
                            {
                                // The path is lowercased, and the comparison below also ignores
                                // case, so "/HEALTH" and "/Healthz" both match.
                                string path = context.Request.Url.AbsolutePath?.ToLowerInvariant() ?? "/";

                                // Respond to GET /health or /healthz with JSON
                                if (context.Request.HttpMethod == "GET" &&
                                   (path.Equals("/health", StringComparison.OrdinalIgnoreCase) ||
                                   path.Equals("/healthz", StringComparison.OrdinalIgnoreCase)))
                                {
                                    string healthPayload =
                                        "{\"appname\":\"InStock\",\"servicename\":\"PBSinStockMsgService\"," +
                                        "\"version\":\"" + Utility.AppVersion() + "\",\"status\":\"Healthy\",\"uptime\":\"" + Utility.GetServiceTimeSpan(UpTime) + "\"}";

                                    byte[] buffer = Encoding.UTF8.GetBytes(healthPayload);
                                    context.Response.ContentType = "application/json; charset=utf-8";
                                    context.Response.StatusCode = 200;
                                    // The byte count, not the character count, is set as the
                                    // length before writing, so the body is sent with a fixed
                                    // length.
                                    context.Response.ContentLength64 = buffer.Length;
                                    await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length, CancellationToken.None);
                                    await context.Response.OutputStream.FlushAsync(CancellationToken.None);
                                    context.Response.Close();
                                }
                                // Respond to browser or console client with HTML
                                else if (context.Request.AcceptTypes != null && context.Request.AcceptTypes.Contains("text/html"))
                                {
                                    byte[] buffer = Encoding.UTF8.GetBytes("<html><body><h1>WebSocket Message Service</h1><p>Service is running.</p></body></html>");
                                    context.Response.ContentType = "text/html; charset=utf-8";
                                    context.Response.StatusCode = 200;
                                    context.Response.ContentLength64 = buffer.Length;
                                    await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length, CancellationToken.None);
                                    await context.Response.OutputStream.FlushAsync(CancellationToken.None);
                                    context.Response.Close();
                                }
                                // Respond to unknown requests
                                else
                                {
                                    // Any other request ends here; for example, a POST to /health
                                    // without text/html in Accept gets 400.
                                    context.Response.StatusCode = 400;
                                    context.Response.Close();
                                }
                                continue; // Go back to listening for next context
                            }
                            catch (Exception ex)
                            {
                                Utility.LogError(ex);
                                // Failures while closing are ignored, because the response may
                                // already be closed or partly sent.
                                try
                                {
                                    context.Response.StatusCode = 500;
                                    context.Response.Close();
                                }
                                catch { }
                                continue;
                            }
                        }
                    }
                    else
                    {
                        Utility.Log("Server is not running.");
                        // During shutdown, the one request waiting at that moment is refused with
                        // 409, and the loop returns, so no further requests are accepted.
                        context.Response.StatusCode = 409;
                        context.Response.StatusDescription = "Server is shutting down";
                        context.Response.Close();

                        return;
                    }
                }
            }
            catch (HttpListenerException ex) when (ServerIsRunning)
            {
                // Listener failures end the loop for good; they are logged only while the server
                // is still running.
                Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Reads messages for one client until its socket is closed or aborted or the shared socket
        /// token is cancelled, then always aborts, removes and disposes it in the finally block.
        /// </summary>
        private static async Task SocketProcessingLoopAsync(ConnectedClient client)
        {
            var socket = client.Socket;
            Utility.Log("Socket status:" + socket.State.ToString());
            // Read once from the shared source, so the single Cancel in CloseAllSocketsAsync ends
            // every receive loop.
            var loopToken = SocketLoopTokenSource.Token;

            try
            {
                // Each receive fills at most 4096 bytes, so a larger message arrives in pieces
                // that are appended to fullMessage until EndOfMessage; for example, a 10000-byte
                // text needs at least three receives: 4096, 4096 and 1808 bytes.
                var buffer = WebSocket.CreateServerBuffer(4096);
                string fullMessage = ""; //** Added to send concatenate messages.

                while (
                    socket.State != WebSocketState.Closed &&
                    client.Socket.State != WebSocketState.Aborted &&
                    !loopToken.IsCancellationRequested)
                {
                    try
                    {
                        // Receive message
                        WebSocketReceiveResult receiveResult;
                        try
                        {
                            // If the receive fails while the socket is still open, including by
                            // cancellation, the loop goes back to its condition, which exits once
                            // the token is cancelled. Failures on a socket that is no longer open
                            // go to the catch further down.
                            receiveResult = await client.Socket.ReceiveAsync(buffer, loopToken);
                        }
                        catch (Exception) when (client.Socket.State == WebSocketState.Open)
                        {
                            continue;
                        }

                        // Holds the parsed message; text that is not wrapped in braces leaves this
                        // default Message in place for the checks below.
                        Message incomingMsg = new Message();

                        if (!loopToken.IsCancellationRequested)
                        {
                            // Reply to a client-initiated close: sending our Close moves the
                            // socket to Closed, so the loop condition ends the loop after this
                            // pass, and the admin is told that the user went offline.
                            if (client.Socket.State == WebSocketState.CloseReceived && receiveResult.MessageType == WebSocketMessageType.Close)
                            {
                                Utility.Log(
                                    string.Format(
                                        "Socket {0}: Acknowledging Close frame received from client",
                                        client.SocketId));

                                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Acknowledge Close frame", CancellationToken.None);
                                await NotifyAdminLoggedOffAsync(client.SocketUser);
                            }

                            string msgString = "";

                            // Only data received while the socket is open is appended; a Close
                            // frame's payload is never added to fullMessage.
                            if (client.Socket.State == WebSocketState.Open)
                            {
                                msgString = Encoding.UTF8.GetString(buffer.Array, 0, receiveResult.Count);
                                fullMessage += msgString;
                            }
                        }

                        if (receiveResult.EndOfMessage)
                        {
                            bool isorginalmessage = false;
                            // A quick shape check: only text that starts with "{" and ends with
                            // "}" is passed to MessageHandler.ResolveIncomingMessage.
                            if (fullMessage.StartsWith("{") && fullMessage.EndsWith("}"))
                            {
                                isorginalmessage = true;
                            }

                            if (isorginalmessage)
                            {
                                incomingMsg = await MessageHandler.ResolveIncomingMessage(fullMessage);
                            }

                            // Only the first completed message names the client; once SocketUser
                            // is non-empty, later From values do not change it.
                            if (client.SocketUser == null || client.SocketUser == "")
                            {
                                client.SocketUser = incomingMsg.From;
                            }

                            // Routing rule: there must be a non-empty From and To, and Type must
                            // not be "99". The unchanged raw text goes to every client whose name
                            // equals To, ignoring case, so several sockets with one name each get
                            // a copy, with the received frame type kept.
                            if (incomingMsg.From != "" && !string.IsNullOrEmpty(incomingMsg.To) && incomingMsg.Type != "99")
                            {
                                byte[] fullMsgBuffer = Encoding.Default.GetBytes(fullMessage);

                                foreach (KeyValuePair<int, ConnectedClient> item in Clients)
                                {
                                    if (item.Value.SocketUser != null && item.Value.SocketUser.ToLower().Equals(incomingMsg.To.ToLower()))
                                    {
                                        await item.Value.SendAsync(new ArraySegment<byte>(fullMsgBuffer, 0, fullMsgBuffer.Length), receiveResult.MessageType, true, CancellationToken.None);
                                    }
                                }
                            }

                            // Type "01" announces this socket's own user to the admin. Type "07"
                            // asks for the status of the user named in To.
                            if (incomingMsg.Type == "01")
                            {
                                await NotifyAdminLoggedOnAsync(client.SocketUser);
                            }

                            if (incomingMsg.Type == "07")
                            {
                                await NotifyAdminUserStatusAsync(incomingMsg.To);
                            }

                            //** Clear full message and prepare for another one...
                            fullMessage = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other failure in one pass tells the admin the user is offline and is
                        // rethrown as a cancellation, which ends the loop through the handlers
                        // below.
                        Utility.Log(string.Format("Socket Closed {0}:", client.SocketId));
                        Utility.LogError(ex);

                        await NotifyAdminLoggedOffAsync(client.SocketUser);

                        throw new OperationCanceledException(loopToken);
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                Utility.Log("Socket Closed, OperationCanceledException thrown");
                Utility.LogError(ex);
            }
            catch (Exception ex)
            {
                Utility.Log(string.Format("Socket {0}:", client.SocketId));
                Utility.LogError(ex);
            }
            finally
            {
                Utility.Log(
                    string.Format(
                        "Socket {0}: Ended processing loop in state {1}",
                        client.SocketId,
                        socket.State));


                // A socket that did not finish a close handshake is aborted before it is removed.
                if (client.Socket.State != WebSocketState.Closed)
                {
                    client.Socket.Abort();
                }

                // The receive loop and CloseAllSocketsAsync may both try to remove the same
                // client; only the one whose TryRemove succeeds disposes the socket.
                if (Clients.TryRemove(client.SocketId, out _))
                {
                    socket.Dispose();
                }
            }
        }

        /// <summary>
        /// Takes the first remaining entry on each pass instead of enumerating Clients, because
        /// entries are removed during the loop, both here and by receive loops. Once the admin's
        /// own entry has been removed, later offline notices have no one to go to.
        /// </summary>
        private static async Task CloseAllSocketsAsync()
        {
            // Take a snapshot of the socket list and close all of them
            var disposeQueue = new List<WebSocket>(Clients.Count);
            while (Clients.Count > 0)
            {
                // Each entry is removed below, so the loop ends; an entry that a receive loop
                // removes first is skipped in the same way.
                var element = Clients.ElementAt(0);
                var client = element.Value;

                Utility.Log(string.Format("Closing Socket {0}", client.SocketId));
                await NotifyAdminLoggedOffAsync(client.SocketUser);

                Utility.Log("... ending broadcast loop");

                // Then close it down, but only from Open state

                if (client.Socket.State != WebSocketState.Open)
                {
                    Utility.Log(string.Format("... socket not open, state = {0}", client.Socket.State));
                }
                else
                {
                    // The close handshake may take up to 2500 ms; a timeout or a socket error is
                    // logged, and the entry is still removed below.
                    var closeSocketCts = new CancellationTokenSource(2500);
                    try
                    {
                        Utility.Log("... starting close handshake");
                        await client.Socket.CloseAsync(
                            WebSocketCloseStatus.NormalClosure,
                            "Closing",
                            closeSocketCts.Token);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException || ex is WebSocketException)
                    {
                        Utility.LogError(ex);
                    }
                }

                // Done waiting; force remove it from the connections list as
                // it might not have been closed in the above section
                if (Clients.TryRemove(client.SocketId, out _))
                {
                    // Done; the socket object can now be disposed
                    disposeQueue.Add(element.Value.Socket);
                }

                Utility.Log("... done");
            }

            // Cancel the socket loop task
            SocketLoopTokenSource.Cancel();

            // Dispose of all the collected socket objects
            foreach (WebSocket socket in disposeQueue)
            {
                // Sockets removed here are disposed only after the socket token is cancelled, so
                // their receive loops stop instead of reading from disposed sockets.
                socket.Dispose();
            }
        }

        /// <summary>
        /// Lets other code write through the same Utility logger.
        /// </summary>
        public static void Log(string msg)
        {
            Utility.Log(msg);
        }

        /// <summary>
        /// Builds a Type "02" message with the Content "Offline" for the given user. It is sent as
        /// text to each open client named "Admin", ignoring case. Errors are logged and not
        /// rethrown, so the close and failure paths that call this go on.
        /// </summary>
        private static async Task NotifyAdminLoggedOffAsync(string clientname)
        {
            Message logininfo = new Message();
            logininfo.From = clientname;
            logininfo.To = "Admin";
            logininfo.Type = "02";
            logininfo.Content = "Offline";

            var buffer = WebSocket.CreateServerBuffer(4096);
            try
            {
                string jsonloginfo = JsonConvert.SerializeObject(logininfo);

                var bufferinfo = Encoding.ASCII.GetBytes(
                        jsonloginfo
                        );

                foreach (KeyValuePair<int, ConnectedClient> item in Clients)
                {
                    if (item.Value.Socket.State == WebSocketState.Open)
                    {
                        if (item.Value.SocketUser != null && item.Value.SocketUser.ToLower().Equals(logininfo.To.ToLower()))
                        {
                            await item.Value.SendAsync(new ArraySegment<byte>(bufferinfo, 0, bufferinfo.Length), WebSocketMessageType.Text, true, CancellationToken.None);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Same delivery as the offline notice, but with Type "01" and the Content "Online"; the
        /// JSON is also logged before it is sent.
        /// </summary>
        private static async Task NotifyAdminLoggedOnAsync(string clientname)
        {
            Message logininfo = new Message();
            logininfo.From = clientname;
            logininfo.To = "Admin";
            logininfo.Type = "01";
            logininfo.Content = "Online";

            var buffer = WebSocket.CreateServerBuffer(4096);
            try
            {
                string jsonloginfo = JsonConvert.SerializeObject(logininfo);
                var bufferinfo = Encoding.ASCII.GetBytes(
                        jsonloginfo
                        );

                Utility.Log("Sending NotifyAdminLoggedOn:" + jsonloginfo);

                foreach (KeyValuePair<int, ConnectedClient> item in Clients)
                {
                    if (item.Value.Socket.State == WebSocketState.Open)
                    {
                        if (item.Value.SocketUser != null && item.Value.SocketUser.ToLower().Equals(logininfo.To.ToLower()))
                        {
                            await item.Value.SendAsync(new ArraySegment<byte>(bufferinfo, 0, bufferinfo.Length), WebSocketMessageType.Text, true, CancellationToken.None);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Sends an online notice for each open socket named clientname, so two such sockets
        /// produce two notices. If there are none, it sends one offline notice. A null name throws
        /// once an open, named client is compared; the catch then logs it, and no notice is sent.
        /// </summary>
        private static async Task NotifyAdminUserStatusAsync(string clientname)
        {
            bool isonline = false;
            try
            {
                foreach (KeyValuePair<int, ConnectedClient> item in Clients)
                {
                    if (item.Value.Socket.State == WebSocketState.Open)
                    {
                        if (item.Value.SocketUser != null && item.Value.SocketUser.ToLower().Equals(clientname.ToLower()))
                        {
                            await NotifyAdminLoggedOnAsync(clientname);
                            isonline = true;
                        }
                    }
                }

                if (!isonline)
                    await NotifyAdminLoggedOffAsync(clientname);
            }
            catch (Exception ex)
            {
                Utility.LogError(ex);
            }
        }

        /// <summary>
        /// Counts any registered client, whatever its socket state, and ignores case. A null name
        /// throws as soon as a named client is compared, and the returned task then faults; the
        /// method never awaits, so it completes synchronously.
        /// </summary>
        public static async Task<bool> IsClientOnline(string clientname)
        {
            foreach (KeyValuePair<int, ConnectedClient> item in Clients)
            {
                if (item.Value.SocketUser != null && item.Value.SocketUser.ToLower().Equals(clientname.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
