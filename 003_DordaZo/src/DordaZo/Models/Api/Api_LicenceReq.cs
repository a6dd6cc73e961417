/*
 * Plain data holder for a licence request: seven nullable string properties that stay null until
 * set, with no validation.
 */
namespace DordaZo.Models.Api
{
    public class Api_LicenceReq
    {
        public string? serverId { get; set; }
        public string? compName { get; set; }
        public string? registerName { get; set; }
        public string? appName { get; set; }
        public string? licenceType { get; set; }
        public string? consoleVersion { get; set; }
        public string? serviceVersion { get; set; }
    }
}
