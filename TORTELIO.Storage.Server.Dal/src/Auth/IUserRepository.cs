/*
 * User data contract. Users are found by id, login, email, phone, external id, jid or contact, and
 * also in lists. They are added, updated and deleted; their status, password, avatar and customer
 * are changed; and they are listed and counted by conditions.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public interface IUserRepository
    {
        List<long> GetAll();

        List<ShortUser> GetUsersByCustomers(List<int> customerIds);

        /// <summary>
        /// Takes a single string that may be a login, an email or a phone.
        /// </summary>
        User TryFound(string loginOrEmailOrPhone);

        List<User> GetByIds(List<long> ids);

        User GetExternalId(string id);

        IEnumerable<User> GetExternalIds(IEnumerable<string> ids);

        User Get(long id);

        User Get(string login);

        ShortUser GetValidShort(long id);

        List<User> Get(List<long> ids);

        User GetByEmail(string email);

        User GetByPhone(string phone);

        List<User> GetByJids(IEnumerable<string> jids);

        bool Add(User user);

        bool Update(User user);

        bool ChangeStatus(long userId, UserStatus status);

        void ChangeStatuses(IEnumerable<long> userIds, UserStatus status);

        void UpdatePassword(long userId, string passwordHash);

        bool Delete(long id);

        User GetByContactId(long contactId);

        List<User> GetByContactId(IEnumerable<long> contactIds);

        User GetByContactLogin(string login);

        /// <summary>
        /// Pair with Count using the same conditions to get a page and its total.
        /// </summary>
        IEnumerable<User> Get(UserListConditions request);

        int Count(UserListConditions conditions);

        void UpdateAvatar(long userId, long? imageId);

        void ChangeCustomer(IEnumerable<long> userIds, int customerId);

        IEnumerable<User> GetByContactLogins(IEnumerable<string> logins);

        IEnumerable<long> GetUsersByRoles(List<long> roleIds, int customerId);
    }
}
