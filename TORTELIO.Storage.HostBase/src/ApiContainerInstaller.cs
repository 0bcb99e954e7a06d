using Autofac;
using TORTELIO.Storage.Server.Services.Auth.Etd;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Impl.Auth.Etd;
using TORTELIO.Storage.Server.Services.Impl.Emails;
using TORTELIO.Storage.Server.Services.Impl.Events;
using TORTELIO.Storage.Server.Services.Impl.Users;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.HostBase
{
    /// <summary>
    /// Services the API hosts (storage API, SSO) resolve beyond the shared installer.
    /// </summary>
    public static class ApiContainerInstaller
    {
        /// <summary>
        /// The external sign-in of the chosen method: gasu signs in through the GASU portal; every
        /// other method accepts the platform's own token (SAML2/SSO host).
        /// </summary>
        public static void RegisterServiceApi(this ContainerBuilder builder, EsiaType esiaType)
        {
            if (esiaType == EsiaType.gasu)
                builder.RegisterType<GasuAuthService>().As<IAuth20Service>().SingleInstance();
            else
                builder.RegisterType<Saml2Service>().As<IAuth20Service>().SingleInstance();

            builder.RegisterType<UserPositionsService>().As<IUserPositionsService>().SingleInstance();

            builder.RegisterType<EmailDratfsService>().As<IEmailDraftsService>().SingleInstance();

            builder.RegisterType<EventParticipantActionService>().As<IEventParticipantActionService>().SingleInstance();
        }
    }
}
