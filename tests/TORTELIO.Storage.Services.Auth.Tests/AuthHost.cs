/*
 * Builds one Autofac container with the real sign-in, user, customer and repository services on
 * the PostgreSQL database named in configuration, and shares it with every test class in the auth
 * collection. The constructor sets process-wide switches first. It then registers configuration, a
 * silent logger factory, the installer's services and the concrete services as singletons, so any
 * state those services hold carries over from test to test. Helper methods create uniquely named
 * customers and users through the services themselves, and Db opens raw connections for reading
 * rows the services don't return.
 */
using Autofac;
using Bralanor.Msa.Autofac;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using TORTELIO.Payments.Services;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Dal.Postgre.Impl.Auth;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.CommonServices;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Contacts;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.ExportUsers;
using TORTELIO.Storage.Server.Services.FileStorages;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Auth;
using TORTELIO.Storage.Server.Services.Impl.CommonServices;
using TORTELIO.Storage.Server.Services.Impl.Confirms;
using TORTELIO.Storage.Server.Services.Impl.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Customers;
using TORTELIO.Storage.Server.Services.Impl.FileStorages;
using TORTELIO.Storage.Server.Services.Impl.LDap;
using TORTELIO.Storage.Server.Services.Impl.Managers;
using TORTELIO.Storage.Server.Services.Impl.Rabbits;
using TORTELIO.Storage.Server.Services.Impl.Settings;
using TORTELIO.Storage.Server.Services.Impl.UserActions;
using TORTELIO.Storage.Server.Services.Impl.UserQuotas;
using TORTELIO.Storage.Server.Services.Impl.Users;
using TORTELIO.Storage.Server.Services.LDap;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.UserActions;
using TORTELIO.Storage.Server.Services.UserQuotas;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Services.Auth.Tests;

/// <summary>
/// The sign-in, user and customer services registered as the storage host's installer (017
/// ContainerInstaller, RepositoryLoadPostgre) registers them, on the local `storage` database and
/// RabbitMQ that setup.sh starts.
/// </summary>
public sealed class AuthHost : IDisposable
{
    public AuthHost()
    {
        // Switches Npgsql to its legacy DateTime-to-timestamp mapping, so DateTime values of any
        // Kind are accepted. It is set before anything touches Npgsql, because the switch is read
        // when Npgsql first starts up.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        // Process-wide static value, set before any service is resolved.
        CommonStringExtensions.Phraze = "auth-tests";
        // Later sources override earlier ones, so an environment variable such as
        // ConnectionStrings__R7StorageServer replaces the connection string from appsettings.json.
        Configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json").AddEnvironmentVariables().Build();

        var builder = new ContainerBuilder();
        builder.RegisterInstance(Configuration).As<IConfiguration>();
        // The null factory discards every log message the services write.
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        // Autofac makes the last registration of a service its default, so the registrations below
        // take precedence over any the installer makes for the same interfaces.
        AutofacContainerInstaller.InstallServices(builder);
        builder.RegisterType<RabbitMqService>().As<IRabbitMqService>().SingleInstance();

        // RepositoryLoadPostgre: the connection provider and the PostgreSQL repositories.
        builder.RegisterType<ConnectionProvider>().As<IConnectionProvider>().SingleInstance();
        // Registers every type in the repository assembly whose name ends in Repository under all
        // the interfaces it implements, each as one shared instance.
        builder.RegisterAssemblyTypes(typeof(UserRepository).Assembly).Where(t => t.Name.EndsWith("Repository"))
            .AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<MessageSettingsService>().As<IMessageSettingsService>().SingleInstance();
        // The open generic gives one shared cache per pair of type arguments, for example
        // ICache<int, Customer> and ICache<long, User> are separate instances.
        builder.RegisterGeneric(typeof(Cache<,>)).As(typeof(ICache<,>)).SingleInstance();

        // ContainerInstaller: RegisterService, ChatService, InstallAdmin, LDapService, InstallOAuth20.
        builder.RegisterType<LicenseService>().As<ILicenseService>().SingleInstance();
        // SingleInstance means each service is created once per container, and the container lives
        // as long as the collection fixture, so every test in the collection uses the same
        // objects.
        builder.RegisterType<SecuritySettings>().As<ISecuritySettings>().SingleInstance();
        builder.RegisterType<DefaultPasswordService>().As<IPasswordService>().SingleInstance();
        builder.RegisterType<CsCryptoStorageService>().As<ICsCryptoStorageService>().SingleInstance();
        builder.RegisterType<AuthService>().As<IAuthService>().SingleInstance();
        builder.RegisterType<UserActionService>().As<IUserActionService>().SingleInstance();
        builder.RegisterType<ApiService>().As<IApiService>().SingleInstance();
        builder.RegisterType<ContactAccessService>().As<IContactAccessService>().SingleInstance();
        builder.RegisterType<CustomersService>().As<ICustomersService>().SingleInstance();
        builder.RegisterType<CustomerSettingsService>().As<ICustomerSettingsService>().SingleInstance();
        builder.RegisterType<UserSettingsService>().As<IUserSettingsService>().SingleInstance();
        // AsSelf plus the interface lets the factory be resolved by either type, and both resolve
        // to the same single instance.
        builder.RegisterType<FileLocalStorageFactory>().AsSelf().As<IFileLocalStorageFactory>().SingleInstance();
        builder.RegisterType<PersistFileStorageServiceLocal>().As<IPersistFileStorageService>().SingleInstance();
        builder.RegisterType<ClientApplicationTypesManager>().As<IClientApplicationTypesManager>().SingleInstance();
        builder.RegisterType<ContactManager>().As<IContactManager>().SingleInstance();
        builder.RegisterType<UserRelationManager>().As<IUserRelationManager>().SingleInstance();
        builder.RegisterType<ChatUserManager>().As<IChatUserManager>().SingleInstance();
        builder.RegisterType<UserManager>().As<IUserManager>().SingleInstance();
        builder.RegisterType<DeviceManager>().As<IDeviceManager>().SingleInstance();
        builder.RegisterType<UserService>().As<IUserService>().SingleInstance();
        builder.RegisterType<AuthTokenService>().As<IAuthTokenService>().SingleInstance();
        builder.RegisterType<AvatarManager>().As<IAvatarManager>().SingleInstance();
        builder.RegisterType<IpFilterService>().As<IIpFilterService>().SingleInstance();
        builder.RegisterType<RoleService>().As<IRoleService>().SingleInstance();
        builder.RegisterType<UserQuotaService>().As<IUserQuotaService>().SingleInstance();
        builder.RegisterType<ModuleAccessService>().As<IModuleAccessService>().SingleInstance();
        builder.RegisterType<RegistrationService>().As<IRegistrationService>().SingleInstance();
        builder.RegisterType<ConfirmService>().As<IConfirmService>().SingleInstance();
        builder.RegisterType<ModuleUrlDataService>().As<IModuleUrlDataService>().SingleInstance();
        builder.RegisterType<ExportUserOtherSystemService>().As<IExportUserOtherSystemService>().SingleInstance();
        builder.RegisterType<CommonSettingsService>().As<ICommonSettingsService>().SingleInstance();
        builder.RegisterType<NovellLdapProviderAuthService>().As<ILdapProviderAuthService>().SingleInstance();
        builder.RegisterType<OAuth20ServerService>().As<IOAuth20ServerService>().SingleInstance();
        builder.RegisterType<OAuth20ServerSettings>().As<IOAuth20ServerSettings>().SingleInstance();
        builder.RegisterType<UserPositionsService>().As<IUserPositionsService>().SingleInstance();
        // The container is built once; after this point the registrations can't be changed.
        Container = builder.Build();
    }

