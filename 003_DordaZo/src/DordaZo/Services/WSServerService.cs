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
using System.Windows;
using static DordaZo.Helpers.Utility;
using DordaZo.Helpers;
using DordaZo.Models;
using Message = DordaZo.Models.Message;

namespace DordaZo.Services
{
    public static class WSServerService
    {
        private static HttpListener Listener;
        private static CancellationTokenSource SocketLoopTokenSource;
        private static CancellationTokenSource ListenerLoopTokenSource;
        
        private static int SocketCounter = 0;
        
        private static bool ServerIsRunning = true;

        private static ConcurrentDictionary<int, ConnectedClient> Clients = new();

        private static WebSocket adminSocket;

        // Methods
        public static void Start(string uriPrefix)
        {
        }
        public static async Task StopAsync()
        {
            if (Listener?.IsListening == true)
            {
                Log("\nServer is stopping.");
                ServerIsRunning = false;
                await CloseAllSocketsAsync();
                ListenerLoopTokenSource.Cancel();
                Listener.Stop();
                Listener.Close();
            }
        }
        private static async Task ListenerProcessingLoopAsync()
        {
            var lClientLoginIp = "";
            var token = ListenerLoopTokenSource.Token;
            do
            {
                try
                {
                    var context = await Listener.GetContextAsync();
                    lClientLoginIp = "";
                    if (ServerIsRunning)
                    {
                        if (context.Request.IsWebSocketRequest)
                        {
                            HttpListenerWebSocketContext webSocketContext = null;
                            try
                            {
                                webSocketContext = await context.AcceptWebSocketAsync(null);
                                var socketId = Interlocked.Increment(ref SocketCounter);
                                var client = new ConnectedClient(socketId, lClientLoginIp, webSocketContext.WebSocket);
                                Clients.TryAdd(socketId, client);

                                Log($"Socket {socketId}:{lClientLoginIp}: New connection.");
                                Task.Run(() => SocketProcessingLoopAsync(client).ConfigureAwait(false));
                            }
                            catch (Exception)
                            {
                                context.Response.StatusCode = 500;
                                context.Response.StatusDescription = "WebSocket upgrade failed";
                                context.Response.Close();
                            }
                        }
                    }
                    else
                    {
                        context.Response.StatusCode = 409;
                        context.Response.StatusDescription = "Server is shutting down";
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException x) when (ServerIsRunning) { LogError(x); }
            } while (!token.IsCancellationRequested);
        }
        private static async Task SocketProcessingLoopAsync(ConnectedClient client)
        {
            string ? data;
            Message message = new Message();
            WebSocketReceiveResult ? result;
            var socket = client.Socket;
            var token = SocketLoopTokenSource.Token;
            try
            {
                var receiveBuffer = WebSocket.CreateServerBuffer(4096);
                while (socket.State != WebSocketState.Closed && socket.State != WebSocketState.Aborted && !token.IsCancellationRequested)
                {
                    try
                    {
                        result = await client.Socket.ReceiveAsync(receiveBuffer, token);
                        message = new Message();
                        if (token.IsCancellationRequested) break;

                        if (client.Socket.State == WebSocketState.CloseReceived && result.MessageType == WebSocketMessageType.Close)
                        {
                            Log($"Socket {client.SocketId}: Acknowledging Close frame received from client");
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Acknowledge Close frame", CancellationToken.None);
                        }
                        if (client.Socket.State == WebSocketState.Open)
                        {
                            data = Encoding.UTF8.GetString(receiveBuffer.Array, 0, result.Count);
                            bool res = false;
                            if (data.StartsWith("{") && data.EndsWith("}"))
                            {
                                res = true;
                            }

                            if (res)
                            {
                                // Object Message
                                // Device To Admin Key
                                message = MessageHandler.ResolveIncomingMessage(data, true).Result;
                            }

                            //Update User of Socket
                            if (client.SocketUser == null || client.SocketUser == "") client.SocketUser = message.From;

                            if (message.From != "" && message.To != "" && message.Type != "99")
                            {
                                Console.WriteLine($"Socket {client.SocketId}:{client.SocketUser}: From:{message.From} To:{message.To} Content:{message.Content}");

                                foreach (var reciver in Clients)
                                {
                                    if (reciver.Value.SocketUser != null)
                                    {
                                        if (reciver.Value.SocketUser.ToLower().Equals(message.To.ToLower()))
                                        {
                                            await reciver.Value.Socket.SendAsync(new ArraySegment<byte>(receiveBuffer.Array, 0, result.Count), result.MessageType, result.EndOfMessage, CancellationToken.None);
                                        }
                                    }
                                }
                            }//from,To != ""
                        }//if (client.Socket.State == WebSocketState.Open)
                        result = null;
                        message = null;
                    }
                    catch (Exception x)
                    {
                        Log($"Socket Closed {client.SocketId}:");
                        NotifyAdminLoggedoff(client.SocketUser);
                        await LogError(x);
                    }
                }//while()
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception x)
            {
                Log($"Socket {client.SocketId}:");
                NotifyAdminLoggedoff(client.SocketUser);
                LogError(x);
            }
            finally
            {
                Log($"Socket {client.SocketId}: Ended processing loop in state {socket.State}");
                if (client.Socket.State != WebSocketState.Closed)
                {
                    NotifyAdminLoggedoff(client.SocketUser);
                    client.Socket.Abort();
                }
                if (Clients.TryRemove(client.SocketId, out var _))
                {
                    socket.Dispose();
                    NotifyAdminLoggedoff(client.SocketUser);
                }
            }
        }
        private static async Task CloseAllSocketsAsync()
        {
            var disposeQueue = new List<WebSocket>(Clients.Count);
            while (Clients.Count > 0)
            {
                var item = Clients.ElementAt(0);
                var client = item.Value;
                Log($"Closing Socket {client.SocketId}");
                NotifyAdminLoggedoff(client.SocketUser);
                Log($"... ending broadcast loop");
                if (client.Socket.State != WebSocketState.Open)
                {
                    Log($"... socket not open, state = {client.Socket.State}");
                }
                else
                {
                    var timeout = new CancellationTokenSource(2500);
                    try
                    {
                        Log($"... starting close handshake");
                        await client.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", timeout.Token);
                    }
#pragma warning disable CC0004 // Catch block cannot be empty
                    catch (OperationCanceledException x)
                    {
                        LogError(x);
                    }
#pragma warning restore CC0004 // Catch block cannot be empty
                }
                if (Clients.TryRemove(client.SocketId, out var _))
                {
                    disposeQueue.Add(client.Socket);
                }
                Log($"... done");
            }

            SocketLoopTokenSource.Cancel();

            foreach (var socket in disposeQueue)
            {
                socket.Dispose();
            }
        }
        public static void Log(string msg)
        {
            Utility.Log(msg);
        }

        private static async void NotifyAdminLoggedoff(string clientname)
        {
            var message = JsonConvert.SerializeObject(new Message()
                            { From = clientname, To = "Admin", Type = "02", Content = "Offline" });

            Constants.ws.Send(message);
        }
        public static async Task<bool> IsClientOnline(string clientname)
        {
            foreach (var reciver in Clients)
            {
                if (reciver.Value.SocketUser != null)
                {
                    if (reciver.Value.SocketUser.ToLower().Equals(clientname.ToLower()))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
