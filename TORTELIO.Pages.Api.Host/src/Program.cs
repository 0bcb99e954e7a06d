/*
 * Starts the pages API. It builds a generic host that uses Autofac as the container, adds an
 * optional server settings file and prefixed environment variables to configuration, sends logging
 * to NLog and hands web setup to Startup.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using NLog.Extensions.Logging;

namespace TORTELIO.Pages.Api.Host;

/// <summary>
/// Entry point of the pages API host.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        CreateHostBuilder(args).Build().Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args)
    {
        return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args)
            .UseServiceProviderFactory(new AutofacServiceProviderFactory())
            .ConfigureAppConfiguration((context, config) =>
            {
                config.AddJsonFile(Path.Combine(context.HostingEnvironment.ContentRootPath, "appsettings.server.json"), optional: true, reloadOnChange: false);
                // Added after the JSON file, so these variables override it. The prefix is
                // stripped and "__" becomes ":", so R7PAGES_Pages__MaxRequestBodySize sets
                // Pages:MaxRequestBodySize.
                config.AddEnvironmentVariables("R7PAGES_");
            })
            .ConfigureLogging(logging =>
            {
                // Drops the default providers so that NLog alone receives log events. Trace as the
                // minimum level leaves all level filtering to the NLog configuration.
                logging.ClearProviders();
                logging.SetMinimumLevel(LogLevel.Trace);
                logging.AddNLog();
            })
            .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>());
    }
}
