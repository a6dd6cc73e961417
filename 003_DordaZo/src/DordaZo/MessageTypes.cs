namespace DordaZo
{
    /// <summary>
    /// Request types the console sends to a device over the message service; the value travels
    /// as its number written as a string (Message.Type). 21 and 24 are the numbers the other
    /// version of MainForm sends for the log and screen capture requests.
    /// </summary>
    public enum MessageTypes
    {
        GETLOGFILE = 21,
        GETDATABASE = 22,
        SENDSCREENCAPTURE = 24,
    }
}
