/*
 * Reads and writes roles and user-to-role links in SQL Server through Dapper, opening a new
 * connection for each call and disposing it before the method returns. Plain lookups append a
 * WHERE clause to the shared column list in _select. Filtered searches collect WHERE fragments in
 * a list and join them with AND. GetRoleInfo and GetRoleInfoCount both get their filters and extra
 * join from Conditions, and those filters may refer to the gr user-count subquery that each of the
 * two queries defines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Server.Dal.Impl.Auth
{
	public sealed class RoleRepository : RepositoryBase, IRoleRepository
	{
		/// <summary>
		/// Shared column list under the alias r. Appended WHERE clauses must use that alias or
		/// unqualified column names.
		/// </summary>
		readonly string _select =  @"SELECT r.[Id],r.[Name],r.[Type],r.[CustomerId],r.[ParentId],r.[ExternalId], r.[Timestamp], r.[ChangeDate],r.[OwnerId]   FROM [dbo].[Roles] r with(nolock)";

		/// <summary>
		/// The base class receives the connection setting named by this constant.
		/// </summary>
		public RoleRepository ()
			: base (ConstsRepositories.R7StorageServerConnection)
		{
		}

		public List<Role> GetAll ()
		{
			using (var c = GetConnection())
				return c.Query <Role> (_select).ToList ();
		}

		public List<Role> GetByType (RoleType type, int customerId)
		{
			// Type is stored as an integer, so the enum is cast before it is bound.
			var sel = _select + @"  WHERE  r.""Type"" = @type AND r.[CustomerId]=@customerId";
			using (var c = GetConnection())
				return c.Query <Role> (sel, new { type=(int)type, customerId=customerId }).ToList ();
		}

		public List<Role> Get (List<long> ids)
		{
			// Dapper expands IN @ids into one parameter per list element, so [3, 8] becomes two
			// parameters.
			var sel = _select + @"   WHERE r.[Id]  IN @ids";

			using (var c = GetConnection())
				return c.Query <Role> (sel, new { ids = ids }).ToList ();
		}

		public Role GetByExternalId (string id)
		{
			var sel = _select + @"   WHERE r.[ExternalId] =@id";

			// Returns the first row if several roles share the ExternalId, and null if none match.
			using (var c = GetConnection())
				return c.Query <Role> (sel, new { id= id }).FirstOrDefault ();
		}

		public List<Role> GetByUser (User user)
		{
			// Reads fewer columns than _select: Timestamp and ChangeDate are not selected, so
			// those properties keep their defaults on the returned roles.
			string  sel = @"SELECT r.[Id],r.[Name],r.[Type],r.[CustomerId] ,r.[ParentId],r.[ExternalId],r.[OwnerId] 
			    FROM [dbo].[RoleUserRelations] rur with(nolock) 
			    INNER JOIN [dbo].[Roles] r with(nolock) ON r.Id=rur.[RoleId]
				WHERE rur.[UserId]=@userId";

			using (var c = GetConnection()) {
				var roles = c.Query<Role> (sel, new { userId= user.Id }).ToList ();

				// Roles of type All for the user's customer are appended to the directly linked
				// roles. A linked role of type All therefore appears twice.
				roles.AddRange (GetByType(RoleType.All, user.CustomerId));

				return roles;
			}
		}


		public List<Role> GetByUserIds (List<long> userIds, int customerId)
		{
			// User ids are written into the SQL text, so [4, 9] gives IN (4,9). Callers pass at
			// least one id, because an empty list leaves the parentheses empty.
			var sel = $"SELECT r.[Id],r.[Name],r.[Type],r.[CustomerId] ,r.[ParentId],r.[ExternalId],r.[OwnerId] " + 
						@"
			    FROM [dbo].[RoleUserRelations] rur with(nolock) 
			    INNER JOIN [dbo].[Roles] r with(nolock) ON r.Id=rur.[RoleId]
				WHERE rur.[UserId] IN (" + string.Join(",", userIds) + ")";

			using (var c = GetConnection()) {
				var roles = c.Query<Role> (sel).ToList ();

				roles.AddRange (GetByType(RoleType.All, customerId));

				return roles;
			}
		}

		public Role Save (Role role)
		{
			// The insert path ends with SELECT @@identity, and that new key is the scalar
			// ExecuteScalar reads.
			var sql = @"INSERT INTO [dbo].[Roles]([Name],[Type],[CustomerId],[ParentId],[ExternalId],[OwnerId] ) VALUES(@Name,@Type,@CustomerId,@ParentId,@ExternalId, @OwnerId); SELECT @@identity";
			// A positive Id selects the update path. The update returns no row, so its scalar is
			// not used, because role.Id is kept.
			if (role.Id > 0) {
				sql = @"UPDATE [dbo].[Roles] SET [Name]=@Name,[Type]=@Type,[CustomerId]=@CustomerId,[ParentId]=@ParentId,[ExternalId]=@ExternalId, [OwnerId]=@OwnerId  WHERE [Id]=@id"; // no need to update Id
			}
			using (var c = GetConnection()) {
				// One anonymous object feeds both statements. The insert simply ignores the Id
				// member.
				var id = (long)c.ExecuteScalar<int> (sql, new { role.Name, role.Type, role.CustomerId, role.Id, role.ExternalId, role.ParentId, role.OwnerId });
				// Only a new role takes the generated key. For example, Id 0 and identity 57 leave
				// the role with Id 57.
				if (role.Id <= 0)
					role.Id = id;
			}

			return role;
		}

		public void AddUserRole (long userId, long roleId)
		{
			// INSERT … SELECT … WHERE NOT EXISTS turns the call into a no-op when the pair is
			// already linked, so repeated calls add no duplicate rows.
			var sql = @"INSERT INTO [dbo].[RoleUserRelations]
							   ([RoleId]
							   ,[UserId])
						 SELECT 
							   @RoleId
							   ,@UserId
							   WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[RoleUserRelations] with(nolock) WHERE [RoleId]=@RoleId AND [UserId]=@UserId )";

			using (var c = GetConnection())
				c.Execute (sql, new {UserId = userId, RoleId = roleId });
		}

		public List<long> GetUserIds (long roleId)
		{
			var sql = @"SELECT [UserId] FROM [dbo].[RoleUserRelations] WITH(nolock) WHERE [RoleId]=@roleId;";
			using (var c = GetConnection())
				return c.Query<long> (sql, new { roleId= roleId }).ToList();
		}

		public List<long> GetUserIds (List<long> roleIds)
		{
			// Role ids are written into the SQL text, so callers pass at least one id.
			var sql = $"SELECT [UserId] FROM [dbo].[RoleUserRelations] WITH(nolock) WHERE [RoleId] IN({string.Join(",", roleIds)});";
			using (var c = GetConnection())
				return c.Query<long> (sql, new {}).ToList();
		}

		public void DeleteUserRole (long userId, long roleId)
		{
			var sql = @"DELETE FROM [dbo].[RoleUserRelations] WHERE [UserId] = @userId AND [RoleId] = @roleId";
			using (var c = GetConnection())
				c.Query (sql, new { UserId = userId, RoleId = roleId });
		}

		public List<Role> GetByCustomer (List<int> customerIds, string like)
		{
			var wheres = new List<string> ();
			var pars = new DynamicParameters ();
			// Customer ids are written into the SQL text. The optional name filter is wrapped in %
			// for a contains match, so "adm" becomes %adm%.
			wheres.Add ("r.[CustomerId] IN (" + string.Join (",", customerIds) + ")");
			if (!string.IsNullOrEmpty (like)) {
				like = $"%{like}%";
				wheres.Add ("r.[Name] LIKE @like");
				pars.Add ("@like", like);
			}
			var sql = $"{_select} {SqlHelper.GetWhere (wheres)} ORDER BY r.[Name]";

			using (var c = GetConnection())
				return c.Query<Role> (sql, pars).ToList ();
		}

		public IEnumerable<Role> List (RoleListOptionsExtended options)
		{
			var topJoin = string.Empty;
			// With Offset 0, a positive Count becomes TOP. With a positive Offset, it becomes
			// OFFSET/FETCH: Count 10 and Offset 30 return rows 31 to 40. A Count of zero or less
			// returns all rows.
			if (options.Count > 0 && options.Offset == 0) {
				topJoin = "TOP " + options.Count.ToString ();
			}

			var offsetRows = string.Empty;
			if (options.Count > 0 && options.Offset > 0) {
				offsetRows = $"OFFSET {options.Offset} ROWS FETCH NEXT {options.Count} ROWS ONLY";
			}

			// "(1=1)" keeps the WHERE clause valid when no other filter is added.
			var where = new List<string> { "(1=1)" };

			if (options.Ids.FastAny ()) {
				where.Add ("[Id] IN @ids");
			}

			if (!string.IsNullOrWhiteSpace (options.Query)) {
				// The caller's options.Query is overwritten with the wildcard form, so "ops" stays
				// "%ops%" in the options object after the call.
				options.Query = $"%{options.Query}%";
				where.Add ("[Name] LIKE @query");
			}

			using (var c = GetConnection()) {
				var query = $@"
				SELECT {topJoin} [Id], [Name], [Type], [CustomerId] ,r.[ParentId],r.[ExternalId], r.[OwnerId]
			    FROM [dbo].[Roles] r WITH(nolock)
				WHERE {string.Join (" AND ", where)} 
				ORDER BY [Name] ASC {offsetRows}
			";
				// Only @ids and @query are referenced in the SQL. Offset and Count are already
				// written into the text.
				return c.Query<Role> (query, new { options.Ids, options.Query, options.Offset, options.Count });
			}
		}



		public int ListCount (RoleListOptionsExtended options)
		{
			return 0;
		}

		public IEnumerable<RoleInfo> GetRoleInfo (RoleListOptionsExtended request)
		{
			// The default page size of 20 is written back into the request.
			if (request.Count == 0) {
				request.Count = 20;
			}

			var sortOrder = "ASC";
			var sortColumn = "r.Id";

			// Any SortOrder other than the Desc value sorts ascending.
			if (request.SortOrder == (int)SortMode.Desc) {
				sortOrder = "DESC";
			}

			// The sort column always comes from this fixed set. Unlisted fields keep r.Id.
			switch (request.SortField) {
			case RoleSortField.Id:
				sortColumn = "r.Id";
				break;
			case RoleSortField.Name:
				sortColumn = "r.Name";
				break;
			case RoleSortField.DateOfCreate:
				sortColumn = "r.Timestamp";
				break;
			case RoleSortField.ChangeDate:
				sortColumn = "r.ChangeDate";
				break;
			case RoleSortField.UserCount:
				sortColumn = "gr.UserCount";
				break;
			default:
				break;
			}

			Conditions (request, out List<string> conditions, out string join);


			// The inner join to the grouped subquery drops roles with no linked user whose status
			// is 1 or 2. UserCount counts only those users, and Timestamp is returned as
			// DateOfCreate.
			var sql = $@"	SELECT r.Id, r.Name,r.Timestamp as DateOfCreate, gr.UserCount, r.OwnerId
							FROM [dbo].[Roles] r 
							JOIN (	SELECT rur.RoleId, Count(*) AS UserCount 
									FROM [dbo].[RoleUserRelations] rur
									JOIN [dbo].[Users] u ON u.Id = rur.UserId
									WHERE u.Status IN (1,2)
									GROUP BY rur.RoleId) gr ON gr.RoleId = r.Id 
							{join}
							{(conditions.FastAny () ? "WHERE " + string.Join (" AND ", conditions) : string.Empty)}
							ORDER BY {sortColumn} {sortOrder}
							OFFSET {request.Offset} ROWS FETCH NEXT {request.Count} ROWS ONLY";

			using (var c = GetConnection()) {
				// like is always bound, as "%%" when Query is empty. It only takes effect when
				// Conditions added the name filter.
				return c.Query<RoleInfo> (sql, new { request.CreateFrom, request.CreateTo, request.ChangeFrom, request.ChangeTo, like= $"%{request.Query}%", customerIds = request.CustomerIds }).ToList ();
			}
		}

		/// <summary>
		/// Types, parent ids and user ids are written into the SQL text. Customer ids, dates and
		/// the name pattern are referenced as parameters that the caller must bind.
		/// </summary>
		private static void Conditions (RoleListOptionsExtended request,out List<string> where, out string join)
		{
			where = new List<string> ();
			join = string.Empty;

			if (request.Types.FastAny ()) {
				where.Add ("r.Type IN (" + string.Join (",", request.Types.Select (x => (int)x)) + ")");
			}

			if (request.CustomerIds.FastAny ()) {
				where.Add ("r.CustomerId IN @customerIds");
			}

			if (request.ParentIds.FastAny ()) {
				where.Add ("r.ParentId IN (" + string.Join (",", request.ParentIds) + ")");
			}

			if (request.UserIds.FastAny ())  {
				// Adds one row per matching link, so a role linked to two of the listed users
				// yields two rows.
				join = "JOIN [dbo].[RoleUserRelations] ur ON ur.RoleId = r.Id ";
				where.Add ("ur.UserId IN (" + string.Join (", ", request.UserIds) + ")");
			}

			// Both bounds are exclusive, for example FromRange 2 and ToRange 5 keep roles with 3
			// or 4 users. Without ToRange, FromRange alone bounds the count.
			if (request.FromRange > 0) {
				where.Add (string.Format ("gr.UserCount > {0} AND gr.UserCount < {1}", request.FromRange.Value, request.ToRange ?? int.MaxValue));
			}

			// Every date bound is strict, so a role stamped exactly at CreateFrom is excluded.
			if (request.CreateFrom.HasValue) {
				where.Add ("r.Timestamp > @createfrom");
			}

			if (request.CreateTo.HasValue) {
				where.Add ("r.Timestamp < @createto");
			}

			if (request.ChangeFrom.HasValue) {
				where.Add ("r.ChangeDate > @changefrom");
			}

			if (request.ChangeTo.HasValue) {
				where.Add ("r.ChangeDate < @changeto");
			}

			if (!string.IsNullOrEmpty (request.Query)) {
				where.Add ("r.Name like @like");
			}

		}

		/// <summary>
		/// Uses a LEFT JOIN where GetRoleInfo uses an inner join. Roles without active users are
		/// counted here unless a gr.UserCount filter applies, because comparisons with NULL are not
		/// true.
		/// </summary>
		public int GetRoleInfoCount (RoleListOptionsExtended request)
		{
			Conditions (request, out List<string> where, out string join);
			var sql = "	SELECT Count(*) " +
							"FROM [dbo].[Roles] r " +
							"left JOIN (	SELECT rur.RoleId, Count(*) AS UserCount " +
							"									FROM [dbo].[RoleUserRelations] rur" +
							"									JOIN Users u ON u.Id = rur.UserId" +
							"									WHERE u.Status IN (1,2)" +
							"									GROUP BY rur.RoleId) gr ON gr.RoleId = r.Id " +
																$"{join}" +
							$"{(where.FastAny () ? "WHERE " + string.Join(" AND ", where) : string.Empty)}";

			using (var c = GetConnection())
				return c.Query<int>(sql, new { request.CreateFrom, request.CreateTo, request.ChangeFrom, request.ChangeTo, like = $"%{request.Query}%", customerIds = request.CustomerIds }).First();
		}

		public void Delete (IEnumerable<long> ids)
		{
			// One batch removes the roles, their user links and their access rights, all for the
			// same ids written into the text.
			var s = 	@"DELETE FROM [dbo].[Roles] WHERE Id IN (" + string.Join(",", ids) + ");" +
						@"DELETE FROM [dbo].[RoleUserRelations] WHERE RoleId IN (" + string.Join(",", ids) + ");" +
						@"DELETE FROM [dbo].[RoleAccessRights] WHERE RoleId IN (" + string.Join(",", ids) + ");";

			using (var c = GetConnection())
				c.Query(s);
		}

		/// <summary>
		/// Reuses one connection and runs one conditional insert per role id. Pairs that already
		/// exist are skipped.
		/// </summary>
		public void AddUserRole (long userId, IEnumerable<long> roleIds)
		{
			var sql = @"INSERT INTO [dbo].[RoleUserRelations]
							   ([RoleId]
							   ,[UserId])
						 SELECT 
							   @RoleId
							   ,@UserId
							   WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[RoleUserRelations] with(nolock) WHERE [RoleId]=@RoleId AND [UserId]=@UserId )";
			using (var c = GetConnection()) {
				foreach (var roleId in roleIds)
					c.Execute (sql, new { UserId = userId, RoleId = roleId });
			}
		}

		public void Update (Role role)
		{
			// ISNULL keeps the stored name when Name is null. ParentId, OwnerId and CustomerId are
			// overwritten even with null, ChangeDate is set to the server's UTC time, and Type and
			// ExternalId are left unchanged.
			var sql = @"UPDATE [dbo].[Roles] SET Name = ISNULL(@name,r.Name), ParentId =@parentId, ChangeDate = GETUTCDATE(), OwnerId = @OwnerId, CustomerId = @customerId FROM [dbo].[Roles] r WHERE r.Id = @id";
			using (var c = GetConnection())
				c.Query(sql, new { role.Name, role.ParentId, role.Id, role.OwnerId, role.CustomerId});
		}

		public IEnumerable<CounterContainer<RoleType>> RoleTypesWithUsersCount (IEnumerable<int> customerIds)
		{
			using (var c = GetConnection()) {
				// rr.Id IS NOT NULL keeps only roles that have links. The status test also drops
				// rows whose user is missing, since NULL never satisfies <>.
				var where = new List<string> { "rr.Id IS NOT NULL", $"u.Status <> {(int)UserStatus.Deleted}" };
				if (customerIds.FastAny ()) {
					where.Add ("r.CustomerId IN (" + customerIds.ToInJoin (x => x.ToString()) + ")");
				}
				// Count sums the qualifying links per role type. For example, two roles of one
				// type with 3 and 2 qualifying users give 5.
				var sql = @"	SELECT SUM(case when r.Type IS NULL then 0 else 1 end) as Count, r.Type as Entity
										FROM  [dbo].[Roles] r with(nolock)
										LEFT JOIN [dbo].[RoleUserRelations] rr with(nolock) ON r.Id = rr.RoleId
										LEFT JOIN [dbo].[Users] u with(nolock) ON u.Id = rr.UserId 
										" + SqlHelper.GetWhere (where) + @"
										GROUP BY r.Type";
				return c.Query<CounterContainer<RoleType>> (sql).ToList ();
			}
		}

		public void DeleteByCustomer (int customerId)
		{
			// Removes only Roles rows, unlike Delete, which also clears links and access rights.
			var sql = @"DELETE FROM [dbo].[Roles] WHERE CustomerId = @customerId";
			using (var c = GetConnection())
				c.Execute (sql, new { customerId });
		}

		public IEnumerable<CounterContainer<long>> UsersCountByRole (IEnumerable<long> ids, IEnumerable<int> customerIds)
		{
			var customerIdsStr = string.Empty;
			if (customerIds.FastAny ()) {
				// This text is placed after the Users join condition, so it restricts which users
				// join rather than adding to WHERE.
				customerIdsStr = "AND u.[CustomerId] IN (" + customerIds.ToInJoin (x => x.ToString ()) + ")";
			}

			// Counts links to non-deleted users for each role among the given ids. Roles without
			// such links return no row.
			var query = "SELECT Count(r.Id) as Count, r.Id as Entity " +
								 "FROM [dbo].[Roles] r with(nolock) " +
								 "JOIN [dbo].[RoleUserRelations] rr with(nolock) ON r.Id = rr.RoleId " +
								 "JOIN [dbo].[Users] u with(nolock) ON u.Id = rr.UserId " +
								   $"{customerIdsStr} " +
								    $"WHERE r.Id IN ({ids.ToInJoin (x => x.ToString ())})  AND u.Status <> { (int)UserStatus.Deleted}" +
									$"GROUP BY r.Id";
			using (var c = GetConnection ())
				return c.Query<CounterContainer<long>> (query);
		}

		public IEnumerable<RoleWithCounter> RolesWithUsersCount (int? customerId, IEnumerable<long> ids, string like = null)
		{
			using (var c = GetConnection()) {
				// The inner query yields one row per role, because rr.RoleId is either r.Id or
				// NULL. Count is the number of links, or 0 when the role has none. The Users join
				// does not filter.
				var sql = @"	SELECT gr.[Count], rol.[Name], rol.[Id], rol.[ParentId],rol.[Timestamp],rol.[ChangeDate], rol.[CustomerId], rol.[Type], rol.[OwnerId]
								FROM (	SELECT SUM(case when rr.RoleId IS NULL then 0 else 1 end) as Count, r.Id
										FROM  [dbo].[Roles] r with(nolock)
										LEFT JOIN [dbo].[RoleUserRelations] rr with(nolock) ON r.Id = rr.RoleId
										LEFT JOIN [dbo].[Users] u with(nolock) ON u.Id = rr.UserId 
										GROUP BY r.Id,rr.RoleId) gr
								JOIN [dbo].[Roles] rol with(nolock) ON rol.Id = gr.Id ";
				var where = new List<string> ();
				if (customerId.HasValue) {
					where.Add ("rol.CustomerId = @customerId ");
				}
				if (ids.FastAny ()) {
					where.Add ("rol.[Id] IN (" + string.Join (",", ids) + ")");
				}
				if (!string.IsNullOrEmpty (like)) {
					where.Add ("rol.Name LIKE @like");
				}
				if (where.FastAny ()) {
					sql += " WHERE " + string.Join (" AND ", where);
				}
				// customerId and like are always bound. Each takes effect only when its fragment
				// was added.
				return c.Query<RoleWithCounter>(sql, new { customerId, like = $"%{like}%" }).ToList ();
			}
		}

		public void DeleteUserRole (long userId, IEnumerable<long> ids)
		{
			// An empty id list returns without touching the database.
			if (!ids.FastAny ())
				return;

			var sql = "DELETE FROM [dbo].[RoleUserRelations] WHERE [UserId] = @userId AND [RoleId] IN (" + ids.ToInJoin (x => x.ToString ()) + ")";
			using (var c = GetConnection ())
				c.Query (sql, new { userId });
		}
	}
}
