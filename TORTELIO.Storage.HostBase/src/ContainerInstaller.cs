/*
 * Registers the storage host's services with an Autofac ContainerBuilder through one public
 * extension, InstallServicesCommon, which calls the private helpers in a fixed order: messaging,
 * repositories, application services (with caches, chat and push), message handlers, user export,
 * admin, LDAP and OAuth 2.0. Every registration written in this file is SingleInstance except
 * SubscriberFactory, so each interface resolves to one shared object for the container's lifetime.
 * Which persistent file and folder storage pair is registered depends on RepositoryLoad.IsS3 and
 * IsLocalFs, read when RegisterService runs. Registrations only record mappings; nothing is
 * constructed until the container is built and a service is resolved.
 */
using System.Collections.Generic;
using Autofac;
using Bralanor.Msa.Autofac;
using Bralanor.Msa.Common.Repeaters;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.Common.Services.Impl;
using Bralanor.Msa.Common.Services.Interfaces;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.Settings;
using Bralanor.Msa.RabbitMq.Core;
using Bralanor.Search.Core.Rest;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Balancers;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.CommonServices;
using TORTELIO.Storage.Server.Contracts.FileStorages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Contracts.V2;
using TORTELIO.Storage.Server.Contracts.V2.Auth;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Core;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Dal.UserQuotas.Entities;
using TORTELIO.Storage.Server.Processing.Services;
using TORTELIO.Storage.Server.Processing.Services.PushServices;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Address;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Contacts;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Documents;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.ExportUsers;
using TORTELIO.Storage.Server.Services.FileStorages;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Auth;
using TORTELIO.Storage.Server.Services.Impl.CommonServices;
using TORTELIO.Storage.Server.Services.Impl.Confirms;
using TORTELIO.Storage.Server.Services.Impl.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Customers;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Emails;
using TORTELIO.Storage.Server.Services.Impl.Events;
using TORTELIO.Storage.Server.Services.Impl.ExportUsers;
using TORTELIO.Storage.Server.Services.Impl.FileStorages;
using TORTELIO.Storage.Server.Services.Impl.Files;
using TORTELIO.Storage.Server.Services.Impl.LDap;
using TORTELIO.Storage.Server.Services.Impl.Managers;
using TORTELIO.Storage.Server.Services.Impl.Notifications;
using TORTELIO.Storage.Server.Services.Impl.Profiles;
using TORTELIO.Storage.Server.Services.Impl.Projects;
using TORTELIO.Storage.Server.Services.Impl.Rabbits;
using TORTELIO.Storage.Server.Services.Impl.Searcher;
using TORTELIO.Storage.Server.Services.Impl.Searcher.Entities;
using TORTELIO.Storage.Server.Services.Impl.Settings;
using TORTELIO.Storage.Server.Services.Impl.UserActions;
using TORTELIO.Storage.Server.Services.Impl.UserQuotas;
using TORTELIO.Storage.Server.Services.Impl.Users;
using TORTELIO.Storage.Server.Services.LDap;
using TORTELIO.Storage.Server.Services.Messages;
using TORTELIO.Storage.Server.Services.SearchServices;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.Settings.Entities;
using TORTELIO.Storage.Server.Services.UserActions;
using TORTELIO.Storage.Server.Services.UserQuotas;
using TORTELIO.Storage.Server.Services.Users;
using Service.Registry.Common;
using TORTELIO.Payments.Services;
using TORTELIO.Storage.Server.Common.Utilities;

namespace TORTELIO.Storage.HostBase
{
    /// <summary>
    /// Only InstallServicesCommon is public, so callers take the whole set of registrations at once
    /// rather than picking single helpers.
    /// </summary>
    public static class ContainerInstaller
    {
        /// <summary>
        /// Call once on a builder before Build. When two registrations name the same service type,
        /// Autofac makes the last one the default, so the order of these calls decides the winner
        /// in that case; for distinct service types the order has no effect.
        /// </summary>
        public static void InstallServicesCommon(this ContainerBuilder builder)
        {
            InstallRabbit(builder);
            // Runs before RegisterService, which reads RepositoryLoad.IsS3 and
            // RepositoryLoad.IsLocalFs to choose the storage implementations.
            RepositoryLoad.RegisterRepository(builder);
            RegisterService(builder);
            InstallHandlers(builder);
            InstallExportUsers(builder);
            InstallAdmin(builder);
            LDapService(builder);
            InstallOAuth20(builder);
        }

