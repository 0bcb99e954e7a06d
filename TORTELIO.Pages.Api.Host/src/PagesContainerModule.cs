/*
 * Registers the pages runtime's components in the Autofac container, and every registration here
 * is a single instance shared for the container's lifetime. Repositories and service-layer types
 * are found by scanning two assemblies for type-name suffixes. The connection factory, unit of
 * work, migration runner, HTTP executor, rate limiter, cookie and language helpers and the
 * dependency bundles are registered one by one. Because nothing is scoped per request, any state a
 * registered type keeps is shared by all concurrent requests. Bundles marked PropertiesAutowired
 * are filled through settable properties after construction rather than only through their
 * constructors.
 */
using Autofac;
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using TORTELIO.Pages.Dal.Impl.Migrations;
using TORTELIO.Pages.Service.Common;
using TORTELIO.Pages.Service.Impl.Common;
using TORTELIO.Pages.Service.Impl.Auth;
using TORTELIO.Pages.Service.Impl.Files;
using TORTELIO.Pages.Service.Impl.Forms;
using TORTELIO.Pages.Service.Impl.Http;
using TORTELIO.Pages.Service.Impl.Pages;
using TORTELIO.Pages.Service.Impl.Templates;
using TORTELIO.Pages.Service.Impl.Users;
using TORTELIO.Pages.Service.Impl.Conversion;
using TORTELIO.Pages.Service.Impl.Imports;
using TORTELIO.Pages.Service.Conversion;
using TORTELIO.Pages.Service.Imports;

namespace TORTELIO.Pages.Api.Host;

/// <summary>
/// Wires the pages runtime: repositories, services, migrations, HTTP executors and singleton caches.
/// </summary>
public sealed class PagesContainerModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<PagesConnectionFactory>()
            .AsSelf()
            .SingleInstance();

        builder.RegisterType<PagesUnitOfWork>()
            .As<IPagesUnitOfWork>()
            .SingleInstance();

        builder.RegisterType<FlywayMigrationRunner>()
            .AsSelf()
            .SingleInstance();

        // Scans the assembly holding PagesRepositoryBase and takes only types whose name ends in
        // "Repository", compared ordinally and so case-sensitively. They resolve only by the
        // interfaces they implement, so a repository class without an interface cannot be resolved
        // through this scan.
        builder.RegisterAssemblyTypes(typeof(PagesRepositoryBase).Assembly)
            .Where(t => t.Name.EndsWith("Repository", StringComparison.Ordinal))
            .AsImplementedInterfaces()
            .SingleInstance();

        // Matches by five ordinal name suffixes, so a class named for example "UserCache" is
        // skipped. Matching types resolve both by their concrete type and by every interface they
        // implement. If a type is matched here and also registered explicitly below, Autofac uses
        // the later registration as the default.
        builder.RegisterAssemblyTypes(typeof(RequestAuthenticator).Assembly)
            .Where(t => t.Name.EndsWith("Service", StringComparison.Ordinal)
                || t.Name.EndsWith("Resolver", StringComparison.Ordinal)
                || t.Name.EndsWith("Authenticator", StringComparison.Ordinal)
                || t.Name.EndsWith("Client", StringComparison.Ordinal)
                || t.Name.EndsWith("Hasher", StringComparison.Ordinal))
            .AsImplementedInterfaces()
            .AsSelf()
            .SingleInstance();

        builder.RegisterType<ExternalHttpExecutor>()
            .AsSelf()
            .SingleInstance();

        builder.RegisterType<RequestAuthenticatorDependencies>()
            .AsSelf()
            .SingleInstance();

        // PropertiesAutowired makes Autofac set public writable properties from the container
        // after construction. Properties whose type is not registered are left at their default
        // value rather than causing an error.
        builder.RegisterType<UserProvisioningDependencies>()
            .AsSelf()
            .PropertiesAutowired()
            .SingleInstance();

        builder.RegisterType<UserProfileDependencies>()
            .AsSelf()
            .PropertiesAutowired()
            .SingleInstance();

        builder.RegisterType<RateLimiter>()
            .As<IRateLimiter>()
            .SingleInstance();

        builder.RegisterType<Infrastructure.AuthCookies>()
            .AsSelf()
            .SingleInstance();

        builder.RegisterType<FormSharingDependencies>()
            .AsSelf()
            .PropertiesAutowired()
            .SingleInstance();

        builder.RegisterType<Infrastructure.SettingsLanguageResolver>()
            .AsSelf()
            .SingleInstance();

        builder.RegisterType<PageServiceDependencies>()
            .AsSelf()
            .PropertiesAutowired()
            .SingleInstance();

        builder.RegisterType<PageTemplateServiceDependencies>()
            .AsSelf()
            .PropertiesAutowired()
            .SingleInstance();

        builder.RegisterType<PageSharingDependencies>()
            .AsSelf()
            .PropertiesAutowired()
            .SingleInstance();

        builder.RegisterType<StoredFileDependencies>()
            .AsSelf()
            .PropertiesAutowired()
            .SingleInstance();

        builder.RegisterType<PageLifecycleDependencies>()
            .AsSelf()
            .PropertiesAutowired()
            .SingleInstance();

        // Registered only under its interface, so consumers must depend on IConversionSourceStore
        // rather than the concrete class. The same applies to the import job queue below.
        builder.RegisterType<ConversionSourceStore>()
            .As<IConversionSourceStore>()
            .SingleInstance();

        builder.RegisterType<ImportJobQueue>()
            .As<IImportJobQueue>()
            .SingleInstance();
    }
}