    public IConfiguration Configuration { get; }

    public IContainer Container { get; }

    /// <summary>
    /// Resolves from the shared container, so two calls for the same singleton service return the
    /// same object.
    /// </summary>
    public T Get<T>() => Container.Resolve<T>();

    public NpgsqlConnection Db()
    {
        // Each call opens a new connection that the caller must dispose, as the tests do with
        // using.
        var connection = new NpgsqlConnection(Configuration.GetConnectionString("R7StorageServer"));
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Takes the first 12 of the 32 hex digits of a new GUID: Unique("user") gives "user" followed
    /// by 12 hex digits, 16 characters in all. This keeps logins, titles and e-mails distinct
    /// across runs on the same database.
    /// </summary>
    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12];

    /// <summary>A customer made as an administrator makes one: with its roles and default settings.</summary>
    public Customer NewCustomer(int? parentId = null)
    {
        // The same unique text serves as both title and company name, so a search by title finds
        // this customer alone.
        var title = Unique("customer");
        // The customer returned by Add carries the Id that the other helpers and the tests use.
        return Get<ICustomersService>().Add(new Customer { Title = title, Company = title, ParentId = parentId });
    }

    /// <summary>A user an administrator adds, with a confirmed e-mail and a password.</summary>
    public (User User, string Password) NewUser(int customerId)
    {
        var login = Unique("user");
        // "Secret#" plus six hex digits gives a 13-character password, above the default minimum
        // length of 8 that CustomerTests reads back.
        var password = "Secret#" + Guid.NewGuid().ToString("N")[..6];
        // The e-mail is built from the unique login, so it is unique too. IsConfirmed marks it
        // confirmed without a confirmation link.
        var added = Get<IRegistrationService>().AddUserByAdmin(new AddAdminUserRequest
        {
            CustomerId = customerId,
            SkipAddCustomerIfNotExists = true,
            Login = login,
            Email = login + "@example.com",
            IsConfirmed = true,
            FirstName = "Anna",
            Surname = "Ivanova",
            Password = password
        });
        // The user is re-read by the returned Id, so the caller gets the stored record with its
        // contact and roles rather than the request.
        return (Get<IUserRepository>().Get(added.Id), password);
    }

    /// <summary>The signed-in administrator of the customer, as the host hands him to the services.</summary>
    public User Admin(int customerId)
    {
        // Takes the customer's Admin role. First throws InvalidOperationException if the customer
        // has no such role.
        var role = Get<IRoleService>().GetByCustomer(new List<int> { customerId }).First(x => x.Type == RoleType.Admin);
        // Only this in-memory object carries the Admin role. It is backed by a freshly added user,
        // but the role is not stored for that user.
        return new User { Id = NewUser(customerId).User.Id, CustomerId = customerId, Roles = new List<Role> { role } };
    }

    public void Dispose()
    {
        // Disposing the container also disposes the disposable singletons it created.
        Container.Dispose();
    }
}

/// <summary>
/// xUnit creates a single AuthHost for all classes marked with collection "auth" and does not run
/// them in parallel with each other. It disposes the host after the last of them.
/// </summary>
[CollectionDefinition("auth")]
public sealed class AuthCollection : ICollectionFixture<AuthHost>
{
}
