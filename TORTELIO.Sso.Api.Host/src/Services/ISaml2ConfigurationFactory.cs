/*
 * Contract for services that build a Saml2ConfigurationContainer through Create.
 */
namespace TORTELIO.Sso.Api.Host.Services;

public interface ISaml2ConfigurationFactory
{
    Saml2ConfigurationContainer Create ();
}
