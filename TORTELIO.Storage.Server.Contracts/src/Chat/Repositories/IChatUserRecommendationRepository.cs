using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Common.Extensions;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    /// <summary>
    /// Data-access contract for contact recommendations shown to users.
    /// </summary>
    public interface IChatUserRecommendationRepository
    {
        /// <summary>
        /// Сохранение рекомендации
        /// </summary>
        /// <param name="items">Рекомендации</param>
        void Save(List<ChatUserRecommendation> items);
        /// <summary>
        /// Обновление имени у пользователя
        /// </summary>
        /// <param name="userId">Id пользователя</param>
        /// <param name="name">Имя пользователя</param>
        void UpdateName(long userId, string name);
        /// <summary>
        /// Получение рекомендаций
        /// </summary>
        /// <param name="request">Параметры запроса</param>
        /// <returns>Рекомендации</returns>
        EnumerablePaging<ChatUserRecommendation> Get(GetPagingRecommendation request);
        /// <summary>
        /// Limits recommendations to one owner and the given contact ids.
        /// </summary>
        List<ChatUserRecommendation> Get(long ownerId, List<long> contactIds);
        /// <summary>
        /// Looks up by the recommended contact, across all owners.
        /// </summary>
        List<ChatUserRecommendation> GetByContact(long contactId);

        /// <summary>
        /// Получение рекомендаций по списку id-контактов
        /// </summary>
        /// <param name="contactIds">List id-контактов</param>
        /// <returns>Список рекомендаций</returns>
        List<ChatUserRecommendation> GetByContacts(List<long> contactIds);
        
        /// <summary>
        /// The SwitchOff overloads differ by scope: one contact of one owner, many contacts of one
        /// owner, or the given contacts for every owner.
        /// </summary>
        void SwitchOff(long ownerId, long contactId);
        void SwitchOff(long ownerId, IEnumerable<long> contactIds);
        void SwitchOff(IEnumerable<long> contactIds);
        /// <summary>
        /// Takes user ids rather than contact ids, so the implementation matches on the user side
        /// of each recommendation.
        /// </summary>
        void SwitchOffByUser(long ownerId, IEnumerable<long> userIds);
    }
}
