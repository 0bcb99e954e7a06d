/*
 * Reads and writes PostgreSQL roles, the RoleUserRelations links between roles and users, and user
 * counts per role and per role type, through Dapper. Each method opens its own connection from the
 * base class and disposes it before returning. List and ListCount build their filters from
 * ListConditions and ListParameters, and GetRoleInfo and GetRoleInfoCount build theirs from
 * Conditions and ConditionParameters. A filter changed in one of these helpers therefore changes
 * both the page and its count. Id and customer lists are bound as array parameters and matched
 * with = ANY, while type, parent and user id lists are joined into the SQL text.
 */
using System;
using System.Collections.Generic;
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
    /// PostgreSQL twin of the T-SQL RoleRepository: roles, their user links (RoleUserRelations)
    /// and user counts per role and role type.
    /// </summary>
    public sealed class RoleRepository : RepositoryBase, IRoleRepository
    {
        /// <summary>
        /// The full column list. GetByUser, GetByUserIds and List use a shorter list without
        /// Timestamp and ChangeDate, so those two fields are not read in their results.
        /// </summary>
        private const string Select = @"SELECT r.""Id"",r.""Name"",r.""Type"",r.""CustomerId"",r.""ParentId"",r.""ExternalId"",r.""Timestamp"",r.""ChangeDate"",r.""OwnerId"" FROM public.""Roles"" r";

        public RoleRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Returns every role of every customer, in no defined order.
        /// </summary>
        public List<Role> GetAll()
        {
            using var c = GetConnection();
            return c.Query<Role>(Select).ToList();
        }

        /// <summary>
        /// Type is bound as its int value to match the stored column. Here it is only called with
        /// RoleType.All, to append the customer-wide roles.
        /// </summary>
        private List<Role> GetByType(RoleType type, int customerId)
        {
            using var c = GetConnection();
            return c.Query<Role>(Select + @" WHERE r.""Type"" = :type AND r.""CustomerId""=:customerId", new { type = (int)type, customerId }).ToList();
        }

        public List<Role> Get(List<long> ids)
        {
            using var c = GetConnection();
            // The list is sent as one array parameter. An empty list matches no row, and a null
            // list throws at ToArray.
            return c.Query<Role>(Select + @" WHERE r.""Id"" = ANY (:ids)", new { ids = ids.ToArray() }).ToList();
        }

        public Role GetByExternalId(string id)
        {
            using var c = GetConnection();
            // When several roles share the ExternalId, which one comes first is undefined because
            // there is no ORDER BY.
            return c.Query<Role>(Select + @" WHERE r.""ExternalId"" = :id", new { id }).FirstOrDefault();
        }

        /// <summary>
        /// The roles linked to the user, followed by every role of type All of the user's
        /// customer.
        /// </summary>
        public List<Role> GetByUser(User user)
        {
            using var c = GetConnection();
            // A role that is linked to the user and is also of type All for the customer appears
            // twice, since AddRange does not merge duplicates.
            var roles = c.Query<Role>(@"SELECT r.""Id"",r.""Name"",r.""Type"",r.""CustomerId"",r.""ParentId"",r.""ExternalId"",r.""OwnerId"" FROM public.""RoleUserRelations"" rur INNER JOIN public.""Roles"" r ON r.""Id""=rur.""RoleId"" WHERE rur.""UserId""=:userId", new { userId = user.Id }).ToList();
            // GetByType opens a second connection while c is still open.
            roles.AddRange(GetByType(RoleType.All, user.CustomerId));
            return roles;
        }

        public List<Role> GetByUserIds(List<long> userIds, int customerId)
        {
            using var c = GetConnection();
            // A role appears once for each link to one of the given users. The All roles of
            // customerId, which is taken from the argument and not from the users, are appended
            // once.
            var roles = c.Query<Role>(@"SELECT r.""Id"",r.""Name"",r.""Type"",r.""CustomerId"",r.""ParentId"",r.""ExternalId"",r.""OwnerId"" FROM public.""RoleUserRelations"" rur INNER JOIN public.""Roles"" r ON r.""Id""=rur.""RoleId"" WHERE rur.""UserId"" = ANY (:userIds)", new { userIds = userIds.ToArray() }).ToList();
            roles.AddRange(GetByType(RoleType.All, customerId));
            return roles;
        }

        /// <summary>
        /// An Id above zero updates the role and its customer, otherwise it is inserted and
        /// gets the new id.
        /// </summary>
        public Role Save(Role role)
        {
            // RETURNING makes ExecuteScalar yield the new row's id.
            var sql = @"INSERT INTO public.""Roles""(""Name"",""Type"",""CustomerId"",""ParentId"",""ExternalId"",""OwnerId"") VALUES(:Name,:Type,:CustomerId,:ParentId,:ExternalId,:OwnerId) RETURNING ""Id""";
            if (role.Id > 0)
            {
                // An UPDATE returns no rows, so ExecuteScalar gives 0 here, and the check below
                // ignores it.
                sql = @"UPDATE public.""Roles"" SET ""Name""=:Name,""Type""=:Type,""CustomerId""=:CustomerId,""ParentId""=:ParentId,""ExternalId""=:ExternalId,""OwnerId""=:OwnerId WHERE ""Id""=:Id";
            }
            using var c = GetConnection();
            var id = c.ExecuteScalar<long>(sql, new { role.Name, Type = (int)role.Type, role.CustomerId, role.Id, role.ExternalId, role.ParentId, role.OwnerId });
            // For example, a role with Id 0 is inserted, RETURNING gives 57, and the same object
            // comes back with Id 57. A role with Id 12 keeps 12.
            if (role.Id <= 0)
                role.Id = id;
            return role;
        }

        public void AddUserRole(long userId, long roleId)
        {
            // Wraps the single id in an array and takes the batch path.
            AddUserRole(userId, new[] { roleId });
        }

        public void AddUserRole(long userId, IEnumerable<long> roleIds)
        {
            // The NOT EXISTS guard leaves one link per pair however often it is added.
            const string sql = @"INSERT INTO public.""RoleUserRelations"" (""RoleId"",""UserId"") SELECT :RoleId,:UserId WHERE NOT EXISTS(SELECT 1 FROM public.""RoleUserRelations"" WHERE ""RoleId""=:RoleId AND ""UserId""=:UserId)";
            // One connection serves the whole loop, which runs one INSERT per role id with no
            // transaction. A failure part way through keeps the links that were already added, and
            // an empty list executes nothing.
            using var c = GetConnection();
            foreach (var roleId in roleIds)
                c.Execute(sql, new { UserId = userId, RoleId = roleId });
        }

        public List<long> GetUserIds(long roleId)
        {
            // Wraps the id in a list and takes the ANY path below.
            return GetUserIds(new List<long> { roleId });
        }

        public List<long> GetUserIds(List<long> roleIds)
        {
            using var c = GetConnection();
            // Users are not joined, so the ids of every linked user come back, deleted ones
            // included. A user linked to several of the roles is repeated.
            return c.Query<long>(@"SELECT ""UserId"" FROM public.""RoleUserRelations"" WHERE ""RoleId"" = ANY (:roleIds)", new { roleIds = roleIds.ToArray() }).ToList();
        }

        public void DeleteUserRole(long userId, long roleId)
        {
            DeleteUserRole(userId, new[] { roleId });
        }

        public void DeleteUserRole(long userId, IEnumerable<long> ids)
        {
            // Returns before opening a connection when there are no ids.
            if (!ids.FastAny())
                return;
            using var c = GetConnection();
            // Removes only this user's links to the listed roles. The role rows stay.
            c.Execute(@"DELETE FROM public.""RoleUserRelations"" WHERE ""UserId"" = :userId AND ""RoleId"" = ANY (:ids)", new { userId, ids = ids.ToArray() });
        }

        public List<Role> GetByCustomer(List<int> customerIds, string like = null)
        {
            // The customer filter always applies. An empty customerIds list matches nothing.
            var wheres = new List<string> { @"r.""CustomerId"" = ANY (:customerIds)" };
            if (!string.IsNullOrEmpty(like))
                wheres.Add(@"r.""Name"" ILIKE :like");
            using var c = GetConnection();
            // ILIKE matches case-insensitively anywhere in the name, so "adm" becomes "%adm%". Any
            // % or _ typed in the text acts as a wildcard. When like is empty the condition is not
            // added, and the "%%" parameter is sent but unused.
            return c.Query<Role>($@"{Select} {SqlHelper.GetWhere(wheres)} ORDER BY r.""Name""", new { customerIds = customerIds.ToArray(), like = $"%{like}%" }).ToList();
        }

        public IEnumerable<Role> List(RoleListOptionsExtended options)
        {
            var where = ListConditions(options);
            // A Count of 0 or less returns every matching row.
            var paging = options.Count > 0 ? $" LIMIT {options.Count} OFFSET {options.Offset}" : string.Empty;
            using var c = GetConnection();
            // Rows come back sorted by name, ascending.
            return c.Query<Role>($@"SELECT r.""Id"",r.""Name"",r.""Type"",r.""CustomerId"",r.""ParentId"",r.""ExternalId"",r.""OwnerId"" FROM public.""Roles"" r WHERE {string.Join(" AND ", where)} ORDER BY r.""Name"" ASC{paging}",
                ListParameters(options)).ToList();
        }

        /// <summary>
        /// The roles List gives for the same options, counted (ids, name, customers, types, skipped ids).
        /// </summary>
        public int ListCount(RoleListOptionsExtended options)
        {
            using var c = GetConnection();
            // Count and Offset are not used here, so the result is the total across all pages.
            return c.ExecuteScalar<int>($@"SELECT COUNT(*) FROM public.""Roles"" r WHERE {string.Join(" AND ", ListConditions(options))}", ListParameters(options));
        }

        private static List<string> ListConditions(RoleListOptionsExtended options)
        {
            // The (1=1) entry keeps the WHERE valid when no filter is set, because the list is
            // joined with " AND " directly after WHERE.
            var where = new List<string> { "(1=1)" };
            if (options.Ids.FastAny())
                where.Add(@"r.""Id"" = ANY (:ids)");
            if (!string.IsNullOrWhiteSpace(options.Query))
                where.Add(@"r.""Name"" ILIKE :query");
            if (options.CustomerIds.FastAny())
                where.Add(@"r.""CustomerId"" = ANY (:customerIds)");
            if (options.Types.FastAny())
                where.Add(@"r.""Type"" = ANY (:types)");
            // The skip list wins over the Ids list: an id present in both is excluded.
            if (options.SkipIds.FastAny())
                where.Add(@"NOT (r.""Id"" = ANY (:skipIds))");
            return where;
        }

        /// <summary>
        /// Every parameter is supplied even when its condition is absent. Null collections become
        /// null arrays, Query is wrapped in %, and Types are cast to int to match the column.
        /// </summary>
        private static object ListParameters(RoleListOptionsExtended options) => new
        {
            ids = options.Ids?.ToArray(),
            query = $"%{options.Query}%",
            customerIds = options.CustomerIds?.ToArray(),
            types = options.Types?.Select(x => (int)x).ToArray(),
            skipIds = options.SkipIds?.ToArray()
        };

        public IEnumerable<RoleInfo> GetRoleInfo(RoleListOptionsExtended request)
        {
            // This writes 20 into the caller's request object, so a later call with the same
            // object sees 20 as well.
            if (request.Count == 0)
                request.Count = 20;
            // Any SortOrder value other than SortMode.Desc sorts ascending.
            var sortOrder = request.SortOrder == (int)SortMode.Desc ? "DESC" : "ASC";
            // Id is the sort column when SortField matches none of the cases below.
            var sortColumn = @"r.""Id""";
            switch (request.SortField)
            {
                case RoleSortField.Name:
                    sortColumn = @"r.""Name""";
                    break;
                case RoleSortField.DateOfCreate:
                    sortColumn = @"r.""Timestamp""";
                    break;
                case RoleSortField.ChangeDate:
                    sortColumn = @"r.""ChangeDate""";
                    break;
                case RoleSortField.UserCount:
                    sortColumn = @"gr.""UserCount""";
                    break;
            }
            // Conditions may refer to gr (the per-role user counts in this query) and to the ur
            // join it returns.
            Conditions(request, out var conditions, out var join);
            // Only roles with at least one user in status 1 or 2 are listed.
            var sql = $@"SELECT r.""Id"", r.""Name"", r.""Timestamp"" as ""DateOfCreate"", gr.""UserCount"", r.""OwnerId"" FROM public.""Roles"" r
                JOIN (SELECT rur.""RoleId"", Count(*) AS ""UserCount"" FROM public.""RoleUserRelations"" rur JOIN public.""Users"" u ON u.""Id"" = rur.""UserId"" WHERE u.""Status"" IN (1,2) GROUP BY rur.""RoleId"") gr ON gr.""RoleId"" = r.""Id""
                {join} {SqlHelper.GetWhere(conditions)} ORDER BY {sortColumn} {sortOrder} LIMIT {request.Count} OFFSET {request.Offset}";
            using var c = GetConnection();
            // The inline WHERE parts need no parameters. ConditionParameters supplies only the
            // named ones.
            return c.Query<RoleInfo>(sql, ConditionParameters(request)).ToList();
        }

        private static object ConditionParameters(RoleListOptionsExtended request)
        {
            // Types, parent ids, user ids and the count range are written into the SQL text, so
            // they do not appear here.
            return new { createfrom = request.CreateFrom, createto = request.CreateTo, changefrom = request.ChangeFrom, changeto = request.ChangeTo, like = $"%{request.Query}%", customerIds = request.CustomerIds?.ToArray() };
        }

        /// <summary>
        /// WHERE parts and the optional user join shared by GetRoleInfo and GetRoleInfoCount; they
        /// may refer to the gr and ur aliases.
        /// </summary>
        private static void Conditions(RoleListOptionsExtended request, out List<string> where, out string join)
        {
            where = new List<string>();
            // The join stays empty unless UserIds are given. With the join, a role yields one row
            // per matching link, so a role linked to two of the users appears twice.
            join = string.Empty;
            if (request.Types.FastAny())
                where.Add(@"r.""Type"" IN (" + string.Join(",", request.Types.Select(x => (int)x)) + ")");
            if (request.CustomerIds.FastAny())
                where.Add(@"r.""CustomerId"" = ANY (:customerIds)");
            if (request.ParentIds.FastAny())
                where.Add(@"r.""ParentId"" IN (" + string.Join(",", request.ParentIds) + ")");
            if (request.UserIds.FastAny())
            {
                join = @"JOIN public.""RoleUserRelations"" ur ON ur.""RoleId"" = r.""Id"" ";
                where.Add(@"ur.""UserId"" IN (" + string.Join(", ", request.UserIds) + ")");
            }
            // Both bounds are exclusive.
            if (request.FromRange > 0)
                where.Add($@"gr.""UserCount"" > {request.FromRange.Value} AND gr.""UserCount"" < {request.ToRange ?? int.MaxValue}");
            // The date bounds are exclusive as well: a role whose Timestamp equals CreateFrom is
            // left out.
            if (request.CreateFrom.HasValue)
                where.Add(@"r.""Timestamp"" > :createfrom");
            if (request.CreateTo.HasValue)
                where.Add(@"r.""Timestamp"" < :createto");
            if (request.ChangeFrom.HasValue)
                where.Add(@"r.""ChangeDate"" > :changefrom");
            if (request.ChangeTo.HasValue)
                where.Add(@"r.""ChangeDate"" < :changeto");
            // Matches the name case-insensitively anywhere, through the %Query% value in
            // ConditionParameters.
            if (!string.IsNullOrEmpty(request.Query))
                where.Add(@"r.""Name"" ILIKE :like");
        }

        public int GetRoleInfoCount(RoleListOptionsExtended request)
        {
            Conditions(request, out var where, out var join);
            // GetRoleInfo uses an inner join here, but this LEFT JOIN keeps roles with no user in
            // status 1 or 2. The count can therefore be larger than the rows GetRoleInfo lists,
            // unless a FromRange filter removes the NULL counts.
            var sql = $@"SELECT Count(*) FROM public.""Roles"" r
                LEFT JOIN (SELECT rur.""RoleId"", Count(*) AS ""UserCount"" FROM public.""RoleUserRelations"" rur JOIN public.""Users"" u ON u.""Id"" = rur.""UserId"" WHERE u.""Status"" IN (1,2) GROUP BY rur.""RoleId"") gr ON gr.""RoleId"" = r.""Id""
                {join} {SqlHelper.GetWhere(where)}";
            using var c = GetConnection();
            return c.ExecuteScalar<int>(sql, ConditionParameters(request));
        }

        /// <summary>
        /// Deletes the roles with their user links and access rights.
        /// </summary>
        public void Delete(IEnumerable<long> ids)
        {
            using var c = GetConnection();
            // All three statements run in one command on the same id array.
            c.Execute(@"DELETE FROM public.""Roles"" WHERE ""Id"" = ANY (:ids); DELETE FROM public.""RoleUserRelations"" WHERE ""RoleId"" = ANY (:ids); DELETE FROM public.""RoleAccessRights"" WHERE ""RoleId"" = ANY (:ids);", new { ids = ids.ToArray() });
        }

        public void DeleteByCustomer(int customerId)
        {
            using var c = GetConnection();
            // Removes only the role rows of the customer. Their RoleUserRelations and
            // RoleAccessRights rows stay.
            c.Execute(@"DELETE FROM public.""Roles"" WHERE ""CustomerId"" = :customerId", new { customerId });
        }

        /// <summary>
        /// A null name keeps the stored one; ChangeDate is set to the current UTC time.
        /// </summary>
        public void Update(Role role)
        {
            using var c = GetConnection();
            // Type and ExternalId are not written, unlike in Save. ChangeDate comes from the
            // database clock.
            c.Execute(@"UPDATE public.""Roles"" SET ""Name"" = COALESCE(:Name, ""Name""), ""ParentId"" = :ParentId, ""ChangeDate"" = timezone('utc', now()), ""OwnerId"" = :OwnerId, ""CustomerId"" = :CustomerId WHERE ""Id"" = :Id",
                new { role.Name, role.ParentId, role.Id, role.OwnerId, role.CustomerId });
        }

        public IEnumerable<CounterContainer<RoleType>> RoleTypesWithUsersCount(IEnumerable<int> customerIds)
        {
            // Filtering on rr.Id and on user status removes roles without a live user link, so the
            // left joins act as inner joins.
            var where = new List<string> { @"rr.""Id"" IS NOT NULL", $@"u.""Status"" <> {(int)UserStatus.Deleted}" };
            // The customer ids are written into the SQL text through ToInJoin.
            if (customerIds.FastAny())
                where.Add(@"r.""CustomerId"" IN (" + customerIds.ToInJoin(x => x.ToString()) + ")");
            using var c = GetConnection();
            // The SUM adds one for each remaining link row. For example, two roles of one type
            // with 3 and 1 non-deleted users give Count 4 for that type.
            return c.Query<CounterContainer<RoleType>>(@"SELECT SUM(case when r.""Type"" IS NULL then 0 else 1 end) as ""Count"", r.""Type"" as ""Entity"" FROM public.""Roles"" r
                LEFT JOIN public.""RoleUserRelations"" rr ON r.""Id"" = rr.""RoleId"" LEFT JOIN public.""Users"" u ON u.""Id"" = rr.""UserId"" " + SqlHelper.GetWhere(where) + @" GROUP BY r.""Type""").ToList();
        }

        public IEnumerable<CounterContainer<long>> UsersCountByRole(IEnumerable<long> ids, IEnumerable<int> customerIds)
        {
            // The customer filter limits the counted users, not the roles.
            var customerIdsStr = customerIds.FastAny() ? @"AND u.""CustomerId"" IN (" + customerIds.ToInJoin(x => x.ToString()) + ")" : string.Empty;
            using var c = GetConnection();
            // Roles with no qualifying user are missing from the result rather than returned with
            // 0.
            return c.Query<CounterContainer<long>>($@"SELECT Count(r.""Id"") as ""Count"", r.""Id"" as ""Entity"" FROM public.""Roles"" r
                JOIN public.""RoleUserRelations"" rr ON r.""Id"" = rr.""RoleId"" JOIN public.""Users"" u ON u.""Id"" = rr.""UserId"" {customerIdsStr}
                WHERE r.""Id"" = ANY (:ids) AND u.""Status"" <> {(int)UserStatus.Deleted} GROUP BY r.""Id""", new { ids = ids.ToArray() }).ToList();
        }

        public IEnumerable<RoleWithCounter> RolesWithUsersCount(int? customerId, IEnumerable<long> ids, string like = null)
        {
            // Roles without links still appear, with a count of 0.
            var sql = @"SELECT gr.""Count"", rol.""Name"", rol.""Id"", rol.""ParentId"", rol.""Timestamp"", rol.""ChangeDate"", rol.""CustomerId"", rol.""Type"", rol.""OwnerId""
                FROM (SELECT SUM(case when rr.""RoleId"" IS NULL then 0 else 1 end) as ""Count"", r.""Id"" FROM public.""Roles"" r
                LEFT JOIN public.""RoleUserRelations"" rr ON r.""Id"" = rr.""RoleId"" LEFT JOIN public.""Users"" u ON u.""Id"" = rr.""UserId"" GROUP BY r.""Id"", rr.""RoleId"") gr
                JOIN public.""Roles"" rol ON rol.""Id"" = gr.""Id"" ";
            // These filters apply to the outer rol alias. The inner count is computed over all
            // roles first.
            var where = new List<string>();
            if (customerId.HasValue)
                where.Add(@"rol.""CustomerId"" = :customerId");
            if (ids.FastAny())
                where.Add(@"rol.""Id"" = ANY (:ids)");
            if (!string.IsNullOrEmpty(like))
                where.Add(@"rol.""Name"" ILIKE :like");
            using var c = GetConnection();
            // The user join does not filter anything, so Count includes links to users of any
            // status. For example, a role with 3 links gives 3. A null ids list is passed through
            // as null and adds no condition.
            return c.Query<RoleWithCounter>(sql + SqlHelper.GetWhere(where), new { customerId, ids = ids?.ToArray(), like = $"%{like}%" }).ToList();
        }
    }
}
