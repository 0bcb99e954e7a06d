/*
 * Registers the classes from the Dal.Postgre.Impl namespaces, plus a few payment and settings
 * services, with an Autofac ContainerBuilder, and maps each concrete class to the interface its
 * consumers ask for. Each extension method covers one area and must be called on the builder
 * before Build. RegisterRepositoryPs also runs RegisterPaymentsPs, and SettingsLoadPs also runs
 * InitEmails, so calling the outer method brings in the inner set too. Every registration uses
 * SingleInstance: the container creates one object per registration on its first request and gives
 * that same object to every later consumer. Nothing here constructs an object or touches a
 * database; it only records mappings.
 */
using Autofac;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Dal.Postgre.Impl.Addresses;
using TORTELIO.Storage.Dal.Postgre.Impl.Auth;
using TORTELIO.Storage.Dal.Postgre.Impl.Avatars;
using TORTELIO.Storage.Dal.Postgre.Impl.Calendars;
using TORTELIO.Storage.Dal.Postgre.Impl.Chats;
using TORTELIO.Storage.Dal.Postgre.Impl.Contacts;
using TORTELIO.Storage.Dal.Postgre.Impl.Core;
using TORTELIO.Storage.Dal.Postgre.Impl.Emails;
using TORTELIO.Storage.Dal.Postgre.Impl.Events;
using TORTELIO.Storage.Dal.Postgre.Impl.Favorites;
using TORTELIO.Storage.Dal.Postgre.Impl.Files;
using TORTELIO.Storage.Dal.Postgre.Impl.Geo;
using TORTELIO.Storage.Dal.Postgre.Impl.Groups;
using TORTELIO.Storage.Dal.Postgre.Impl.Import;
using TORTELIO.Storage.Dal.Postgre.Impl.Licenses;
using TORTELIO.Storage.Dal.Postgre.Impl.Messages;
using TORTELIO.Storage.Dal.Postgre.Impl.Notifications;
using TORTELIO.Storage.Dal.Postgre.Impl.Payments;
using TORTELIO.Storage.Dal.Postgre.Impl.Profile;
using TORTELIO.Storage.Dal.Postgre.Impl.Projects;
using TORTELIO.Storage.Dal.Postgre.Impl.Reactions;
using TORTELIO.Storage.Dal.Postgre.Impl.Reads;
using TORTELIO.Storage.Dal.Postgre.Impl.Settings;
using TORTELIO.Storage.Dal.Postgre.Impl.UserActions;
using TORTELIO.Storage.Dal.Postgre.Impl.Users;
using TORTELIO.Storage.Dal.Postgre.Impl.UserNotes;
using TORTELIO.Storage.Dal.Postgre.Impl.UserQuotas;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Addresses;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Avatars;
using TORTELIO.Storage.Server.Dal.Calendars;
using TORTELIO.Storage.Server.Dal.Chats;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Dal.Core;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Dal.Favorites;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Geo;
using TORTELIO.Storage.Server.Dal.Groups;
using TORTELIO.Storage.Server.Dal.Import;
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
using TORTELIO.Storage.Server.Dal.UserNotes;
using TORTELIO.Storage.Server.Dal.UserQuotas;

namespace TORTELIO.Storage.HostBase
{
	/// <summary>
	/// Holds only extension methods on ContainerBuilder, so a host composes its container by
	/// calling whichever groups it needs, for example builder.RegisterRepositoryPs();
	/// builder.SettingsLoadPs();. Registrations added after Build are not seen by the built
	/// container.
	/// </summary>
	public static class RepositoryLoadPostgre
	{
		/// <summary>
		/// Registers the chat group together with the department, confirm-request, code and client
		/// repositories. It calls no other group, so any constructor dependency of these classes
		/// that is not registered here must be added by another method on the same builder before
		/// the first resolve.
		/// </summary>
		public static void ChatServiceRepositoryPs (this ContainerBuilder builder)
		{
			// Uses namespace-qualified names because the Departments namespaces are not in the
			// using list.
			builder.RegisterType<Dal.Postgre.Impl.Departments.DepartmentsRepository> ().As<Server.Dal.Departments.IDepartmentsRepository> ().SingleInstance ();
			builder.RegisterType<ConfirmRequestsRepository> ().As<IConfirmRequestsRepository> ().SingleInstance ();
			builder.RegisterType<CodesRepository> ().As<ICodesRepository> ().SingleInstance ();

			builder.RegisterType<ChatLocationRepository> ().As<IChatLocationRepository> ().SingleInstance ();

			builder.RegisterType<ChatUserRelationsRepository> ().As<IChatUserRelationsRepository> ().SingleInstance ();
			builder.RegisterType<ChatUserRecommendationRepository> ().As<IChatUserRecommendationRepository> ().SingleInstance ();

			builder.RegisterType<ChatRepository> ().As<IChatRepository> ().SingleInstance ();
			builder.RegisterType<ChatRoomRepository> ().As<IChatRoomRepository> ().SingleInstance ();
			builder.RegisterType<ChatMessageRepository> ().As<IChatMessageRepository> ().SingleInstance ();
			builder.RegisterType<ChatMemberRepository> ().As<IChatMemberRepository> ().SingleInstance ();
			builder.RegisterType<ChatUserRelationsRepository> ().As<IChatUserRelationsRepository> ().SingleInstance ();			
			// The call contracts live in Server.Contracts.V2.Calls, which is not imported, so
			// their interface names are written out; the implementation types resolve through the
			// usings above.
			builder.RegisterType<ChatCallsRepository>().As<Server.Contracts.V2.Calls.IChatCallsRepository>().SingleInstance ();
			builder.RegisterType<ChatCallsHistoryRepository>().As<Server.Contracts.V2.Calls.IChatCallsHistoryRepository>().SingleInstance ();
			builder.RegisterType<ChatEncryptionRepository>().As<Server.Contracts.Chat.Repositories.IChatEncryptionRepository>().SingleInstance ();
			
			builder.RegisterType<ClientsRepository> ().As<IClientsRepository> ().SingleInstance ();
			builder.RegisterType<ClientApplicationTypesRepository> ().As<IClientApplicationTypesRepository> ().SingleInstance ();
		}

