using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace InStockgRPCFileServiceCore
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
                endpoints.MapGrpcService<WinfileServiceImpl>();
                // Answered on every port; Program opens the health port for HTTP/1 probes.
                endpoints.MapGet("/health", context =>
                {
                    context.Response.ContentType = "application/json; charset=utf-8";
                    return context.Response.WriteAsync("{\"appname\":\"InStock\",\"servicename\":\"VELVATIXInStockFTService\"," +
                        "\"version\":\"" + InStockgRPCServiceCore.Helpers.Utility.AppVersion() + "\",\"status\":\"Healthy\",\"uptime\":\"" +
                        Program.UpTime?.ToString("yyyy-MM-dd HH:mm:ss") + "\"}");
                });
            });
        }
    }
}
