using System.Reflection;
using System.Text;
using Autofac;
using Bralanor.Msa.Autofac;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Service.Registry.Common;
using TORTELIO.Payments.Services;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Dal.Postgre.Impl.Auth;
using TORTELIO.Storage.Dal.Postgre.Impl.Files;
using TORTELIO.Storage.Dal.Postgre.Impl.Messages;
using TORTELIO.Storage.Dal.Postgre.Impl.UserActions;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Dal.Messages;
using TORTELIO.Storage.Server.Dal.UserActions;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Documents;
using TORTELIO.Storage.Server.Services.FileStorages;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Auth;
using TORTELIO.Storage.Server.Services.Impl.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Files;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.FileStorages;
using TORTELIO.Storage.Server.Services.Impl.Searcher;
using TORTELIO.Storage.Server.Services.Impl.UserActions;
using TORTELIO.Storage.Server.Services.UserActions;

namespace TORTELIO.Storage.Services.Files.Tests;

/// <summary>
/// The document services registered as 017's ContainerInstaller registers them (the local file
/// store, the PostgreSQL repositories and the bus), on the local storage database and RabbitMQ
/// (its "tests" virtual host, which no program beside the tests reads).
/// </summary>
public sealed class FilesHost : IDisposable
{
    private const string Local = "Host=127.0.0.1;Username=backend;Password=backend;Database=storage";

    public FilesHost()
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        Environment.SetEnvironmentVariable("rabbitMq", Environment.GetEnvironmentVariable("rabbitMq") ?? "amqp://guest:guest@127.0.0.1:5672/tests");
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:R7StorageServer"] = Local,
                ["ConnectionStrings:R7StorageServerUserActions"] = Local,
            })
            .AddEnvironmentVariables()
            .Build();

        var builder = new ContainerBuilder();
        builder.RegisterInstance<IConfiguration>(configuration);
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        builder.RegisterType<TestLogger>().As<ILocalLogger>().SingleInstance();
        builder.RegisterInstance(DispatchProxy.Create<IRoleService, NoRoles>());
        AutofacContainerInstaller.InstallServices(builder);

        // RepositoryLoadPostgre
        builder.RegisterType<ConnectionProvider>().As<IConnectionProvider>().SingleInstance();
        builder.RegisterType<TaskRepository>().As<TORTELIO.Storage.Server.Contracts.UserTasks.ITaskRepository>().SingleInstance();
        builder.RegisterType<ShortLinkRepository>().As<IShortLinkRepository>().SingleInstance();
        builder.RegisterType<FileRepository>().As<IFileRepository>().SingleInstance();
        builder.RegisterType<DirectoryHierarchyRepository>().As<IDirectoryHierarchyRepository>().SingleInstance();
        builder.RegisterType<DocumentDirectoryRepository>().As<IDocumentDirectoryRepository>().SingleInstance();
        builder.RegisterType<LinkItemRepository>().As<ILinkItemRepository>().SingleInstance();
        builder.RegisterType<MessageSettingsRepository>().As<IMessageSettingsRepository>().SingleInstance();
        builder.RegisterType<DocumentRepository>().As<IDocumentRepository>().SingleInstance();
        builder.RegisterType<RoleAccessRightsRepository>().As<IRoleAccessRightsRepository>().SingleInstance();
        builder.RegisterType<UserAccessRightsRepository>().As<IUserAccessRightsRepository>().SingleInstance();
        builder.RegisterType<UserActionRepository>().As<IUserActionRepository>().SingleInstance();
        builder.RegisterType<UserRepository>().As<IUserRepository>().SingleInstance();
        builder.RegisterType<RoleRepository>().As<IRoleRepository>().SingleInstance();

        // ContainerInstaller.RegisterService, local file store (RepositoryLoad.IsLocalFs)
        builder.RegisterType<Cache<string, List<DocumentDirectory>>>().As<ICache<string, List<DocumentDirectory>>>().SingleInstance();
        builder.RegisterType<CsCryptoStorageService>().As<ICsCryptoStorageService>().SingleInstance();
        builder.RegisterType<ServiceRegistryFactory>().As<IServiceRegistryFactory>().SingleInstance();
        builder.RegisterType<FolderLocalStorageFactory>().As<IFolderLocalStorageFactory>().SingleInstance();
        builder.RegisterType<FileLocalStorageFactory>().As<IFileLocalStorageFactory>().SingleInstance();
        builder.RegisterType<PersistFolderStorageServiceLocal>().As<IPersistFolderStorageService>().SingleInstance();
        builder.RegisterType<PersistFileStorageServiceLocal>().As<IPersistFileStorageService>().SingleInstance();
        builder.RegisterType<UserActionService>().As<IUserActionService>().SingleInstance();
        builder.RegisterType<AccessRightsService>().As<IAccessRightsService>().SingleInstance();
        builder.RegisterType<FileService>().As<IFileService>().SingleInstance();
        builder.RegisterType<JwtDocumentServerManager>().As<IJwtManager>().SingleInstance();
        builder.RegisterType<LinkService>().As<ILinkService>().SingleInstance();
        builder.RegisterType<DocumentService>().As<IDocumentService>().SingleInstance();
        builder.RegisterType<ShortLinkService>().As<IShortLinkService>().SingleInstance();
        builder.RegisterType<SharedService>().As<ISharedService>().SingleInstance();
        builder.RegisterType<DirectoryService>().As<IDirectoryService>().SingleInstance();
        builder.RegisterType<MessageSettingsService>().As<IMessageSettingsService>().SingleInstance();
        builder.RegisterType<SearchDocumentService>().As<ISearchDocumentService>().SingleInstance();
        Container = builder.Build();
    }

    public IContainer Container { get; }

    public T Get<T>() => Container.Resolve<T>();

    /// <summary>
    /// A new user (ids no other run uses) with the root directories of the patterns.
    /// </summary>
    public User NewUser()
    {
        var user = new User { Id = Random.Shared.NextInt64(1_000_000_000, long.MaxValue / 2), CustomerId = 1, Roles = new List<Role>() };
        Get<IDirectoryService>().CopyPattern(user);
        return user;
    }

    public DocumentDirectory Root(User user, DirectoryType type) => Get<IDirectoryService>().GetFolderByType(user, type);

    /// <summary>
    /// Uploads a text file of that name and content into the directory.
    /// </summary>
    public DocumentInfo Upload(User user, long directoryId, string name, string text, CopyRules rules = CopyRules.None)
    {
        return Get<IDocumentService>().Upload(new UploadDocumentRequest
        {
            User = user,
            DirectoryId = directoryId,
            Rules = rules,
            File = new FileResult
            {
                File = new FileDataModel { Name = name, MimeType = "text/plain", OwnerId = user?.Id ?? -1, AccessModifier = FileAccessModifier.OnlyForMe },
                Stream = new MemoryStream(Encoding.UTF8.GetBytes(text))
            }
        });
    }

    public string Read(DocumentInfo document)
    {
        using var reader = new StreamReader(Get<IFileService>().Get(document).Stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The messages of that type waiting on the bus.
    /// </summary>
    public List<T> Queued<T>() => Get<ISingleRmqBus>().GetMessageExchange<T>(typeof(T).Name);

    public void Dispose() => Container.Dispose();

    /// <summary>The users here have no roles (025 RoleService, which fills them, is not under test).</summary>
    public class NoRoles : DispatchProxy
    {
        protected override object Invoke(MethodInfo targetMethod, object[] args) => new List<Role>();
    }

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

[CollectionDefinition("files")]
public sealed class FilesCollection : ICollectionFixture<FilesHost>
{
}