        /// <summary>
        /// Declared as an extension method but called from InstallServicesCommon as a plain static
        /// call; both forms compile to the same call.
        /// </summary>
        private static void InstallOAuth20(this ContainerBuilder builder)
        {
            // The service and its settings are both singletons, so whatever settings the service
            // reads come from one shared object.
            builder.RegisterType<Server.Services.Impl.Auth.OAuth20ServerService>().As<IOAuth20ServerService>().SingleInstance();
            builder.RegisterType<Server.Services.Impl.Auth.OAuth20ServerSettings>().As<IOAuth20ServerSettings>().SingleInstance();
        }

        private static void InstallHandlers(ContainerBuilder builder)
        {
            // These registries, managers and factories are singletons, so every component that
            // resolves IHandlerRegistry, ICommandRegistry or the factories sees the same instance
            // and its state.
            builder.RegisterType<LocalContainer>().As<ILocalContainer>().SingleInstance();

            builder.RegisterType<HandlerRegistry>().As<IHandlerRegistry>().SingleInstance();

            builder.RegisterType<CommandRegistry>().As<ICommandRegistry>().SingleInstance();

            builder.RegisterType<ServiceUnitManager>().As<IServiceUnitManager>().SingleInstance();

            builder.RegisterType<ServicesSettings>().As<IServicesSettings>().SingleInstance();

            builder.RegisterType<CommandFactory>().As<ICommandFactory>().SingleInstance();

            builder.RegisterType<RepeaterFactory>().As<IRepeaterFactory>().SingleInstance();

            // InstancePerDependency gives each component that asks for ISubscriberFactory its own
            // new instance; changing it to SingleInstance would make all of them share one.
            builder.RegisterType<SubscriberFactory>().As<ISubscriberFactory>().InstancePerDependency();

            builder.RegisterType<MessageHandlerFactory>().As<IMessageHandlerFactory>().SingleInstance();
        }

        private static void InstallRabbit(ContainerBuilder builder)
        {
            // Registered before the library installer call below; under Autofac's
            // last-registration-wins default, an IRabbitMqService added by that call would take
            // precedence over this one.
            builder.RegisterType<RabbitMqService>().As<IRabbitMqService>().SingleInstance();

            AutofacContainerInstaller.InstallServices(builder);
        }

        /// <summary>
        /// Each closed form of Server.Services.Impl.Cache is registered on its own as a singleton,
        /// so all services that take the same ICache&lt;TKey, TValue&gt; share one cache object and
        /// its contents, while different type arguments, such as ICache&lt;string,
        /// List&lt;Role&gt;&gt; and ICache&lt;string, List&lt;Counters&gt;&gt;, are separate
        /// caches.
        /// </summary>
        private static void InstallCache(ContainerBuilder builder)
        {
            builder.RegisterType<Server.Services.Impl.Cache<string, GetEmailMessageResponse>>()
                .As<ICache<string, GetEmailMessageResponse>>()
                .SingleInstance();

            // RoleService sits among the caches but is an ordinary singleton service; its place
            // inside this method has no effect on how it resolves.
            builder.RegisterType<RoleService>().As<IRoleService>().SingleInstance();

            builder.RegisterType<Server.Services.Impl.Cache<string, List<Counters>>>()
                .As<ICache<string, List<Counters>>>()
                .SingleInstance();

            builder.RegisterType<Server.Services.Impl.Cache<string, List<DocumentDirectory>>>()
                .As<ICache<string, List<DocumentDirectory>>>()
                .SingleInstance();

            builder.RegisterType<Server.Services.Impl.Cache<string, DocumentDirectoryDataModel>>()
                .As<ICache<string, DocumentDirectoryDataModel>>()
                .SingleInstance();

            // Keyed by long, so lookups of User entries use a numeric key; a cache with string
            // keys for the same value type would be a different service type.
            builder.RegisterType<Server.Services.Impl.Cache<long, User>>()
                .As<ICache<long, User>>()
                .SingleInstance();

            builder.RegisterType<Server.Services.Impl.Cache<string, MethodCallIteration>>()
                .As<ICache<string, MethodCallIteration>>()
                .SingleInstance();


            // One singleton serves every consumer of ICache<string, byte[]>, so all of them write
            // into one key space and their keys must not collide.
            builder.RegisterType<Server.Services.Impl.Cache<string, byte[]>>()
                .As<ICache<string, byte[]>>()
                .SingleInstance();

            builder.RegisterType<Server.Services.Impl.Cache<string, List<DocumentDirectoryDataModel>>>()
                .As<ICache<string, List<DocumentDirectoryDataModel>>>()
                .SingleInstance();

            // The same shared-key-space rule holds here: any two callers using ICache<string,
            // string> with the same key read and overwrite each other's value.
            builder.RegisterType<Server.Services.Impl.Cache<string, string>>()
                .As<ICache<string, string>>()
                .SingleInstance();


            builder.RegisterType<Server.Services.Impl.Cache<string, UserAccessRight>>()
                .As<ICache<string, UserAccessRight>>()
                .SingleInstance();

            builder.RegisterType<Server.Services.Impl.Cache<long, UserMetrics>>()
                .As<ICache<long, UserMetrics>>()
                .SingleInstance();

            // CounterContainer<Customer> and the non-generic CounterContainer are distinct types,
            // so these two registrations give two independent caches.
            builder.RegisterType<Server.Services.Impl.Cache<string, CounterContainer<Customer>>>()
                .As<ICache<string, CounterContainer<Customer>>>()
                .SingleInstance();

            builder.RegisterType<Server.Services.Impl.Cache<string, CounterContainer>>()
                .As<ICache<string, CounterContainer>>()
                .SingleInstance();

            builder.RegisterType<Server.Services.Impl.Cache<string, UserActivity>>()
                .As<ICache<string, UserActivity>>()
                .SingleInstance();


            builder.RegisterType<Server.Services.Impl.Cache<string, CustomerSettingDataModel>>()
                .As<ICache<string, CustomerSettingDataModel>>()
                .SingleInstance();

            builder.RegisterType<Server.Services.Impl.Cache<string, AdminAddRoleToUser>>()
                .As<ICache<string, AdminAddRoleToUser>>()
                .SingleInstance();

            builder.RegisterType<Server.Services.Impl.Cache<string, UserManagerContainer>>()
                .As<ICache<string, UserManagerContainer>>()
                .SingleInstance();

            builder.RegisterType<Server.Services.Impl.Cache<string, EventNotification>>()
                .As<ICache<string, EventNotification>>()
                .SingleInstance();

            builder.RegisterType<Server.Services.Impl.Cache<string, List<Role>>>()
                .As<ICache<string, List<Role>>>()
                .SingleInstance();
        }

