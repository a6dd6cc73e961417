/*
 * Envelope exchanged with the message server and serialized to JSON through its public properties,
 * as WSClientService does. Both constructors stamp MsgTime with the local time, set MsgID to "0"
 * and fill the remaining strings with empty strings, so no field starts as null.
 */
using System;

namespace FileWatcherService.Models
{
    public class Message
    {
        private string msgID;
        private string msgTime;
        private string type;
        private string from;
        private string to;
        private string content;

        /// <summary>
        /// Object initializers use this constructor, as in WSClientService.OnWSConnect, and then
        /// overwrite From, To, Type and Content.
        /// </summary>
        public Message()
        {
            DateTime date = DateTime.Now;
            // HH is a 24-hour hour, so the stamp is always 14 digits and sorts in time order.
            MsgTime = date.ToString("yyyyMMddHHmmss");
            MsgID = "0";
            Type = "";
            From = "";
            To = "";
            Content = "";
        }
        /// <summary>
        /// Same defaults as the parameterless constructor, except that the message type is taken
        /// from the argument.
        /// </summary>
        public Message(string type)
        {
            DateTime date = DateTime.Now;
            MsgTime = date.ToString("yyyyMMddHHmmss");
            MsgID = "0";
            Type = type;
            From = "";
            To = "";
            Content = "";
        }
        public string MsgID
        {
            get { return msgID; }
            set { msgID = value; }
        }

        public string MsgTime
        {
            get { return msgTime; }
            set { msgTime = value; }
        }

        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        public string From
        {
            get { return from; }
            set { from = value; }
        }

        public string To
        {
            get { return to; }
            set { to = value; }
        }

        public string Content
        {
            get { return content; }
            set { content = value; }
        }
    }
}
