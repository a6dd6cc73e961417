using DordaZo.Models;
using Newtonsoft.Json;
using Message = DordaZo.Models.Message;
using Newtonsoft.Json.Linq;

namespace DordaZo.Helpers
{
    /// <summary>
    /// The console's side of the message server protocol (the same job as 006's MessageHandler, on the console's
    /// own Message type and socket). Messages go out over Constants.ws; with no live socket a send is dropped.
    /// </summary>
    public class MessageHandler
    {
        private static string lastMessage = "";
        private static DateTime lastFileLoadStatusSent = DateTime.Now;

        /// <summary>
        /// Parses a JSON message; a repeat of the last server message comes back as type "99".
        /// </summary>
        public static async Task<Message> ResolveIncomingMessage(string strMsg, bool isServerCall = false)
        {
            Message msgReceived = new Message();
            try
            {
                if (lastMessage.Equals(strMsg))
                {
                    return new Message("99");
                }
                JObject jo = JObject.Parse(strMsg);
                msgReceived.MsgID = (string)jo["MsgID"];
                msgReceived.Type = (string)jo["Type"];
                msgReceived.From = (string)jo["From"];
                msgReceived.To = (string)jo["To"];
                msgReceived.Content = (string)jo["Content"];
                if (isServerCall) lastMessage = strMsg;
            }
            catch (Exception e)
            {
                await Utility.LogError(e);
            }
            return msgReceived;
        }

        public static async Task<bool> Send(string strMsg)
        {
            if (Constants.ws == null || !Constants.ws.IsAlive)
            {
                return false;
            }
            Constants.ws.Send(strMsg);
            return true;
        }

        public static async Task<bool> Send(Message msg)
        {
            return await Send(JsonConvert.SerializeObject(msg));
        }

        /// <summary>
        /// Load status goes out as type "32", at most one every 100 ms; general messages use type "11".
        /// </summary>
        public static async Task SendLoadingStatusToAdmin(string content)
        {
            var ts = DateTime.Now - lastFileLoadStatusSent;
            if (ts.TotalMilliseconds > 100 && await Send(new Message() { From = "DataService", To = "Admin", Type = "32", Content = content }))
            {
                lastFileLoadStatusSent = DateTime.Now;
            }
        }

        public static async Task SendMessageToAdmin(string content)
        {
            await Send(new Message() { From = "DataService", To = "Admin", Type = "11", Content = content });
        }
    }
}
