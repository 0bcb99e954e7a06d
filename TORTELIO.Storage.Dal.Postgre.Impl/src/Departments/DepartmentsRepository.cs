/*
 * Reads and writes department rows in "Departments", each owned by a customer and carrying a
 * ParentId and TypeId, and keeps the user-to-department link in "DepartmentUserRelation". Every
 * method opens its own connection from the base class and disposes it before returning. Single-row
 * lookups give null when nothing matches.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Contracts.Entities;
using System.Linq;
using TORTELIO.Storage.Server.Dal.Departments;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Departments
{
	public class DepartmentsRepository : RepositoryBase, IDepartmentsRepository
	{
		public DepartmentsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
		{
		}

		public GroupEntity Add(GroupEntity department)
		{
			using var db = GetConnection();
			// INSERT … RETURNING always yields exactly one row, so First() returns the stored
			// department with its database-generated Id; the passed entity itself is not modified.
			return db.Query<GroupEntity>(@"INSERT INTO public.""Departments""(""Name"", ""TypeId"", ""CustomerId"", ""ParentId"") VALUES(@name, @typeId, @customerId, @parentId) RETURNING ""Id"", ""Name"", ""TypeId"", ""CustomerId"", ""ParentId""",
			new { name = department.Name, typeId = department.TypeId, customerId = department.CustomerId, parentId = department.ParentId }, commandType: CommandType.Text).First();
		}

		public GroupEntity Get(long id)
		{
			using var db = GetConnection();
			return db.QueryFirstOrDefault<GroupEntity>(@"SELECT ""Id"", ""Name"", ""TypeId"", ""CustomerId"", ""ParentId"" FROM public.""Departments""  WHERE ""Id"" = :id LIMIT 1",
			new { id = id }, commandType: CommandType.Text);
		}

		public IEnumerable<GroupEntity> GetAll(int customerId)
		{
			using var db = GetConnection();
			// The rows are copied into a list, which is empty when the customer has no
			// departments.
			return db.Query<GroupEntity>(@"SELECT ""Id"", ""Name"", ""TypeId"", ""CustomerId"", ""ParentId"" FROM public.""Departments""  WHERE ""CustomerId"" = @customerId",
			new { customerId = customerId }, commandType: CommandType.Text).ToList();
		}

		/// <summary>
		/// Because of the LEFT JOIN, a department with no main user and a department id that does
		/// not exist both come back as null.
		/// </summary>
		public string GetMainUserName(long id)
		{
			using var db = GetConnection();
			// The parameter is compared to the department's Id, so this returns the name of that
			// department's main user; otherwise
			// null.
			return db.QueryFirstOrDefault<string>(@"SELECT u.""Name"" FROM public.""Departments"" d LEFT JOIN public.""Users"" u ON u.""Id"" = d.""MainUserId"" WHERE d.""Id"" = @userId LIMIT 1",
					new { userId = id }, commandType: CommandType.Text);
		}

		public void UpdateUserDepartment(long userId, long departmentId)
		{
			using (var cnn = GetConnection())
			{
				// Upsert keyed on UserId: a user gets at most one relation row, and a later call
				// moves them. Example: user 5 linked to department 2, then a call with (5, 7)
				// updates that row's DepartmentId to 7 instead of adding a second row.
				cnn.Execute(
					@"INSERT INTO public.""DepartmentUserRelation""(""DepartmentId"", ""UserId"") VALUES(@departmentId , @userId) ON CONFLICT(""UserId"") DO UPDATE SET ""DepartmentId"" = @departmentId",
						new { userId = userId, departmentId = departmentId });
			}
		}
	}
}
