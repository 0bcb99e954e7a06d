/*
 * Starts the web host only after RsaHelper.Verify succeeds; on failure it prints a prompt, waits
 * for a line of input and exits. The host uses Autofac as its container, which is why
 * Startup.ConfigureContainer runs. It logs only through NLog at Trace level and up, and it listens
 * on URLs read from a separate configuration.
 */
using System;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;

namespace Bralanor.Search.Api.Host
{
    public class Program
    {
        #region Main

        public static void Main(string[] args)
        {
            if (!Bralanor.Search.Api.Host.Services.RsaHelper.Verify())
            {
                Console.WriteLine("Press any key...");
                Console.ReadLine();
                return;
            }

            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            var configurationBuilder = new ConfigurationBuilder();

            // This configuration is built apart from the host's own and only supplies the listen
            // URLs; environment variables are added after appsettings.json, so they override it.
            var configuration = configurationBuilder
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", true, false)
                .AddEnvironmentVariables()
                .Build();

            var builder = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args)
                .UseServiceProviderFactory(new AutofacServiceProviderFactory())

                .ConfigureLogging((logging) =>
                {
                    // Removing the default providers leaves NLog as the only log sink.
                    logging.ClearProviders();
                    logging.SetMinimumLevel(LogLevel.Trace);
                    logging.AddNLog();
                })

                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // If "Bralanor.Search.Api:Host" is absent, the value is null and the host
                    // keeps its default URLs.
                    webBuilder
                        .UseUrls(configuration.GetSection(
                            "Bralanor.Search.Api:Host").Value)
                        .UseStartup<Startup>();
                });

            return builder;
        }
        #endregion
    }
}
