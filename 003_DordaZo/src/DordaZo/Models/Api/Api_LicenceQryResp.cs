/*
 * Plain data holder for licence query fields. Every field is a nullable string except maxdevice,
 * an int that stays zero when it is never set. The lowercase names are kept exactly as written.
 */
namespace DordaZo.Models.Api
{
    public class Api_LicenceQryResp
    {
        public string? customerid { get; set; }
        public string? serverid { get; set; }
        public string? companyname { get; set; }
        public string? registeredname { get; set; }
        public string? authkey { get; set; }
        public string? licencetype { get; set; }
        public string? Status { get; set; }
        public string? validfrom { get; set; }
        public string? expirydate { get; set; }
        public int maxdevice { get; set; }
        public string? appname { get; set; }
    }
}
