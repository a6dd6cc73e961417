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
                    ws.OnMessage -= OnWSMessage;
                    ws.OnMessage += OnWSMessage;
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
                else
                {
                    ReportStatus(true);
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
            ReportStatus(true);
        }

        private static void OnWSClosed(object sender, EventArgs e)
        {
            Constants.isConnected = false;
            Utility.Log("Message server disconnected");
            ReportStatus(false);
        }

        /// <summary>
        /// Log-on ("01") and log-off ("02") notices set the sender's device status; other messages go to the
        /// main window's message box.
        /// </summary>
        private static async void OnWSMessage(object sender, MessageEventArgs e)
        {
            if (e.Data == null || !(e.Data.StartsWith("{") && e.Data.EndsWith("}"))) return;
            var msg = await MessageHandler.ResolveIncomingMessage(e.Data, true);
            var form = MainWindow();
            if (msg.Type == "99" || form == null) return;
            if (msg.Type == "01" || msg.Type == "02")
                form.SetDeviceStatus(msg.From, msg.Content);
            else
                form.MsgLogger($"[{msg.From}] {msg.Content}");
        }

        // The main window marshals the status to its own thread, so it is called from the pool.
        private static void ReportStatus(bool loggedin) => Task.Run(() => MainWindow()?.messageServiceStatus(loggedin));

        private static MainForm MainWindow() => Application.OpenForms.OfType<MainForm>().FirstOrDefault();
    }
}
