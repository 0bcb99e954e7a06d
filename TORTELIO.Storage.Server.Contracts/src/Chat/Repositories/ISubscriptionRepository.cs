using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    /// <summary>
    /// Data-access contract for subscriptions. Save updates records whose id is non-zero and
    /// creates the rest. Delete also removes linked feeds, attachments and owners.
    /// </summary>
    public interface ISubscriptionRepository
    {
        /// <summary>
        /// Сохранить подписку. Обновить, если id != 0
        /// </summary>
        /// <param name="items">Колекция подписок</param>
        void Save(IEnumerable<Subscription> items);
        
        /// <summary>
        /// Получить подписку по Id
        /// </summary>
        Subscription Get(long id);

        /// <summary>
        /// Получить коллекцию подписок
        /// </summary>
        List<Subscription> GetAll();
        /// <summary>
        /// Получение публичных подписок по хелпер таблице владельцев подписки
        /// </summary>
        /// <param name="userId">Id пользователя</param>
        List<Subscription> GetByUser(long userId);
        /// <summary>
        /// Получить не подписанные(Новые) подписки
        /// </summary>
        /// <param name="userId">id пользователя</param>
        List<Subscription> GetNew(long userId);

        /// <summary>
        /// Удалить подписку. Удалить связанные ленты, вложения, владельцев подписки
        /// </summary>
        /// <param name="id">Id подписки</param>
        void Delete(long id);
    }
}
