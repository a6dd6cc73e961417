using Grpc.Core;

namespace InStockgRPCFileServiceCore.Helpers
{
    public static class Constants
    {
        /// <summary>
        /// Response header sent with each reply; the same version as the server service's SettingsResponse.FtApiVersion.
        /// </summary>
        public static readonly Metadata ApiVersion = new Metadata { { "api-version", "2" } };
    }
}
