using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace InStockgRPCServiceCore
{
    public class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddGrpc();
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseRouting();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapGrpcService<Services.WinStockServiceImp>();
                endpoints.MapGet("/health", context =>
                {
                    context.Response.ContentType = "application/json; charset=utf-8";
                    return context.Response.WriteAsync("{\"appname\":\"InStock\",\"servicename\":\"VELVATIXInStockSrvrService\"," +
                        "\"version\":\"" + Helpers.Utility.AppVersion() + "\",\"status\":\"Healthy\",\"uptime\":\"" + Helpers.Utility.GetServiceTimeSpan() + "\"}");
                });
            });
        }
    }
}
