/*
 * Entry point of the process. It sets the allowed TLS versions and doubles the thread-pool limits,
 * then reads appsettings.json and environment variables once to set static switches: ESIA type,
 * key phrase, database kind and storage kind. Startup's container setup reads these switches
 * later. The host uses Autofac as its service provider and NLog as its only logging provider.
 * After Build, the root provider is stored in Startup.Factory, which the WebSocket handler
 * resolves services from, so it must be assigned before Run.
 */
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using TORTELIO.Storage.HostBase;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Sso.Api.Host;
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace TORTELIO.Sso.Api.Host;

public class Program
{
    public static void Main(string[] args)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        ThreadPool.GetMinThreads(out var x, out var y);
        // Doubles both the worker and the IO completion-port minimums (e.g. 8 and 8 become 16 and
        // 16), so the pool creates that many threads on demand before its slower growth rule
        // applies.
        ThreadPool.SetMinThreads(x * 2, y * 2);
        ThreadPool.GetMaxThreads(out var x2, out var y2);
        ThreadPool.SetMaxThreads(x2 * 2, y2 * 2);

        var host = CreateHostBuilder(args).Build();
        Startup.Factory = host.Services;
        host.Run();
    }
    public static IHostBuilder CreateHostBuilder(string[] args)
    {

        var config = new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory())
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .AddEnvironmentVariables()
            .Build();

        // The lower-cased text must match an EsiaType name exactly, because this TryParse overload
        // is case-sensitive; a value that does not match leaves ContainerExtensions.EsiaType as it
        // was.
        var esiaType = (config.GetSection("esiaType").Value ?? string.Empty).ToLowerInvariantLocal();
        if (Enum.TryParse<EsiaType>(esiaType, out var esiaTypeAsEnum))
        {
            ContainerExtensions.EsiaType = esiaTypeAsEnum;
        }
        // When keyPhraze is missing, the current value of Phraze is kept.
        CommonStringExtensions.Phraze = config.GetSection("keyPhraze").Value ?? CommonStringExtensions.Phraze;

        {
            // A missing DbType means postgre; any value other than mssql or postgre leaves
            // RepositoryLoad.IsMs unchanged.
            var dbType = (config.GetSection("DbType").Value ?? "postgre").ToLowerInvariantLocal();
            switch (dbType)
            {
                case "mssql":
                    RepositoryLoad.IsMs = true;
                    break;
                case "postgre":
                    RepositoryLoad.IsMs = false;
                    break;
            }

            var storageType = config.GetSection("storageType").Value?.ToLowerInvariantLocal();
            var s3Section = config.GetSection("s3").GetSection("bucket")?.Value;
            // A configured s3:bucket takes priority. storageType is checked only when no bucket is
            // set, and when neither matches, no storage flag is set here.
            if (s3Section != null)
            {
                RepositoryLoad.IsS3 = true;
            }
            else if (storageType == "local")
            {
                RepositoryLoad.IsLocalFs = true;
            }

        }

        var serviceProviderFactory = new AutofacServiceProviderFactory();

        return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args)
                .UseServiceProviderFactory(serviceProviderFactory)
                .ConfigureLogging(logging =>
                {
                    logging.ClearProviders();
                    // Trace as the minimum passes every level to NLog, so filtering is left to
                    // NLog's own rules.
                    logging.SetMinimumLevel(LogLevel.Trace);
                    logging.AddNLog();
                })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    var url = config.GetSection("Sso:Host").Value;
                    // Startup is attached only when Sso:Host is present, so that key is required
                    // for ConfigureServices, ConfigureContainer and Configure to run.
                    if (url != null)
                    {
                        webBuilder.UseUrls(url)
                            .UseStartup<Startup>();
                    }
                });
    }
}
