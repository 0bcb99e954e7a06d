/*
 * Wires up the web application. ConfigureServices adds MVC controllers, two hosted services and a
 * Swagger document; ConfigureContainer then registers the core search and cluster types with
 * Autofac; Configure builds the request pipeline. Autofac calls ConfigureContainer because Program
 * installs its service provider factory. Every Autofac registration here is a single shared
 * instance, except ClusterInternalFilter, which is created anew on each resolution.
 */
using System.Collections.Concurrent;
using Autofac;
using Bralanor.Search.Api.Host.Services;
using Bralanor.Search.Api.Host.Cluster;
using Bralanor.Search.Api.Host.Cluster.Shards;
using Bralanor.Search.Core;
using Bralanor.Search.Core.Common.Dictionaries;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Impl;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Interfaces;
using Bralanor.Search.Core.Terms;
using Bralanor.Search.Core.Terms.Selectors;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;

namespace Bralanor.Search.Api.Host;

public class Startup
{
    public Startup(IConfiguration configuration)
    {
        this.Configuration = configuration;
    }

    public IConfiguration Configuration { get; }

    // This method gets called by the runtime. Use this method to add services to the container.
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers();
        // Hosted services start in registration order, so index warmup starts before the cluster
        // service.
        services.AddHostedService<Services.IndexWarmupHostedService>();
        services.AddHostedService<Cluster.ClusterHostedService>();
        services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new OpenApiInfo { Title = "bralanor_search_api", Version = "v1" });
        });
    }

    public void ConfigureContainer(ContainerBuilder builder)
    {
        // These registrations come after the framework's services, so this LoggerFactory is the
        // ILoggerFactory that consumers such as ErrorHandlingMiddleware receive.
        builder.RegisterType<LoggerFactory>()
            .As<ILoggerFactory>()
            .SingleInstance();
        
        builder.RegisterType<Services.LocalLogger>()
            .As<Core.Common.Interfaces.ILocalLogger>()
            .SingleInstance();

        builder.RegisterType<FileTermRepository>()
            .As<ITermRepository>()
            .SingleInstance();

        builder.RegisterType<Settings.SearchServiceManagerSettings>()
            .As<ISearchServiceManagerSettings>()
            .SingleInstance();
        builder.RegisterType<SearchServiceManager>()
            .As<ISearchServiceManager>()
            .SingleInstance();
        // Cache<string> keys and values are both strings; Autofac cannot supply the int
        // constructor argument, so it uses the parameterless constructor, and entries expire one
        // minute after each write.
        builder.RegisterType<Cache<string>>()
            .As<ICache<string>>()
            .SingleInstance();

        builder.RegisterType<DefaultSteamer>()
            .As<IStemming>()
            .SingleInstance();

        builder.RegisterType<WordInfonymsRepository>()
            .As<IWordInfonymsRepository>()
            .SingleInstance();

        builder.RegisterType<WordDictionary>()
            .As<IWordDictionary>()
            .SingleInstance();

        builder.RegisterType<IndexWordSelector>()
            .As<IWordSelector>()
            .SingleInstance();

        builder.RegisterType<DefaultMorphology>()
            .As<IMorphology>()
            .SingleInstance();

        RegisterCluster(builder);
    }

    private static void RegisterCluster(ContainerBuilder builder)
    {
        builder.RegisterType<ClusterSettings>()
            .AsSelf()
            .SingleInstance();
        builder.RegisterType<ClusterSecurity>()
            .AsSelf()
            .SingleInstance();
        builder.RegisterType<ClusterLocalDb>()
            .As<IClusterLocalDb>()
            .SingleInstance();
        builder.RegisterType<ClusterTransport>()
            .As<IClusterTransport>()
            .SingleInstance();
        builder.RegisterType<ClusterMembership>()
            .As<IClusterMembership>()
            .SingleInstance();
        builder.RegisterType<NodeMetricsCollector>()
            .AsSelf()
            .SingleInstance();
        builder.RegisterType<ClusterDiscovery>()
            .As<IClusterDiscovery>()
            .SingleInstance();
        builder.RegisterType<RaftLog>()
            .As<IRaftLog>()
            .SingleInstance();
        builder.RegisterType<ClusterStateMachine>()
            .As<IClusterStateMachine>()
            .SingleInstance();
        // PropertiesAutowired also fills this type's settable public properties from the
        // container, in addition to its constructor arguments.
        builder.RegisterType<ClusterDependencies>()
            .AsSelf()
            .PropertiesAutowired()
            .SingleInstance();
        builder.RegisterType<RaftNode>()
            .As<IRaftNode>()
            .SingleInstance();
        builder.RegisterType<ClusterStateService>()
            .As<IClusterStateService>()
            .SingleInstance();
        builder.RegisterType<ClusterShardManager>()
            .As<IClusterShardManager>()
            .SingleInstance();
        builder.RegisterType<ShardReplicationService>()
            .As<IShardReplicationService>()
            .SingleInstance();
        builder.RegisterType<ClusterWriteCoordinator>()
            .As<IClusterWriteCoordinator>()
            .SingleInstance();
        builder.RegisterType<ShardSearchService>()
            .As<IShardSearchService>()
            .SingleInstance();
        builder.RegisterType<ClusterSearchCoordinator>()
            .As<IClusterSearchCoordinator>()
            .SingleInstance();
        // InstancePerDependency gives each consumer its own filter instance.
        builder.RegisterType<ClusterInternalFilter>()
            .AsSelf()
            .InstancePerDependency();
    }

    // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        // The developer exception page is added first, so in Development it is outermost and shows
        // exceptions that escape the later middleware.
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }

        app.UseSwagger();
        app.UseSwaggerUI(c =>
        {
            c.SwaggerEndpoint("/swagger/v1/swagger.json", "bralanor_search_api v1");
        });

        // UseDefaultFiles only rewrites a folder request such as / to its default file, so it must
        // come before UseStaticFiles, which serves that file.
        app.UseDefaultFiles();
        app.UseStaticFiles();
        // Requests answered by Swagger or static files end before this point, so their errors
        // bypass ErrorHandlingMiddleware; placing it ahead of RequestLoggingMiddleware lets it
        // catch exceptions from logging, routing and controllers.
        app.UseMiddleware<ErrorHandlingMiddleware>();
        app.UseMiddleware<RequestLoggingMiddleware>();

        app.UseCors(x => x
            .AllowAnyOrigin()
            .AllowAnyMethod()
            .AllowAnyHeader());

        // UseRouting chooses the endpoint and UseEndpoints runs it, and no middleware sits between
        // the two here.
        app.UseRouting();

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
        });
    }
}
