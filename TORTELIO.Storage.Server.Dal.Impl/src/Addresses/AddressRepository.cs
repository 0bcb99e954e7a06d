/*
 * Reads address data through Dapper: Get fetches one object from the Address, Houses or Apartments
 * table chosen by AddressObjType, GetUpTree walks the Relations table from an object up through
 * its ancestors, and Search lists objects of one kind, optionally limited to given parents. Each
 * call opens its own connection from RepositoryBase and materializes the rows before that
 * connection is disposed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TORTELIO.Storage.Server.Dal.Addresses;
using TORTELIO.Storage.Server.Dal.Addresses.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using Dapper;

namespace TORTELIO.Storage.Server.Dal.Impl.Addresses
{
	public class AddressRepository : RepositoryBase, IAddressRepository
	{
		public AddressRepository()
			: base(ConstsRepositories.R7StorageServerConnection)
		{ }

		#region Alternatives

		/// <summary>
		/// Builds the select for the chosen table, appends the shared ObjectId filter and returns
		/// the first matching row, or the default value when none matches. Houses return PostIndex
		/// instead of Level, and in all three queries the type short name is appended directly
		/// after the name.
		/// </summary>
		public AddressElement Get(long id, AddressObjType type)
		{
			string sql = string.Empty;
			switch (type)
			{
				case AddressObjType.Address:
					// The name column is aliased so it maps to the AddressElement Name property.
					sql = @"	SELECT a.ObjectId, a.ObjectGuid, a.Name + at.ShortName as Name,a.TypeId,a.Level,a.IsActual,a.IsActive 
								FROM [dbo].[Address] a
								JOIN [dbo].[AddressTypes] at ON at.Id = a.TypeId";
					break;
				case AddressObjType.House:
					sql = @"	SELECT a.ObjectId, a.ObjectGuid, a.Name + at.ShortName as Name,a.TypeId, a.PostIndex,a.IsActual,a.IsActive 
								FROM [dbo].[Houses] a
								JOIN [dbo].[HouseTypes] at ON at.Id = a.TypeId";
					break;
				case AddressObjType.Room:
					sql = @"	SELECT a.ObjectId, a.ObjectGuid, a.Name + at.ShortName as Name,a.TypeId,a.Level,a.IsActual,a.IsActive 
								FROM [dbo].[Apartments] a
								JOIN [dbo].[ApartmentTypes] at ON at.Id = a.TypeId";
					break;
				default:
					// Any kind other than Address, House or Room fails here, before a connection
					// is opened.
					throw new Exception();
			}
			sql += " WHERE a.ObjectId = @id";

			using(var dbConnection = GetConnection())
			{
				return dbConnection.Query<AddressElement>(sql, new { id = id }, commandType: CommandType.Text).FirstOrDefault();
			}
		}

		/// <summary>
		/// Returns the object's own relation rows plus every ancestor reached by repeatedly
		/// matching ObjectId to the previous ParentId, in no guaranteed order. Address rows get
		/// "ShortName Name" and their Level. House rows get the house type short name, Level 100
		/// and PostIndex. Rows found in neither table have a null Name and Level. For example, a
		/// house under a street under a city yields three rows.
		/// </summary>
		public IEnumerable<AddressElement> GetUpTree(long id)
		{
			string sql = @"		WITH RecursiveQuery (Id, ParentId, ObjectId, ObjectType)
								AS
								(
								 SELECT Id, ParentId, ObjectId, ObjectType
								 FROM [dbo].[Relations] dep
								 WHERE ObjectId = @id
								 UNION ALL
								 SELECT dep.Id, dep.ParentId, dep.ObjectId, dep.ObjectType
								 FROM [dbo].[Relations] dep
								 JOIN RecursiveQuery rec ON dep.ObjectId = rec.ParentID
								)
								SELECT 
								q.ParentId,
								q.ObjectId,
								case when a.Name IS NOT NULL THEN at.ShortName + ' ' + a.Name
									when ap.Name IS NOT NULL THEN ht.ShortName + ' ' + ap.Name END as Name,
								case when a.Name IS NOT NULL THEN a.Level
									when ap.Name IS NOT NULL THEN 100 END as Level,
								ap.PostIndex
								FROM RecursiveQuery q
								LEFT JOIN [dbo].[Address]  a ON a.ObjectId = q.ObjectId
								LEFT JOIN [dbo].[AddressTypes] at ON at.Id = a.TypeId
								LEFT JOIN [dbo].[Houses] ap ON ap.ObjectId = q.ObjectId
								LEFT JOIN [dbo].[HouseTypes] ht ON ht.Id = ap.TypeId";

			using (var dbConnection = GetConnection())
			{
				return dbConnection.Query<AddressElement>(sql, new { id = id }, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Each result row comes from the Relations join, so an object with two parent rows appears
		/// twice; names read as the short name, a space, then the name.
		/// </summary>
		public IEnumerable<AddressElement> Search(List<string> search, List<long> parentIds, AddressObjType type)
		{
			string sql = string.Empty;
			switch (type)
			{
				case AddressObjType.Address:
					sql =
	@"	SELECT a.ObjectId, a.ObjectGuid, (at.ShortName + ' ' + a.Name) as Name ,a.TypeId,a.Level,a.IsActual,a.IsActive, r.ParentId
		FROM [dbo].[Address] a
		JOIN [dbo].[AddressTypes] at ON at.Id = a.TypeId
		JOIN [dbo].[Relations] r ON r.ObjectId = a.ObjectId";
					break;
				case AddressObjType.House:
					sql = @"	SELECT a.ObjectId, a.ObjectGuid, (at.ShortName + ' ' + a.Name) as Name,a.TypeId, a.PostIndex,a.IsActual,a.IsActive, r.ParentId
								FROM [dbo].[Houses] a
								JOIN [dbo].[HouseTypes] at ON at.Id = a.TypeId
								JOIN [dbo].[Relations] r ON r.ObjectId = a.ObjectId";
					break;
				case AddressObjType.Room:
					sql = @"	SELECT a.ObjectId, a.ObjectGuid, (at.ShortName + ' ' + a.Name) as Name,a.TypeId,a.Level,a.IsActual,a.IsActive, r.ParentId
								FROM [dbo].[Apartments] a
								JOIN [dbo].[ApartmentTypes] at ON at.Id = a.TypeId
								JOIN [dbo].[Relations] r ON r.ObjectId = a.ObjectId";
					break;
				default:
					throw new Exception();
			}
			// Parent ids are inlined as comma-separated numeric literals, e.g. [5, 9] becomes
			// "WHERE r.ParentId IN(5,9)"; with no ids, every object of the kind is returned.
			if (parentIds.FastAny())
			{
				sql += " WHERE r.ParentId IN(" + string.Join(",", parentIds) + ")";
			}

			using (var dbConnection = GetConnection())
			{
				return dbConnection.Query<AddressElement>(sql, commandType: CommandType.Text).ToList();
			}
		}

		#endregion
	}
}
