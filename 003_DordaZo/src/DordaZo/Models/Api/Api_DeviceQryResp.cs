/*
 * Plain data holder with a single nullable Status string.
 */
namespace DordaZo.Models.Api
{
    public class Api_DeviceQryResp
    {
        public string? Status { get; set; }
    }
}
