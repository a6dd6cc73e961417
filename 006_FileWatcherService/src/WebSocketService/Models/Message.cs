/*
 * Holds one WebSocket message as six string properties. Both constructors stamp the current local
 * time and fill in defaults. The type-only constructor builds the bare status replies that
 * MessageHandler returns. The parameterless one is filled in field by field from parsed JSON.
 */
using System;

namespace WebSocketService.Models
{
    public class Message
    {
        private string _msgID;
        private string _msgTime;
        private string _type;
        private string _from;
        private string _to;
        private string _content;

        public Message()
        {
            // MsgTime is always the time this object was built, and MessageHandler never
            // overwrites it. A parsed message therefore carries the time it was received, not the
            // time it was sent.
            DateTime now = DateTime.Now;
            // "HH" is the 24-hour clock, so the result is always 14 digits, for example 3:07:05 PM
            // gives ...150705. Equal-width values like this sort in time order as plain strings.
            // No time zone offset is stored.
            this.MsgTime = now.ToString("yyyyMMddHHmmss");
            this.MsgID = "0";
            this.Type = "";
            this.From = "";
            this.To = "";
            this.Content = "";
        }

        /// <summary>
        /// Apart from Type, every field gets the same defaults as in the parameterless constructor.
        /// </summary>
        public Message(string type)
        {
            DateTime now = DateTime.Now;
            this.MsgTime = now.ToString("yyyyMMddHHmmss");
            this.MsgID = "0";
            this.Type = type;
            this.From = "";
            this.To = "";
            this.Content = "";
        }

        /// <summary>
        /// None of the setters check their value, so null is accepted; MessageHandler passes null
        /// when a JSON key is missing.
        /// </summary>
        public string MsgID
        {
            get
            {
                return _msgID;
            }
            set
            {
                _msgID = value;
            }
        }

        public string MsgTime
        {
            get
            {
                return _msgTime;
            }
            set
            {
                _msgTime = value;
            }
        }

        public string Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        public string From
        {
            get
            {
                return _from;
            }
            set
            {
                _from = value;
            }
        }

        public string To
        {
            get
            {
                return _to;
            }
            set
            {
                _to = value;
            }
        }

        public string Content
        {
            get
            {
                return _content;
            }
            set
            {
                _content = value;
            }
        }
    }
}
