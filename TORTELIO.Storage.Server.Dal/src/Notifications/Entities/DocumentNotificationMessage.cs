/*
 * Carries a notification about a document: its ids and name, the containing directory's id, icon
 * and name, the notification type, the customer, the user and the access modifier.
 */
using TORTELIO.Storage.Server.Contracts.Notifications;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Dal.Notifications.Entities
{
    public sealed class DocumentNotificationMessage
    {
        public long DocumentId { get; set; }

        public long FileId { get; set; }

        public string Name { get; set; }

        public long DirectoryId { get; set; }

        public long? IconId { get; set; }

        public string DirectoryName { get; set; }

        public NotificationType Type { get; set; }

        public int CustomerId { get; set; }

        public long UserId { get; set; }

        public FileAccessModifier AccessModifier { get; set; }
    }
}
