using Grpc.Core;

namespace InStockgRPCServiceCore.Helpers
{
    public static class Constants
    {
        /// <summary>
        /// Response header sent with each reply; the same version as SettingsResponse.AuthApiVersion.
        /// </summary>
        public static readonly Metadata ApiVersion = new Metadata { { "api-version", "2" } };

        public static string[] RefFileList = { "cst_cntr.txt", "imp_id.txt", "imp_item.txt", "imp_loc.txt", "prod_uom.txt", "product.txt", "str_loc.txt" };
    }
}
