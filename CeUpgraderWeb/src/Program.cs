/*
 * Starts the web host. Main builds and runs it, while CreateHostBuilder replaces the logging
 * providers with a timestamped console and the debug output, hands service and pipeline setup to
 * Startup, and registers UpdaterWorker as one shared singleton.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using CeUpgraderWeb.Workers;
using Microsoft.Extensions.DependencyInjection;

namespace CeUpgraderWeb
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureLogging(logging =>
                {
                    // Without this, the default providers would log alongside the two added below.
                    logging.ClearProviders();
                    //Console Output parameters
                    logging.AddConsole(x => x.TimestampFormat = "[dd/MM/yyyy HH:mm:ss] ");
                    logging.AddDebug();
                })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                })
                .ConfigureServices(services =>
                {
                    services.AddSingleton<UpdaterWorker>();
                });
    }
}
