/*
 * Starts the web host: Main enlarges the thread pool, builds the host, hands its service provider
 * to Startup and runs it. CreateHostBuilder first reads appsettings.json and environment variables
 * into a standalone configuration. It copies settings into static fields, such as
 * ContainerExtensions.EsiaType and the RepositoryLoad flags, before any host exists. It then
 * builds the generic host with Autofac as the container and NLog as the only log provider.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using TORTELIO.Storage.HostBase;
using TORTELIO.Storage.Server.Common.Extensions;
using static TORTELIO.Sso.Api.Host.ContainerExtensions;
using JsonConfigurationExtensions = Microsoft.Extensions.Configuration.JsonConfigurationExtensions;

namespace TORTELIO.Sso.Api.Host;

public class Program
{
    public static void Main(string[] args)
    {
        // Lets the operating system choose the TLS versions for outgoing connections made through
        // ServicePointManager.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
        // Doubles the worker and I/O completion thread minimums and maximums, e.g. a minimum of 8
        // worker threads becomes 16.
        ThreadPool.GetMinThreads(out var i, out var j);
        ThreadPool.SetMinThreads(i * 2, j * 2);
        ThreadPool.GetMaxThreads(out i, out j);
        ThreadPool.SetMaxThreads(i * 2, j * 2);
        var host= CreateHostBuilder(args).Build();
        // Assigned only after Build, because the root service provider exists only then.
        Startup.Factory = host.Services;
        host.Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args)
    {
        // Built before the host; appsettings.json is optional and not reloaded on change, and
        // environment variables override it.
        var jsonConfiguration = 
            new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", true, false)
                .AddEnvironmentVariables()
                .Build();
        if (jsonConfiguration.GetSection("esiaType").Value != null)
        {
            var value = jsonConfiguration.GetSection("esiaType").Value.ToLowerInvariantLocal();
            // An unparsable value leaves EsiaType at its current value.
            if(Enum.TryParse<EsiaType>(value, out var item))
            {
                ContainerExtensions.EsiaType = item;
            }
        }
        
        if (jsonConfiguration.GetSection("keyPhraze").Value != null)
        {
            CommonStringExtensions.Phraze = jsonConfiguration.GetSection("keyPhraze").Value;
        }
        else
        {
            CommonStringExtensions.Phraze = CommonStringExtensions.Phraze;
        }
        
        // A missing DbType means postgre; an unknown value leaves RepositoryLoad.IsMs unchanged.
        var dbType = jsonConfiguration.GetSection("DbType").Value != null
            ? jsonConfiguration.GetSection("DbType").Value.ToLowerInvariantLocal()
            : "postgre";

        switch (dbType)
        {
            case "mssql":
                RepositoryLoad.IsMs = true;
                break;
            case "postgre":
                RepositoryLoad.IsMs = false;
                break;
        }
        
        var storageType = jsonConfiguration.GetSection("storageType").Value != null
            ? jsonConfiguration.GetSection("storageType").Value.ToLowerInvariantLocal()
            : null;
        var hasS3Bucket = jsonConfiguration.GetSection("s3").GetSection("bucket")?.Value != null;
        
        // An s3:bucket setting takes precedence; storageType "local" applies only without one, and
        // otherwise neither flag is set here.
        if (hasS3Bucket)
        {
            RepositoryLoad.IsS3 = true;
        }
        else if (storageType == "local")
        {
            RepositoryLoad.IsLocalFs = true;
        }
        
        var factory = new AutofacServiceProviderFactory();
        return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args)
            .UseServiceProviderFactory(factory)
            .ConfigureLogging(logging =>
            {
                // Replaces the default providers so that NLog receives everything from Trace up.
                logging.ClearProviders();
                logging.SetMinimumLevel(LogLevel.Trace);
                logging.AddNLog();
            })
            .ConfigureWebHostDefaults(webBuilder =>
            {
                var value = jsonConfiguration.GetSection("Sso:Host").Value;
                // Without Sso:Host, neither the URLs nor Startup are applied.
                if (value != null)
                {
                    webBuilder
                        .UseUrls(value)
                        .UseStartup<Startup>();
                }
                
            });
    }
}
