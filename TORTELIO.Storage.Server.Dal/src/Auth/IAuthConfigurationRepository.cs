using TORTELIO.Storage.Server.Dal.Auth.Entities;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    /// <summary>
    /// Stored sign-in configurations; at most one of each type is active.
    /// </summary>
    public interface IAuthConfigurationRepository
    {
        AuthConfiguration GetActiveByType(AuthConfigurationType type);

        AuthConfiguration Insert(AuthConfiguration item);

        AuthConfiguration Update(AuthConfiguration item);

        void DeactivateAllExcept(AuthConfigurationType type, long id);
    }
}
