/*
 * Fills an Autofac ContainerBuilder with the Ms set of repositories and services, binding each to
 * its interface as a single shared instance. RepositoryLoad calls ChatServiceRepositoryMs,
 * SettingsLoadMs and RegisterRepositoryMs when IsMs is true. SettingsLoadMs in turn calls
 * InitEmailsMs, and RegisterRepositoryMs calls RegisterPaymentsMs before its own registrations.
 * The implementations come from both the Server.Dal.Impl and the Dal.Postgre.Impl namespaces.
 * Registration order matters only where an interface is registered more than once, because Autofac
 * then resolves the last registration.
 */
using Autofac;
using TORTELIO.Payments.Services;
using TORTELIO.Payments.Contracts;
using TORTELIO.Payments.Contracts.Repositories;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Addresses;
using TORTELIO.Storage.Server.Dal.Avatars;
using TORTELIO.Storage.Server.Dal.Calendars;
using TORTELIO.Storage.Server.Dal.Geo;
using TORTELIO.Storage.Server.Dal.Chats;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Dal.Core;
using TORTELIO.Storage.Server.Dal.Departments;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Dal.Favorites;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Groups;
using TORTELIO.Storage.Server.Dal.Impl.Departments;
using TORTELIO.Storage.Server.Dal.Licenses;
using TORTELIO.Storage.Server.Dal.Messages;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Dal.Reactions;
using TORTELIO.Storage.Server.Dal.Reads;
using TORTELIO.Storage.Server.Dal.UserNotes;
using TORTELIO.Storage.Server.Dal.Profile;
using TORTELIO.Storage.Server.Dal.Projects;
using TORTELIO.Storage.Server.Dal.Settings;
using TORTELIO.Storage.Server.Dal.UserActions;
using TORTELIO.Storage.Server.Dal.Users;
using TORTELIO.Storage.Server.Dal.UserQuotas;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Contracts.V2.Calls;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Services.Impl.Settings;
using TORTELIO.Storage.Server.Services.Settings;
using ITaskRepository = TORTELIO.Storage.Server.Contracts.UserTasks.ITaskRepository;
using IPaymentTariffRepository = TORTELIO.Storage.Server.Contracts.Payments.Repositories.IPaymentTariffRepository;

namespace TORTELIO.Storage.HostBase
{
    /// <summary>
    /// The class keeps no state, so calling one of its methods twice on the same builder adds a
    /// second registration for every interface that method covers.
    /// </summary>
    public static class RepositoryLoadMsSql
    {
        /// <summary>
        /// Registers the chat, confirmation, code and client repositories;
        /// RepositoryLoad.ChatServiceRepository adds the local storage factories and the clock
        /// before calling this.
        /// </summary>
        public static void ChatServiceRepositoryMs(this ContainerBuilder builder)
        {
            // DepartmentsRepository comes from the imported Dal.Impl.Departments namespace, unlike
            // the fully qualified types below it.
            builder.RegisterType<DepartmentsRepository>().As<IDepartmentsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Chats.ConfirmRequestsRepository>().As<IConfirmRequestsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Chats.CodesRepository>().As<ICodesRepository>().SingleInstance();

            // ChatLocationRepository is the only chat repository in this method taken from
            // Dal.Postgre.Impl rather than Server.Dal.Impl.
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Chats.ChatLocationRepository>().As<IChatLocationRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Chats.ChatUserRelationsRepository>().As<IChatUserRelationsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Chats.ChatUserRecommendationRepository>().As<IChatUserRecommendationRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Chats.ChatRepository>().As<IChatRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Chats.ChatRoomRepository>().As<IChatRoomRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Chats.ChatMessageRepository>().As<IChatMessageRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Chats.ChatMemberRepository>().As<IChatMemberRepository>().SingleInstance();
            // IChatUserRelationsRepository is registered a second time here with the same type as
            // above. Autofac keeps both: it resolves this later one for a single dependency and
            // yields two separate shared instances if the service is requested as a collection.
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Chats.ChatUserRelationsRepository>().As<IChatUserRelationsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Chats.ChatCallsRepository>().As<IChatCallsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Chats.ChatCallsHistoryRepository>().As<IChatCallsHistoryRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Chats.ChatEncryptionRepository>().As<IChatEncryptionRepository>().SingleInstance();
            // IClientsRepository comes from the Auth namespace even though it is registered with
            // the chat set.
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Auth.ClientsRepository>().As<IClientsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Chats.ClientApplicationTypesRepository>().As<IClientApplicationTypesRepository>().SingleInstance();
        }

