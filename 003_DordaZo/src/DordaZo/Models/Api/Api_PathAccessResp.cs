/*
 * Holds a success flag, false by default, and optional remarks text.
 */
namespace DordaZo.Models.Api
{
    public class Api_PathAccessResp
    {
        public bool Success { get; set; }
        public string? Remarks { get; set; }
    }
}