        /// <summary>
        /// Registers loggers first, then caches through InstallCache, then security, storage and
        /// domain services, and ends with ChatService.
        /// </summary>
        private static void RegisterService(ContainerBuilder builder)
        {
            // Two logger adapters for two different ILocalLogger interfaces, the storage contracts
            // one and the Bralanor.Msa.Common one served by BaseLocalLogger; each consumer gets
            // the adapter matching the interface it asks for.
            builder.RegisterType<StorageLocalLogger>().As<Server.Contracts.ILocalLogger>().SingleInstance();

            builder.RegisterType<BaseLocalLogger>().As<Bralanor.Msa.Common.ILocalLogger>().SingleInstance();

            builder.RegisterType<LicenseService>().As<Server.Services.ILicenseService>().SingleInstance();

            // Caches are registered only from here, so they enter the container as part of
            // RegisterService.
            InstallCache(builder);

            builder.RegisterType<SecuritySettings>().As<ISecuritySettings>().SingleInstance();

            builder.RegisterType<DefaultPasswordService>().As<IPasswordService>().SingleInstance();

            builder.RegisterType<CsCryptoStorageService>().As<ICsCryptoStorageService>().SingleInstance();
            
            builder.RegisterType<AuthService>().As<IAuthService>().SingleInstance();

            builder.RegisterType<ServiceRegistryFactory>().As<IServiceRegistryFactory>().SingleInstance();

            builder.RegisterType<S3Settings>().As<IS3Settings>().SingleInstance();

            // Both local-storage factories are registered whichever persistent storage branch
            // below is taken.
            builder.RegisterType<FolderLocalStorageFactory>().As<IFolderLocalStorageFactory>().SingleInstance();

            builder.RegisterType<FileLocalStorageFactory>().As<IFileLocalStorageFactory>().SingleInstance();

            // Exactly one folder/file storage pair is registered: S3 when IsS3 is true (checked
            // first, so it wins even if IsLocalFs is also true), the local file system pair when
            // only IsLocalFs is true, and otherwise the HTTP folder service with
            // PersistFileStorageService. Example: IsS3 false and IsLocalFs true gives
            // PersistFolderStorageServiceLocal and PersistFileStorageServiceLocal.
            if (RepositoryLoad.IsS3)
            {
                builder.RegisterType<S3PersistFolderStorageService>().As<IPersistFolderStorageService>().SingleInstance();

                builder.RegisterType<S3PersistFileStorageService>().As<IPersistFileStorageService>().SingleInstance();
            }
            else if (RepositoryLoad.IsLocalFs)
            {
                builder.RegisterType<PersistFolderStorageServiceLocal>().As<IPersistFolderStorageService>().SingleInstance();

                builder.RegisterType<PersistFileStorageServiceLocal>().As<IPersistFileStorageService>().SingleInstance();
            }
            else
            {
                builder.RegisterType<PersistFolderStorageServiceHttp>().As<IPersistFolderStorageService>().SingleInstance();

                builder.RegisterType<PersistFileStorageService>().As<IPersistFileStorageService>().SingleInstance();
            }

            builder.RegisterType<UserActionService>().As<IUserActionService>().SingleInstance();

            builder.RegisterType<AccessRightsService>().As<IAccessRightsService>().SingleInstance();

            builder.RegisterType<FileService>().As<IFileService>().SingleInstance();

            builder.RegisterType<JwtDocumentServerManager>().As<IJwtManager>().SingleInstance();

            builder.RegisterType<LinkService>().As<ILinkService>().SingleInstance();

            builder.RegisterType<DocumentService>().As<IDocumentService>().SingleInstance();

            builder.RegisterType<EventService>().As<IEventService>().SingleInstance();

            builder.RegisterType<ProfileService>().As<IProfileService>().SingleInstance();

            builder.RegisterType<CalDavMapperService>().As<ICalDavMapperService>().SingleInstance();

            builder.RegisterType<DavCalendarService>().As<IDavCalendarService>().SingleInstance();

            builder.RegisterType<ShortLinkService>().As<IShortLinkService>().SingleInstance();

            builder.RegisterType<SharedService>().As<ISharedService>().SingleInstance();

            builder.RegisterType<CalendarService>().As<ICalendarService>().SingleInstance();

            builder.RegisterType<NotificationService>().As<INotificationService>().SingleInstance();

            builder.RegisterType<DirectoryService>().As<IDirectoryService>().SingleInstance();

            builder.RegisterType<ApiService>().As<IApiService>().SingleInstance();

            builder.RegisterType<DocumentSearchServiceSettings>().As<ISearchServiceSettings>().SingleInstance();

            builder.RegisterType<ContactsIndexingService>().As<IContactsIndexingService>().SingleInstance();

            builder.RegisterType<ContactAccessService>().As<IContactAccessService>().SingleInstance();

            builder.RegisterType<AddressService>().As<IAddressService>().SingleInstance();

            builder.RegisterType<CustomersService>().As<ICustomersService>().SingleInstance();

            builder.RegisterType<CustomerSettingsService>().As<ICustomerSettingsService>().SingleInstance();

            builder.RegisterType<EventInvitationService>().As<IEventInvitationService>().SingleInstance();

            builder.RegisterType<EmailFetchService>().As<IEmailFetchService>().SingleInstance();
            builder.RegisterType<CreatePathService>().As<ICreatePathService>().SingleInstance();

            // Called last, so the chat, push and settings registrations come after all the
            // services above.
            ChatService(builder);
        }

