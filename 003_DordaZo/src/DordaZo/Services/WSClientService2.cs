using DordaZo.Helpers;
using DordaZo.Models;
using Newtonsoft.Json;
using Message = DordaZo.Models.Message;
using WebSocketSharp;

namespace DordaZo.Services
{
    /// <summary>
    /// The console's login to the message server as "Admin" (the same job as 006's WSClientService, which logs
    /// the service in as "DataService"). The socket is kept in Constants.ws; a live socket is left as it is.
    /// </summary>
    public class WSClientService2
    {
        public static async Task<bool> DoLogin()
        {
            try
            {
                if (Constants.ws == null)
                {
                    Constants.ws = new WebSocket(Constants.WSURL);
                }
                var ws = Constants.ws;
                if (!ws.IsAlive)
                {
                    ws.OnOpen -= OnWSConnect;
                    ws.OnOpen += OnWSConnect;
                    ws.OnClose -= OnWSClosed;
                    ws.OnClose += OnWSClosed;
                    await Utility.Log($"Connecting to Message server [{Constants.WSURL}]");
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            ws.Connect();
                        }
                        catch (Exception ex)
                        {
                            Utility.Log($"Error connecting to Message server: {ex.Message}");
                            Constants.ws = null;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                await Utility.LogError(ex);
            }
            return Constants.isConnected;
        }

        public static async Task<bool> DoLogoff()
        {
            if (Constants.ws != null && Constants.ws.IsAlive)
            {
                await Utility.Log("Disconnecting Message server!");
                Constants.ws.Close();
            }
            return true;
        }

        private static void OnWSConnect(object sender, EventArgs e)
        {
            Constants.isConnected = true;
            var login = JsonConvert.SerializeObject(new Message("01") { From = "Admin", To = "Admin", Content = "Online" });
            Utility.Log("Sending MsgServer login info: " + login);
            MessageHandler.Send(login);
        }

        private static void OnWSClosed(object sender, EventArgs e)
        {
            Constants.isConnected = false;
            Utility.Log("Message server disconnected");
        }
    }
}
