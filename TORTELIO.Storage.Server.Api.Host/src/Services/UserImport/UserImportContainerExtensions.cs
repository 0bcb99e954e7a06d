using Autofac;

namespace TORTELIO.Storage.Server.Api.Host.Services.UserImport
{
    public static class UserImportContainerExtensions
    {
        /// <summary>
        /// User import runs in the processing host (the ImportUsers bus handlers); the API host
        /// has no user-import service of its own to register.
        /// </summary>
        public static void RegisterUserImport(this ContainerBuilder builder)
        {
        }
    }
}
