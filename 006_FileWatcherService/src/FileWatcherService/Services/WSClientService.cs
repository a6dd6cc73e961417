/*
 * Manages one process-wide WebSocket connection to the message server, kept in Constants.ws with
 * its state in Constants.isConnected. DoLogin creates the socket if needed, routes its log output
 * to Utility.Log, attaches handlers and starts Connect on a pool task without waiting. OnWSConnect
 * then sets isConnected and sends an "Online" login message. DoLogoff closes the socket, and
 * OnWSClosed clears the flag and detaches the handlers, so the next DoLogin attaches them again.
 * OnWSMessage passes text that looks like JSON to MessageHandler.ResolveIncomingMessage and only
 * logs other payloads.
 */
using FileWatcherService.Models;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using FileWatcherService.Helpers;
using WebSocketSharp;

namespace FileWatcherService.Services
{
    public class WSClientService
    {
        /// <summary>
        /// Starts as Constants.WSURL and is refreshed from it on every DoLogin.
        /// </summary>
        public static string webSocketUri = Constants.WSURL;

        /// <summary>
        /// Contains no await, so it completes synchronously. It returns isConnected as it stands
        /// now, before the background Connect can finish, so a first call returns false.
        /// </summary>
        public static async Task<bool> DoLogin()
        {

            webSocketUri = Constants.WSURL;
            if (Constants.ws == null)
            {
                // The socket object is reused across calls and is replaced only after a failed
                // Connect clears the reference.
                Constants.ws = new WebSocket(webSocketUri);
            }
            if (Constants.ws.IsAlive == false)
            {
                Constants.ws.Log.Level = LogLevel.Trace;
                Constants.ws.Log.Output = (logData, text) =>
                {
                    Utility.Log($"[WS LOG] {logData.Message}");
                };

                // Removing each handler before adding it keeps each one attached once when DoLogin
                // runs again while the socket is not alive.
                Constants.ws.OnOpen -= OnWSConnect;
                Constants.ws.OnOpen += OnWSConnect;
                Constants.ws.OnClose -= OnWSClosed;
                Constants.ws.OnClose += OnWSClosed;
                Constants.ws.OnMessage -= OnWSMessage;
                Constants.ws.OnMessage += OnWSMessage;
                Utility.Log($"Connecting to Message server [{webSocketUri}]");
                // Connect runs off the caller's thread. If it throws, the shared reference is
                // cleared so the next DoLogin builds a new socket.
                Task.Run(() =>
                {
                    try
                    {
                        Constants.ws.Connect();
                    }
                    catch (Exception ex)
                    {
                        Utility.Log($"Error connecting to Message server: {ex.Message}");
                        Constants.ws = null;
                    }
                });
            }
            else
            {
                Utility.Log($"Already connected to Message server!");
            }

            return Constants.isConnected;

        }

        /// <summary>
        /// Waits 50 ms after Close before returning, and returns true whether or not a socket was
        /// open.
        /// </summary>
        public static async Task<bool> DoLogoff()
        {
            if (Constants.ws != null && Constants.ws.IsAlive == true)
            {
                Utility.Log("Disconnecting Message server!");
                Constants.ws.Close();
                await Task.Delay(50);
                return true;
            }

            return true;
        }
        /// <summary>
        /// Sends a type "01" message from DataService to Admin with content "Online", serialized to
        /// JSON and passed to MessageHandler.Send.
        /// </summary>
        private static void OnWSConnect(object sender, EventArgs e)
        {
            Constants.isConnected = true;
            var msg = new Message
            {
                From = "DataService",
                To = "Admin",
                Type = "01",
                Content = "Online"
            };

            var sss = JsonConvert.SerializeObject(msg);
            Utility.Log("Sending MsgServer login info: " + sss);
            MessageHandler.Send(sss);
        }

        private static async void OnWSError(object sender, ErrorEventArgs e)
        {
             Utility.Log(e.Message);
        }

        /// <summary>
        /// After the handlers are detached here, a reconnect relies on DoLogin's subscription
        /// block, which runs whenever IsAlive is false.
        /// </summary>
        private static async void OnWSClosed(object sender, EventArgs e)
        {
            Utility.Log("Disconnecting...");

            Constants.isConnected = false;
            Constants.ws.OnOpen -= OnWSConnect;
            Constants.ws.OnClose -= OnWSClosed;
            Constants.ws.OnMessage -= OnWSMessage;
        }

        /// <summary>
        /// Text counts as JSON only if it starts with "{" and ends with "}". Messages resolved to
        /// type "99" are not logged.
        /// </summary>
        private static async void OnWSMessage(object sender, MessageEventArgs e)
        {
            var bJSONMessage = false;
            if (e.Data != null)
            {
                // For example, {"Type":"01"} is treated as JSON, while the same text with a
                // leading space falls through to the plain-text branch.
                if (e.Data.StartsWith("{") && e.Data.EndsWith("}")) bJSONMessage = true;
                if (bJSONMessage)
                {
                    var msg = await MessageHandler.ResolveIncomingMessage(e.Data, true);
                    if (msg.Type != "99")
                    {
                        Utility.Log($"Message received from [{msg.From}], type[{msg.Type}], content[{msg.Content}]");
                    }
                }
                else if (e.IsText)
                {
                    Utility.Log("Text Message Received:" + e.Data);
                }
                else
                {
                    Utility.Log("Binary Message Received:");
                }
            }
            else
            {
                Utility.Log("Null Message Received:");
            }
        }
    }
}
