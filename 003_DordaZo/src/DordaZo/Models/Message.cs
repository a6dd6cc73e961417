/*
 * A message whose id, time, type, sender, recipient and content are all strings. Both constructors
 * stamp MsgTime with the local current time as "yyyyMMddHHmmss", set MsgID to "0" and leave the
 * other text fields empty; the one-argument form also sets Type. FormatedMsgDateTime turns the
 * stamp back into day/month/year 12-hour text.
 */
using System.Globalization;

namespace DordaZo.Models
{
    public class Message
    {
        private string? msgID;
        private string? msgTime;
        private string? type;
        private string? from;
        private string? to;
        private string? content;

        public Message()
        {
            DateTime currentDateTime = DateTime.Now;
            this.MsgTime = currentDateTime.ToString("yyyyMMddHHmmss");
            this.MsgID = "0";
            this.Type = "";
            this.From = "";
            this.To = "";
            this.Content = "";
        }

        public Message(string type)
        {
            DateTime currentDateTime = DateTime.Now;
            this.MsgTime = currentDateTime.ToString("yyyyMMddHHmmss");
            this.MsgID = "0";
            this.Type = type;
            this.From = "";
            this.To = "";
            this.Content = "";
        }

        public string? MsgID
        {
            get { return msgID; }
            set { msgID = value; }   // set method
        }

        public string? MsgTime
        {
            get { return msgTime; }
            set { msgTime = value; }   
        }

        public string? Type
        {
            get { return type; }
            set { type = value; }   // set method
        }

        public string? From
        {
            get { return from; }
            set { from = value; }
        }

        public string? To
        {
            get { return to; }
            set { to = value; }
        }

        public string? Content
        {
            get { return content; }
            set { content = value; }
        }

        public string FormatedMsgDateTime
        {
            get
            {
                // Parses MsgTime strictly as 14 digits in the invariant culture; a null value
                // raises ArgumentNullException and any other layout raises FormatException, so a
                // time set by hand must keep this format.
                DateTime dateTime = DateTime.ParseExact(this.MsgTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                return dateTime.ToString("dd/MM/yyyy hh:mm tt");
            }
        }
    }
}
