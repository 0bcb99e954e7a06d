/*
 * Builds counted filter options for user-profile lists: departments, email activation, positions,
 * supervisors, user status, user type and customers, each with a count of matching rows. Each
 * method opens its own connection through GetConnection, runs Dapper queries and maps the rows
 * into ProfileCountedFilter or CounterContainer items. Overloads that take one customerId bind it
 * as a parameter. Overloads that take a set of ids splice an IN list into the SQL and apply no
 * customer restriction when the set is empty. The paged methods take count, offset and an optional
 * like text, and use Dapper multi-mapping split at the Id column.
 */
namespace TORTELIO.Storage.Dal.Postgre.Impl.Profile
{
	using Dapper;
	using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
	using TORTELIO.Storage.Server.Contracts.Helpers;
	using TORTELIO.Storage.Server.Contracts.Models;
	using TORTELIO.Storage.Server.Dal;
	using TORTELIO.Storage.Server.Dal.Profile;
	using TORTELIO.Storage.Server.Dal.Profile.Entities;
	using TORTELIO.Storage.Server.Dal.Users;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	public class ProfileFiltersRepository : RepositoryBase, IProfileFiltersRepository
	{
		public ProfileFiltersRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection) { }

		public List<ProfileCountedFilter> GetDepartmentsFilter(int customerId)
		{
			using var dbConnection = GetConnection();

			// The inner query counts relation rows per department of the customer, and the join on
			// Users keeps only relations whose user row exists. The outer join back to Departments
			// adds the name, so departments with no matching users do not appear at all.
			return dbConnection.Query<ProfileCountedFilter>(
				"SELECT gr.* , dip.\"Name\" FROM(SELECT Count(*) as Count, dur.\"DepartmentId\" as \"Id\" " +
				"FROM public.\"DepartmentUserRelation\" dur " +
				"JOIN public.\"Users\" u ON u.\"Id\" = dur.\"UserId\" " +
				"JOIN public.\"Departments\" d ON d.\"Id\" = dur.\"DepartmentId\" AND d.\"CustomerId\" = @customerId " +
				"GROUP BY dur.\"DepartmentId\") gr " +
				"JOIN public.\"Departments\" dip ON dip.\"Id\" = gr.\"Id\"",
				new
				{
					customerId
				}).ToList();
		}

		public List<ProfileCountedFilter> GetEmailActivationFilter(int customerId)
		{
			using var dbConnection = GetConnection();

			var result = new List<ProfileCountedFilter>();

			// Contacts with a null Email count as Wait here, and contacts with a non-null Email
			// count as Active, always in that order.
			result.Add(new ProfileCountedFilter
			{
				Name = "Ожидание",
				Count = dbConnection.ExecuteScalar<int>(
				"SELECT count(*) FROM public.\"Contacts\" c " +
				"JOIN public.\"Users\" u ON u.\"ContactId\" = c.\"Id\" " +
				"WHERE u.\"CustomerId\" = @customerId and c.\"Email\" IS NULL", new
				{
					customerId
				}),
				Id = (long)EmailActivationStatus.Wait
			});

			result.Add(new ProfileCountedFilter
			{
				Name = "Активные",
				Count = dbConnection.ExecuteScalar<int>(
				"SELECT count(*) FROM public.\"Contacts\" c " +
				"JOIN public.\"Users\" u ON u.\"ContactId\" = c.\"Id\" " +
				"WHERE u.\"CustomerId\" = @customerId and c.\"Email\" IS NOT NULL", new
				{
					customerId
				}),
				Id = (long)EmailActivationStatus.Active
			});

			return result;
		}

