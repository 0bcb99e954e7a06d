using Autofac;

namespace TORTELIO.Storage.Server.Processing.Host
{
    /// <summary>
    /// Same method names as the SQL Server set, with a Ps suffix: what the processing host needs
    /// beyond the host base's PostgreSQL registrations (the others add nothing).
    /// </summary>
    public static class RepositoryLoadPostgre
    {
        // Chat services
        public static void ChatServiceRepositoryPs(this ContainerBuilder builder)
        {
            builder.RegisterType<global::TORTELIO.Storage.Dal.Postgre.Impl.Chats.ChatInviteRepository>().As<global::TORTELIO.Storage.Server.Contracts.Chat.Repositories.IChatInviteRepository>().SingleInstance();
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
