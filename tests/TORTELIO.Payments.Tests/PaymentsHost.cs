/*
 * Builds the payment services as single instances in an Autofac container. They run against the
 * database and RabbitMQ named in appsettings.json, which environment variables can override. The
 * licence server app starts first, on the URL the service reads as R7Common:ApiUrl. The container
 * is then built, and its service unit manager started so bus handlers such as
 * RefreshPaymentMessageHandler process messages on their own threads. The host also offers raw-SQL
 * helpers that create tenants and tariffs, a polling WaitFor for handler results, and a proxy role
 * service that returns no roles. Dispose stops these in reverse: units, container, then licence
 * server.
 */
using System.Reflection;
using Autofac;
using Bralanor.Msa.Autofac;
using Bralanor.Msa.Common;
using Bralanor.Msa.Common.Repeaters;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.Common.Services.Impl;
using Bralanor.Msa.Common.Services.Interfaces;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.Settings;
using Bralanor.Msa.RabbitMq.Core;
using Dapper;
using LicenseServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using TORTELIO.Payments.Contracts;
using TORTELIO.Payments.Contracts.Messages;
using TORTELIO.Payments.Contracts.Repositories;
using TORTELIO.Payments.Services;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Dal.Postgre.Impl.Auth;
using TORTELIO.Storage.Dal.Postgre.Impl.Messages;
using TORTELIO.Storage.Dal.Postgre.Impl.Payments;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Messages;

namespace TORTELIO.Payments.Tests;

/// <summary>
/// The payment services as the storage host registers them (017 RegisterPaymentsPs, InstallRabbit,
/// InstallHandlers) on the local `storage` database and RabbitMQ, with the bus handlers running,
/// and the licence-server stand-in on R7Common:ApiUrl.
/// </summary>
public sealed class PaymentsHost : IDisposable
{
    /// <summary>
    /// Started in the constructor and stopped in Dispose.
    /// </summary>
    readonly WebApplication _licenseServer;

    public PaymentsHost()
    {
        // Set before any Npgsql connection opens, since the switch must be in place when Npgsql
        // first reads it.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        Configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json").AddEnvironmentVariables().Build();
        // The licence server listens on the same URL the service is configured to call, with
        // logging limited to warnings.
        _licenseServer = LicenseServerApp.Create(new[] { "--urls", Configuration["R7Common:ApiUrl"], "--Logging:LogLevel:Default", "Warning" });
        // The constructor cannot await, so start is waited on synchronously.
        _licenseServer.StartAsync().GetAwaiter().GetResult();

        var builder = new ContainerBuilder();
        builder.RegisterInstance(Configuration).As<IConfiguration>();
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        builder.RegisterType<ConnectionProvider>().As<IConnectionProvider>().SingleInstance();
        builder.RegisterType<UserRepository>().As<IUserRepository>().SingleInstance();
        // DispatchProxy builds an IRoleService whose every call goes to NoRoles.Invoke.
        builder.RegisterInstance(DispatchProxy.Create<IRoleService, NoRoles>());
        builder.RegisterType<CustomerRepository>().As<ICustomerRepository>().SingleInstance();
        builder.RegisterType<MessageSettingsRepository>().As<IMessageSettingsRepository>().SingleInstance();
        builder.RegisterType<MessageSettingsService>().As<IMessageSettingsService>().SingleInstance();
        builder.RegisterType<UserAccessConfiguration>().As<IUserAccessConfiguration>().SingleInstance();
        builder.RegisterType<R7CommonServiceSettings>().As<IR7CommonServiceSettings>().SingleInstance();
        builder.RegisterType<R7CommonService>().As<IR7CommonService>().SingleInstance();
        builder.RegisterType<EmailSenderService>().As<IEmailSenderService>().SingleInstance();
        builder.RegisterType<YooKassaPaymentService>().As<IPaymentService>().SingleInstance();
        builder.RegisterType<RefreshPaymentMessageHandler>().As<IMessageHandler<RefreshPaymentMessage>>().SingleInstance();
        builder.RegisterType<TenantRepository>().As<ITenantRepository>().SingleInstance();
        builder.RegisterType<TenantQuotaRepository>().As<ITenantQuotaRepository>().SingleInstance();
        builder.RegisterType<PaymentTariffRepository>().As<TORTELIO.Storage.Server.Contracts.Payments.Repositories.IPaymentTariffRepository>().SingleInstance();
        builder.RegisterType<PaymentOrderRepository>().As<IPaymentOrderRepository>().SingleInstance();
        // The provider configuration class is resolved as its own type, not through an interface.
        builder.RegisterType<YooKassaConfiguration>().AsSelf().SingleInstance();

        AutofacContainerInstaller.InstallServices(builder);
        // These registrations make up the messaging runtime: handler and command registries,
        // subscriber and handler factories, and the unit manager that starts them.
        builder.RegisterType<HandlerRegistry>().As<IHandlerRegistry>().SingleInstance();
        builder.RegisterType<CommandRegistry>().As<ICommandRegistry>().SingleInstance();
        builder.RegisterType<ServicesSettings>().As<IServicesSettings>().SingleInstance();
        builder.RegisterType<SubscriberFactory>().As<ISubscriberFactory>().SingleInstance();
        builder.RegisterType<MessageHandlerFactory>().As<IMessageHandlerFactory>().SingleInstance();
        builder.RegisterType<RepeaterFactory>().As<IRepeaterFactory>().SingleInstance();
        builder.RegisterType<CommandFactory>().As<ICommandFactory>().SingleInstance();
        builder.RegisterType<ServiceUnitManager>().As<IServiceUnitManager>().SingleInstance();
        builder.RegisterType<ConsoleLogger>().As<ILocalLogger>().SingleInstance();
        // Build comes after every registration; the container cannot change afterwards.
        Container = builder.Build();
        // Starting the units subscribes the handlers to the bus. Without this, orders would never
        // move past their status as read in the tests.
        Container.Resolve<IServiceUnitManager>().Start();
    }

