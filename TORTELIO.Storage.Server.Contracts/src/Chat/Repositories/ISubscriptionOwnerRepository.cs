using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    /// <summary>
    /// Data-access contract for subscription owners. Owners are unique by the pair of user id and
    /// subscription id, and Get looks up that pair.
    /// </summary>
    public interface ISubscriptionOwnerRepository
    {
        /// <summary>
        /// Сохранение владельца подписки
        /// </summary>
        /// <param name="items">Коллекция владельцев</param>
        List<SubscriptionOwner> Save(List<SubscriptionOwner> items);

        /// <summary>
        /// Получить по id
        /// </summary>
        /// <param name="ids">ids</param>
        List<SubscriptionOwner> GetByUserIds(List<long> ids);

        /// <summary>
        /// Уникальность владельца подписки по SubscriptionId и UserId
        /// </summary>
        /// <param name="userId">Id пользователя</param>
        /// <param name="subscriptionId">Id подписки</param>
        SubscriptionOwner Get(long userId, long subscriptionId);
    }
}
