/*
 * Registers this service's Autofac components: the shared service API configured by the static
 * EsiaType, then a single-instance SAML configuration factory and auth configuration repository.
 */
using Autofac;
using TORTELIO.Storage.HostBase;

namespace TORTELIO.Sso.Api.Host;

public static class ContainerExtensions
{
    /// <summary>
    /// Must be set before RegisterService runs.
    /// </summary>
    public static EsiaType EsiaType;

    public static void RegisterService(this ContainerBuilder builder)
    {
        builder.RegisterServiceApi(EsiaType);
        builder.RegisterType<Services.Saml2ConfigurationFactory>().As<Services.ISaml2ConfigurationFactory>().SingleInstance();
        builder.RegisterType<TORTELIO.Storage.Dal.Postgre.Impl.Auth.AuthConfigurationRepository>().As<TORTELIO.Storage.Server.Dal.Auth.IAuthConfigurationRepository>().SingleInstance();
    }
}
