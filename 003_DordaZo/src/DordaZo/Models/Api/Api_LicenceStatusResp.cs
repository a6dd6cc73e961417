/*
 * Plain data holder pairing a licence type with a status string.
 */
namespace DordaZo.Models.Api
{
    public class Api_LicenceStatusResp
    {
        public string? LicenceType { get; set; }
        public string? Status { get; set; }

    }
}