		/// <summary>
		/// Registers the settings group. InitEmails runs first, so the email repositories are in
		/// place whenever this group is, and a host needs only this call to get both sets.
		/// </summary>
		public static void SettingsLoadPs (this ContainerBuilder builder)
		{
			builder.InitEmails ();

			builder.RegisterType<FeedbackRepository> ().As<IFeedbackRepository> ().SingleInstance ();
			builder.RegisterType<DeviceSettingsRepository> ().As<IDeviceSettingsRepository> ().SingleInstance ();
			builder.RegisterType<CustomerSettingsRepository> ().As<ICustomerSettingsRepository> ().SingleInstance ();
			builder.RegisterType<UserSettingsRepository> ().As<IUserSettingsRepository> ().SingleInstance ();
			builder.RegisterType<NewsFeedRepository> ().As<INewsFeedRepository> ().SingleInstance ();

			// The only service in this group rather than a repository. Autofac resolves its
			// constructor parameters on first request from everything the builder held at Build,
			// so anything it needs from another group must be registered on the same builder.
			builder.RegisterType<Server.Services.Impl.Settings.UserSettingsService> ().As<Server.Services.Settings.IUserSettingsService> ().SingleInstance ();
		}

		/// <summary>
		/// Public, so a host can register only the email repositories without the settings group;
		/// SettingsLoadPs calls it as well.
		/// </summary>
		public static void InitEmails (this ContainerBuilder builder)
		{
			builder.RegisterType<EmailAttachmentRepository> ().As<IEmailAttachmentRepository> ().SingleInstance ();
			builder.RegisterType<EmailServerRepository> ().As<IEmailServerRepository> ().SingleInstance ();
			builder.RegisterType<EmailMessageRepository> ().As<IEmailMessageRepository> ().SingleInstance ();
			builder.RegisterType<UserEmailRepository> ().As<IUserEmailRepository> ().SingleInstance ();
			builder.RegisterType<EmailFolderRepository> ().As<IEmailFolderRepository> ().SingleInstance ();
			builder.RegisterType<UserEmailSettingsRepository> ().As<IUserEmailSettingsRepository> ().SingleInstance ();
			builder.RegisterType<EmailAddressBookRepository> ().As<IEmailAddressBookRepository> ().SingleInstance ();
			builder.RegisterType<EmailLabelRepository> ().As<IEmailLabelRepository> ().SingleInstance ();
			builder.RegisterType<EmailDomainsRepository> ().As<IEmailDomainsRepository> ().SingleInstance ();
		}