        private static void ChatService(ContainerBuilder builder)
        {
            // Settings and chat repository registrations come from RepositoryLoad ahead of the
            // managers below; Autofac resolves constructor dependencies lazily at resolve time, so
            // this order matters only when a service type is registered twice.
            RepositoryLoad.SettingsLoad(builder);

            RepositoryLoad.ChatServiceRepository(builder);

            // Push services are registered only through ChatService, so they are present whenever
            // RegisterService runs.
            PushServices(builder);

            builder.RegisterType<AvatarUploadService>().As<IAvatarUploadService>().SingleInstance();

            builder.RegisterType<ContactManager>().As<IContactManager>().SingleInstance();

            builder.RegisterType<ChatMemberManager>().As<IChatMemberManager>().SingleInstance();

            builder.RegisterType<EmailFolderService>().As<IEmailFolderService>().SingleInstance();

            builder.RegisterType<EmailService>().As<IEmailService>().SingleInstance();

            builder.RegisterType<AddressBookService>().As<IAddressBookService>().SingleInstance();

            builder.RegisterType<EmailServerIntegrationService>().As<IEmailServerIntegrationService>().SingleInstance();

            builder.RegisterType<UserRelationManager>().As<IUserRelationManager>().SingleInstance();

            builder.RegisterType<ChatUserManager>().As<IChatUserManager>().SingleInstance();

            builder.RegisterType<UserManager>().As<IUserManager>().SingleInstance();

            builder.RegisterType<DeviceManager>().As<IDeviceManager>().SingleInstance();

            builder.RegisterType<EmailBuilder>().As<IEmailBuilder>().SingleInstance();


            builder.RegisterType<UserService>().As<IUserService>().SingleInstance();

            builder.RegisterType<AuthTokenService>().As<IAuthTokenService>().SingleInstance();

            builder.RegisterType<RegistrationManager>().As<IRegistrationManager>().SingleInstance();


            // The provider and its settings are both singletons, so the provider works with one
            // settings object for its whole lifetime.
            builder.RegisterType<BalancerSettings>().As<IBalancerSettings>().SingleInstance();

            builder.RegisterType<BalancerProvider>().As<IBalancerProvider>().SingleInstance();


            builder.RegisterType<ProjectService>().As<IProjectService>().SingleInstance();

            builder.RegisterType<ProjectNotificationsService>().As<IProjectNotificationsService>().SingleInstance();

            builder.RegisterType<MessageSettingsService>().As<IMessageSettingsService>().SingleInstance();

            builder.RegisterType<SearchContactsService>().As<ISearchContactsService>().SingleInstance();

            builder.RegisterType<AvatarManager>().As<IAvatarManager>().SingleInstance();

            builder.RegisterType<SearchDocumentService>().As<ISearchDocumentService>().SingleInstance();

            builder.RegisterType<SearchEmailService>().As<ISearchEmailService>().SingleInstance();

            builder.RegisterType<IpFilterService>().As<IIpFilterService>().SingleInstance();

        }

