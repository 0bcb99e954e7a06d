/*
 * Builds an Autofac container with the storage host's mail, calendar, project and notification
 * services and the services they depend on, so tests can resolve them against the live database,
 * RabbitMQ and the IMAP server. Helper methods create a customer and user, that customer's mail
 * server record, messages, and IMAP folders that hold them. NewMailUser chains NewUser, then
 * NewServer, then links the shared test mailbox. Every folder NewImapFolder creates is recorded in
 * _imapFolders, and Dispose deletes them after it disposes the container. One MailHost is shared
 * by every test in the "mail" collection.
 */
using Autofac;
using Bralanor.Msa.Autofac;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using TORTELIO.Payments.Services;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Dal.Postgre.Impl.Auth;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.FileStorages;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Auth;
using TORTELIO.Storage.Server.Services.Impl.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Customers;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Emails;
using TORTELIO.Storage.Server.Services.Impl.Events;
using TORTELIO.Storage.Server.Services.Impl.Files;
using TORTELIO.Storage.Server.Services.Impl.FileStorages;
using TORTELIO.Storage.Server.Services.Impl.Managers;
using TORTELIO.Storage.Server.Services.Impl.Notifications;
using TORTELIO.Storage.Server.Services.Impl.Projects;
using TORTELIO.Storage.Server.Services.Impl.Rabbits;
using TORTELIO.Storage.Server.Services.Impl.Settings;
using TORTELIO.Storage.Server.Services.Impl.UserActions;
using TORTELIO.Storage.Server.Services.Impl.Users;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.UserActions;
using TORTELIO.Storage.Server.Services.Users;
using TORTELIO.Storage.Server.Services.ExportUsers;
using TORTELIO.Storage.Server.Services.LDap;
using TORTELIO.Storage.Server.Services.UserQuotas;
using TORTELIO.Storage.Server.Services.Contacts;
using TORTELIO.Storage.Server.Services.Impl.CommonServices;
using TORTELIO.Storage.Server.Services.Impl.LDap;
using TORTELIO.Storage.Server.Services.Impl.UserQuotas;
using TORTELIO.Storage.Server.Contracts.CommonServices;
using TORTELIO.Storage.Server.Contracts.Services;
using Service.Registry.Common;
using ILocalLogger = TORTELIO.Storage.Server.Contracts.ILocalLogger;

namespace TORTELIO.Storage.Services.Mail.Tests;

/// <summary>
/// The mail, calendar, project and notification services registered as the storage host's
/// installer (017 ContainerInstaller, RepositoryLoad) registers them, with the services of the
/// other families they use and the local file store, on the `storage` database, RabbitMQ and the
/// dovecot IMAP server that setup.sh starts (mailbox mailtest).
/// </summary>
public sealed class MailHost : IDisposable
{
    /// <summary>
    /// IMAP login for both NewImapFolder and Dispose and the recipient in NewMessage; its domain
    /// matches the Domains value that NewServer stores.
    /// </summary>
    public const string Mailbox = "mailtest@mail.test";
    public const string MailboxPassword = "mailtest-secret";

    /// <summary>
    /// Written by NewImapFolder and read only by Dispose, which deletes each name listed here.
    /// </summary>
    readonly List<string> _imapFolders = new List<string>();

