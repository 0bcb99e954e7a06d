namespace TORTELIO.Storage.Server.Services.Auth
{
    /// <summary>
    /// The stored sign-in configurations as the sign-in hosts read them.
    /// </summary>
    public interface IAuthConfigurationService
    {
        /// <summary>
        /// The active SAML 2.0 configuration, or null when none is stored.
        /// </summary>
        Saml2AuthConfiguration GetActiveSaml2();
    }
}
