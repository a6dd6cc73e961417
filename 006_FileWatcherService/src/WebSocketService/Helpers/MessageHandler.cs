/*
 * Turns an incoming JSON text into a Message and remembers the last text that parsed. If a call's
 * text equals that text, it gets a Message of Type "99"; if parsing fails, the error is logged and
 * a Message of Type "10" is returned.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using WebSocketService.Models;

namespace WebSocketService.Helpers
{
    public static class MessageHandler
    {
        /// <summary>
        /// Stores the raw text, not the parsed object, so a repeat is only detected on an exact
        /// character-for-character match.
        /// </summary>
        static private String lastMessage = "";
        private static readonly object lastMessageLock = new object();

        public static async System.Threading.Tasks.Task<Message> ResolveIncomingMessage(String strMsg)
        {
            try
            {
                // The lock makes the comparison and the later update of lastMessage one step, so
                // two concurrent identical messages cannot both get through as new.
                lock (lastMessageLock)
                if (lastMessage.Equals(strMsg))
                {
                    return new Message("99");
                }
                else
                {
                    var j = JsonConvert.DeserializeObject(strMsg);
                    JObject parsedObject = JObject.Parse(strMsg);

                    var message = new Message();
                    // A missing key gives null here, which replaces the constructor's default "0".
                    message.MsgID = (string)parsedObject["MsgID"];
                    message.Type = (string)parsedObject["Type"];
                    message.From = (string)parsedObject["From"];
                    message.To = (string)parsedObject["To"];
                    message.Content = (string)parsedObject["Content"];
                    // This is set only after every field has been read, so a message that failed
                    // to parse does not block a later retry of the same text.
                    lastMessage = strMsg;

                    return message;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in ResolveIncomingMessage: " + ex.Message);
                return new Message("10");
            }
        }
    }
}
