/*
 * Sets up services and the HTTP pipeline: gzip compression, controllers with Newtonsoft JSON, SPA
 * files from wwwroot, JWT bearer auth, an open CORS policy, and gRPC for browsers through
 * gRPC-Web. At the end, Configure resolves the UpdaterWorker singleton, whose constructor
 * auto-starts stored sessions.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using CeUpgraderWeb.Workers;
using CeUpgraderWeb.Inerfaces;
using CeUpgraderWeb.Services;
using CeUpgraderWeb.Converters;
using Microsoft.AspNetCore.ResponseCompression;
using CeUpgraderCommon;
using System.Linq;
using System.IO.Compression;
using Microsoft.AspNetCore.Cors;

namespace CeUpgraderWeb
{
    public class Startup
    {
        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddResponseCompression(options =>
            {
                options.Providers.Add<GzipCompressionProvider>();
                // Concat keeps the default compressible types and adds SVG, so SVG files are
                // gzipped too.
                options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(new[] { "image/svg+xml" });
            });

            services.Configure<GzipCompressionProviderOptions>(options =>
            {
                options.Level = CompressionLevel.Optimal;
            });

            services.AddControllers()
                    .AddNewtonsoftJson(config =>
                    {
                        config.SerializerSettings.Converters.Add(new DeviceVersionConverter());
                    });

            services.AddSpaStaticFiles(config =>
            {
                config.RootPath = "wwwroot";
            });

            services.ConfigureAuthorize();

            services
                .AddCors(o => o.AddPolicy("AllowAll", builder =>
                {
                    // Browser gRPC-Web clients can read only the response headers that CORS
                    // exposes, so the gRPC status, message and encoding headers are listed.
                    builder.AllowAnyOrigin()
                           .AllowAnyMethod()
                           .AllowAnyHeader()
                           .WithExposedHeaders("Grpc-Status", "Grpc-Message", "Grpc-Encoding", "Grpc-Accept-Encoding", "X-Grpc-Web", "User-Agent");
                }));

            services.AddGrpc();
            // GettersService takes IUpdater: it resolves to the one UpdaterWorker singleton.
            services.AddSingleton<IUpdater>(sp => sp.GetRequiredService<UpdaterWorker>());
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            app.UseResponseCompression();


            app.UseStaticFiles();
            app.UseSpaStaticFiles();
            // Routing comes first so that CORS, gRPC-Web and authorization, which sit between it
            // and UseEndpoints, see the matched endpoint.
            app.UseRouting();
            app.UseCors("AllowAll");
            app.UseGrpcWeb();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllerRoute(
                    name: "default",
                    pattern: "{controller=Home}/{action=Index}/{id?}");
                // Together with UseGrpcWeb above, this lets browsers call the service over
                // gRPC-Web.
                endpoints.MapGrpcService<GettersService>().EnableGrpcWeb();
            });
            // Placed last, so it handles only requests that nothing earlier answered.
            app.UseSpa(config=>
            {
                config.Options.SourcePath= env.WebRootPath;
            });

            // Resolving the worker here constructs it if nothing has done so yet, which starts
            // loading sessions at startup.
            var updater = app.ApplicationServices.GetService<UpdaterWorker>();
            updater.Logger.Info("Программа запущена");
        }
    }
}
