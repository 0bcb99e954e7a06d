/*
 * Registers the API host's services with an Autofac ContainerBuilder and exposes which sign-in
 * method the host was started with. RegisterService adds the shared services first, then hands
 * HostBaseConstants.EsiaType to RegisterServiceApi, and finally calls InitLocalServices for the
 * host-local ones. Because the sign-in type is read from HostBaseConstants,
 * Program.CreateHostBuilder must have stored it before registration runs. Every registration
 * written out here except LocalDocumentsService is a SingleInstance shared for the container's
 * lifetime.
 */
using Autofac;
using Autofac.Core;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using TORTELIO.Storage.HostBase;
using TORTELIO.Storage.Server.ChatServer;
using TORTELIO.Storage.Server.ChatServer.Services;
using TORTELIO.Storage.Server.ChatServer.Web;
using TORTELIO.Storage.Server.Api.Host;
using TORTELIO.Storage.Server.Api.Host.Models.Settings;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Api.Host.Services.Impl;
using TORTELIO.Storage.Server.Api.Host.Services.UserImport;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.Impl.Settings;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.Users;
using TORTELIO.Storage.Server.Services.ServicesHealth;

namespace TORTELIO.Storage.Server.Api.Host
{
    public static class ContainerExtensions
    {
        /// <summary>
        /// The sign-in method the host was started with (setting "esiaType"), by name.
        /// </summary>
        public static string EsiaType => HostBaseConstants.EsiaType.ToString();

        /// <summary>
        /// True only when the parsed setting matched the kerberos member; a missing or unparseable
        /// "esiaType" leaves Unknown, so this is false.
        /// </summary>
        public static bool IsKerberos => HostBaseConstants.EsiaType == HostBase.EsiaType.kerberos;

        /// <summary>
        /// Entry point for container setup; call it once per ContainerBuilder, since repeating it
        /// would add a second registration for each service.
        /// </summary>
        public static void RegisterService(this ContainerBuilder builder)
        {
            builder.RegisterType<KerberosService>().As<IKerberosService>().SingleInstance();
            builder.RegisterType<WsClientRegistry>().As<IWsClientRegistry>().SingleInstance();
            builder.RegisterType<WsMessageProcessingService>().As<IWsMessageProcessingService>().SingleInstance();
            builder.RegisterType<DocumentSyncService>().As<IDocumentSyncService>().SingleInstance();
            builder.RegisterType<UserFiltersService>().As<IUserFiltersService>().SingleInstance();
            builder.RegisterType<UserCacheService>().As<IUserCacheService>().SingleInstance();
            builder.RegisterType<LocalAuthentificationService>().As<ILocalAuthentificationService>().SingleInstance();
            builder.RegisterType<RoleFiltersService>().As<IRoleFiltersService>().SingleInstance();
            // These are two distinct closed generic types, so device settings responses and
            // authentication tickets live in separate singleton caches keyed by string.
            builder.RegisterType<Cache<string, DeviceSettingsResponse>>().As<ICache<string, DeviceSettingsResponse>>().SingleInstance();
            builder.RegisterType<Cache<string, AuthenticationTicket>>().As<ICache<string, AuthenticationTicket>>().SingleInstance();
            builder.RegisterType<EntityParticipantsSearchService>().As<IEntityParticipantsSearchService>().SingleInstance();
            builder.RegisterType<XssProtectionService>().As<IXssProtectionService>().SingleInstance();
            // Passing the sign-in type lets that extension choose registrations per method; it is
            // the value parsed at startup, Unknown if the setting was absent.
            builder.RegisterServiceApi(HostBaseConstants.EsiaType);
            // Autofac resolves a service to its last registration by default, so anything added in
            // InitLocalServices for a service that RegisterServiceApi also registers takes
            // precedence.
            InitLocalServices(builder);
        }

        private static void InitLocalServices(ContainerBuilder builder)
        {
            // User import registrations come first, ahead of every registration below.
            builder.RegisterUserImport();
            builder.RegisterType<UserHistoryFiltersService>().As<IUserHistoryFiltersService>().SingleInstance();
            builder.RegisterType<LocalDocumentService>().As<ILocalDocumentService>().SingleInstance();
            builder.RegisterType<DocumentEditorSaveService>().As<IDocumentEditorSaveService>().SingleInstance();
            builder.RegisterType<LocalLinkService>().As<ILocalLinkService>().SingleInstance();
            builder.RegisterType<LocalProfileService>().As<ILocalProfileService>().SingleInstance();
            builder.RegisterType<UserDataMigrationService>().As<IUserDataMigrationService>().SingleInstance();
            builder.RegisterType<LocalCustomerService>().As<ILocalCustomerService>().SingleInstance();
            // A single accessor is enough because it reads the current request's context on each
            // access rather than holding one request.
            builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
            builder.RegisterType<LocalAuthenticationService>().As<ILocalAuthenticationService>().SingleInstance();
            builder.RegisterType<LocalAuthenticationServiceProxy>().As<ILocalAuthenticationServiceProxy>().SingleInstance();
            // The only per-dependency registration: each resolution gets a new instance, though a
            // singleton that takes it in its constructor keeps the one it received.
            builder.RegisterType<LocalDocumentsService>().As<ILocalDocumentsService>().InstancePerDependency();
            builder.RegisterType<LocalSettingsService>().As<ILocalSettingsService>().SingleInstance();
            builder.RegisterType<UserProfileService>().As<IUserProfileService>().SingleInstance();
            builder.RegisterType<DirectoriesRetentionPeriodSettingsService>().As<IDirectoriesRetentionPeriodSettingsService>().SingleInstance();
            builder.RegisterType<ProjectLabelService>().As<IProjectLabelService>().SingleInstance();
            builder.RegisterType<ProjectWebhookService>().As<IProjectWebhookService>().SingleInstance();
            builder.RegisterType<GitLabWebhookService>().As<IGitLabWebhookService>().SingleInstance();
            // Registered as its own concrete type, so consumers must depend on
            // DocumentPartialUploadService directly rather than an interface.
            builder.RegisterType<DocumentPartialUploadService>().As<DocumentPartialUploadService>().SingleInstance();
            builder.RegisterType<WebDavService>().As<IWebDavService>().SingleInstance();
            builder.RegisterType<CalDavLocalService>().As<ICalDavLocalService>().SingleInstance();
            builder.RegisterType<WebDavRepository>().As<IWebDavRepository>().SingleInstance();
            builder.RegisterType<SsoSettingsService>().As<ISsoSettingsService>().SingleInstance();
            builder.RegisterType<EmailExportService>().As<IEmailExportService>().SingleInstance();
            builder.RegisterType<UserAuthActivityService>().As<IUserAuthActivityService>().SingleInstance();
            builder.RegisterType<CheckHealthService>().As<ICheckHealthService>().SingleInstance();
        }
    }
}
