/*
 * Wraps a remote licensing and app-store REST service behind one shared instance that owns a
 * single HttpClient. Each call sets Basic authentication and its parameters, then sends to a path
 * under Constants.RestUrl or Constants.RestStoreUrl. The GET and PUT methods pass parameters as
 * request headers, while the Post methods send a JSON body. Successful JSON replies are mapped
 * with Json.NET onto a response model, and the last item parsed wins. Most methods clear the
 * client's default headers first, because those headers persist on the shared client between
 * calls.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DordaZo.Models.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DordaZo.Helpers;


namespace DordaZo.Services.Api
{
    public class RestService: IRestService
    {
        /// <summary>
        /// The one client used by every method; its DefaultRequestHeaders carry each call's
        /// parameters, so they are state shared across all calls on this instance.
        /// </summary>
        private HttpClient httpClient;
        /// <summary>
        /// Created lazily on the first read of Instance; every later read returns this same object.
        /// </summary>
        private static RestService instance;
        public static RestService Instance
        {
            get
            {
                if(instance == null)
                    instance = new RestService();
                return instance;
            }
        }

        private string BaseUrl;

        /// <summary>
        /// Private, so the only way to get an instance is through Instance; the guard builds the
        /// client and base address only while no instance has been stored yet.
        /// </summary>
        private RestService()
        {
            if (instance == null)
            {
                httpClient = new HttpClient();
                var baseAddress = new Uri(Constants.RestUrl);

                httpClient.BaseAddress = baseAddress;
                instance = this;
            }
        }

        //Check the status of the application
        public async Task<Api_LicenceStatusResp> LicenceQuery(string serverid, string registername, string appname = "VELVATIXInStock")
        {
            var APIResp = new Api_LicenceStatusResp();

            try
            {
                // Removes headers left by an earlier call, since every method adds its own headers
                // to the same shared client.
                httpClient.DefaultRequestHeaders.Clear();

                // string.Format with an empty argument only fills a {0} placeholder if RestUrl
                // contains one; otherwise the result is RestUrl followed by "/licenceqry".
                var uri = new Uri(string.Format(Constants.RestUrl + "/licenceqry", string.Empty));

                // Basic authentication: the literal "user:password" text is ASCII-encoded, then
                // Base64-encoded into the Authorization header value.
                var apibytes = Encoding.ASCII.GetBytes("API_USER:API_PASSWORD");
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                           "Basic", Convert.ToBase64String(apibytes));

                httpClient.DefaultRequestHeaders.Add("serverid", serverid);
                httpClient.DefaultRequestHeaders.Add("registeredname", registername);
                httpClient.DefaultRequestHeaders.Add("appname", appname);

                var response = await httpClient.GetAsync(uri);
                // Set after the send so that a non-success status, or an empty "items" array,
                // still returns a model whose Status is "Invalid".
                APIResp.Status = "Invalid";
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // The reply is expected to be an object with an "items" array. Each element is
                    // mapped onto the model and overwrites the previous one, so items [A, B]
                    // returns B.
                    var dbitems = JObject.Parse(content)["items"].Children();

                    int index = 0;
                    foreach (JToken dbitem in dbitems)
                    {
                        APIResp = dbitem.ToObject<Api_LicenceStatusResp>();

                        index++;
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                await Utility.LogError(ex);
                // The original exception is logged, then replaced by a new HttpRequestException
                // with a fixed message, so callers do not receive the inner details.
                throw new HttpRequestException("Could not reached the Server!");
            }

            return APIResp;
        }

        public async Task<Api_LicenceQryResp> LicenceActivate(string serverid, string servername, string registername, string regkey, string appname = "VELVATIXInStock")
        {
            // Unlike LicenceQuery, Status is never preset here, so a non-success reply returns a
            // freshly constructed model with default field values.
            var APIResp = new Api_LicenceQryResp();

            try
            {
                httpClient.DefaultRequestHeaders.Clear();

                var uri = new Uri(string.Format(Constants.RestUrl + "/licenceactivate", string.Empty));

                var apibytes = Encoding.ASCII.GetBytes("API_USER:API_PASSWORD");
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                           "Basic", Convert.ToBase64String(apibytes));

                httpClient.DefaultRequestHeaders.Add("serverid", serverid);
                httpClient.DefaultRequestHeaders.Add("servername", servername);
                httpClient.DefaultRequestHeaders.Add("registername", registername);
                // The registration key travels as the "authkey" header, not under its parameter
                // name.
                httpClient.DefaultRequestHeaders.Add("authkey", regkey);
                httpClient.DefaultRequestHeaders.Add("appname", appname);

                var response = await httpClient.GetAsync(uri);

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();

                    var dbitems = JObject.Parse(content)["items"].Children();

                    int index = 0;
                    foreach (JToken dbitem in dbitems)
                    {
                        APIResp = dbitem.ToObject<Api_LicenceQryResp>();

                        index++;
                    }
                }
            }
            catch(HttpRequestException ex)
            {
                await Utility.LogError(ex);
                throw new HttpRequestException("Could not reached the Server!");
            }

            return APIResp;
        }

        public async Task<Api_DeviceQryResp> DeviceActivate(string deviceid, string devicename, string serverid, string registername, string regkey, string appname = "VELVATIXInStock")
        {
            var APIResp = new Api_DeviceQryResp();

            try
            {
                // Preset before any request is made, so it remains whenever the reply is not a
                // success or contains no items.
                APIResp.Status = "Invalid";

                httpClient.DefaultRequestHeaders.Clear();

                var apibytes = Encoding.ASCII.GetBytes("API_USER:API_PASSWORD");
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                           "Basic", Convert.ToBase64String(apibytes));

                httpClient.DefaultRequestHeaders.Add("deviceid", deviceid);
                httpClient.DefaultRequestHeaders.Add("devicename", devicename);
                httpClient.DefaultRequestHeaders.Add("serverid", serverid);
                httpClient.DefaultRequestHeaders.Add("registername", registername);
                httpClient.DefaultRequestHeaders.Add("authkey", regkey);
                httpClient.DefaultRequestHeaders.Add("appname", appname);

                var uri = new Uri(string.Format(Constants.RestUrl + "/deviceactivate", string.Empty));

                var response = await httpClient.GetAsync(uri);

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync(); ;

                    var dbitems = JObject.Parse(content)["items"].Children();

                    int index = 0;
                    foreach (JToken dbitem in dbitems)
                    {
                        APIResp = dbitem.ToObject<Api_DeviceQryResp>();

                        index++;
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                await Utility.LogError(ex);
                throw new HttpRequestException("Could not reached the Server!");
            }

            return APIResp;
        }


        /// <summary>
        /// The POST form of LicenceActivate; the parameters go in a JSON body and the headers carry
        /// only authentication.
        /// </summary>
        public async Task<Api_LicenceQryResp> LicenceActivatePost(string serverid, string servername, string registername, string regkey, string consolever, string servicever, string appname = "VELVATIXInStock")
        {
            var APIResp = new Api_LicenceQryResp();

            try
            {
                httpClient.DefaultRequestHeaders.Clear();

                var apibytes = Encoding.ASCII.GetBytes("API_USER:API_PASSWORD");
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                           "Basic", Convert.ToBase64String(apibytes));

                APIResp.Status = "Invalid";

                var data = new
                {
                    serverid = serverid,
                    servername = servername,
                    registername = registername,
                    authkey = regkey,
                    appname = appname,
                    consolever = consolever,
                    servicever = servicever
                };

                // The registration key is written as *** so that it never reaches the log, while
                // the other values are logged as given.
                Utility.Log(
                    $"Sending Licence Activation request: " +
                    $"PID:{serverid}, " +
                    $"ServerId:{servername}, " +
                    $"RegisteredName:{registername}, " +
                    $"RegKey:***, " +
                    $"ConsoleVer:{consolever}, " +
                    $"ServiceVer:{servicever}, " +
                    $"AppName {appname}");

                var jsonData = JsonConvert.SerializeObject(data);

                var uri = new Uri(string.Format(Constants.RestUrl + "/licenceactivate", string.Empty));
                var content = new StringContent(jsonData, Encoding.UTF8, "application/json");
                var response = await httpClient.PostAsync(uri, content);

                // HttpClient buffers response content by default, so the second ReadAsStringAsync
                // below returns the same text that is logged here.
                Utility.Log($"Got Response: {await response.Content.ReadAsStringAsync()}");

                if (response.IsSuccessStatusCode)
                {
                    var responseData = await response.Content.ReadAsStringAsync();

                    // Each value yielded by GetAllFields is turned back into JSON text and
                    // deserialized into the model; only the result of the last one is kept.
                    var fieldCollector = new JsonFieldsCollector(JObject.Parse(responseData));

                    foreach (var keyValue in fieldCollector.GetAllFields())
                    {
                        var jsonValue = keyValue.Value.ToString();

                        APIResp = JsonConvert.DeserializeObject<Api_LicenceQryResp>(jsonValue);
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                await Utility.LogError(ex);
                throw new HttpRequestException("Could not reached the Server!");
            }

            return APIResp;
        }

        public async Task<Api_DeviceQryResp> DeviceActivatePost(string deviceid, string devicename, string appversion, string serverid, string registername, string regkey, string appname = "VELVATIXInStock")
        {
            var APIResp = new Api_DeviceQryResp();

            try
            {
                // No Clear() is done here, so only Authorization is replaced, and any custom
                // headers left on the shared client by an earlier call are sent with this POST
                // too.
                var apibytes = Encoding.ASCII.GetBytes("API_USER:API_PASSWORD");
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                           "Basic", Convert.ToBase64String(apibytes));

                APIResp.Status = "Invalid";

                var data = new
                {
                    deviceid = deviceid,
                    devicename = devicename,
                    serverid = serverid,
                    registername = registername,
                    authkey = regkey,
                    appversion = appversion,
                    appname = appname
                };
                var jsonData = JsonConvert.SerializeObject(data);

                var uri = new Uri(string.Format(Constants.RestUrl + "/deviceactivate", string.Empty));
                var content = new StringContent(jsonData, Encoding.UTF8, "application/json"); 
                var response = await httpClient.PostAsync(uri, content);


                // The raw reply goes to the console rather than through Utility.Log.
                Console.WriteLine(await response.Content.ReadAsStringAsync());

                if (response.IsSuccessStatusCode)
                {
                    var responseData = await response.Content.ReadAsStringAsync();

                    var fieldCollector = new JsonFieldsCollector(JObject.Parse(responseData));

                    foreach (var keyValue in fieldCollector.GetAllFields())
                    {
                        var jsonValue = keyValue.Value.ToString();

                        APIResp = JsonConvert.DeserializeObject<Api_DeviceQryResp>(jsonValue);
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                await Utility.LogError(ex);
                throw new HttpRequestException("Could not reached the Server!");
            }
            return APIResp;
        }

        //Send the Store License Request Information
        public async Task LicenceReq(string serverid, string registername, string compname, string licencetype = "Standard", string appname = "VELVATIXInStock")
        {
            httpClient.DefaultRequestHeaders.Clear();

            var uri = new Uri(string.Format(Constants.RestUrl + "/licencereq", string.Empty));

            var apibytes = Encoding.ASCII.GetBytes("API_USER:API_PASSWORD");
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Basic", Convert.ToBase64String(apibytes));

            httpClient.DefaultRequestHeaders.Add("serverId", serverid);
            httpClient.DefaultRequestHeaders.Add("custName", compname);
            httpClient.DefaultRequestHeaders.Add("registerName", registername);
            httpClient.DefaultRequestHeaders.Add("licenceType", licencetype);
            httpClient.DefaultRequestHeaders.Add("appName", appname);

            var request = new HttpRequestMessage(HttpMethod.Put, uri);

            // ResponseHeadersRead lets the call complete once the headers arrive, without waiting
            // for the body. ConfigureAwait(false) means the continuation may run off the caller's
            // context.
            await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        }

        //Get the Latest Software version from store
        public async Task<Api_AppStoreInfoResp> GetAppInfo(string appName)
        {
            try
            {
                // The stored key comes from Program.ApplicationControl rather than from a
                // parameter, unlike the other methods.
                var authKey = Program.ApplicationControl.AuthKey;
                var APIResp = new Api_AppStoreInfoResp();

                httpClient.DefaultRequestHeaders.Clear();

                var apibytes = Encoding.ASCII.GetBytes("API_USER:API_PASSWORD");
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                           "Basic", Convert.ToBase64String(apibytes));

                httpClient.DefaultRequestHeaders.Add("authkey", authKey);
                httpClient.DefaultRequestHeaders.Add("appname", appName);

                //Get the Device ID which is the PID:
                httpClient.DefaultRequestHeaders.Add("deviceid", DordaZo.Helpers.Utility.GetProcessorID());

                // Uses the store base URL instead of RestUrl, which the other methods use.
                var uri = new Uri(string.Format(Constants.RestStoreUrl + "/appinfo", string.Empty));

                // The Task is not awaited here; reading Result below waits synchronously for the
                // response. A send failure then arrives wrapped in an AggregateException, so it is
                // handled by the general catch and not by the HttpRequestException one.
                var response = httpClient.GetAsync(uri);

                if (response.Result.IsSuccessStatusCode)
                {
                    var content = await response.Result.Content.ReadAsStringAsync();
                    var dbitems = JObject.Parse(content)["items"].Children();

                    // Should the array hold several records, only the last is returned.
                    foreach (JToken dbitem in dbitems) //only Single record output
                    {
                        APIResp = dbitem.ToObject<Api_AppStoreInfoResp>();
                    }
                }
                else
                {
                    Utility.Log("GetAppInfo:Unable to connect to the service [" + Constants.RestStoreUrl + "/appinfo]!");
                    // This InvalidOperationException is itself caught by the general catch below,
                    // which logs the same message a second time and throws a new
                    // InvalidOperationException.
                    throw new InvalidOperationException("Unable to connect to the server!");

                }

                return APIResp;
            }
            catch (HttpRequestException ex)
            {
                Utility.Log("GetAppInfo:Unable to connect to the service [" + Constants.RestStoreUrl + "/appinfo]!");
                await Utility.LogError(ex);
                throw new HttpRequestException("Could not reached the Server!");
            }
            catch (Exception ex)
            {
                Utility.Log("GetAppInfo:Unable to connect to the service [" + Constants.RestStoreUrl + "/appinfo]!");
                // Unlike the other handlers, LogError is not awaited here, so the exception below
                // is thrown without waiting for logging to complete.
                Utility.LogError(ex);
                throw new InvalidOperationException("Unable to connect to the server!");
            }
        }

    }

}
