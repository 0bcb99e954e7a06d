/*
 * Entry point that starts the web host only when Services.RsaHelper.Verify() returns true;
 * otherwise it waits for a console line and exits. CreateHostBuilder reads appsettings.json from
 * the executable's folder together with environment variables and takes the "Bralanor.Search.Api"
 * section. It then builds a generic host that uses Autofac for dependency injection, NLog as its
 * logging provider at Trace level, and Startup for the web pipeline.
 */
using System;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Bralanor.Search.Core.Interfaces;
using Bralanor.Search.Core.Log;
using Bralanor.Search.Core.Managers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;

namespace Bralanor.Search.Api.Host
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (Services.RsaHelper.Verify() is true)
            {
                CreateHostBuilder(args).Build().Run();
            }
            else
            {
                System.Console.WriteLine("Press any key...");
                System.Console.ReadLine();
            }
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            // This configuration is built apart from the host's own so the listening URLs can be
            // read before the web host is set up. Its base path is the application folder, not the
            // working directory.
            IConfigurationRoot ConfigurationRoot = new ConfigurationBuilder()
               .SetBasePath(System.AppDomain.CurrentDomain.BaseDirectory)
               .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
               .AddEnvironmentVariables()
               .Build();
            var appSettings = ConfigurationRoot.GetSection("Bralanor.Search.Api");
            return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args)
                .UseServiceProviderFactory(new AutofacServiceProviderFactory())
                .ConfigureLogging(logging =>
                {
                    // Clearing the default providers first leaves NLog as the only log output.
                    logging.ClearProviders();
                    logging.SetMinimumLevel(LogLevel.Trace);
                    logging.AddNLog();
                })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // Listening URLs come from Bralanor.Search.Api:Host.
                    webBuilder.UseUrls(appSettings.GetSection("Host").Value);
                    webBuilder.UseStartup<Startup>();
                });
        }
    }
}
