/*
 * Registers the SSO host's services with Autofac. RegisterServiceApi receives the static EsiaType,
 * so that field must be set before RegisterService runs. The SAML configuration factory is
 * registered as one shared instance.
 */
using Autofac;
using TORTELIO.Sso.Api.Host.Services;
using TORTELIO.Storage.HostBase;

namespace TORTELIO.Sso.Api.Host;

public static class ContainerExtensions
{
    public static EsiaType EsiaType;
    public static void RegisterService(this ContainerBuilder builder)
    {
        ApiContainerInstaller.RegisterServiceApi(builder, EsiaType);
        builder.RegisterType<Saml2ConfigurationFactory>().As<ISaml2ConfigurationFactory>().SingleInstance();
    }

}
