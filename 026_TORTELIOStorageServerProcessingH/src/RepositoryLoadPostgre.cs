using Autofac;

namespace TORTELIO.Storage.Server.Processing.Host
{
    /// <summary>
    /// Same method names as the SQL Server set, with a Ps suffix. Every body is empty, so calling
    /// these adds no services to the container.
    /// </summary>
    public static class RepositoryLoadPostgre
    {
        // Chat services
        public static void ChatServiceRepositoryPs(this ContainerBuilder builder)
        {
        }
        // User Settings
        public static void SettingsLoadPs(this ContainerBuilder builder)
        {
        }
        // Emails
        public static void InitEmailsPs(this ContainerBuilder builder)
        {
        }

        // Module registration
        public static void RegisterRepositoryPs(this ContainerBuilder builder)
        {
        }
    }
}
