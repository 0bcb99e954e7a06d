/*
 * Empty interfaces the host registers for dependency injection. Each one has a matching memberless
 * class in HostServices, and resolving one only yields that empty object.
 */
namespace TORTELIO.Storage.Server.Api.Host.Services
{
    // Services the host registers (ContainerExtensions, Startup) that nothing in the code base calls:
    // they have no members.
    public interface IUserCacheService
    {
    }

    /// <summary>
    /// ILocalAuthentificationService and ILocalAuthenticationService below are separate types, so a
    /// registration for one does not satisfy the other.
    /// </summary>
    public interface ILocalAuthentificationService
    {
    }

    public interface IEntityParticipantsSearchService
    {
    }

    public interface IXssProtectionService
    {
    }

    public interface IDocumentEditorSaveService
    {
    }

    public interface ILocalLinkService
    {
    }

    public interface ILocalProfileService
    {
    }

    public interface IUserDataMigrationService
    {
    }

    public interface ILocalCustomerService
    {
    }

    public interface ILocalAuthenticationService
    {
    }

    public interface ILocalAuthenticationServiceProxy
    {
    }

    public interface ILocalDocumentsService
    {
    }

    public interface ILocalSettingsService
    {
    }

    public interface IDirectoriesRetentionPeriodSettingsService
    {
    }

    public interface IProjectLabelService
    {
    }

    public interface IProjectWebhookService
    {
    }

    public interface IGitLabWebhookService
    {
    }

    /// <summary>
    /// Startup binds this to the memberless WebDavRepository as a singleton.
    /// </summary>
    public interface IWebDavRepository
    {
    }

    public interface ISsoSettingsService
    {
    }

    public interface IEmailExportService
    {
    }

    public interface IUserProfileService
    {
    }
}