        /// <summary>
        /// Registers the payment, tenant, quota and email scheduling types. RegisterRepositoryMs
        /// calls this first, so any interface registered both here and later in
        /// RegisterRepositoryMs resolves to the later registration.
        /// </summary>
        public static void RegisterPaymentsMs(this ContainerBuilder containerBuilder)
        {
            containerBuilder.RegisterType<UserAccessConfiguration>().As<IUserAccessConfiguration>().SingleInstance();
            containerBuilder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Payments.EmailScheduleRepository>().As<IEmailScheduleRepository>().SingleInstance();
            // IMessageSettingsRepository is registered again, with the same type, in
            // RegisterRepositoryMs; that later registration is the one Autofac resolves.
            containerBuilder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Messages.MessageSettingsRepository>().As<IMessageSettingsRepository>().SingleInstance();
            containerBuilder.RegisterType<R7CommonServiceSettings>().As<IR7CommonServiceSettings>().SingleInstance();
            containerBuilder.RegisterType<R7CommonService>().As<IR7CommonService>().SingleInstance();
            containerBuilder.RegisterType<EmailSenderService>().As<IEmailSenderService>().SingleInstance();
            // YooKassaPaymentService is the only IPaymentService bound in this class, so every
            // consumer of that interface receives it.
            containerBuilder.RegisterType<YooKassaPaymentService>().As<IPaymentService>().SingleInstance();
            containerBuilder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Payments.TenantRepository>().As<ITenantRepository>().SingleInstance();
            containerBuilder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Payments.TenantQuotaRepository>().As<ITenantQuotaRepository>().SingleInstance();
            // IPaymentTariffRepository here is the alias declared at the top, so the name binds to
            // the Server.Contracts.Payments.Repositories interface whatever the other imported
            // namespaces contain.
            containerBuilder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Payments.PaymentTariffRepository>().As<IPaymentTariffRepository>().SingleInstance();
            containerBuilder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Payments.PaymentOrderRepository>().As<IPaymentOrderRepository>().SingleInstance();
            // YooKassaConfiguration is exposed only as its own class, so consumers must depend on
            // the concrete type; no interface registered here resolves to it.
            containerBuilder.RegisterType<YooKassaConfiguration>().As<YooKassaConfiguration>().SingleInstance();
        }


        /// <summary>
        /// Registers the email repositories through InitEmailsMs, then the settings repositories
        /// and UserSettingsService; RepositoryLoad.SettingsLoad calls this only when IsMs is true.
        /// </summary>
        public static void SettingsLoadMs(this ContainerBuilder builder)
        {
            builder.InitEmailsMs();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Settings.FeedbackRepository>().As<IFeedbackRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Settings.DeviceSettingsRepository>().As<IDeviceSettingsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Settings.CustomerSettingsRepository>().As<ICustomerSettingsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Settings.UserSettingsRepository>().As<IUserSettingsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Settings.NewsFeedRepository>().As<INewsFeedRepository>().SingleInstance();
            // As a single instance, UserSettingsService receives its constructor dependencies
            // once, when it is first resolved, and holds them for the life of the container.
            builder.RegisterType<UserSettingsService>().As<IUserSettingsService>().SingleInstance();
        }

        /// <summary>
        /// Because this method is public, it can also be called on its own; calling it in addition
        /// to SettingsLoadMs would register each email repository twice, with the later copy
        /// resolved.
        /// </summary>
        public static void InitEmailsMs(this ContainerBuilder builder)
        {
            // The email repositories come from both namespaces: the attachment, folder, address
            // book, label and domain ones from Dal.Postgre.Impl, and the server, message, user
            // email and settings ones from Server.Dal.Impl.
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Emails.EmailAttachmentRepository>().As<IEmailAttachmentRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Emails.EmailServerRepository>().As<IEmailServerRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Emails.EmailMessageRepository>().As<IEmailMessageRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Emails.UserEmailRepository>().As<IUserEmailRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Emails.EmailFolderRepository>().As<IEmailFolderRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Emails.UserEmailSettingsRepository>().As<IUserEmailSettingsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Emails.EmailAddressBookRepository>().As<IEmailAddressBookRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Emails.EmailLabelRepository>().As<IEmailLabelRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Emails.EmailDomainsRepository>().As<IEmailDomainsRepository>().SingleInstance();
        }

