/*
 * Reads and writes user rows in the Users table through Dapper, usually joined to the Contacts
 * table. Most single-user and list lookups append a WHERE clause to the shared selectConts column
 * list and pass it to the private Get(string, object). That method maps each UserData row to a
 * User and loads the user's roles through the injected role service. The paged
 * Get(UserListConditions) and Count build their filters through the same GetCondition, so a page
 * and its total apply identical conditions. Every operation opens its own connection through
 * GetConnection, and several interface members throw NotSupportedException.
 */
using System.Collections.Generic;
using Dapper;
using System;
using System.Linq;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using System.Data;

namespace TORTELIO.Storage.Server.Dal.Impl.Auth
{
	public sealed class UserRepository : RepositoryBase, IUserRepository
	{
		/// <summary>
		/// Used only by FillRoles to attach roles to each user that is read.
		/// </summary>
		readonly IRoleService _roleService;

		/// <summary>
		/// The connection constant goes to the base constructor, and GetConnection then opens
		/// connections from it.
		/// </summary>
		public UserRepository(IRoleService roleService) : base(ConstsRepositories.R7StorageServerConnection)
		{
			_roleService = roleService;
		}

		#region Implementation of IUserRepository

		/// <summary>
		/// Column list shared by the single-row and list lookups. The LEFT JOIN keeps users that
		/// have no contact, whose contact columns then come back null. The aliases ContactLogin,
		/// ContactType and ContactState keep contact columns apart from user columns with the same
		/// name. Callers append a WHERE clause after the join.
		/// </summary>
		static string selectConts = @"SELECT u.[Id]
						  ,u.[CustomerId],u.[ContactId],u.[PhotoId]
						  ,u.[Status]
						  ,u.[Login],c.[Login] as [ContactLogin]
						  ,u.[PasswordHash]
						  ,u.[Name],u.[Type]
						  ,c.[Jid],c.[Json]
						  ,c.[Type] as ContactType
						  ,c.[FullName],c.[FirstName],c.[Surname],c.[MiddleName]
						  ,c.[Email]
						  ,c.[BirthDate]
						  ,c.[ImageId]
						  ,c.[Notes]
						  ,c.[ArchivedDate]
						  ,c.[State] ContactState
						  ,c.[ExternalId]
						  ,c.[PhoneNumber]
						  ,u.[Timestamp]
						  ,u.[Gender]
						  ,c.[Address]
						  ,c.[IsConfirmed]
						  ,u.[Culture]
					  FROM [dbo].[Users] u with(nolock) 
						LEFT JOIN [dbo].[Contacts] c with(nolock) ON c.Id=u.[ContactId]";

		/// <summary>
		/// The filter is on the contact, so a user with no contact can never match. Deleted users
		/// are not excluded here.
		/// </summary>
		public User GetExternalId(string id)
		{
			var sql = selectConts + @"
						WHERE c.[ExternalId]=@id";

			return Get(sql, new { id }).FirstOrDefault();
		}

		///<inheritdoc/>
		public User Get(long id)
		{
			var sql = selectConts + @"
						WHERE u.[id]=@id";

			return Get(sql, new { id }).FirstOrDefault();
		}

		///<inheritdoc/>
		public User Get(string login)
		{
			// The numeric Deleted value is written into the SQL text, so soft-deleted users are
			// not found by login. FirstOrDefault gives null when no row matches.
			var sql = $@"{selectConts} WHERE u.[Login]=@login AND u.[Status] <> {(int)UserStatus.Deleted}";

			return Get(sql, new { login }).FirstOrDefault();
		}

		///<inheritdoc/>
		public List<User> Get(List<long> ids)
		{
			// Each id becomes a one-column row sent as a [dbo].[BigintIdsTable] table-valued
			// parameter. The values are compared with the contact's Jid column, not with u.[Id].
			var dt = ids.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");

			var sql = selectConts + @"
						WHERE c.[Jid] IN (SELECT id FROM @ids)";

			return Get(sql, new { ids = dt });
		}

		public List<long> GetAll()
		{
			// Returns the id of every user row, deleted ones included.
			string sql = $"SELECT  [Id] FROM [dbo].[Users]  with(nolock)";

			using (var db = GetConnection())
			{
				return db.Query<long>(sql, commandType: CommandType.Text).ToList();
			}
		}

