using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    /// <summary>
    /// Data-access contract for attachments of subscription feed entries. Save returns the stored
    /// items, which callers should use in place of the inputs.
    /// </summary>
    public interface ISubscriptionFeedAttachmentRepository
    {
        /// <summary>
        /// Сохранить вложения
        /// </summary>
        /// <param name="items">Колекция вложений</param>
        List<SubscriptionFeedAttachment> Save(IEnumerable<SubscriptionFeedAttachment> items);

        /// <summary>
        /// Получить записи по ids подписок
        /// </summary>
        /// <param name="id">Id ленты подписки</param>
        List<SubscriptionFeedAttachment> GetByFeedIds(IEnumerable<long> id);
    }
}
