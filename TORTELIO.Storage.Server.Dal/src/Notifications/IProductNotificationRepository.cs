/*
 * Contract for reading and saving a product notification container by string key.
 */
using TORTELIO.Storage.Server.Dal.Notifications.Entities;

namespace TORTELIO.Storage.Server.Dal.Notifications
{
    public interface IProductNotificationRepository
    {
        ProductNotificationContainer Get(string key);

        void Save(ProductNotificationContainer info);
    }
}