    public MailHost()
    {
        // AppContext switches are process-wide, so this changes Npgsql's DateTime/timestamp
        // handling for every test in the process; it has to be set before the first connection
        // opens.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        CommonStringExtensions.Phraze = "mail-tests";
        // AddJsonFile is not optional here, so Build throws if appsettings.json is missing from
        // the output folder; environment variables are added later and override keys of the same
        // name.
        Configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json").AddEnvironmentVariables().Build();

        var builder = new ContainerBuilder();
        builder.RegisterInstance(Configuration).As<IConfiguration>();
        // Microsoft.Extensions.Logging output is discarded; only the ILocalLogger below writes
        // anything.
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        builder.RegisterType<TestLogger>().As<ILocalLogger>().SingleInstance();
        // In Autofac, when two registrations expose the same service, the later one is resolved by
        // default, so the explicit registrations below take precedence over anything this
        // installer adds for the same interface.
        AutofacContainerInstaller.InstallServices(builder);
        builder.RegisterType<RabbitMqService>().As<IRabbitMqService>().SingleInstance();

        // RepositoryLoad / RepositoryLoadPostgre: the connection provider, the repositories, the clock.
        builder.RegisterType<ConnectionProvider>().As<IConnectionProvider>().SingleInstance();
        builder.RegisterType<SessionProvider>().As<TORTELIO.Storage.Server.Dal.ISessionProvider>().SingleInstance();
        // Scans the assembly that holds UserRepository and registers every type whose name ends in
        // "Repository" under all of its interfaces as a singleton, so a new repository is picked
        // up only if its name follows that suffix.
        builder.RegisterAssemblyTypes(typeof(UserRepository).Assembly).Where(t => t.Name.EndsWith("Repository"))
            .AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<MessageSettingsService>().As<IMessageSettingsService>().SingleInstance();
        // Open generic registration: each closed ICache<K,V> resolves to one shared Cache<K,V> of
        // the same type arguments.
        builder.RegisterGeneric(typeof(Cache<,>)).As(typeof(ICache<,>)).SingleInstance();
        builder.RegisterType<SystemClock>().As<ISystemClock>().SingleInstance();

        // ContainerInstaller, the services of the other families these use (local file store).
        builder.RegisterType<SecuritySettings>().As<ISecuritySettings>().SingleInstance();
        // Every registration is SingleInstance, so one instance, and whatever it caches, is shared
        // by all tests that use this host until the container is disposed.
        builder.RegisterType<CsCryptoStorageService>().As<ICsCryptoStorageService>().SingleInstance();
        builder.RegisterType<ServiceRegistryFactory>().As<IServiceRegistryFactory>().SingleInstance();
        builder.RegisterType<FolderLocalStorageFactory>().As<IFolderLocalStorageFactory>().SingleInstance();
        builder.RegisterType<FileLocalStorageFactory>().As<IFileLocalStorageFactory>().SingleInstance();
        builder.RegisterType<PersistFolderStorageServiceLocal>().As<IPersistFolderStorageService>().SingleInstance();
        builder.RegisterType<PersistFileStorageServiceLocal>().As<IPersistFileStorageService>().SingleInstance();
        builder.RegisterType<UserActionService>().As<IUserActionService>().SingleInstance();
        builder.RegisterType<AccessRightsService>().As<IAccessRightsService>().SingleInstance();
        builder.RegisterType<FileService>().As<IFileService>().SingleInstance();
        builder.RegisterType<DocumentService>().As<IDocumentService>().SingleInstance();
        builder.RegisterType<DirectoryService>().As<IDirectoryService>().SingleInstance();
        builder.RegisterType<LinkService>().As<ILinkService>().SingleInstance();
        builder.RegisterType<TORTELIO.Storage.Server.Services.Documents.JwtDocumentServerManager>().As<TORTELIO.Storage.Server.Services.Documents.IJwtManager>().SingleInstance();
        builder.RegisterType<LicenseService>().As<ILicenseService>().SingleInstance();
        builder.RegisterType<DefaultPasswordService>().As<IPasswordService>().SingleInstance();
        builder.RegisterType<AuthService>().As<IAuthService>().SingleInstance();
        builder.RegisterType<ApiService>().As<IApiService>().SingleInstance();
        builder.RegisterType<ContactAccessService>().As<IContactAccessService>().SingleInstance();
        builder.RegisterType<CustomersService>().As<ICustomersService>().SingleInstance();
        builder.RegisterType<CustomerSettingsService>().As<ICustomerSettingsService>().SingleInstance();
        builder.RegisterType<UserSettingsService>().As<IUserSettingsService>().SingleInstance();
        builder.RegisterType<ClientApplicationTypesManager>().As<IClientApplicationTypesManager>().SingleInstance();
        builder.RegisterType<ContactManager>().As<IContactManager>().SingleInstance();
        builder.RegisterType<UserRelationManager>().As<IUserRelationManager>().SingleInstance();
        builder.RegisterType<ChatUserManager>().As<IChatUserManager>().SingleInstance();
        builder.RegisterType<DeviceManager>().As<IDeviceManager>().SingleInstance();
        builder.RegisterType<UserService>().As<IUserService>().SingleInstance();
        builder.RegisterType<AuthTokenService>().As<IAuthTokenService>().SingleInstance();
        builder.RegisterType<AvatarManager>().As<IAvatarManager>().SingleInstance();
        builder.RegisterType<RoleService>().As<IRoleService>().SingleInstance();
        builder.RegisterType<UserQuotaService>().As<IUserQuotaService>().SingleInstance();
        builder.RegisterType<ModuleAccessService>().As<IModuleAccessService>().SingleInstance();
        builder.RegisterType<RegistrationService>().As<IRegistrationService>().SingleInstance();
        builder.RegisterType<ExportUserOtherSystemService>().As<IExportUserOtherSystemService>().SingleInstance();
        builder.RegisterType<CommonSettingsService>().As<ICommonSettingsService>().SingleInstance();
        builder.RegisterType<NovellLdapProviderAuthService>().As<ILdapProviderAuthService>().SingleInstance();
        builder.RegisterType<OAuth20ServerService>().As<IOAuth20ServerService>().SingleInstance();
        builder.RegisterType<OAuth20ServerSettings>().As<IOAuth20ServerSettings>().SingleInstance();

        // ContainerInstaller: the mail family.
        builder.RegisterType<EventService>().As<IEventService>().SingleInstance();
        // Lifetimes only are fixed here; each constructor's dependencies are looked up when a
        // service is first resolved.
        builder.RegisterType<CalDavMapperService>().As<ICalDavMapperService>().SingleInstance();
        builder.RegisterType<DavCalendarService>().As<IDavCalendarService>().SingleInstance();
        builder.RegisterType<CalendarService>().As<ICalendarService>().SingleInstance();
        builder.RegisterType<NotificationService>().As<INotificationService>().SingleInstance();
        builder.RegisterType<EventInvitationService>().As<IEventInvitationService>().SingleInstance();
        builder.RegisterType<EmailFetchService>().As<IEmailFetchService>().SingleInstance();
        builder.RegisterType<ChatPushManager>().As<IChatPushManager>().SingleInstance();
        builder.RegisterType<EmailFolderService>().As<IEmailFolderService>().SingleInstance();
        builder.RegisterType<EmailService>().As<IEmailService>().SingleInstance();
        builder.RegisterType<AddressBookService>().As<IAddressBookService>().SingleInstance();
        builder.RegisterType<EmailServerIntegrationService>().As<IEmailServerIntegrationService>().SingleInstance();
        builder.RegisterType<EmailBuilder>().As<IEmailBuilder>().SingleInstance();
        builder.RegisterType<ProjectService>().As<IProjectService>().SingleInstance();
        builder.RegisterType<ProjectNotificationsService>().As<IProjectNotificationsService>().SingleInstance();
        builder.RegisterType<SearchEmailService>().As<ISearchEmailService>().SingleInstance();
        builder.RegisterType<EmailNotifyService>().As<IEmailNotifyService>().SingleInstance();
        builder.RegisterType<EmailDomainsService>().As<IEmailDomainsService>().SingleInstance();
        // Registered by the API host beside the installer (the controllers take them).
        builder.RegisterType<EventParticipantActionService>().As<IEventParticipantActionService>().SingleInstance();
        // The implementation name is spelled as it appears in the code.
        builder.RegisterType<EmailDratfsService>().As<IEmailDraftsService>().SingleInstance();
        // Autofac resolves lazily, so a missing dependency is not reported here; it surfaces as a
        // resolution exception from the first Get<T> that needs it.
        Container = builder.Build();
    }

