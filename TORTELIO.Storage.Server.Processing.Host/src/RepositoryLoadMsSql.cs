/*
 * Extension methods on an Autofac ContainerBuilder map repository implementations, mostly from the
 * Dal.Impl namespaces, to their contract interfaces. A few services are mapped the same way. Every
 * mapping is SingleInstance, so once the container is built, each registration yields one object
 * that every consumer shares. The methods only record registrations, and nothing is constructed
 * here. RegisterRepositoryMs covers most areas and calls RegisterPaymentsMs itself.
 * ChatServiceRepositoryMs, SettingsLoadMs and InitEmailsMs are separate entry points, so a host
 * must call them too if it needs their interfaces; resolving an interface that was never
 * registered makes Autofac throw.
 */
using Autofac;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Contracts.Services.Files;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Dal.Addresses;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Avatars;
using TORTELIO.Storage.Server.Dal.Calendars;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Dal.Core;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Dal.Favorites;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.GenericViews;
using TORTELIO.Storage.Server.Dal.Geo;
using TORTELIO.Storage.Server.Dal.Groups;
using TORTELIO.Storage.Server.Dal.Licenses;
using TORTELIO.Storage.Server.Dal.Messages;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Dal.Profile;
using TORTELIO.Storage.Server.Dal.Projects;
using TORTELIO.Storage.Server.Dal.Reactions;
using TORTELIO.Storage.Server.Dal.Reads;
using TORTELIO.Storage.Server.Dal.Settings;
using TORTELIO.Storage.Server.Dal.UserActions;
using TORTELIO.Storage.Server.Dal.Users;
using TORTELIO.Storage.Server.Dal.UserQuotas;
using TORTELIO.Storage.Server.Processing.Services.Files;

namespace TORTELIO.Storage.Server.Processing.Host
{
    /// <summary>
    /// Static so its methods can be extension methods on ContainerBuilder. It keeps no state of its
    /// own: every registration lives in the builder passed in, and takes effect only when that
    /// builder's container is built.
    /// </summary>
    public static class RepositoryLoadMsSql
    {
        // Chat services
        public static void ChatServiceRepositoryMs(this ContainerBuilder builder)
        {
            // Maps three interfaces, including IClientsRepository, whose implementation comes from
            // the Auth implementation namespace rather than Chats. Within this class only this
            // method registers those three, so a host that calls RegisterRepositoryMs alone cannot
            // resolve them unless they are registered elsewhere. Because As<> exposes only the
            // named interface, resolving a concrete class such as CodesRepository directly fails.
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Chats.ConfirmRequestsRepository>().As<IConfirmRequestsRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Chats.CodesRepository>().As<ICodesRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Auth.ClientsRepository>().As<IClientsRepository>().SingleInstance();
        }

        //Payments------------------------------------------------------------
        public static void RegisterPaymentsMs(this ContainerBuilder containerBuilder)
        {
            // RegisterRepositoryMs calls this first, so its callers get these five payment
            // mappings without invoking it separately. If a host also calls it directly, each
            // mapping is added twice: Autofac then resolves the later one for a single dependency,
            // and an IEnumerable<T> dependency receives both instances.
            containerBuilder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Payments.EmailScheduleRepository>().As<IEmailScheduleRepository>().SingleInstance();
            containerBuilder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Payments.TenantRepository>().As<ITenantRepository>().SingleInstance();
            containerBuilder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Payments.TenantQuotaRepository>().As<ITenantQuotaRepository>().SingleInstance();
            containerBuilder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Payments.PaymentTariffRepository>().As<IPaymentTariffRepository>().SingleInstance();
            containerBuilder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Payments.PaymentOrderRepository>().As<IPaymentOrderRepository>().SingleInstance();
        }

        // User Settings
        public static void SettingsLoadMs(this ContainerBuilder builder)
        {
            // Besides four settings repositories, this method registers two services,
            // UserSettingsService and FileMigrationService. As singletons, they have their
            // constructor dependencies resolved once from the root scope, and those dependencies
            // are held for the container's whole lifetime.
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Settings.FeedbackRepository>().As<IFeedbackRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Settings.DeviceSettingsRepository>().As<IDeviceSettingsRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Settings.CustomerSettingsRepository>().As<ICustomerSettingsRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Settings.UserSettingsRepository>().As<IUserSettingsRepository>().SingleInstance();
            // The service interface is written with global:: and its full namespace because
            // Services.Settings is not among this file's usings.
            builder.RegisterType<global::TORTELIO.Storage.Server.Services.Impl.Settings.UserSettingsService>()
                .As<global::TORTELIO.Storage.Server.Services.Settings.IUserSettingsService>().SingleInstance();

            // FileMigrationService comes from the imported Processing.Services.Files namespace
            // rather than from a Dal.Impl type. Calling this settings method is therefore also
            // what makes IFileMigrationService resolvable.
            builder.RegisterType<FileMigrationService>()
                .As<IFileMigrationService>().SingleInstance();
        }

