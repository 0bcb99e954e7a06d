using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    /// <summary>
    /// Data-access contract for a user's subscriptions. Save updates records whose
    /// user_subscription_id is non-zero and inserts the rest.
    /// </summary>
    public interface IUserSubscriptionRepository
    {
        /// <summary>
        /// Сохранить подписки пользователя.Обновить, если user_subscription_id !=0 
        /// </summary>
        /// <param name="items">Коллекция подписок</param>
        List<UserSubscription> Save(List<UserSubscription> items);
        
        /// <summary>
        /// Получить все подписки пользователя
        /// </summary>
        /// <param name="userId">Idпользователя</param>
        List<UserSubscription> GetByUserId(long userId);
    }
}