		/// <summary>
		/// Registers the payment services, the tenant, quota, tariff and order repositories, and
		/// also the email-schedule and message-settings repositories. RegisterRepositoryPs calls
		/// this method, so a host that uses that method gets all of these without calling it
		/// directly.
		/// </summary>
		public static void RegisterPaymentsPs (this ContainerBuilder containerBuilder)
		{
			containerBuilder.RegisterType<Payments.Services.UserAccessConfiguration> ().As<Payments.Services.IUserAccessConfiguration> ().SingleInstance ();
			containerBuilder.RegisterType<EmailScheduleRepository> ().As<IEmailScheduleRepository> ().SingleInstance ();
			containerBuilder.RegisterType<MessageSettingsRepository> ().As<IMessageSettingsRepository> ().SingleInstance ();

			// Both types are singletons, so every consumer of IR7CommonServiceSettings sees the
			// same settings object for the container's lifetime.
			containerBuilder.RegisterType<Payments.Services.R7CommonServiceSettings> ().As<Payments.Contracts.IR7CommonServiceSettings> ().SingleInstance ();
			containerBuilder.RegisterType<Payments.Services.R7CommonService> ().As<Payments.Contracts.IR7CommonService> ().SingleInstance ();
			containerBuilder.RegisterType<Payments.Services.EmailSenderService> ().As<Payments.Services.IEmailSenderService> ().SingleInstance ();
			// This is the only IPaymentService mapping in the file, so every consumer of that
			// interface receives the one YooKassaPaymentService instance.
			containerBuilder.RegisterType<Payments.Services.YooKassaPaymentService> ().As<Payments.Contracts.IPaymentService> ().SingleInstance ();
			containerBuilder.RegisterType<TenantRepository> ().As<ITenantRepository> ().SingleInstance ();
			containerBuilder.RegisterType<TenantQuotaRepository> ().As<ITenantQuotaRepository> ().SingleInstance ();
			containerBuilder.RegisterType<PaymentTariffRepository> ().As<IPaymentTariffRepository> ().SingleInstance ();
			// Exposed through the interface in Payments.Contracts.Repositories, not through a
			// Server.Dal interface, so consumers must ask for that exact type.
			containerBuilder.RegisterType<PaymentOrderRepository> ().As<Payments.Contracts.Repositories.IPaymentOrderRepository> ().SingleInstance ();

			// Registered as its own concrete type instead of an interface. Consumers must
			// therefore request YooKassaConfiguration itself; a request for any interface it
			// implements will not resolve through this registration.
			containerBuilder.RegisterType<Payments.Services.YooKassaConfiguration> ().As<Payments.Services.YooKassaConfiguration> ().SingleInstance ();
		}

