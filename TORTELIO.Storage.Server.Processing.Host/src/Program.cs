/*
 * Builds and runs a generic host that uses Autofac as its container and NLog as its only logging
 * provider, with the publish-queue worker and the processing service as hosted services. The
 * container step reads the app configuration, sets the static storage flags on RepositoryLoad,
 * installs the common services, adds the Postgre repositories when the database is not SQL Server,
 * and then registers handlers and commands by scanning the handlers' assembly.
 */
using System;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.RabbitMq.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using TORTELIO.Storage.HostBase;
using TORTELIO.Storage.Server.Processing.Handlers;

namespace TORTELIO.Storage.Server.Processing.Host
{
    /// <summary>
    /// The processing host: the storage services as the host base registers them, and every bus
    /// handler and command of the processing part, subscribed and scheduled while the host runs.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Run blocks until the host shuts down.
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .UseServiceProviderFactory(new AutofacServiceProviderFactory())
                .ConfigureLogging(logging => logging.ClearProviders().AddNLog())
                .ConfigureServices(services =>
                {
                    // The generic host starts hosted services in the order they are registered, so
                    // the publish-queue worker starts before the processing service.
                    services.AddHostedService<RabbitMqPublishQueueWorker>();
                    services.AddHostedService<ServiceHostProcessing>();
                })
                .ConfigureContainer<ContainerBuilder>((context, builder) =>
                {
                    // If binding yields null, a default AppConfig is used instead.
                    var config = context.Configuration.Get<AppConfig>() ?? new AppConfig();
                    RepositoryLoad.IsMs = config.DbType == DbType.mssql;
                    RepositoryLoad.IsS3 = context.Configuration["s3:bucket"] != null;
                    // True only when no S3 bucket is configured and storageType equals "local"
                    // exactly; with a bucket set, S3 wins.
                    RepositoryLoad.IsLocalFs = !RepositoryLoad.IsS3 && context.Configuration["storageType"] == "local";
                    CommonContainerInstaller.InstallServicesCommon(builder, (HostBase.EsiaType)config.EsiaType);
                    // Postgre chat and main repositories are added for any database type other
                    // than mssql.
                    if (!RepositoryLoad.IsMs)
                    {
                        RepositoryLoadPostgre.ChatServiceRepositoryPs(builder);
                        RepositoryLoadPostgre.RegisterRepositoryPs(builder);
                    }

                    // The assembly that holds SendEmailMessageHandler is scanned: every class
                    // closing IMessageHandler<> and every ICommand implementation is registered.
                    var processing = typeof(SendEmailMessageHandler).Assembly;
                    builder.RegisterAssemblyTypes(processing).AsClosedTypesOf(typeof(IMessageHandler<>));
                    builder.RegisterAssemblyTypes(processing).AssignableTo<ICommand>().As<ICommand>();
                });
        }
    }
}