		public List<ShortUser> GetUsersByCustomers(List<int> customerIds)
		{
			// The early return keeps the query from containing an empty IN list, which SQL Server
			// rejects.
			if (!customerIds.Any())
				return new List<ShortUser>();
			// The ints are joined into the query text, so [3, 7] gives "IN (3,7)".
			string ids = String.Join(",", customerIds);

			var sql = $@"SELECT u.[Id],u.[CustomerId],u.[ContactId]  FROM [dbo].[Users] u with(nolock) WHERE u.[CustomerId] IN ({ids})";

			using (var db = GetConnection())
			{
				return db.Query<ShortUser>(sql, commandType: CommandType.Text).ToList();
			}
		}

		public User TryFound(string loginOrEmail)
		{
			// One value is tried as login, contact email and contact phone. Deleted users are
			// included, and the first returned row wins when the value matches several users.
			var sql = selectConts + @" WHERE u.[Login]=@loginOrEmail OR c.[Email]=@loginOrEmail OR c.[PhoneNumber]=@loginOrEmail";

			return Get(sql, new { loginOrEmail }).FirstOrDefault();
		}

		///<inheritdoc/>
		public List<User> GetByIds(List<long> ids)
		{
			// Uses the same table parameter as Get(List<long>), but here it is matched against
			// u.[Id].
			var dt = ids.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");

			var sql = selectConts + @"
						WHERE u.[Id] IN (SELECT id FROM @ids)";

			return Get(sql, new { ids = dt });
		}

		/// <summary>
		/// Accepts null so it can run on the mapper's result before Get(string, object) checks that
		/// result for null.
		/// </summary>
		void FillRoles(User user)
		{
			if (user != null)
			{
				user.Roles = _roleService.GetByUser(user, false).ToList();
			}
		}

		///<inheritdoc/>
		public bool Add(User user)
		{
			// The insert runs only when no row has this login. The second statement then reads the
			// id for that login. If the login already exists, nothing is inserted and the existing
			// user's id is assigned to user.Id. Add returns true in both cases.
			var sql = @"INSERT INTO [dbo].[Users]
							([CustomerId]
							,[Status]
							,[Login],[ContactId]
							,[PasswordHash]
							,[Name],[Type],[Gender])
							SELECT 
							@CustomerId
							,@Status
							,@Login,@ContactId
							,@PasswordHash
							,@Name
							,@Type
							,@Gender WHERE NOT EXISTS (SELECT TOP 1 1 FROM [dbo].[Users]  WITH(nolock) WHERE [Login]=@Login);
                    SELECT TOP 1 Id FROM [dbo].[Users]  WITH(nolock) WHERE [Login]=@Login";

			using (var db = GetConnection())
			{
				user.Id = db.ExecuteScalar<int>(sql, new
				{
					CustomerId = user.CustomerId,
					ContactId = user.ContactId,
					Status = (int)user.Status,
					Login = user.Login,
					Name = user.Name,
					PasswordHash = user.PasswordHash,
					Type = (int)user.Type,
					Gender = (int)user.Gender
				}, commandType: CommandType.Text);
			}

			return true;
		}

		///<inheritdoc/>
		public bool Update(User user)
		{
			// The same batch also sets CustomerId on document directories whose OwnerId is this
			// user, so both changes go out in one call. PhotoId and Culture are not written here;
			// UpdateAvatar sets PhotoId.
			var sql = $@"UPDATE [dbo].[Users] SET
							 [CustomerId] = @customerId
							,[Status] = @status
							,[Login] = @login,[ContactId] = @ContactId
							,[PasswordHash] = @passwordHash
							,[Name] = @name ,[Type]=@Type,[Gender]=@Gender
							 WHERE [Id] = @id;
				update [dbo].[DocumentDirectories] set [CustomerId]=@customerId WHERE [OwnerId]= @id";
			using (var db = GetConnection())
			{
				db.Execute(sql, new
				{
					id = user.Id,
					customerId = user.CustomerId,
					ContactId = user.ContactId,
					status = (int)user.Status,
					login = user.Login,
					name = user.Name,
					passwordHash = user.PasswordHash,
					Type = (int)user.Type,
					Gender = (int)user.Gender
				}, commandType: CommandType.Text);
			}

			// Returns true whether or not any row matched the id.
			return true;
		}

