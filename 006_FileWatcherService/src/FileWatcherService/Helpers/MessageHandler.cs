/*
 * Sends status text to an admin client as JSON Message objects over the shared websocket in
 * Constants.ws, and parses incoming JSON into Message objects. Each send first checks that the
 * socket exists and is alive, and otherwise sends nothing. Load-status sends are also limited to
 * one per 100 ms.
 */
using FileWatcherService.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Threading.Tasks;

namespace FileWatcherService.Helpers
{
    public class MessageHandler
    {
        /// <summary>
        /// Might be useful if Admin wants to send out message to Client, for instance a command to execute
        /// Not in Use as of now
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static async Task ActionOnIncomingMessage(Message msg)
        {
            bool eFlag = false;
            try
            {
                switch (msg.Type)
                {
                    case "01": // to be sent from the Server for initial identification
                    case "02": // to be sent back by the client for confirmation
                    case "26":
                    case "28":
                    case "11":
                        break;
                    default:
                        break;
                }
                if (eFlag)
                {
                    string cur_dt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    string cm = string.Format("{0} From [{1}] To [{2}] Message [{3}]", cur_dt, msg.From, msg.To, msg.Content);
                }


            }
            catch (Exception e)
            {
                await Utility.LogError(e);
            }
        }
        /// <summary>
        /// Received message from the Server, parse it to get message components
        /// </summary>
        /// <param name="strMsg">String receieved from the server</param>
        /// <returns>Message model</returns>
        public static async Task<Message> ResolveIncomingMessage(string strMsg, bool isServerCall = false)
        {
            Message msgReceived = new Message();
            try
            {
                // A server message identical to the last accepted one is not parsed again; a
                // Message built with "99" is returned instead. Only calls with isServerCall update
                // lastMessage.
                if (lastMessage.Equals(strMsg))
                {
                    return new Message("99");
                }
                DateTime dTime = DateTime.Now;
                var p = JsonConvert.DeserializeObject(strMsg);
                // Missing fields come back as null; malformed JSON is logged, and the empty
                // Message is returned.
                JObject jo = JObject.Parse(strMsg);

                msgReceived.MsgID = (string)jo["MsgID"]; ;
                msgReceived.Type = (string)jo["Type"];
                msgReceived.From = (string)jo["From"];
                msgReceived.To = (string)jo["To"];
                msgReceived.Content = (string)jo["Content"];

                if (isServerCall)
                {
                    lastMessage = strMsg;
                    await ActionOnIncomingMessage(msgReceived);
                }
            }
            catch (Exception e)
            {
                Utility.LogError(e);
            }

            return msgReceived;
        }

        private static string lastMessage = "";

        public static async Task<bool> Send(string strMsg)
        {
            // Sends the text as it is, with no JSON wrapping; false means the socket was absent or
            // closed.
            if (Constants.ws == null || !Constants.ws.IsAlive)
            {
                return false;
            }
            Constants.ws.Send(strMsg);
            return true;
        }

        public static async Task SendLoadingStatusToAdmin(string content)
        {
            // Load status is throttled: two calls 50 ms apart send only the first, and the
            // timestamp moves only when a message is actually sent.
            var ts = DateTime.Now - lastFileLoadStatusSent;
            if (Constants.ws != null && Constants.ws.IsAlive && ts.TotalMilliseconds > 100)
            {
                await (Send(new Message() { From = "DataService", To = "Admin", Type = "32", Content = content }));
                lastFileLoadStatusSent = DateTime.Now;
            }
        }

        public static async Task SendMessageToAdmin(string content)
        {
            if (Constants.ws != null && Constants.ws.IsAlive)
            {
                await (Send(new Message() { From = "DataService", To = "Admin", Type = "11", Content = content }));

            }
        }

        private static Message message;
        /// <summary>
        /// Set when the type is first initialised, so a status sent within 100 ms of that is
        /// dropped.
        /// </summary>
        private static DateTime lastFileLoadStatusSent = DateTime.Now;

        public static async Task<bool> Send(Message msg)
        {
            if (Constants.ws != null && Constants.ws.IsAlive)
            {
                // Serialised with Newtonsoft.Json, so the fields go out under their property names
                // as JSON keys.
                string jsonmsg = JsonConvert.SerializeObject(msg);
                Constants.ws.Send(jsonmsg);
                await Utility.Log("Sending Message to Admin");
                return true;
            }
            return false;
        }
    }
}