		/// <summary>
		/// Unlike the single-customer overload, this one splits by the IsConfirmed flag instead of
		/// by Email presence, and it skips users whose Status is -1.
		/// </summary>
		public IEnumerable<CounterContainer<EmailActivationStatus>> GetEmailActivationFilter(IEnumerable<int> customerIds)
		{
			var customerIdsFilter = string.Empty;

			if (customerIds.FastAny())
			{
				customerIdsFilter = " AND u.\"CustomerId\" IN (" + customerIds.ToInJoin(x => x.ToString()) + ")";//NOSONAR
			}

			//Account was activated by email
			var sqlActiveByEmail = " SELECT Count(*)" +
				"	FROM public.\"Contacts\" c " +
				$" JOIN public.\"Users\" u ON u.\"ContactId\" = c.\"Id\" AND u.\"Status\" != {-1} {customerIdsFilter} " +
				" WHERE c.\"IsConfirmed\" = true";

			//Default account state, which awaiting activation
			var sqlActiveByAdmin = " SELECT Count(*)" +
				"	FROM public.\"Contacts\" c " +
				$" JOIN public.\"Users\" u ON u.\"ContactId\" = c.\"Id\" AND u.\"Status\" != {-1} {customerIdsFilter} " +
				" WHERE c.\"IsConfirmed\" = false";

			var counterList = new List<CounterContainer<EmailActivationStatus>>();

			using (var dbConnection = GetConnection())
			{
				// Both counts run on the same open connection, so the list always holds Wait first
				// and Active second.
				counterList.Add(new CounterContainer<EmailActivationStatus>
				{
					Count = dbConnection.ExecuteScalar<int>(sqlActiveByAdmin),
					Entity = EmailActivationStatus.Wait
				});

				counterList.Add(new CounterContainer<EmailActivationStatus>
				{
					Count = dbConnection.ExecuteScalar<int>(sqlActiveByEmail),
					Entity = EmailActivationStatus.Active
				});
			}

			return counterList;
		}

		public IEnumerable<CounterContainer<UserPositionItem>> GetPositionFilter(IEnumerable<int> customerIds, int count, int offset, string like)
		{
			var conditions = new List<string>();

			if (customerIds.FastAny())
			{
				conditions.Add(" u.\"CustomerId\" IN (" + customerIds.ToInJoin(x => x.ToString()) + ")");//NOSONAR
			}

			// The like value is always sent as %like%, but the ILIKE condition is added only for
			// non-empty text. For example, "dev" becomes "%dev%" and matches "Developer"
			// regardless of case.
			if(!string.IsNullOrEmpty(like))
			{
				conditions.Add("p.\"Position\" ILIKE :like");
			}

			// Count is a constant 0 here, because positions are listed rather than tallied. It is
			// selected first so that the mapper can split the row into the counter and the
			// position item.
			var queryUserPosition = " SELECT 0 as Count, p.\"Id\", p.\"Position\" FROM public.\"UserPositions\" p " +
				" JOIN public.\"Users\" u " +
				" ON u.\"Id\" = p.\"UserId\"  " +
				SqlHelper.GetWhere(conditions, " AND ") +
				" ORDER BY p.\"Id\"  DESC LIMIT :count OFFSET :offset";

			using var dbConnection = GetConnection();

			// Columns before Id fill the CounterContainer and columns from Id onward fill the
			// UserPositionItem, which the lambda then attaches as Entity.
			return dbConnection.Query<CounterContainer<UserPositionItem>, UserPositionItem, CounterContainer<UserPositionItem>>(
				queryUserPosition,
				(c, u) =>
				{
					c.Entity = u;

					return c;
				},
				new
				{
					count,
					offset,
					like = $"%{like}%"
				},
				splitOn: "Id");
		}

		public IEnumerable<CounterContainer<User>> GetSupervisorFilter(IEnumerable<int> customerIds, int count, int offset, string like)
		{
			var conditions = new List<string>();

			if (customerIds.FastAny())
			{
				conditions.Add(" u.\"CustomerId\" IN (" + customerIds.ToInJoin(x => x.ToString()) + ")");//NOSONAR
			}

			if (!string.IsNullOrEmpty(like))
			{
				conditions.Add("u.\"Name\" ILIKE :like");
			}

			// Counts UserPositions rows per ParentUserId and joins Users for the supervisor name.
			// The ParentUserId is aliased as Id so that the split at Id gives it to User. The name
			// filter applies after grouping, so the counts stay unfiltered.
			var queryUserPosition = " SELECT p.\"Count\", p.\"ParentUserId\" as Id , u.\"Name\" FROM (SELECT Count(*) as \"Count\", p.\"ParentUserId\" FROM public.\"UserPositions\" p " +
				" GROUP BY p.\"ParentUserId\") p " +
				" JOIN public.\"Users\" u ON u.\"Id\" = p.\"ParentUserId\"  " +
				SqlHelper.GetWhere(conditions, " AND ") +
				" ORDER BY p.\"ParentUserId\" DESC LIMIT :count OFFSET :offset";

			using var dbConnection = GetConnection();

			return dbConnection.Query<CounterContainer<User>, User, CounterContainer<User>>(
				queryUserPosition,
				(c, u) =>
				{
					c.Entity = u;

					return c;
				},
				new
				{
					count,
					offset,
					like = $"%{like}%"
				},
				splitOn: "Id");
		}

