/*
 * Searches user profiles joined with their contacts, last access-token time, usage metrics and
 * quota, for paged lists and counts. GetCount and GetList build their filters from the same
 * GetConditions list plus an optional free-text condition, and bind the same named parameters.
 * GetList adds paging from Count and Offset and an ORDER BY chosen by GetSort, then loads each
 * returned user's roles through the injected role service. Each method opens and disposes its own
 * connection from GetConnection.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Profile;
using TORTELIO.Storage.Server.Dal.Profile.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl.Profile
{
	public class ProfileUsersRepository : RepositoryBase, IProfileUsersRepository
	{
		private readonly IRoleService _roleService;
		public ProfileUsersRepository(IRoleService roleService) : base(ConstsRepositories.R7StorageServerConnection)
		{
			_roleService = roleService;
		}

		public int GetCount(ProfileUserConditions request)
		{
			// Формирование запроса
			var conditions = GetConditions(request);
			string query = string.Empty;
			if (!string.IsNullOrWhiteSpace(request.Query))
			{
				// Search text is wrapped for substring LIKE matching: "ann" becomes "%ann%" and is
				// tested against login, name and the contact's full name, email and phone number.
				query = "%" + request.Query + "%";
				conditions.Add("(u.[Login] LIKE @query OR u.[Name] LIKE @query OR u.[Login] LIKE @query OR u.[ContactId] IN (SELECT [Id] FROM [dbo].[Contacts] c with(nolock) where c.[FullName] LIKE @query OR c.[Email] LIKE @query OR c.[PhoneNumber] LIKE @query ))");
			}
			// The joins repeat those of GetList except Customers; the aliases c, act and um must
			// stay because conditions from GetConditions refer to them.
			var commandText = $@"	SELECT Count(*)
							FROM [dbo].[Users] u with(nolock)
							INNER JOIN [dbo].[Contacts] c with(nolock) ON c.[Id]=u.[ContactId]
							LEFT JOIN (SELECT UserId, MAX(Timestamp) as LastVisitDate  FROM [dbo].[AccessTokens] GROUP BY UserId) act ON act.UserId = u.Id
							LEFT JOIN [dbo].[UserMetrics] um ON um.UserId = u.Id
							LEFT JOIN [dbo].[UserQuotas] q ON q.Id = um.QuotaId
							{SqlHelper.GetWhere(conditions)}";
			using(var connection = GetConnection())
			{
				return connection.QuerySingle<int>(commandText, new
				{
					query = query,
					birtdateFrom = request.BirtdateFrom,
					birtdateTo = request.BirtdateTo,
					dateOfCreateFrom = request.DateOfCreateFrom,
					dateOfCreateTo = request.DateOfCreateTo,
					lastVisitDateFrom = request.LastVisitDateFrom,
					lastVisitDateTo = request.LastVisitDateTo,
					usingQuotaSizeFrom = request.UsingQuotaSizeFrom,
					usingQuotaSizeTo = request.UsingQuotaSizeTo
				});
			}
		}

		public List<ProfileUserData> GetList(ProfileUserConditions request)
		{
			string take = string.Empty;
			string filter = string.Empty;
			// Count 0 returns all matching rows. With Offset 0 the limit goes in as TOP; otherwise
			// it goes in as OFFSET/FETCH after the ORDER BY, so Count 20 with Offset 40 appends
			// OFFSET 40 ROWS FETCH NEXT 20 ROWS ONLY.
			if( request.Count!= 0 )
            {
				if (request.Offset == 0)
					take = $" TOP ({request.Count})";
                else
					filter += $" OFFSET {request.Offset} ROWS FETCH NEXT {request.Count} ROWS ONLY";
			}
			// Формирование запроса
			var conditions = GetConditions(request);
			string query = string.Empty;
			if (!string.IsNullOrWhiteSpace(request.Query))
			{
				query = "%" + request.Query + "%";
				conditions.Add("(u.[Login] LIKE @query OR u.[Name] LIKE @query OR u.[Login] LIKE @query OR u.[ContactId] IN (SELECT [Id] FROM [dbo].[Contacts] c with(nolock) where c.[FullName] LIKE @query OR c.[Email] LIKE @query OR c.[PhoneNumber] LIKE @query ))");
			}

			// Формирование сортировки
			string sortField;
			string sortOrder;
			// GetSort yields only fixed column names and ASC or DESC, which are placed straight
			// into the ORDER BY.
			GetSort(request, out sortField, out sortOrder);

			// Формирование таблицы
			var commandText = $@"	SELECT {take} u.[Id]
							,u.[CustomerId]
							,u.[ContactId]
							,u.[Login]
							,u.[Name]
							,c.[FirstName]
							,c.[Surname]
							,c.[MiddleName]
							,c.[Email]
							,c.[Type]
							,c.[Json]
							,u.[Status]
							,c.[FullName]							
							,c.[BirthDate]
							,c.[PhoneNumber]
							,c.[AddressId]
							,u.[Timestamp] as DateOfCreate
							,act.[LastVisitDate]
							,q.[Name] as QuotaName
							,q.[Size] as QuotaSize
							,um.[UsedMemory]
							,c.[IsConfirmed]
							FROM [dbo].[Users] u with(nolock)
							INNER JOIN [dbo].[Contacts] c with(nolock) ON c.[Id]=u.[ContactId]
							INNER JOIN [dbo].[Customers] ct ON ct.[Id] = u.[CustomerId]
							LEFT JOIN (SELECT UserId, MAX(Timestamp) as LastVisitDate  FROM [dbo].[AccessTokens] GROUP BY UserId) act ON act.UserId = u.Id
							LEFT JOIN [dbo].[UserMetrics] um ON um.UserId = u.Id
							LEFT JOIN [dbo].[UserQuotas] q ON q.Id = um.QuotaId
							{SqlHelper.GetWhere(conditions)}
							ORDER BY {sortField} {sortOrder} {filter}";
			using(var connection = GetConnection())
			{
				var result = connection.Query<ProfileUserData>(commandText, new
				{
					query = query,
					birtdateFrom = request.BirtdateFrom,
					birtdateTo = request.BirtdateTo,
					dateOfCreateFrom = request.DateOfCreateFrom,
					dateOfCreateTo = request.DateOfCreateTo,
					lastVisitDateFrom = request.LastVisitDateFrom,
					lastVisitDateTo = request.LastVisitDateTo,
					usingQuotaSizeFrom = request.UsingQuotaSizeFrom,
					usingQuotaSizeTo = request.UsingQuotaSizeTo
				}).ToList();
				
				// Roles are fetched with one role-service call per returned user, after the query
				// result has been read into a list.
				foreach (var item in result)
				{
					item.Roles = _roleService.GetByUser(new User { Id = item.Id, CustomerId = item.CustomerId }).ToList();
				}
				return result;
			}
		}

		/// <summary>
		/// Maps the requested sort field to a column, and unlisted values fall back to
		/// c.[FullName]. The order is ASC unless SortOrder equals SortMode.Desc, so a null
		/// SortOrder also sorts ascending.
		/// </summary>
		private static void GetSort(ProfileUserConditions request, out string sortField, out string sortOrder)
		{
			sortField = "c.[FullName]";
			switch (request.SortField)
			{
				case ProfileSortField.UserFullName:
				case ProfileSortField.ContactFullName:
					sortField = "c.[FullName]";
					break;
				case ProfileSortField.ContactRole:
					sortField = "c.[Type]";
					break;
				case ProfileSortField.ContactEmail:
					sortField = "c.[Email]";
					break;
				case ProfileSortField.ContactPhoneNumber:
					sortField = "c.[PhoneNumber]";
					break;
				case ProfileSortField.ContactBirtdate:
					sortField = "c.[BirthDate]";
					break;
				case ProfileSortField.DateOfCreate:
					sortField = "u.[Timestamp]";
					break;
				case ProfileSortField.LastVisitDate:
					sortField = "act.[LastVisitDate]";
					break;
				case ProfileSortField.Status:
					sortField = "u.[Status]";
					break;
				case ProfileSortField.QuotaName:
					sortField = "q.[Name]";
					break;
				case ProfileSortField.QuotaSize:
					sortField = "q.[Size]";
					break;
				case ProfileSortField.QuotaSizeUsing:
					sortField = "um.[UsedMemory]";
					break;
				case ProfileSortField.UserLogin:
					sortField = "u.[Login]";
					break;
				case ProfileSortField.Customer:
					sortField = "ct.[Title]";
					break;
			}
			sortOrder = "ASC";
			if (request.SortOrder.HasValue)
			{
				if (request.SortOrder.Value == (int)SortMode.Desc)
				{
					sortOrder = "DESC";
				}
			}
		}

		/// <summary>
		/// Builds the WHERE fragments for GetCount and GetList, and the list is passed to
		/// SqlHelper.GetWhere. Id lists are written into the SQL as text through ToInJoin, while
		/// date and size bounds stay as named parameters that the callers supply.
		/// </summary>
		private List<string> GetConditions(ProfileUserConditions request)
		{
			var conditions = new List<string>();
			if (request.CustomerIds.FastAny())
			{
				conditions.Add("u.CustomerId IN (" + DataTableExtensions.ToInJoin(request.CustomerIds, x => x.ToString()) + ")");
			}
			if (request.UserStatuses.FastAny())
			{
				conditions.Add("u.Status IN (" + DataTableExtensions.ToInJoin(request.UserStatuses, x => x.ToString()) + ")");
			}
			else
			{
				// When no statuses are requested, the filter still limits users to statuses 1 and
				// -2.
				conditions.Add("u.Status IN (1,-2)");
			}
			// Roles and RoleCustomerIds are joined by OR in one parenthesised condition, so a user
			// qualifies by holding one of the listed roles or by belonging to one of the listed
			// customers.
			if (request.Roles.FastAny() || request.RoleCustomerIds.FastAny())
			{
				var subconditions = new List<string>();
				if (request.Roles.FastAny())
				{
					subconditions.Add("EXISTS(SELECT TOP 1 1 FROM [dbo].[RoleUserRelations] rur with(nolock) WHERE rur.UserId = u.Id AND rur.RoleId IN (" + DataTableExtensions.ToInJoin(request.Roles, x => x.ToString()) + "))");
				}
				if (request.RoleCustomerIds.FastAny())
				{
					subconditions.Add("u.CustomerId IN (" + DataTableExtensions.ToInJoin(request.RoleCustomerIds, x => x.ToString()) + ")");
				}
				conditions.Add("(" + string.Join(" OR ", subconditions) + ")");
			}
			if (request.PositionIds.FastAny())
			{
				// PositionIds are matched against the Id of a UserPositions row, and SupervisorIds
				// below against ParentUserId of the same table.
				conditions.Add("EXISTS(SELECT TOP 1 1 FROM [dbo].[UserPositions] up WHERE up.UserId = u.Id AND up.Id IN (" + DataTableExtensions.ToInJoin(request.PositionIds, x => x.ToString()) + "))");
			}
			if (request.SupervisorIds.FastAny())
			{
				conditions.Add("EXISTS(SELECT TOP 1 1 FROM [dbo].[UserPositions] up WHERE up.UserId = u.Id AND up.ParentUserId IN (" + DataTableExtensions.ToInJoin(request.SupervisorIds, x => x.ToString()) + "))");
			}
			if (request.RoleTypes.FastAny())
			{
				conditions.Add("EXISTS(SELECT TOP 1 1 FROM [dbo].[RoleUserRelations] rur with(nolock) JOIN [dbo].[Roles] r with(nolock) ON rur.RoleId = r.Id WHERE rur.UserId = u.Id AND r.Type IN (" + DataTableExtensions.ToInJoin(request.RoleTypes, x => x.ToString()) + "))");
			}
			if (request.UserTypes.FastAny())
			{
				conditions.Add("u.Type IN (" + DataTableExtensions.ToInJoin(request.UserTypes, x => x.ToString()) + ")");
			}
			if (request.Genders.FastAny())
			{
				conditions.Add("u.Gender IN (" + DataTableExtensions.ToInJoin(request.Genders, x => x.ToString()) + ")");
			}
			if (request.AddressIds.FastAny())
			{
				conditions.Add("c.AddressId IN (" + DataTableExtensions.ToInJoin(request.AddressIds, x => x.ToString()) + ")");
			}
			// All range bounds are strict: a user born exactly on BirtdateFrom or BirtdateTo is
			// excluded, and the same holds for creation date, last visit and used memory.
			if (request.BirtdateFrom.HasValue)
			{
				conditions.Add("c.BirthDate > @BirtdateFrom");
			}
			if (request.BirtdateTo.HasValue)
			{
				conditions.Add("c.BirthDate < @BirtdateTo");
			}
			if (request.DateOfCreateFrom.HasValue)
			{
				conditions.Add("u.Timestamp > @DateOfCreateFrom");
			}
			if (request.DateOfCreateTo.HasValue)
			{
				conditions.Add("u.Timestamp < @DateOfCreateTo");
			}
			if (request.LastVisitDateFrom.HasValue)
			{
				// act comes from a LEFT JOIN, so users with no access token have a null
				// LastVisitDate and fail either bound.
				conditions.Add("act.LastVisitDate > @LastVisitDateFrom");
			}
			if (request.LastVisitDateTo.HasValue)
			{
				conditions.Add("act.LastVisitDate < @LastVisitDateTo");
			}
			if (request.QuotaIds.FastAny())
			{
				conditions.Add("um.QuotaId IN (" + DataTableExtensions.ToInJoin(request.QuotaIds, x => x.ToString()) + ")");
			}
			if (request.UsingQuotaSizeFrom.HasValue)
			{
				// UsedMemory is likewise null for users without a UserMetrics row, so these bounds
				// exclude them.
				conditions.Add("um.UsedMemory > @UsingQuotaSizeFrom");
			}
			if (request.UsingQuotaSizeTo.HasValue)
			{
				conditions.Add("um.UsedMemory < @UsingQuotaSizeTo");
			}
			return conditions;
		}
	}
}
