/*
 * Reads and writes department rows and the link between users and departments, each method opening
 * its own connection from RepositoryBase. Add inserts a department and returns the stored row with
 * its generated Id. Get, GetAll and GetMainUserName read departments by id, by customer, or with
 * their main user joined in. UpdateUserDepartment moves a user to a department, creating the
 * relation row if none exists.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Departments;
using TORTELIO.Storage.Server.Contracts.Entities;
using Dapper;

#pragma warning disable 1591
// ReSharper disable PossibleMultipleEnumeration
#pragma warning disable 1591

namespace TORTELIO.Storage.Server.Dal.Impl.Departments
{
	public class DepartmentsRepository : RepositoryBase, IDepartmentsRepository
	{
		public DepartmentsRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{
		}

		public GroupEntity Add(GroupEntity department)
		{
			// OUTPUT INTO the table variable captures the inserted row, including the
			// database-generated Id, so the final SELECT returns the department exactly as stored.
			const string script = @"	DECLARE  @temp TABLE([Id] BIGINT,[Name] NVARCHAR(256) NOT NULL, [TypeId] INT, [CustomerId] INT, [ParentId] BIGINT)

								INSERT INTO [dbo].[Departments]([Name], [TypeId], [CustomerId], [ParentId])
								OUTPUT INSERTED.[Id], INSERTED.[Name], INSERTED.[TypeId], INSERTED.[CustomerId], INSERTED.[ParentId]  INTO @temp  
								VALUES(@name, @typeId, @customerId, @parentId)

								SELECT [Id], [Name], [TypeId], [CustomerId], [ParentId] FROM @temp";
			using (IDbConnection db = GetConnection())
			{
				// First() expects the one row produced by the insert and throws if the result set
				// is empty.
				return db.Query<GroupEntity>(script, new { name = department.Name, typeId = department.TypeId, customerId = department.CustomerId, parentId = department.ParentId }).First();
			}
		}

		public GroupEntity Get(long id)
		{
			const string script = @"	SELECT [Id], [Name], [TypeId], [CustomerId], [ParentId] 
								FROM [dbo].[Departments]
								WHERE Id = @id";
			using (var db = GetConnection())
			{
				// Returns null when no department has this id.
				return db.Query<GroupEntity>(script, new { id }).FirstOrDefault();
			}
		}

		public IEnumerable<GroupEntity> GetAll(int customerId)
		{
			const string script = @"	SELECT [Id], [Name], [TypeId], [CustomerId], [ParentId] 
								FROM [dbo].[Departments]
								WHERE customerId = @customerId";
			using (var db = GetConnection())
			{
				// ToList materializes the rows before the using block disposes the connection, so
				// callers never enumerate over a closed connection.
				return db.Query<GroupEntity>(script, new { customerId }).ToList();
			}
		}

		/// <summary>
		/// The filter is on the department's Id, so the parameter is matched
		/// against d.Id. A department without a main user yields a null name.
		/// </summary>
		public string GetMainUserName(long id)
		{
			const string script = @"	SELECT u.Name FROM [dbo].[Departments] d with(nolock)
							LEFT JOIN [dbo].[Users] u with(nolock) ON u.Id = d.MainUserId
							WHERE d.Id = @userId";
			using (var db = GetConnection())
			{
				// FirstOrDefault returns null both when the department does not exist and when the
				// LEFT JOIN finds no main user.
				return db.Query<string>(script, new { userId = id }).FirstOrDefault();
			}
		}

		/// <inheritdoc />
		public void UpdateUserDepartment(long userId, long departmentId)
		{
			using (var db = GetConnection())
			{
				// If the user already has relation rows, every one of them is pointed at the new
				// department; otherwise a single row is inserted.
				const string sql = @"	IF (SELECT TOP 1 1 FROM [dbo].[DepartmentUserRelation] WHERE UserId = @userId) IS NOT NULL
                    UPDATE [dbo].[DepartmentUserRelation] 
						SET DepartmentId = @departmentId 
						WHERE userId = @userId
				ELSE
						INSERT INTO [dbo].[DepartmentUserRelation](DepartmentId, UserId)
						VALUES(@departmentId , @userId)";
				// Query is used only to run the statement; its result is ignored.
				db.Query(sql, new { userId, departmentId });
			}
		}
	}
}
