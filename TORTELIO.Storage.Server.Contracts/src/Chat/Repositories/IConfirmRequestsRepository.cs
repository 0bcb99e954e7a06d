using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    /// <summary>
    /// Data-access contract for pending confirmation requests, such as email change, password reset
    /// and invites, keyed by a name key.
    /// </summary>
    public interface IConfirmRequestsRepository
    {
        void Add (ConfirmRequestsAdd value);
        /// <summary>
        /// Reads and removes in one call, so a confirmation hash can be consumed only once through
        /// this path.
        /// </summary>
        ConfirmRequestEntity GetAndDelete(string nameKey, string hashKey);
        
        /// <summary>
        /// Получить последний запрос подтверждения, созданный по идентификатору пользователя, и удалить его
        /// </summary>
        /// <param name="nameKey">Account service</param>
        /// <param name="userId">UserId</param>
        /// <returns>Confirm request</returns>
        ConfirmRequestEntity GetAndDelete(string nameKey, long userId);
        
        /// <summary>
        /// Получить последний запрос подтверждения, созданный по идентификатору пользователя
        /// </summary>
        /// <param name="nameKey">Account service</param>
        /// <param name="userId">UserId</param>
        /// <returns>Confirm request</returns>
        ConfirmRequestEntity Get(string nameKey, long userId);

        /// <summary>
        /// Accepts a nullable user id. The contract leaves the handling of null to the
        /// implementation.
        /// </summary>
        IEnumerable<NotApproved> Get(long? userId);
        IEnumerable<NotApproved> Get(IEnumerable<long> userIds);

        void Update(ConfirmRequestEntity entity);
        /// <summary>
        /// withExpired defaults to false, so expired requests are skipped unless the caller asks
        /// for them.
        /// </summary>
        ConfirmRequestEntity Get(string nameKey, string hashKey, bool withExpired = false);

        /// <summary>
        /// Plural result: a name key and hash pair can map to more than one request.
        /// </summary>
        IEnumerable<ConfirmRequestEntity> GetAll(string nameKey, string hashKey);

        /// <summary>
        /// One Clear overload takes a request object, the other a name key and hash pair.
        /// </summary>
        void Clear(ConfirmRequestClear value);

        void Clear(string nameKey, string hashKey);

        /// <summary>
        /// Selects by customer id, taking an int rather than a long.
        /// </summary>
        IEnumerable<ConfirmRequestEntity> Get(string nameKey, int customerId);
    }
}