		///<inheritdoc/>
		public bool ChangeStatus(long userId, UserStatus status)
		{
			var sql = @"UPDATE [dbo].[Users] SET 
							 [Status] = @status 
							 WHERE [Id] = @id";

			using (var db = GetConnection())
			{
				db.Execute(sql, new { id = userId, status = (int)status }, commandType: CommandType.Text);
			}

			return true;
		}

		///<inheritdoc/>
		public bool Delete(long id)
		{
			// Deletion is soft: the row stays with Deleted status, which the login, email and
			// phone lookups and GetCondition filter out.
			return ChangeStatus(id, UserStatus.Deleted);
		}

		///<inheritdoc/>
		public List<User> GetByContactId(IEnumerable<long> contactIds)
		{
			var dt = contactIds.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");

			var sql = selectConts + @"
						WHERE u.[ContactId] IN(SELECT id FROM @ids)";

			return Get(sql, new { ids = dt });
		}

		public IEnumerable<User> Get(UserListConditions request)
		{
			string top = string.Empty;
			string offsetFetch = String.Empty;
			// A Count of 0 means no limit. With Offset 0 the query uses TOP; otherwise it uses
			// OFFSET/FETCH, which SQL Server accepts only after ORDER BY, and this query always
			// has one. For example, Count 20 and Offset 40 give " OFFSET 40 ROWS FETCH NEXT 20
			// ROWS ONLY".
			if (request.Count != 0)
			{
				if (request.Offset == 0)
				{
					top = " TOP (" + request.Count.ToString() + ")";
				}
				else
				{
					offsetFetch += String.Format(" OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", request.Offset, request.Count);
				}
			}

			string like;
			var configuration = GetCondition(request, out like);
			// Login stays the sort column when SortOrderField is null or not one of the three
			// cases below.
			string colSort = "[Login]";
			if (request.SortOrderField != null)
			{
				switch (request.SortOrderField.Value)
				{
					case UserSortField.Name:
						colSort = "c2.[FirstName]";
						break;
					case UserSortField.Surname:
						colSort = "c2.[Surname]";
						break;
					case UserSortField.Email:
						colSort = "c2.[Email]";
						break;
				}
			}

			string sort = "ASC";
			if (request.SortOrder == SortMode.Desc)
			{
				sort = "DESC";
			}

			// The INNER JOIN returns only users that have a contact. Name is filled from the
			// contact's FullName.
			var sql = "SELECT " + top +
					  @" u.[PhotoId],u.[Id], u.[CustomerId], u.[Status], u.[ContactId],u.[Login], u.[PasswordHash], c2.[FullName] as Name FROM [dbo].[Users] u with(nolock) INNER JOIN [dbo].[Contacts] c2 with(nolock) ON c2.[Id]=u.[ContactId] "
					  + SqlHelper.GetWhere(configuration, " AND ") +
					  "  ORDER BY " + colSort + " " + sort + " " + offsetFetch;


			using (var db = GetConnection())
			{
				// Dapper expands the list parameters used in IN @ids, @statuses and @genders.
				// Parameters that the WHERE clause does not reference are still passed.
				var users = db.Query<User>(sql, new
				{
					ids = request.Ids,
					statuses = request.Statuses,
					genders = request.Genders,
					query = like
				}, commandType: CommandType.Text);

				// Roles are loaded with one role-service call per user.
				if (request.WithRoles)
				{
					foreach (var user in users)
					{
						FillRoles(user);
					}
				}

				return users;
			}
		}

