/*
 * Creates and updates users, keeping each user's roles, tab settings and default news feed links
 * in their repositories alongside the user record. Create and Update save the user through the
 * user service first, then sync tabs and roles. Create also links the customer's default news
 * feeds. Update expires the user's active access tokens when the roles actually change or the user
 * moves into the on-vacation status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Settings;
using TORTELIO.Storage.Server.Dal.Settings.Entities;
using TORTELIO.Storage.Server.Dal.Users;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Auth.Exceptions;
using TORTELIO.Storage.Server.Services.Users;
using ChangeType = TORTELIO.Storage.Server.Dal.Settings.Entities.ChangeType;
using UserStatus = TORTELIO.Storage.Server.Contracts.Models.UserStatus;

namespace TORTELIO.Storage.Server.Services.Impl
{
    public sealed class UserManager: IUserManager
    {
        private readonly IUserRepository _userRepository;
        private readonly IRoleRepository _roleRepository;
        private readonly IUserService _userService;
        private readonly IUserSettingsRepository _userSettingsRepository;
        private readonly INewsFeedRepository _newsFeedRepository;
        private readonly IAccessTokenRepository _accessTokenRepository;
        private readonly IPasswordService _passwordService;

        public UserManager(IUserRepository userRepository, IRoleRepository roleRepository, IUserService userService, IUserSettingsRepository userSettingsRepository, INewsFeedRepository newsFeedRepository, IAccessTokenRepository accessTokenRepository, IPasswordService passwordService)
        {
            _userRepository = userRepository;
            _roleRepository = roleRepository;
            _userService = userService;
            _userSettingsRepository = userSettingsRepository;
            _newsFeedRepository = newsFeedRepository;
            _accessTokenRepository = accessTokenRepository;
            _passwordService = passwordService;
        }

        /// <summary>
        /// Returns false without touching roles, tabs or feeds when the user service refuses the
        /// save, because those steps need the user's saved Id.
        /// </summary>
        public bool Create(UserCreateOptions options)
        {
            // A new user has no contact yet, so its password hash is made without an external id.
            var user = new User
                       {
                           CustomerId = options.CustomerId,
                           Login = options.Login,
                           Name = options.Name,
                           PasswordHash = GetPasswordHash(options.Password, null),
                           Status = UserStatus.Active
                       };

            if (!_userService.Save(user)) return false;

            UpdateUserRoles(user, options.Roles);
            UpdateUserTabs(user, options.Tabs);
            LinkDefaultNewsFeeds(user);

            return true;
        }

        public bool Update(UserUpdateOptions options)
        {
            var user = _userRepository.Get(options.Id);
            // Deleted users are reported as not found, and callers may not set the Deleted status
            // through this method.
            if (user.Status == UserStatus.Deleted)
                throw new UserNotFoundException(options.Login);
            if (options.Status == UserStatus.Deleted)
                throw new IndexOutOfRangeException(@"User status not be set to ""Deleted""");

            // True only on a transition into OnVacation; a user already on vacation keeps their
            // sessions.
            var shouldExpireAllSessions = user.Status != UserStatus.OnVacation && options.Status == UserStatus.OnVacation;

            user.Login = options.Login;
            user.Name = options.Name;
            user.Status = options.Status;
            // A blank or whitespace password keeps the stored hash. A new hash is salted with the
            // contact's external id when the user has a contact.
            if (!string.IsNullOrWhiteSpace(options.Password))
                user.PasswordHash = GetPasswordHash(options.Password, user.Contact?.ExternalId);
            _userService.Update(user);

            UpdateUserTabs(user, options.Tabs);

            // UpdateUserRoles sits on the left of || so it always runs; swapped, short-circuiting
            // would skip the role sync whenever the status switched to vacation.
            if (UpdateUserRoles(user, options.Roles) || shouldExpireAllSessions)
                /* when user roles changed or user status changed */
                _accessTokenRepository.MarkActiveTokensAsExpired(user.Id);

            // Always true once no exception is thrown.
            return true;
        }

        /// <summary>
        /// Replaces the user's whole tab list, reusing the existing settings row or creating one.
        /// Tabs must be non-null, and each element is cast to UserTab&lt;object&gt;. Each tab's
        /// Settings is turned into a JSON string first, so it is stored as a string nested inside
        /// the outer JSON.
        /// </summary>
        private void UpdateUserTabs(User user, List<UserTab> tabs)
        {
            var userSettings = _userSettingsRepository.Get(user.Id) ?? new UserSetting();

            // serialize tabs to JSON
            foreach (UserTab<object> t in tabs)
                t.Settings = JsonConvert.SerializeObject(t.Settings);

            // serialize all settings to JSON
            userSettings.UserId = user.Id;
            userSettings.Json = JsonConvert.SerializeObject(new UserSettingsContainer
                                                            {
                                                                Tabs = tabs
                                                            });

            _userSettingsRepository.Save(userSettings);
        }

        /// <summary>
        /// Diffs the requested role ids against the stored ones. Example: stored {1,2}, requested
        /// {2,3} drops 1, adds 3 and returns true. A null list leaves roles untouched and returns
        /// false.
        /// </summary>
        private bool UpdateUserRoles(User user, List<long> roleIds)
        {
            var rolesChanged = false;
            var userRoleIds = _roleRepository.GetByUser(user).Select(role => role.Id).ToList();
            if (roleIds != null) {
                // drop
                var dropedRoleIds = userRoleIds.FindAll(roleId => !roleIds.Contains(roleId));
                foreach (var role in dropedRoleIds)
                    _roleRepository.DeleteUserRole(user.Id, (int) role);

                // add
                var addedRoleIds = roleIds.FindAll(roleId => !userRoleIds.Contains(roleId));
                foreach (var role in addedRoleIds)
                    _roleRepository.AddUserRole(user.Id, (int) role);
                rolesChanged = dropedRoleIds.FastAny() || addedRoleIds.FastAny();
            }

            return rolesChanged;
        }

        private void LinkDefaultNewsFeeds(User user)
        {
            // Only feeds whose type sorts after UnitDocuments in the enum are linked as defaults.
            // Link is still called with an empty list when none match.
            var defaultChanges = _newsFeedRepository.CustomerNewsFeeds(user.CustomerId)
                .Where(feed => feed.Type > NewsFeedType.UnitDocuments)
                .Select(feed => new NewsFeedChange
                                {
                                    Id = feed.Id,
                                    Type = ChangeType.Add
                                }).ToList();
            _newsFeedRepository.Link(user.Id, defaultChanges);
        }

        private string GetPasswordHash(string password, string externalId)
        {
            // A null password is hashed as an empty string.
            return _passwordService.GetHash(password ?? string.Empty, externalId);
        }
    }

    /// <summary>
    /// Wraps the tab list so the stored JSON is an object with a Tabs property rather than a bare
    /// array.
    /// </summary>
    class UserSettingsContainer
    {
        public List<UserTab> Tabs { get; set; }
    }
}