		/// <summary>
		/// Registers the general repository set. It adds ISessionProvider and IConnectionProvider
		/// first and then pulls in the payments group. Listing order does not decide construction
		/// order, because Autofac builds each singleton on its first resolve after Build. Order
		/// matters only when two registrations expose the same service: a single resolve returns
		/// the one registered last.
		/// </summary>
		public static void RegisterRepositoryPs (this ContainerBuilder builder)
		{
			// Each of these is created once for the container, so every consumer that takes
			// ISessionProvider or IConnectionProvider shares the same instance.
			builder.RegisterType<SessionProvider> ().As<ISessionProvider> ().SingleInstance ();
			builder.RegisterType<ConnectionProvider> ().As<IConnectionProvider> ().SingleInstance ();
			builder.RegisterPaymentsPs ();
			builder.RegisterType<GeoNamesRepository> ().As<IGeoNamesRepository> ().SingleInstance ();
			builder.RegisterType<UserReactionRepository> ().As<IUserReactionRepository> ().SingleInstance ();
			builder.RegisterType<UserFavoriteRepository> ().As<IUserFavoriteRepository> ().SingleInstance ();
			builder.RegisterType<UserReadRepository> ().As<IUserReadRepository> ().SingleInstance ();
			// Namespace-qualified because Server.Contracts.UserTasks is not imported.
			builder.RegisterType<TaskRepository> ().As<Server.Contracts.UserTasks.ITaskRepository> ().SingleInstance ();
			builder.RegisterType<ShortLinkRepository> ().As<IShortLinkRepository> ().SingleInstance ();
			builder.RegisterType<LicenseRepository> ().As<ILicenseRepository> ().SingleInstance ();
			builder.RegisterType<AvatarsRepository> ().As<IAvatarsRepository> ().SingleInstance ();
			builder.RegisterType<ContactRepository> ().As<IContactRepository> ().SingleInstance ();
			builder.RegisterType<EventNotificationRepository> ().As<IEventNotificationRepository> ().SingleInstance ();
			builder.RegisterType<NotificationRepository> ().As<INotificationRepository> ().SingleInstance ();
			builder.RegisterType<FileRepository> ().As<IFileRepository> ().SingleInstance ();
			builder.RegisterType<EventAttendingRepository> ().As<IEventAttendingRepository> ().SingleInstance ();
			builder.RegisterType<UserAddressBookRepository> ().As<IUserAddressBookRepository> ().SingleInstance ();
			builder.RegisterType<CalendarRepository> ().As<ICalendarRepository> ().SingleInstance ();
			builder.RegisterType<EventCategoryRepository> ().As<IEventCategoryRepository> ().SingleInstance ();
			builder.RegisterType<EventRecurringRepository> ().As<IEventRecurringRepository> ().SingleInstance ();
			builder.RegisterType<EventExceptionRepository> ().As<IEventExceptionRepository> ().SingleInstance ();
			builder.RegisterType<EventRepository> ().As<IEventRepository> ().SingleInstance ();
			builder.RegisterType<MessageSettingsRepository> ().As<IMessageSettingsRepository> ().SingleInstance ();
			builder.RegisterType<DirectoryHierarchyRepository> ().As<IDirectoryHierarchyRepository> ().SingleInstance ();
			builder.RegisterType<DocumentDirectoryRepository> ().As<IDocumentDirectoryRepository> ().SingleInstance ();
			builder.RegisterType<LinkItemRepository> ().As<ILinkItemRepository> ().SingleInstance ();
			builder.RegisterType<ExportedDirectoryRepository> ().As<IExportedDirectoryRepository> ().SingleInstance ();
			builder.RegisterType<ExportedDocumentRepository> ().As<IExportedDocumentRepository> ().SingleInstance ();
			builder.RegisterType<DocumentRepository> ().As<IDocumentRepository> ().SingleInstance ();
			builder.RegisterType<RoleAccessRightsRepository> ().As<IRoleAccessRightsRepository> ().SingleInstance ();
			builder.RegisterType<UserAccessRightsRepository> ().As<IUserAccessRightsRepository> ().SingleInstance ();
			builder.RegisterType<UserActionRepository> ().As<IUserActionRepository> ().SingleInstance ();
			builder.RegisterType<StatisticRepository> ().As<IStatisticRepository> ().SingleInstance ();
			builder.RegisterType<ApplicationRepository> ().As<IApplicationRepository> ().SingleInstance ();
			builder.RegisterType<AccessTokenRepository> ().As<IAccessTokenRepository> ().SingleInstance ();
			builder.RegisterType<CustomerRepository> ().As<ICustomerRepository> ().SingleInstance ();
			builder.RegisterType<GroupRepository> ().As<IGroupRepository> ().SingleInstance ();
			builder.RegisterType<UserInterestsRepository> ().As<IUserInterestsRepository> ().SingleInstance ();
			builder.RegisterType<UserRepository> ().As<IUserRepository> ().SingleInstance ();
			builder.RegisterType<DeviceRepository> ().As<IDeviceRepository> ().SingleInstance ();
			builder.RegisterType<RoleRepository> ().As<IRoleRepository> ().SingleInstance ();
			builder.RegisterType<UserNotesRepository> ().As<IUserNotesRepository> ().SingleInstance ();
			builder.RegisterType<UploadAddressRepository> ().As<IUploadAddressRepository> ().SingleInstance ();
			builder.RegisterType<AddressRepository> ().As<IAddressRepository> ().SingleInstance ();
			builder.RegisterType<ProfileFiltersRepository> ().As<IProfileFiltersRepository> ().SingleInstance ();
			builder.RegisterType<ProfileUsersRepository> ().As<IProfileUsersRepository> ().SingleInstance ();
			builder.RegisterType<AuthUserActionsRepository> ().As<IAuthUserActionsRepository> ().SingleInstance ();
			builder.RegisterType<UserPositionsRepository> ().As<IUserPositionsRepository> ().SingleInstance ();
			builder.RegisterType<UserQuotasRepository> ().As<IUserQuotasRepository> ().SingleInstance ();
			builder.RegisterType<ProjectAttachmentRepository> ().As<IProjectAttachmentRepository> ().SingleInstance ();
			builder.RegisterType<ProjectLabelRepository> ().As<IProjectLabelRepository> ().SingleInstance ();
			builder.RegisterType<ProjectRepository> ().As<IProjectRepository> ().SingleInstance ();
			builder.RegisterType<ProjectSprintRepository> ().As<IProjectSprintRepository> ().SingleInstance ();
			builder.RegisterType<ProjectTaskActivityRepository> ().As<IProjectTaskActivityRepository> ().SingleInstance ();
			builder.RegisterType<ProjectTaskAttributeRepository> ().As<IProjectTaskAttributeRepository> ().SingleInstance ();
			builder.RegisterType<ProjectTaskLabelLinkRepository> ().As<IProjectTaskLabelLinkRepository> ().SingleInstance ();
			builder.RegisterType<ProjectTaskRepository> ().As<IProjectTaskRepository> ().SingleInstance ();
			builder.RegisterType<ProjectWorkflowRepository> ().As<IProjectWorkflowRepository> ().SingleInstance ();
			builder.RegisterType<EventEmailInviteRepository> ().As<IEventEmailInviteRepository> ().SingleInstance ();
			builder.RegisterType<LdapSyncScheduleRepository> ().As<ILdapSyncScheduleRepository> ().SingleInstance ();

			builder.RegisterType<ProductNotificationRepository> ().As<IProductNotificationRepository> ().SingleInstance ();
		}
	}
}