		static List<string> GetCondition(UserListConditions request, out string like)
		{
			var configuration = new List<string>();

			if (request.Ids != null)
			{
				configuration.Add("u.[Id] IN @ids");
			}

			if (request.CurrentUserId != null)
			{
				configuration.Add($"u.[Id] <>{request.CurrentUserId}");
			}

			if (request.CustomerIds.FastAny())
			{
				configuration.Add("u.[CustomerId] IN(" + String.Join(",", request.CustomerIds) + ")");
			}

			// With no statuses requested, every status except Deleted is included.
			if (request.Statuses.FastAny())
			{
				configuration.Add("u.[Status] IN @statuses");
			}
			else
			{
				configuration.Add($"u.[Status] <> {(int)UserStatus.Deleted}");
			}
			if (request.Genders.FastAny())
			{
				configuration.Add("u.[Gender] IN @genders");
			}

			like = string.Empty;
			if (!string.IsNullOrWhiteSpace(request.Query))
			{
				if (request.CanLikeSearch)
				{
					// For example, Query "ann" becomes "%ann%", which matches a login, user name,
					// contact full name or contact email containing "ann". When CanLikeSearch is
					// false, the same four columns must equal the query exactly.
					like = "%" + request.Query + "%";
					configuration.Add("(u.[Login] LIKE @query OR u.[Name] LIKE @query OR u.[ContactId] IN (SELECT [Id] FROM [dbo].[Contacts] c with(nolock) where c.[FullName] LIKE @query OR c.[Email] LIKE @query))");
				}
				else
				{
					like = request.Query;
					configuration.Add("(u.[Login] = @query OR u.[Name] = @query OR u.[ContactId] IN (SELECT [Id] FROM [dbo].[Contacts] c with(nolock) where c.[FullName] = @query OR c.[Email] = @query))");
				}
			}

			return configuration;
		}

		///<inheritdoc/>
		public int Count(UserListConditions conditions)
		{
			string like;
			// Uses the same conditions as Get(UserListConditions) but without paging or sorting,
			// so it gives the total for the pages.
			var configuration = GetCondition(conditions, out like);

			var sql = @"SELECT COUNT([Id]) FROM [dbo].[Users] u with(nolock) " + SqlHelper.GetWhere(configuration, " AND ");

			using (var db = GetConnection())
			{
				return db.QuerySingle<int>(sql, new { ids = conditions.Ids, statuses = conditions.Statuses, genders = conditions.Genders, query = like }, commandType: CommandType.Text);
			}
		}

		///<inheritdoc/>
		public User GetByContactId(long contactId)
		{
			var sql = selectConts + @"
						WHERE u.[ContactId]=@contactId";

			return Get(sql, new { contactId }).FirstOrDefault();
		}

		///<inheritdoc/>
		public User GetByEmail(string email)
		{
			// A null or empty email returns null without a database call.
			if (String.IsNullOrEmpty(email))
				return null;
			var sql = $@"{selectConts}
						WHERE c.[Email]=@email AND u.Status <> {(int)UserStatus.Deleted}";

			return Get(sql, new { email }).FirstOrDefault();
		}

		///<inheritdoc/>
		public User GetByPhone(string phone)
		{
			var sql = $@"{selectConts}
						WHERE c.[PhoneNumber]=@phone AND u.Status <> {(int)UserStatus.Deleted}";

			return Get(sql, new { phone }).FirstOrDefault();
		}

		#endregion

		/// <summary>
		/// Shared reader behind most lookups. Each row is mapped and given its roles, and rows that
		/// map to null are dropped. The result is built inside the using block, so it is complete
		/// before the connection closes.
		/// </summary>
		List<User> Get(string query, object param)
		{
			var result = new List<User>();

			using (var db = GetConnection())
			{
				var users = db.Query<UserData>(query, param, commandType: CommandType.Text);
				foreach (var modelUserRole in users)
				{
					var user = modelUserRole.MapToUser();
					FillRoles(user);

					if (user != null)
						result.Add(user);
				}
			}

			return result;
		}

		public List<User> GetByJids(IEnumerable<string> jids)
		{
			// Distinct compares anonymous objects by value, so a repeated jid is sent only once.
			// The values go as a [dbo].[ListOfStrings] table parameter.
			var dt = jids.Select(x => new { Id = x }).Distinct().ToDataTable().AsTableValuedParameter("[dbo].[ListOfStrings]");

			var sql = selectConts + @"
						WHERE c.[Jid] IN (SELECT id FROM @ids)";

			return Get(sql, new { ids = dt });
		}

		///<inheritdoc/>
		public void UpdatePassword(long userId, string passwordHash)
		{
			var sql = @"UPDATE [dbo].[Users] SET
							[PasswordHash] = @passwordHash
							 WHERE [Id] = @id";

			using (var db = GetConnection())
			{
				db.Execute(sql, new { id = userId, passwordHash }, commandType: CommandType.Text);
			}
		}

