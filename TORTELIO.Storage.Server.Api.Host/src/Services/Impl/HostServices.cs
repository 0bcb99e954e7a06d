/*
 * Memberless classes bound to the empty interfaces in HostServiceInterfaces, so the host's
 * registrations can be resolved. Resolving any of them gives an object with nothing to call. Each
 * class is sealed and has only the implicit parameterless constructor, so the container can build
 * it without further registrations.
 */
using TORTELIO.Storage.Server.Api.Host.Services;

namespace TORTELIO.Storage.Server.Api.Host.Services.Impl
{
    // The classes of the services the host registers that nothing in the code base calls: they have
    // no members.
    public sealed class UserCacheService : IUserCacheService
    {
    }

    /// <summary>
    /// Implements only the "Authentification" spelling; LocalAuthenticationService below is a
    /// separate class.
    /// </summary>
    public sealed class LocalAuthentificationService : ILocalAuthentificationService
    {
    }

    public sealed class EntityParticipantsSearchService : IEntityParticipantsSearchService
    {
    }

    public sealed class XssProtectionService : IXssProtectionService
    {
    }

    public sealed class DocumentEditorSaveService : IDocumentEditorSaveService
    {
    }

    public sealed class LocalLinkService : ILocalLinkService
    {
    }

    public sealed class LocalProfileService : ILocalProfileService
    {
    }

    public sealed class UserDataMigrationService : IUserDataMigrationService
    {
    }

    public sealed class LocalCustomerService : ILocalCustomerService
    {
    }

    public sealed class LocalAuthenticationService : ILocalAuthenticationService
    {
    }

    public sealed class LocalAuthenticationServiceProxy : ILocalAuthenticationServiceProxy
    {
    }

    public sealed class LocalDocumentsService : ILocalDocumentsService
    {
    }

    public sealed class LocalSettingsService : ILocalSettingsService
    {
    }

    public sealed class DirectoriesRetentionPeriodSettingsService : IDirectoriesRetentionPeriodSettingsService
    {
    }

    public sealed class ProjectLabelService : IProjectLabelService
    {
    }

    public sealed class ProjectWebhookService : IProjectWebhookService
    {
    }

    public sealed class GitLabWebhookService : IGitLabWebhookService
    {
    }

    /// <summary>
    /// Startup registers this as the singleton for IWebDavRepository.
    /// </summary>
    public sealed class WebDavRepository : IWebDavRepository
    {
    }

    public sealed class SsoSettingsService : ISsoSettingsService
    {
    }

    public sealed class EmailExportService : IEmailExportService
    {
    }

    public sealed class UserProfileService : IUserProfileService
    {
    }

    /// <summary>
    /// Implements no interface, so it can only be resolved by its own type.
    /// </summary>
    public sealed class DocumentPartialUploadService
    {
    }
}