		public List<ProfileCountedFilter> GetUserStatusFilter(int customerId)
		{
			using var dbConnection = GetConnection();

			var queryString = "SELECT Count(*) as Count, \"Status\" as Id FROM public.\"Users\" WHERE \"CustomerId\" = @customerId GROUP BY \"Status\"";

			// The query fills only Count and Id (the Status value), so Name is filled afterwards
			// from UserStatusNameMapper for each row.
			var result = dbConnection.Query<ProfileCountedFilter>(queryString, new { customerId }).ToList();

			foreach(var r in result)
			{
				r.Name = UserStatusNameMapper.MapToName(r.Id);
			}

			return result;
		}

		public IEnumerable<CounterContainer<UserStatus>> GetUserStatusFilter(IEnumerable<int> customerIds)
		{
			using var dbConnection = GetConnection();

			var customerIdsFilter = string.Empty;

			if (customerIds.FastAny())
			{
				// With an empty set, the WHERE clause is left out and statuses are counted across
				// all users.
				customerIdsFilter = "WHERE \"CustomerId\" IN (" + customerIds.ToInJoin(x => x.ToString()) + ")";//NOSONAR
			}

			var queryString = " SELECT Count(*) as Count, \"Status\" as Entity " +
				" FROM public.\"Users\" " + customerIdsFilter +
				"	GROUP BY \"Status\"";

			return dbConnection.Query<CounterContainer<UserStatus>>(queryString).ToList();
		}

		public int GetUserTypeFilter(UserType userType, IEnumerable<int> customerIds)
		{
			// The type condition is always present, so GetWhere always receives at least one
			// clause.
			var conditions = new List<string> { "\"Type\" = :userType" };

			if (customerIds.FastAny())
			{
				conditions.Add("\"CustomerId\" IN (" + customerIds.ToInJoin(x => x.ToString()) + ")");//NOSONAR
			}

			var queryString = "SELECT COUNT(*) FROM public.\"Users\" " + SqlHelper.GetWhere(conditions, " AND ");

			using var dbConnection = GetConnection();

			return dbConnection.ExecuteScalar<int>(queryString, new
			{
				userType = (int)userType
			});
		}

		public IEnumerable<CounterContainer<Customer>> GetCustomerFilter(IEnumerable<int> customerIds, int count, int offset, string like)
		{
			var usersCustomersCondition = string.Empty;

			var conditions = new List<string>();

			if (customerIds.FastAny())
			{
				usersCustomersCondition = "WHERE u.\"CustomerId\" IN (" + customerIds.ToInJoin(x => x.ToString()) + ")";//NOSONAR
				// The same id list restricts both the inner user count and the outer customer
				// rows.
				conditions.Add("c.\"Id\" IN (" + customerIds.ToInJoin(x => x.ToString()) + ")"); //NOSONAR
			}

			if(!string.IsNullOrEmpty(like))
			{
				conditions.Add("c.\"Title\" ILIKE :like");
			}



			// The LEFT JOIN keeps customers that have no users, and their Count comes back as null
			// from SQL. Paging uses OFFSET/FETCH: with offset 20 and count 10, it returns the 21st
			// to 30th customers by descending Id.
			var queryString = " SELECT usr.\"Count\", c.\"Id\", c.\"Title\" FROM public.\"Customers\" c " +
				$" LEFT JOIN (SELECT u.\"CustomerId\", Count(*) as \"Count\" FROM public.\"Users\" u {usersCustomersCondition} GROUP BY u.\"CustomerId\") usr" +
				$" ON usr.\"CustomerId\" = c.\"Id\" {(conditions.FastAny() ? "WHERE " + String.Join(" AND ", conditions) : String.Empty)}" +
				"  ORDER BY c.\"Id\" DESC OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY";

			using var dbConnection = GetConnection();

			return dbConnection.Query<CounterContainer<Customer>, Customer, CounterContainer<Customer>>(queryString,
				(c, l) =>
				{
					c.Entity = l;

					return c;
				},
				new
				{
					count,
					offset,
					like = $"%{like}%"
				},
				splitOn: "Id");
		}
	}
}
