/*
 * Starts the API host: raises thread-pool limits, reads configuration early to set process-wide
 * static flags, then builds a generic host with Autofac, NLog and Kestrel. CreateHostBuilder fills
 * HostBaseConstants, CommonStringExtensions and RepositoryLoad before returning, so those values
 * are in place by the time Main calls Build and registration code reads them. After Build, the
 * service provider is published through Startup.Factory, and Run blocks until shutdown.
 */
using System;
using System.Net;
using System.Threading;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using TORTELIO.Storage.HostBase;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Api.Host;

namespace TORTELIO.Storage.Server.Api.Host
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Sets which TLS versions ServicePointManager-based outgoing connections may
            // negotiate.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            ChangeMaxTreads();

            var host = CreateHostBuilder(args).Build();

            // Assigned between Build and Run, so the built provider is reachable through
            // Startup.Factory before the host begins serving.
            Startup.Factory = host.Services;

            host.Run();
        }

        /// <summary>
        /// Doubles both the minimum and maximum worker and I/O completion thread counts, e.g. a
        /// minimum of 8 workers becomes 16.
        /// </summary>
        private static void ChangeMaxTreads()
        {
            int threads, ports;
            ThreadPool.GetMinThreads(out threads, out ports);
            ThreadPool.SetMinThreads(threads * 2, ports * 2);

            ThreadPool.GetMaxThreads(out threads, out ports);
            ThreadPool.SetMaxThreads(threads * 2, ports * 2);
        }

        internal static IHostBuilder CreateHostBuilder(string[] args)
        {
            // Only DOTNET_ENVIRONMENT is read here; when unset, "appsettings.Production.json" is
            // the environment file tried.
            var envName = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production";
            // Both JSON files are optional, and environment variables are added last, so they
            // override the same keys from either file.
            var builder = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory ?? System.IO.Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
                .AddJsonFile($"appsettings.{envName}.json", optional: true, reloadOnChange: false)
                .AddEnvironmentVariables();

            var config = builder.Build();
            // A missing setting becomes an empty string, which fails to parse and leaves Unknown.
            var esiaType = (config.GetSection("esiaType")?.Value ?? string.Empty).ToLowerInvariantLocal();
            HostBaseConstants.EsiaType = EsiaType.Unknown;
            // Enum.TryParse also accepts numeric strings, so a number parses even when no member
            // defines it.
            if (Enum.TryParse<EsiaType>(esiaType, out var type))
            {
                HostBaseConstants.EsiaType = type;
            }

            // Replaces the default phrase only when "keyPhraze" is present; otherwise the existing
            // value stays.
            CommonStringExtensions.Phraze = config.GetSection("keyPhraze")?.Value ?? CommonStringExtensions.Phraze;
            HostBaseConstants.DownloadCount = 100;
            var downloadCountString = config.GetSection("Campus:DownloadCount")?.Value ?? "100";
            // A value that is not an integer, e.g. "abc", fails TryParse and leaves the 100 set
            // just above.
            if (int.TryParse(downloadCountString, out var downloadCount))
            {
                HostBaseConstants.DownloadCount = downloadCount;
            }

            // Values other than "mssql" or "postgre" match no case and leave RepositoryLoad.IsMs
            // unchanged.
            var dbType = (config.GetSection("DbType")?.Value ?? "postgre").ToLowerInvariantLocal();
            switch (dbType)
            {
                case "mssql":
                    RepositoryLoad.IsMs = true;
                    break;
                
                case "postgre":
                    RepositoryLoad.IsMs = false;
                    break;
            }

            var storageType = config.GetSection("storageType")?.Value?.ToLowerInvariantLocal();
            var s3Bucket = config.GetSection("s3")?.GetSection("bucket")?.Value;
            // A configured S3 bucket wins over storageType: with both a bucket and storageType
            // "local", only IsS3 is set.
            if (s3Bucket != null)
            {
                RepositoryLoad.IsS3 = true;
            }
            else if (storageType == "local")
            {
                RepositoryLoad.IsLocalFs = true;
            }

            // Makes the host build its container with Autofac, whose ContainerBuilder the
            // ContainerExtensions methods target.
            var serviceProviderFactory = new AutofacServiceProviderFactory();
            return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args)
                    .UseServiceProviderFactory(serviceProviderFactory)
                .ConfigureLogging((logging) =>
                {
                    // Removes the default providers so NLog is the only sink, and Trace as the
                    // minimum leaves level filtering to NLog's own rules.
                    logging.ClearProviders();
                    logging.SetMinimumLevel(LogLevel.Trace);
                    logging.AddNLog();
                })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // "Campus:Host" is passed straight to UseUrls; when absent its Value is null.
                    var hostBinding = config.GetSection("Campus:Host");
                    var limitsKeepAliveTimeout = TimeSpan.FromMinutes(10);
                    var limitsKeepAliveTimeoutConfig = config.GetSection("Campus:Timeout");
                    if (!string.IsNullOrWhiteSpace(limitsKeepAliveTimeoutConfig?.Value)
                        && !TimeSpan.TryParse(limitsKeepAliveTimeoutConfig.Value, out limitsKeepAliveTimeout))
                    {
                        // A failed TryParse sets the out value to zero, so the 10-minute default
                        // must be restored; e.g. "00:05:00" gives 5 minutes, "abc" gives 10.
                        limitsKeepAliveTimeout = TimeSpan.FromMinutes(10);
                    }

                    webBuilder.UseUrls(hostBinding.Value).UseStartup<Startup>()
                        .UseKestrel(o => { o.Limits.KeepAliveTimeout = limitsKeepAliveTimeout; });
                });
        }
    }
}
