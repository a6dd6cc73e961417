using System.Threading.Tasks;
using DordaZo.Models.Api;

namespace DordaZo.Services.Api
{
    /// <summary>
    /// The licensing and app-store calls that RestService makes.
    /// </summary>
    public interface IRestService
    {
        Task<Api_LicenceStatusResp> LicenceQuery(string serverid, string registername, string appname = "VELVATIXInStock");
        Task<Api_LicenceQryResp> LicenceActivate(string serverid, string servername, string registername, string regkey, string appname = "VELVATIXInStock");
        Task<Api_DeviceQryResp> DeviceActivate(string deviceid, string devicename, string serverid, string registername, string regkey, string appname = "VELVATIXInStock");
        Task<Api_LicenceQryResp> LicenceActivatePost(string serverid, string servername, string registername, string regkey, string consolever, string servicever, string appname = "VELVATIXInStock");
        Task<Api_DeviceQryResp> DeviceActivatePost(string deviceid, string devicename, string appversion, string serverid, string registername, string regkey, string appname = "VELVATIXInStock");
        Task LicenceReq(string serverid, string registername, string compname, string licencetype = "Standard", string appname = "VELVATIXInStock");
        Task<Api_AppStoreInfoResp> GetAppInfo(string appName);
    }
}