        // Emails
        public static void InitEmailsMs(this ContainerBuilder builder)
        {
            // Registers ten email repositories, each as its own singleton. Autofac creates each
            // object on its first resolve rather than here, so a constructor failure in any of
            // them appears when a consumer is first built, not when this method runs.
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Emails.EmailAttachmentRepository>().As<IEmailAttachmentRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Emails.EmailServerRepository>().As<IEmailServerRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Emails.EmailMessageRepository>().As<IEmailMessageRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Emails.UserEmailRepository>().As<IUserEmailRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Emails.EmailFolderRepository>().As<IEmailFolderRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Emails.UserEmailSettingsRepository>().As<IUserEmailSettingsRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Emails.EmailAddressBookRepository>().As<IEmailAddressBookRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Emails.EmailLabelRepository>().As<IEmailLabelRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Emails.EmailDomainsRepository>().As<IEmailDomainsRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Emails.EmailMessageSnoozeRepository>().As<IEmailMessageSnoozeRepository>().SingleInstance();
        }

        // Module registration
        public static void RegisterRepositoryMs(this ContainerBuilder builder)
        {
            // payments
            builder.RegisterPaymentsMs();

            // Geo
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Geo.GeoNamesRepository>().As<IGeoNamesRepository>().SingleInstance();

            // Reactions
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Reactions.UserReactionRepository>().As<IUserReactionRepository>().SingleInstance();

            // Favorite
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Favorites.UserFavoriteRepository>().As<IUserFavoriteRepository>().SingleInstance();

            // User action
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Reads.UserReadRepository>().As<IUserReadRepository>().SingleInstance();

            // Task
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Messages.TaskRepository>().As<ITaskRepository>().SingleInstance();

            // Messages
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Messages.ShortLinkRepository>().As<IShortLinkRepository>().SingleInstance();

            // License
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Licenses.LicenseRepository>().As<ILicenseRepository>().SingleInstance();

            // Avatars
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Avatars.AvatarsRepository>().As<IAvatarsRepository>().SingleInstance();

            // Contacts
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Contacts.ContactRepository>().As<IContactRepository>().SingleInstance();

            // Notifications
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Notifications.EventNotificationRepository>().As<IEventNotificationRepository>().SingleInstance();
            // Like every mapping in this class, each of these maps one implementation to exactly
            // one interface. A consumer asking for another interface the class might implement
            // gets nothing from these lines.
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Notifications.NotificationRepository>().As<INotificationRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Notifications.UserTelegramRepository>().As<IUserTelegramRepository>().SingleInstance();

            // Files
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Files.FileRepository>().As<IFileRepository>().SingleInstance();

            // Events
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Events.EventCategoryRepository>().As<IEventCategoryRepository>().SingleInstance();
            // These event repositories are registered before EventRepository, but the order does
            // not affect wiring. Autofac matches constructor parameters only after the container
            // is built, so any registration in this builder can satisfy another regardless of
            // position.
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Events.EventAttendingRepository>().As<IEventAttendingRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Events.EventRecurringRepository>().As<IEventRecurringRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Events.EventExceptionRepository>().As<IEventExceptionRepository>().SingleInstance();

            // The calendar and user address book repositories sit in the events block but come
            // from the Dal.Impl.Calendars namespace. Moving them to another method changes nothing
            // as long as that method still runs on the same builder.
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Calendars.UserAddressBookRepository>().As<IUserAddressBookRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Calendars.CalendarRepository>().As<ICalendarRepository>().SingleInstance();

            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Events.EventRepository>().As<IEventRepository>().SingleInstance();

            // Messages
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Messages.MessageSettingsRepository>().As<IMessageSettingsRepository>().SingleInstance();

            // File items

            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Files.DirectoryHierarchyRepository>().As<IDirectoryHierarchyRepository>().SingleInstance();
            // One shared instance of each file repository serves every caller for the container's
            // life. Concurrent requests therefore reach the same object, and per-call data has to
            // travel through method arguments rather than instance fields.
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Files.DocumentDirectoryRepository>().As<IDocumentDirectoryRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Files.StorageConfigurationRepository>().As<IStorageConfigurationRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Files.LinkItemRepository>().As<ILinkItemRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Dal.Postgre.Impl.Files.ExportedDirectoryRepository>().As<IExportedDirectoryRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Files.ExportedDocumentRepository>().As<IExportedDocumentRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Files.DocumentRepository>().As<IDocumentRepository>().SingleInstance();

            // Roles and Settings
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Auth.RoleAccessRightsRepository>().As<IRoleAccessRightsRepository>().SingleInstance();
            // Access-rights, user-action, statistic and application repositories follow the same
            // one-interface, one-singleton pattern. Replacing any of them means registering
            // another type for the same interface; the registration made last becomes the default.
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Auth.UserAccessRightsRepository>().As<IUserAccessRightsRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.UserActions.UserActionRepository>().As<IUserActionRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Core.StatisticRepository>().As<IStatisticRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Core.ApplicationRepository>().As<IApplicationRepository>().SingleInstance();

            // Users
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Auth.AccessTokenRepository>().As<IAccessTokenRepository>().SingleInstance();
            // The user-related block maps thirteen repositories across the Auth, Groups,
            // GenericViews, Addresses, Profile, Users and UserQuotas implementation namespaces,
            // each to the contract interface imported for it above.
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Auth.CustomerRepository>().As<ICustomerRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Groups.GroupRepository>().As<IGroupRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.GenericViews.GenericViewRepository>().As<IGenericViewRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Auth.UserRepository>().As<IUserRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Auth.DeviceRepository>().As<IDeviceRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Auth.RoleRepository>().As<IRoleRepository>().SingleInstance();
            // Both address repositories come from Dal.Impl.Addresses and resolve independently,
            // each as its own single shared instance.
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Addresses.UploadAddressRepository>().As<IUploadAddressRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Addresses.AddressRepository>().As<IAddressRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Profile.ProfileFiltersRepository>().As<IProfileFiltersRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Profile.ProfileUsersRepository>().As<IProfileUsersRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Auth.AuthUserActionsRepository>().As<IAuthUserActionsRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Users.UserPositionsRepository>().As<IUserPositionsRepository>().SingleInstance();
            // UserQuotasRepository is the last user-related mapping. Its interface comes from the
            // Dal.UserQuotas using above, which is separate from the payments quota interface
            // registered in RegisterPaymentsMs.
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.UserQuotas.UserQuotasRepository>().As<IUserQuotasRepository>().SingleInstance();

            // Email
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Emails.EmailDomainsRepository>().As<IEmailDomainsRepository>().SingleInstance();

            // Projects
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Projects.ProjectAttachmentRepository>().As<IProjectAttachmentRepository>().SingleInstance();
            // Eight project repositories, from attachments through tasks, are each mapped to their
            // matching interface. Code that needs several of them must ask for each interface
            // separately, because no single registration groups them.
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Projects.ProjectLabelRepository>().As<IProjectLabelRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Projects.ProjectRepository>().As<IProjectRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Projects.ProjectSprintRepository>().As<IProjectSprintRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Projects.ProjectTaskActivityRepository>().As<IProjectTaskActivityRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Projects.ProjectTaskAttributeRepository>().As<IProjectTaskAttributeRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Projects.ProjectTaskLabelLinkRepository>().As<IProjectTaskLabelLinkRepository>().SingleInstance();
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Projects.ProjectTaskRepository>().As<IProjectTaskRepository>().SingleInstance();

            // Invites
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Events.EventEmailInviteRepository>().As<IEventEmailInviteRepository>().SingleInstance();
            // ProjectSettingsRepository is registered under the invites heading next to
            // EventEmailInviteRepository, but it is mapped to IProjectSettingsRepository like the
            // other project types.
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Projects.ProjectSettingsRepository>().As<IProjectSettingsRepository>().SingleInstance();

            // Project linked to tables
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Projects.ProjectFlexibleTableLinkRepository>().As<global::TORTELIO.Storage.Dal.Projects.IProjectFlexibleTableLinkRepository>().SingleInstance();

            // MigratedFilesRepository
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Files.MigratedFilesRepository>().As<IMigratedFilesRepository>().SingleInstance();
            // EntityLifetimeRepository is the final mapping. Autofac disposes a singleton that
            // implements IDisposable only when the container itself is disposed, so like every
            // instance registered here it stays alive until the host shuts the container down.
            builder.RegisterType<global::TORTELIO.Storage.Server.Dal.Impl.Core.EntityLifetimeRepository>().As<IEntityLifetimeRepository>().SingleInstance();
        }
    }
}
