using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    /// <summary>
    /// Data-access contract for subscription feeds. In GetBySubscription the timestamp is nullable,
    /// and null means no send-date filter is passed.
    /// </summary>
    public interface ISubscriptionFeedRepository
    {
        /// <summary>
        /// Сохранить ленту
        /// </summary>
        /// <param name="items">Колекция лент</param>
        List<SubscriptionFeed> Save(IEnumerable<SubscriptionFeed> items);
        /// <summary>
        /// Получить ленты по ids подписок
        /// </summary>
        /// <param name="ids">Ids подписок</param>
        /// <param name="timestamp">Дата отправки</param>
        List<SubscriptionFeed> GetBySubscription(IEnumerable<long> ids, DateTime? timestamp);
    }
}