        /// <summary>
        /// Registers most of the repositories: geo, reactions, tasks, files, calendars, events,
        /// auth, users, profiles and projects. RepositoryLoad.RegisterRepository adds the CalDav
        /// and community server types before calling this.
        /// </summary>
        public static void RegisterRepositoryMs(this ContainerBuilder builder)
        {
            // Because payments are registered first, the MessageSettingsRepository registration
            // below comes later and is the one Autofac resolves.
            builder.RegisterPaymentsMs();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Geo.GeoNamesRepository>().As<IGeoNamesRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Reactions.UserReactionRepository>().As<IUserReactionRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Favorites.UserFavoriteRepository>().As<IUserFavoriteRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Reads.UserReadRepository>().As<IUserReadRepository>().SingleInstance();
            // ITaskRepository is the alias for the UserTasks contract, so this binds that
            // interface even though the implementation sits in a Messages namespace.
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Messages.TaskRepository>().As<ITaskRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Messages.ShortLinkRepository>().As<IShortLinkRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Licenses.LicenseRepository>().As<ILicenseRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Avatars.AvatarsRepository>().As<IAvatarsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Contacts.ContactRepository>().As<IContactRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Notifications.NotificationRepository>().As<INotificationRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Files.FileRepository>().As<IFileRepository>().SingleInstance();

            // UserAddressBookRepository is in the Calendars namespace and is a separate
            // registration from the IEmailAddressBookRepository added in InitEmailsMs.
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Calendars.UserAddressBookRepository>().As<IUserAddressBookRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Calendars.CalendarRepository>().As<ICalendarRepository>().SingleInstance();
            // The event sub-repositories for attending, categories, recurrence and exceptions come
            // from Dal.Postgre.Impl, while EventRepository itself comes from Server.Dal.Impl.
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Events.EventAttendingRepository>().As<IEventAttendingRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Events.EventCategoryRepository>().As<IEventCategoryRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Events.EventRecurringRepository>().As<IEventRecurringRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Events.EventExceptionRepository>().As<IEventExceptionRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Events.EventRepository>().As<IEventRepository>().SingleInstance();

            // This has the same type as the registration in RegisterPaymentsMs; both components
            // exist, each with its own shared instance, and this one answers single resolves.
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Messages.MessageSettingsRepository>().As<IMessageSettingsRepository>().SingleInstance();
            // Of the directory and document repositories, only ExportedDirectoryRepository is
            // taken from Dal.Postgre.Impl.
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Files.DirectoryHierarchyRepository>().As<IDirectoryHierarchyRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Files.DocumentDirectoryRepository>().As<IDocumentDirectoryRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Files.LinkItemRepository>().As<ILinkItemRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Files.ExportedDirectoryRepository>().As<IExportedDirectoryRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Files.ExportedDocumentRepository>().As<IExportedDocumentRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Files.DocumentRepository>().As<IDocumentRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Auth.RoleAccessRightsRepository>().As<IRoleAccessRightsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Auth.UserAccessRightsRepository>().As<IUserAccessRightsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.UserActions.UserActionRepository>().As<IUserActionRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Core.StatisticRepository>().As<IStatisticRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Core.ApplicationRepository>().As<IApplicationRepository>().SingleInstance();
            // The token, customer, user, device and role repositories are single instances, so one
            // object serves every caller and anything it holds in fields is shared between them.
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Auth.AccessTokenRepository>().As<IAccessTokenRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Auth.CustomerRepository>().As<ICustomerRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Groups.GroupRepository>().As<IGroupRepository>().SingleInstance();
            // UserInterestsRepository comes from the Chats namespace although it is registered
            // among the user repositories.
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Chats.UserInterestsRepository>().As<IUserInterestsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Auth.UserRepository>().As<IUserRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Auth.DeviceRepository>().As<IDeviceRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Auth.RoleRepository>().As<IRoleRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.UserNotes.UserNotesRepository>().As<IUserNotesRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Addresses.UploadAddressRepository>().As<IUploadAddressRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Addresses.AddressRepository>().As<IAddressRepository>().SingleInstance();
            // ProfileFiltersRepository comes from Dal.Postgre.Impl, while ProfileUsersRepository
            // on the next line comes from Server.Dal.Impl.
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Profile.ProfileFiltersRepository>().As<IProfileFiltersRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Profile.ProfileUsersRepository>().As<IProfileUsersRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Auth.AuthUserActionsRepository>().As<IAuthUserActionsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Users.UserPositionsRepository>().As<IUserPositionsRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.UserQuotas.UserQuotasRepository>().As<IUserQuotasRepository>().SingleInstance();

            // Among the project repositories, attachments and labels come from Server.Dal.Impl,
            // and the project, sprint, activity, attribute, label link, task and workflow ones
            // come from Dal.Postgre.Impl.
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Projects.ProjectAttachmentRepository>().As<IProjectAttachmentRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Projects.ProjectLabelRepository>().As<IProjectLabelRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Projects.ProjectRepository>().As<IProjectRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Projects.ProjectSprintRepository>().As<IProjectSprintRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Projects.ProjectTaskActivityRepository>().As<IProjectTaskActivityRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Projects.ProjectTaskAttributeRepository>().As<IProjectTaskAttributeRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Projects.ProjectTaskLabelLinkRepository>().As<IProjectTaskLabelLinkRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Projects.ProjectTaskRepository>().As<IProjectTaskRepository>().SingleInstance();
            builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Projects.ProjectWorkflowRepository>().As<IProjectWorkflowRepository>().SingleInstance();
            // No other method in this class registers IProductNotificationRepository, so this
            // registration is the one resolved.
            builder.RegisterType<TORTELIO.Storage.Server.Dal.Impl.Notifications.ProductNotificationRepository>().As<IProductNotificationRepository>().SingleInstance();
        }
    }
}
