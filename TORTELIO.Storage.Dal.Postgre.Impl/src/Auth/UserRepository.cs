/*
 * Reads and writes PostgreSQL users through Dapper, and most lookups share the SelectConts query.
 * The private Get(query, param) maps each row with MapToUser and loads that user's roles through
 * the injected role service, so every full lookup makes one role query per user returned.
 * Get(UserListConditions) and Count both build their filters with GetCondition and
 * GetConditionParameters, so a filter change affects both. The list query loads roles only when
 * WithRoles is set. Delete only sets the Deleted status, which the lookups by login, email, phone
 * and contact login skip, while the lookups by id, ids, external id and login-or-email still
 * return deleted users.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Auth
{
    /// <summary>
    /// PostgreSQL twin of the T-SQL UserRepository: users joined with their contacts, roles
    /// filled through the role service.
    /// </summary>
    public sealed class UserRepository : RepositoryBase, IUserRepository
    {
        /// <summary>
        /// Used only by FillRoles to attach roles after a user is mapped.
        /// </summary>
        private readonly IRoleService _roleService;

        public UserRepository(IConnectionProvider connectionProvider, IRoleService roleService)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
            _roleService = roleService;
        }

        /// <summary>
        /// Shared column list for every full user lookup; users without a contact keep NULL
        /// contact columns.
        /// </summary>
        private const string SelectConts = @"SELECT u.""Id"",u.""CustomerId"",u.""ContactId"",u.""PhotoId"",u.""Status"",u.""Login"",c.""Login"" as ""ContactLogin"",u.""PasswordHash"",u.""Name"",u.""Type"",c.""Jid"",c.""Json"",c.""Type"" as ""ContactType"",c.""FullName"",c.""FirstName"",c.""Surname"",c.""MiddleName"",c.""Email"",c.""BirthDate"",c.""ImageId"",c.""Notes"",c.""ArchivedDate"",c.""State"" as ""ContactState"",c.""ExternalId"",c.""PhoneNumber"",u.""Timestamp"",u.""Modified"",u.""Gender"",c.""Address"",c.""IsConfirmed"",u.""Culture""
            FROM public.""Users"" u LEFT JOIN public.""Contacts"" c ON c.""Id""=u.""ContactId"" ";

        public User GetExternalId(string id)
        {
            // Deleted users are not excluded. When several contacts share the ExternalId, the
            // first row wins.
            return Get(SelectConts + @" WHERE c.""ExternalId""=:id", new { id }).FirstOrDefault();
        }

        public User Get(long id)
        {
            // Returns the user whatever its status, including Deleted.
            return Get(SelectConts + @" WHERE u.""Id""=:id", new { id }).FirstOrDefault();
        }

        public User Get(string login)
        {
            // Deleted users are skipped, so a login freed by deletion resolves to the live account.
            return Get(SelectConts + @" WHERE u.""Login""=:login AND u.""Status"" <> :deleted", new { login, deleted = (int)UserStatus.Deleted }).FirstOrDefault();
        }

        public List<User> Get(List<long> ids)
        {
            // As in the T-SQL twin, the ids are compared with the contact's Jid.
            return Get(SelectConts + @" WHERE c.""Jid"" = ANY (:ids)", new { ids = ids.Select(x => x.ToString()).ToArray() });
        }

        public List<long> GetAll()
        {
            using var db = GetConnection();
            // Returns every user id, including deleted users.
            return db.Query<long>(@"SELECT ""Id"" FROM public.""Users""").ToList();
        }

        public List<ShortUser> GetUsersByCustomers(List<int> customerIds)
        {
            // An empty list returns without opening a connection. A null list throws.
            if (!customerIds.Any())
                return new List<ShortUser>();
            using var db = GetConnection();
            return db.Query<ShortUser>(@"SELECT u.""Id"",u.""CustomerId"",u.""ContactId"" FROM public.""Users"" u WHERE u.""CustomerId"" = ANY (:customerIds)", new { customerIds = customerIds.ToArray() }).ToList();
        }

        public User TryFound(string loginOrEmail)
        {
            // One value is tried as login, contact email and contact phone. Deleted users are
            // included, and with several matches the first row wins in no defined order.
            return Get(SelectConts + @" WHERE u.""Login""=:loginOrEmail OR c.""Email""=:loginOrEmail OR c.""PhoneNumber""=:loginOrEmail", new { loginOrEmail }).FirstOrDefault();
        }

        public List<User> GetByIds(List<long> ids)
        {
            // Matches user ids, unlike Get(List<long>), which matches contact Jids.
            return Get(SelectConts + @" WHERE u.""Id"" = ANY (:ids)", new { ids = ids.ToArray() });
        }

        private void FillRoles(User user)
        {
            // A null user is skipped. The role service receives the user and false.
            if (user != null)
            {
                user.Roles = _roleService.GetByUser(user, false).ToList();
            }
        }

        /// <summary>
        /// Inserts only when no user has the login; user.Id then holds the id of the new row or of
        /// the user who already held the login.
        /// </summary>
        public bool Add(User user)
        {
            const string sql = @"INSERT INTO public.""Users"" (""CustomerId"",""Status"",""Login"",""ContactId"",""PasswordHash"",""Name"",""Type"",""Gender"")
                SELECT :CustomerId,:Status,:Login,:ContactId,:PasswordHash,:Name,:Type,:Gender WHERE NOT EXISTS (SELECT 1 FROM public.""Users"" WHERE ""Login""=:Login);
                SELECT ""Id"" FROM public.""Users"" WHERE ""Login""=:Login LIMIT 1";
            using var db = GetConnection();
            // ExecuteScalar returns the Id from the trailing SELECT. Add returns true whether or
            // not a row was inserted.
            user.Id = db.ExecuteScalar<long>(sql, new
            {
                user.CustomerId,
                user.ContactId,
                Status = (int)user.Status,
                user.Login,
                user.Name,
                user.PasswordHash,
                Type = (int)user.Type,
                Gender = (int)user.Gender
            });
            return true;
        }

        /// <summary>
        /// Also moves the user's document directories to the user's customer.
        /// </summary>
        public bool Update(User user)
        {
            const string sql = @"UPDATE public.""Users"" SET ""CustomerId""=:customerId,""Status""=:status,""Login""=:login,""ContactId""=:ContactId,""PasswordHash""=:passwordHash,""Name""=:name,""Type""=:Type,""Gender""=:Gender WHERE ""Id""=:id;
                UPDATE public.""DocumentDirectories"" SET ""CustomerId""=:customerId WHERE ""OwnerId""=:id";
            using var db = GetConnection();
            // Every column is written as given, so a null PasswordHash or Name overwrites the
            // stored value. The result is true even when no row has the id.
            db.Execute(sql, new
            {
                id = user.Id,
                customerId = user.CustomerId,
                user.ContactId,
                status = (int)user.Status,
                login = user.Login,
                name = user.Name,
                passwordHash = user.PasswordHash,
                Type = (int)user.Type,
                Gender = (int)user.Gender
            });
            return true;
        }

        public bool ChangeStatus(long userId, UserStatus status)
        {
            using var db = GetConnection();
            // Returns true even when no user has the id.
            db.Execute(@"UPDATE public.""Users"" SET ""Status""=:status WHERE ""Id""=:id", new { id = userId, status = (int)status });
            return true;
        }

        /// <summary>
        /// Soft delete: the row stays with status Deleted.
        /// </summary>
        public bool Delete(long id)
        {
            return ChangeStatus(id, UserStatus.Deleted);
        }

        public List<User> GetByContactId(IEnumerable<long> contactIds)
        {
            // An empty list matches no rows.
            return Get(SelectConts + @" WHERE u.""ContactId"" = ANY (:ids)", new { ids = contactIds.ToArray() });
        }

        public IEnumerable<User> Get(UserListConditions request)
        {
            // A Count of 0 means no paging.
            var paging = request.Count != 0 ? $" LIMIT {request.Count} OFFSET {request.Offset}" : string.Empty;
            var configuration = GetCondition(request, out var like);
            // Login is the sort column unless SortOrderField is Surname or Email.
            var colSort = @"u.""Login""";
            if (request.SortOrderField != null)
            {
                switch (request.SortOrderField.Value)
                {
                    case UserSortField.Surname:
                        colSort = @"c2.""Surname""";
                        break;
                    case UserSortField.Email:
                        colSort = @"c2.""Email""";
                        break;
                }
            }
            // Any SortOrder other than Desc sorts ascending.
            var sort = request.SortOrder == SortMode.Desc ? "DESC" : "ASC";
            // Users without a contact are dropped, and Name is the contact's full name.
            var sql = @"SELECT u.""PhotoId"",u.""Id"",u.""CustomerId"",u.""Status"",u.""ContactId"",u.""Login"",u.""PasswordHash"",c2.""FullName"" as ""Name"" FROM public.""Users"" u INNER JOIN public.""Contacts"" c2 ON c2.""Id""=u.""ContactId"" "
                      + SqlHelper.GetWhere(configuration, " AND ") + " ORDER BY " + colSort + " " + sort + paging;
            using var db = GetConnection();
            var users = db.Query<User>(sql, GetConditionParameters(request, like)).ToList();
            // Roles are loaded one query per user, and only on request.
            if (request.WithRoles)
            {
                foreach (var user in users)
                    FillRoles(user);
            }
            return users;
        }

        private static object GetConditionParameters(UserListConditions request, string like)
        {
            // like comes from GetCondition, because the value depends on CanLikeSearch. Null lists
            // become null arrays.
            return new
            {
                ids = request.Ids?.ToArray(),
                statuses = request.Statuses?.Select(x => (int)x).ToArray(),
                genders = request.Genders?.Select(x => (int)x).ToArray(),
                query = like
            };
        }

        private static List<string> GetCondition(UserListConditions request, out string like)
        {
            var configuration = new List<string>();
            // The check is against null only, so an empty Ids list still adds the condition and
            // matches no user.
            if (request.Ids != null)
                configuration.Add(@"u.""Id"" = ANY (:ids)");
            // The current user's id is written into the SQL text, excluding that user from the
            // list.
            if (request.CurrentUserId != null)
                configuration.Add($@"u.""Id"" <> {request.CurrentUserId}");
            // The customer ids are written into the SQL text.
            if (request.CustomerIds.FastAny())
                configuration.Add(@"u.""CustomerId"" IN (" + string.Join(",", request.CustomerIds) + ")");
            // Without requested statuses deleted users are hidden.
            configuration.Add(request.Statuses.FastAny() ? @"u.""Status"" = ANY (:statuses)" : $@"u.""Status"" <> {(int)UserStatus.Deleted}");
            if (request.Genders.FastAny())
                configuration.Add(@"u.""Gender"" = ANY (:genders)");
            // like stays empty without a query, and the query parameter is then sent but unused.
            like = string.Empty;
            if (!string.IsNullOrWhiteSpace(request.Query))
            {
                var op = request.CanLikeSearch ? "ILIKE" : "=";
                // For example, Query "ann" with CanLikeSearch becomes ILIKE "%ann%", which matches
                // "Joanna" in any case. Without it, only the exact value "ann" matches.
                like = request.CanLikeSearch ? "%" + request.Query + "%" : request.Query;
                // Contact fields are checked through a subquery, so the same condition also works
                // in Count, which joins no contacts.
                configuration.Add($@"(u.""Login"" {op} :query OR u.""Name"" {op} :query OR u.""ContactId"" IN (SELECT c.""Id"" FROM public.""Contacts"" c WHERE c.""FullName"" {op} :query OR c.""Email"" {op} :query))");
            }
            return configuration;
        }

        public int Count(UserListConditions conditions)
        {
            var configuration = GetCondition(conditions, out var like);
            using var db = GetConnection();
            // Paging is not applied. Contacts are not joined here, so users without a contact are
            // counted even though the list query drops them.
            return db.QuerySingle<int>(@"SELECT COUNT(u.""Id"") FROM public.""Users"" u " + SqlHelper.GetWhere(configuration, " AND "), GetConditionParameters(conditions, like));
        }

        public User GetByContactId(long contactId)
        {
            // With several users on one contact, the first row wins.
            return Get(SelectConts + @" WHERE u.""ContactId""=:contactId", new { contactId }).FirstOrDefault();
        }

        public User GetByEmail(string email)
        {
            // A null or empty email returns null without querying.
            if (string.IsNullOrEmpty(email))
                return null;
            return Get(SelectConts + @" WHERE c.""Email""=:email AND u.""Status"" <> :deleted", new { email, deleted = (int)UserStatus.Deleted }).FirstOrDefault();
        }

        public User GetByPhone(string phone)
        {
            // Unlike GetByEmail there is no empty check, so the query always runs.
            return Get(SelectConts + @" WHERE c.""PhoneNumber""=:phone AND u.""Status"" <> :deleted", new { phone, deleted = (int)UserStatus.Deleted }).FirstOrDefault();
        }

        private List<User> Get(string query, object param)
        {
            var result = new List<User>();
            using (var db = GetConnection())
            {
                // FillRoles runs before the null check and handles a null user itself. Rows that
                // map to null are left out of the result.
                foreach (var userData in db.Query<UserData>(query, param))
                {
                    var user = userData.MapToUser();
                    FillRoles(user);
                    if (user != null)
                        result.Add(user);
                }
            }
            return result;
        }

        public List<User> GetByJids(IEnumerable<string> jids)
        {
            // Duplicate jids are removed before binding.
            return Get(SelectConts + @" WHERE c.""Jid"" = ANY (:ids)", new { ids = jids.Distinct().ToArray() });
        }

        public void UpdatePassword(long userId, string passwordHash)
        {
            using var db = GetConnection();
            db.Execute(@"UPDATE public.""Users"" SET ""PasswordHash""=:passwordHash WHERE ""Id""=:id", new { id = userId, passwordHash });
        }

        public void UpdateAvatar(long userId, long? imageId)
        {
            using var db = GetConnection();
            // Modified comes from the application clock in UTC, not from the database. A null
            // imageId clears the photo.
            db.Execute(@"UPDATE public.""Users"" SET ""PhotoId""=:PhotoId,""Modified""=:Modified WHERE ""Id""=:UserId", new { PhotoId = imageId, Modified = DateTime.UtcNow, UserId = userId });
        }

        public void ChangeStatuses(IEnumerable<long> userIds, UserStatus status)
        {
            using var db = GetConnection();
            // Sets the same status on every listed user in one statement.
            db.Execute(@"UPDATE public.""Users"" SET ""Status""=:status WHERE ""Id"" = ANY (:ids)", new { ids = userIds.ToArray(), status = (int)status });
        }

        public void ChangeCustomer(IEnumerable<long> userIds, int customerId)
        {
            using var db = GetConnection();
            // Moves only the user rows. Unlike Update, it leaves DocumentDirectories unchanged.
            db.Execute(@"UPDATE public.""Users"" SET ""CustomerId""=:customerId WHERE ""Id"" = ANY (:ids)", new { customerId, ids = userIds.ToArray() });
        }

        public ShortUser GetValidShort(long id)
        {
            throw new NotSupportedException();
        }

        public User GetByContactLogin(string login)
        {
            // Matches the contact's login, not the user's own login.
            return Get(SelectConts + @" WHERE c.""Login""=:login AND u.""Status"" <> :deleted", new { login, deleted = (int)UserStatus.Deleted }).FirstOrDefault();
        }

        public IEnumerable<User> GetExternalIds(IEnumerable<string> ids)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<User> GetByContactLogins(IEnumerable<string> logins)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<long> GetUsersByRoles(List<long> roleIds, int customerId)
        {
            throw new NotSupportedException();
        }
    }
}