    public IConfiguration Configuration { get; }

    public IContainer Container { get; }

    /// <summary>
    /// Because everything is a singleton, repeated calls for the same T return the same instance.
    /// </summary>
    public T Get<T>() => Container.Resolve<T>();

    /// <summary>
    /// "N" formats the Guid as 32 hex digits without hyphens and the first 12 are kept, so
    /// Unique("box") yields "box" followed by 12 hex characters, 15 characters in all.
    /// </summary>
    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12];

    /// <summary>A new customer with its roles and one of its users, as an administrator adds them.</summary>
    public User NewUser(int? customerId = null)
    {
        // The customer is created only when no id is passed, so passing an existing id adds a
        // further user to that customer.
        customerId ??= Get<ICustomersService>().Add(new Customer { Title = Unique("customer"), Company = "Mail" }).Id;
        var login = Unique("user");
        // Login, e-mail and password all derive from one unique login, so repeated calls never
        // reuse credentials and the user is already confirmed.
        var added = Get<IRegistrationService>().AddUserByAdmin(new AddAdminUserRequest
        {
            CustomerId = customerId.Value,
            SkipAddCustomerIfNotExists = true,
            Login = login,
            Email = login + "@example.com",
            IsConfirmed = true,
            FirstName = "Anna",
            Surname = "Ivanova",
            Password = "Secret#" + login
        });
        // Reloads the user through the repository by the id returned from registration, so the
        // caller gets the stored entity, including CustomerId.
        return Get<IUserRepository>().Get(added.Id);
    }

    /// <summary>The customer's mail server: dovecot on 127.0.0.1:143 for the domain mail.test.</summary>
    public EmailServer NewServer(int customerId)
    {
        // Plain IMAP on 143, matching the unencrypted connections NewImapFolder and Dispose open;
        // the connection type is stored as the integer value of the MailKit enum.
        return Get<IEmailServerRepository>().Save(new EmailServer
        {
            Name = "dovecot",
            CustomerId = customerId,
            Domains = "mail.test",
            ImapServer = "127.0.0.1",
            ImapPort = 143,
            ImapConnectionType = (int)SecureSocketOptions.None,
            SmtpServer = "127.0.0.1",
            SmtpPort = 2525
        });
    }

    /// <summary>A user with the test mailbox linked and its folders synced.</summary>
    public User NewMailUser()
    {
        var user = NewUser();
        // The returned server record is not needed here; the call only registers the server for
        // the user's customer before the mailbox is linked.
        NewServer(user.CustomerId);
        // Every mail user links the same mailbox, so users in different tests see the same
        // folders; that is why NewImapFolder gives each folder a unique name.
        Get<IEmailService>().SaveExists(new UserEmail { Email = Mailbox, Password = MailboxPassword }, user);
        return user;
    }

    /// <summary>Writes messages straight into a new IMAP folder of the test mailbox, as mail arriving there.</summary>
    public string NewImapFolder(params MimeMessage[] messages)
    {
        // A unique name keeps tests that share the mailbox, and folders left over from earlier
        // runs, from colliding.
        var name = Unique("box");
        using var client = new ImapClient();
        client.Connect("127.0.0.1", 143, SecureSocketOptions.None);
        client.Authenticate(Mailbox, MailboxPassword);
        // Creates the folder under the first personal namespace; the true argument makes it a
        // folder that can hold messages.
        var folder = client.GetFolder(client.PersonalNamespaces[0]).Create(name, true);
        // Recorded before any append, so Dispose still deletes the folder if appending a message
        // throws.
        _imapFolders.Add(name);
        foreach (var message in messages)
        {
            // Append with no flags, so the message is stored without \Seen and arrives as unread
            // mail.
            folder.Append(message);
        }

        // Sends LOGOUT before the connection closes; the caller gets only the folder name and
        // reopens it through the services under test.
        client.Disconnect(true);
        return name;
    }

    /// <summary>
    /// With no attachment BodyBuilder produces a text/HTML alternative body; with one, that body
    /// and the attachment are wrapped in a mixed multipart.
    /// </summary>
    public static MimeMessage NewMessage(string subject, string attachment = null)
    {
        var message = new MimeMessage { Subject = subject };
        message.From.Add(new MailboxAddress("Boris Petrov", "boris@mail.test"));
        message.To.Add(new MailboxAddress("Mail Test", Mailbox));
        var body = new BodyBuilder { TextBody = "Body of " + subject, HtmlBody = "<p>Body of " + subject + "</p>" };
        if (attachment != null)
            body.Attachments.Add(attachment, System.Text.Encoding.UTF8.GetBytes("content of " + attachment), new ContentType("text", "plain"));
        message.Body = body.ToMessageBody();
        return message;
    }

    public void Dispose()
    {
        // Disposing the container first releases the disposable singletons; the IMAP cleanup that
        // follows uses its own connection and does not depend on the container.
        Container.Dispose();
        using var client = new ImapClient();
        client.Connect("127.0.0.1", 143, SecureSocketOptions.None);
        client.Authenticate(Mailbox, MailboxPassword);
        foreach (var name in _imapFolders)
        {
            // Folders are found by the names recorded at creation; a delete that throws stops the
            // loop, and the folders after it are left in place.
            client.GetFolder(name).Delete();
        }

        client.Disconnect(true);
    }

    /// <summary>
    /// Writes errors and warnings to standard error and drops debug and info messages, matching the
    /// Is*Enabled values it reports.
    /// </summary>
    sealed class TestLogger : ILocalLogger
    {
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
/// xUnit creates one MailHost for all test classes marked with the "mail" collection, does not run
/// them in parallel with each other, and disposes the host after the last of them.
/// </summary>
[CollectionDefinition("mail")]
public sealed class MailCollection : ICollectionFixture<MailHost>
{
}
