namespace InStockgRPCServiceCore.Models
{
    /// <summary>
    /// The server's time zone as Ping sends it: stored zone id, local zone name, date, time and daylight saving flag.
    /// </summary>
    public class TimeZoneModel
    {
        public string TZID { get; set; }
        public string TZ { get; set; }
        public string Dt { get; set; }
        public string TM { get; set; }
        public int DLS { get; set; }
    }
}
