/*
 * Declares the user operations. These cover searching and listing by conditions, lookups by id,
 * login, email, or lists of user or contact ids, and saving and updating users and contacts. They
 * also cover mapping a user to client objects, avatar and status changes, and access checks
 * between two users.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Server.Services.Users
{
    /// <summary>
    /// Users: reading with a cache, saving, mapping for the clients and access checks between users.
    /// </summary>
    public interface IUserService
    {
        List<object> Search(UserListConditions request, User currentUser);

        IEnumerable<User> Get(UserListConditions request);

        /// <summary>
        /// Checks whether currentUser may access user in the ways given by accessTypes.
        /// </summary>
        bool CanAccess(User user, User currentUser, AccessType accessTypes);

        void UpdateAvatar(long userId, long? imageId);

        /// <summary>
        /// Without an image the avatar is removed.
        /// </summary>
        void UpdateAvatar(User user, long? imageId = null);

        User GetByEmail(string login);

        /// <summary>
        /// Cache use is opt-in here, since useCache defaults to false, while GetByIds and
        /// GetByContactIds opt out through noCache.
        /// </summary>
        User Get(long id, bool useCache = false);

        User Get(string login);

        ChatUserShort Get(User user, string host);

        object Map(User user, bool isAuthorized, List<int> customerIds);

        object Map(User user, MappingUserFlags flags, List<int> customerIds);

        bool Save(User user);

        List<Contact> Save(List<Contact> items);

        bool Update(User user);

        Tuple<Contact, User> SaveUsers(User chatUserData);

        Tuple<Contact, User> SaveUsersByAdmin(User user);

        void SetApprovedByContactList(User user);

        void ResetCache(long userId);

        List<User> GetByIds(List<long> ids, bool noCache = false);

        List<User> GetByContactIds(List<long> ids, bool noCache = false);

        void ChangeStatus(long userId, UserStatus status);
    }
}