		///<inheritdoc/>
		public void UpdateAvatar(long userId, long? imageId)
		{
			using (var db = GetConnection())
			{
				var sql = @"update [dbo].[Users] 
                      set 
                         [PhotoId]=@PhotoId, 
                        [Modified]=@Modified
                      WHERE [Id]= @UserId";

				// Modified is set to the current UTC time along with the photo id; a null imageId
				// clears the photo.
				db.Query<int>(sql, new { PhotoId = imageId, Modified = DateTime.UtcNow, UserId = userId }, commandType: CommandType.Text);
			}
		}
		///<inheritdoc/>
		public void ChangeStatuses(IEnumerable<long> userIds, UserStatus status)
		{
			var sql = @"UPDATE [dbo].[Users] SET 
							 [Status] = @status 
							 WHERE [Id] IN (SELECT Id FROM  @ids)";

			using (var db = GetConnection())
			{
				// ToLongIds builds the table parameter that the @ids subquery reads.
				var dt = userIds.ToLongIds(x => x);
				db.Execute(sql, new { ids = dt, status = (int)status }, commandType: CommandType.Text);
			}
		}

		///<inheritdoc/>
		public int CountByGender(IEnumerable<int> customerIds, Gender gender)
		{
			var where = string.Empty;
			if (customerIds.FastAny())
				where = $" AND u.CustomerId IN ({customerIds.ToInJoin(x => x.ToString())})";

			// Counts only Active and Disabled users of the given gender. The optional customer
			// filter is written into the text as an int list.
			var sql = $@" SELECT Count(*) FROM [dbo].[Users] u with(nolock) WHERE u.[Status] IN ({(int)UserStatus.Active},{(int)UserStatus.Disabled}) AND u.[Gender] = {(int)gender} {where}";
			using (var db = GetConnection())
			{
				return db.Query<int>(sql, null, commandType: CommandType.Text).First();
			}
		}

		///<inheritdoc/>
		public List<User> Get(IEnumerable<int> customerIds, int offset, int count, string like)
		{
			var where = new List<string>();

			if (customerIds.FastAny())
				where.Add("u.[CustomerId] IN (" + customerIds.ToInJoin(x => x.ToString()) + ")");
			if (!String.IsNullOrEmpty(like))
				where.Add("u.[Name] like @like");

			// Offset and count are bound as parameters. Rows come in ascending Id order, so
			// consecutive pages do not overlap.
			var sql = $@"{selectConts} {where.GetWhere(" AND ")}
						ORDER BY [Id] ASC OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY";

			// The like value is always wrapped in %, but it is used only when the Name clause was
			// added.
			return Get(sql, new { offset, count, like = "%" + like + "%" });
		}

		///<inheritdoc/>
		public int GetCount(IEnumerable<int> customerIds, string like)
		{
			var where = new List<string>();

			if (customerIds.FastAny())
				where.Add("u.CustomerId IN (" + customerIds.ToInJoin(x => x.ToString()) + ")");
			if (!String.IsNullOrEmpty(like))
				where.Add("u.Name like @like");

			var sql = "SELECT Count(Id) FROM [dbo].[Users] u with(nolock) " + SqlHelper.GetWhere(where, " AND ");

			using (var db = GetConnection())
			{
				// When like is null, the value becomes "%%", but no clause references it then.
				return db.ExecuteScalar<int>(sql, new { like = "%" + like + "%" });
			}
		}

		///<inheritdoc/>
		public void ChangeCustomer(IEnumerable<long> userIds, int customerId)
		{
			// Runs one UPDATE per user on a single connection with no transaction, so a failure
			// partway leaves the earlier users already moved.
			var sql = @"UPDATE [dbo].[Users] SET CustomerId = @customerId WHERE Id = @id";
			using (var db = GetConnection())
			{
				foreach (var userId in userIds)
				{
					db.Query(sql, new { customerId = customerId, id = userId }, commandType: CommandType.Text);
				}
			}
		}

		/// <summary>
		/// This member and the four after it throw NotSupportedException on every call.
		/// </summary>
		public ShortUser GetValidShort(long id)
		{
			throw new NotSupportedException();
		}

		public User GetByContactLogin(string login)
		{
			throw new NotSupportedException();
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