        /// <summary>
        /// NovellLdapProviderAuthService is the only ILdapProviderAuthService registered in this
        /// file, so a component asking for that interface gets it by default.
        /// </summary>
        private static void LDapService(this ContainerBuilder builder)
        {
            builder.RegisterType<NovellLdapProviderAuthService>().As<ILdapProviderAuthService>().SingleInstance();

            builder.RegisterType<LdapProviderResolver>().As<ILdapProviderResolver>().SingleInstance();

            builder.RegisterType<LdapListSettings>().As<ILdapListSettings>().SingleInstance();

            builder.RegisterType<LdapExportService>().As<ILdapExportService>().SingleInstance();
        }

        /// <summary>
        /// No access modifier is given, so this is private like the other helpers; it is called
        /// only from ChatService.
        /// </summary>
        static void PushServices(ContainerBuilder builder)
        {
            builder.RegisterType<PushSettings>().As<Server.Services.Impl.Managers.IPushSettings>().SingleInstance();

            builder.RegisterType<ClientApplicationTypesManager>().As<IClientApplicationTypesManager>().SingleInstance();

            builder.RegisterType<ChatManager>().As<IChatManager>().SingleInstance();

            builder.RegisterType<ChatPushManager>().As<IChatPushManager>().SingleInstance();
        }


        /// <summary>
        /// Registers the export service of the users.
        /// </summary>
        private static void InstallExportUsers(ContainerBuilder builder)
        {
            builder.RegisterType<ExportUsersService>().As<IExportUsersService>().SingleInstance();
        }

        /// <summary>
        /// None of the interfaces registered here is registered anywhere else in this file, so
        /// placing this step after export users and before LDAP has no effect on which
        /// implementation resolves.
        /// </summary>
        private static void InstallAdmin(this ContainerBuilder builder)
        {
            builder.RegisterType<UserQuotaService>().As<IUserQuotaService>().SingleInstance();

            builder.RegisterType<ModuleAccessService>().As<IModuleAccessService>().SingleInstance();

            builder.RegisterType<RegistrationService>().As<IRegistrationService>().SingleInstance();

            builder.RegisterType<EmailNotifyService>().As<IEmailNotifyService>().SingleInstance();

            builder.RegisterType<EmailDomainsService>().As<IEmailDomainsService>().SingleInstance();

            builder.RegisterType<ConfirmService>().As<IConfirmService>().SingleInstance();

            builder.RegisterType<ModuleUrlDataService>().As<IModuleUrlDataService>().SingleInstance();

            builder.RegisterType<ExportUserOtherSystemService>().As<IExportUserOtherSystemService>().SingleInstance();

            builder.RegisterType<CommonSettingsService>().As<ICommonSettingsService>().SingleInstance();
        }
    }
}
