/*
 * Builds the Autofac container the way the storage host base does for PostgreSQL, local file
 * storage and SAML2 sign-in. It then resolves every typed service registered outside Autofac's own
 * namespaces. Each failure message is collected rather than thrown, so one run reports every
 * broken registration at once.
 */
using Autofac;
using Autofac.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TORTELIO.Storage.HostBase;

namespace TORTELIO.Storage.Api.Tests;

public sealed class ContainerTests
{
    [Fact]
    public void Container_the_host_base_builds_resolves_every_registered_service()
    {
        // As Program and Startup build it: PostgreSQL, local file storage, the SAML2 sign-in.
        RepositoryLoad.IsMs = false;
        RepositoryLoad.IsLocalFs = true;
        var builder = new ContainerBuilder();
        // appsettings.json is read from the test output directory, the same file the host uses.
        builder.RegisterInstance(new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json").Build()).As<IConfiguration>();
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        CommonContainerInstaller.InstallServicesCommon(builder, EsiaType.saml2);
        builder.RegisterServiceApi(EsiaType.saml2);

        using var container = builder.Build();
        var failures = new List<string>();
        // Autofac registers its own internal services too; they are dropped here, and Distinct
        // resolves each service type once.
        var services = container.ComponentRegistry.Registrations.SelectMany(x => x.Services).OfType<TypedService>()
            .Select(x => x.ServiceType).Where(x => x.Namespace?.StartsWith("Autofac") != true).Distinct().ToList();
        foreach (var service in services)
        {
            try
            {
                container.Resolve(service);
            }
            catch (Exception e)
            {
                // Autofac wraps activation errors, so the inner exception's message usually names
                // the actual cause.
                failures.Add(service + ": " + (e.InnerException ?? e).Message);
            }
        }

        // The count floor keeps the test from passing trivially if the installers registered
        // nothing.
        Assert.True(services.Count > 150, services.Count.ToString());
        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
    }
}
