using Autofac;

namespace TORTELIO.Storage.HostBase
{
    public static class CommonContainerInstaller
    {
        /// <summary>
        /// The registrations every storage host shares (ContainerInstaller), for the given sign-in
        /// method.
        /// </summary>
        public static void InstallServicesCommon(ContainerBuilder builder, EsiaType esiaType)
        {
            HostBaseConstants.EsiaType = esiaType;
            builder.InstallServicesCommon();
        }
    }
}
