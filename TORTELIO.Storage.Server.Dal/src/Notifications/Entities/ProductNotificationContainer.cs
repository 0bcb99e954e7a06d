/*
 * Stores a keyed JSON payload as a string, with an id and an enabled flag.
 */
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Dal.Notifications.Entities
{
    public class ProductNotificationContainer
    {
        public long Id { get; set; }

        public string Key { get; set; }

        public string Json { get; set; }

        public bool IsEnabled { get; set; }
    }
}