    public IConfiguration Configuration { get; }

    public IContainer Container { get; }

    /// <summary>
    /// Resolves from the root container, so every test gets the same single instances.
    /// </summary>
    public T Get<T>() => Container.Resolve<T>();

    /// <summary>
    /// Returns an open connection; the caller disposes it.
    /// </summary>
    public NpgsqlConnection Db()
    {
        var connection = new NpgsqlConnection(Configuration.GetConnectionString("R7StorageServer"));
        connection.Open();
        return connection;
    }

    /// <summary>A customer (the tenant) owned by a new user with a contact; names are unique.</summary>
    public (int TenantId, long UserId, string Email) NewTenant()
    {
        // The name is "pay" plus the first 12 hex digits of a new GUID, so it is unique per call
        // and serves as both title and login.
        var name = "pay" + Guid.NewGuid().ToString("N")[..12];
        var email = name + "@example.com";
        using var db = Db();
        // The customer is inserted without an owner, because the user row needs the customer id.
        // The owner is set at the end, once the user exists.
        var tenantId = db.ExecuteScalar<int>(@"INSERT INTO public.""Customers"" (""Title"",""Alias"",""Status"") VALUES (:name,:name,0) RETURNING ""Id""", new { name });
        // The contact's first name "Anna" is the name the activation mail is expected to use.
        var contactId = db.ExecuteScalar<long>(@"INSERT INTO public.""Contacts"" (""FirstName"",""Surname"",""FullName"",""Email"") VALUES ('Anna','Ivanova','Anna Ivanova',:email) RETURNING ""Id""", new { email });
        var userId = db.ExecuteScalar<long>(@"INSERT INTO public.""Users"" (""CustomerId"",""ContactId"",""Login"",""Name"",""Status"") VALUES (:tenantId,:contactId,:name,:name,0) RETURNING ""Id""", new { tenantId, contactId, name });
        db.Execute(@"UPDATE public.""Customers"" SET ""OwnerId""=:userId WHERE ""Id""=:tenantId", new { userId, tenantId });
        return (tenantId, userId, email);
    }

    /// <summary>An enabled monthly tariff; DiskSpace in Mb.</summary>
    public int NewTariff(TORTELIO.Payments.Contracts.Entities.PaymentTariffType type, float price = 100, int diskSpace = 10240)
    {
        using var db = Db();
        // The tariff is enabled with period 1, no discount and no disk-space price. Price defaults
        // to 100 and DiskSpace to 10240.
        return db.ExecuteScalar<int>(@"INSERT INTO public.""Tariffs"" (""Name"",""Price"",""Type"",""GroupId"",""Period"",""IsEnabled"",""DiskSpace"",""DiskSpacePrice"",""Discount"",""PeriodType"",""Timestamp"")
            VALUES (:name,:price,:type,0,1,1,:diskSpace,0,0,0,now()) RETURNING ""Id""", new { name = "Tariff " + type, price, type = (int)type, diskSpace });
    }

    /// <summary>Polls until the condition holds (the bus handlers run on their own threads).</summary>
    public static async Task WaitFor(Func<bool> condition)
    {
        // Checks up to 100 times every 100 ms, about 10 seconds in all. The final assert checks
        // once more, so a late success still passes and a timeout fails as an assertion.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    public void Dispose()
    {
        // The units stop before the container is disposed, so no handler runs against disposed
        // services; the licence server stops last.
        Container.Resolve<IServiceUnitManager>().Stop();
        Container.Dispose();
        _licenseServer.StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>The users here have no roles (025 RoleService, which fills them, is not needed by payments).</summary>
    public class NoRoles : DispatchProxy
    {
        /// <summary>
        /// Every call, whatever the method, returns a new empty List&lt;Role&gt;.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) => new List<Role>();
    }

    sealed class ConsoleLogger : ILocalLogger
    {
        /// <summary>
        /// Errors and warnings go to standard error, while debug and info messages are dropped.
        /// </summary>
        public bool IsErrorEnabled => true;
        public bool IsDebugEnabled => false;
        public bool IsFatalEnabled => true;
        public bool IsInfoEnabled => false;
        public bool IsWarnEnabled => true;
        public void Debug(string message) { }
        public void Error(string message) => Console.Error.WriteLine(message);
        public void Error(string message, Exception exception) => Console.Error.WriteLine(message + Environment.NewLine + exception);
        public void Info(string message) { }
        public void Warn(string message) => Console.Error.WriteLine(message);
    }
}

/// <summary>
/// Test classes marked with the "payments" collection share one PaymentsHost, created once and
/// disposed after they finish.
/// </summary>
[CollectionDefinition("payments")]
public sealed class PaymentsCollection : ICollectionFixture<PaymentsHost>
{
}
