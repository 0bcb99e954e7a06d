/*
 * Bulk-loads address objects, their type dictionaries and parent links into the storage database,
 * one set-based INSERT per call. Each list is converted to a table value passed as @items, and
 * rows whose key is already in the target table are skipped, so repeating a load does not
 * duplicate stored rows. The public Add methods differ only in the target table and the optional
 * columns they pass to InsertAddress or InsertTypes. IsExists reports whether the Address table
 * holds any row.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TORTELIO.Storage.Server.Dal.Addresses;
using TORTELIO.Storage.Server.Dal.Addresses.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using Dapper;

namespace TORTELIO.Storage.Server.Dal.Impl.Addresses
{
	public class UploadAddressRepository : RepositoryBase,IUploadAddressRepository
	{
		public UploadAddressRepository()
			: base(ConstsRepositories.R7StorageServerConnection)
		{ }

		public void AddAddresses(List<AddressElement> elements)
		{
			InsertAddress(elements, "[dbo].[Address]", true, true, false);
		}

		public void AddAddrTypes(List<AddressType> elements)
		{
			InsertTypes(elements, "[dbo].[AddressTypes]");
		}

		public void AddApartments(List<AddressElement> elements)
		{
			InsertAddress(elements, "[dbo].[Apartments]", false, true, false);
		}

		public void AddApartmentTypes(List<AddressType> elements)
		{
			InsertTypes(elements, "[dbo].[ApartmentTypes]");
		}

		public void AddHouses(List<AddressElement> elements)
		{
			InsertAddress(elements, "[dbo].[Houses]", false, true, true);
		}

		public void AddHouseTypes(List<AddressType> elements)
		{
			InsertTypes(elements, "[dbo].[HouseTypes]");
		}

		public void AddRoomTypes(List<AddressType> elements)
		{
			InsertTypes(elements, "[dbo].[RoomTypes]");
		}

		public void AddRooms(List<AddressElement> elements)
		{
			InsertAddress(elements, "[dbo].[Rooms]", false, false, false);
		}

		public void AddSteads(List<AddressElement> elements)
		{
			InsertAddress(elements, "[dbo].[Steads]", false, false, false);
		}

		public void AddCarPlaceses(List<AddressElement> elements)
		{
			InsertAddress(elements, "[dbo].[Carplaces]", false, false, false);
		}

		/// <summary>
		/// A relation is skipped only when the same ObjectId and ParentId pair is already stored,
		/// so one object may be linked to several parents.
		/// </summary>
		public void AddRelations(List<AddressRelation> elements)
		{
			using(var dbConnection = GetConnection())
			{
				string query =
	@"	INSERT INTO [dbo].[Relations](ObjectId,ParentId,ObjectType)
		SELECT i.ObjectId, i.ParentId, i.[ObjectType]
		FROM @items i
		WHERE NOT EXISTS( SELECT TOP 1 1 FROM [dbo].[Relations] r WHERE r.ParentId = i.ParentId AND r.ObjectId = i.ObjectId)";
				
				dbConnection.Query(query, new { items = elements.ToRelationType() }, commandType : CommandType.Text);
			}
		}

		/// <summary>
		/// The flags add TypeId, Level and PostIndex in the same order to both column lists, which
		/// keeps the lists aligned; AddHouses (false, true, true) inserts ObjectId, ObjectGuid,
		/// Name, TypeId, PostIndex, IsActual and IsActive.
		/// </summary>
		private void InsertAddress(List<AddressElement> elements, string table, bool hasLevel, bool hasType, bool hasPostIndex)
		{
			// Every element's ObjectGUID is set to an empty string before the list is converted,
			// so the ObjectGuid column receives that value.
			elements.ForEach(x => x.ObjectGUID = string.Empty);
			using (var dbConnection = GetConnection())
			{
				string query =
	@"	INSERT INTO " + table + @"(ObjectId,ObjectGuid,Name," + (hasType ? "TypeId," : string.Empty) + (hasLevel ? "Level," : string.Empty) + (hasPostIndex ? "PostIndex, " : string.Empty) + @"IsActual,IsActive)
		SELECT ObjectId,ObjectGuid,Name," + (hasType ? "TypeId," : string.Empty) + (hasLevel ? "Level," : string.Empty) + (hasPostIndex ? "PostIndex, " : string.Empty) + @"IsActual,IsActive FROM @items i
		WHERE NOT EXISTS( SELECT TOP 1 1 FROM " + table +" a with(nolock) WHERE a.ObjectId = i.ObjectId)";

				// The existence check sees only rows stored before this statement, so two items
				// with the same ObjectId in one batch both pass it.
				dbConnection.Query(query, new { items = elements.ToAddressElementType() }, commandType : CommandType.Text);
			}
		}

		private void InsertTypes(List<AddressType> elements, string table)
		{
			using (var dbConnection = GetConnection())
			{
				string query =
	@"	INSERT INTO " + table + @"(Id, Name, ShortName)
		SELECT Id, Name, ShortName FROM @items i
		WHERE NOT EXISTS( SELECT TOP 1 1 FROM " + table + @" a with(nolock) WHERE a.Id = i.Id)";

				dbConnection.Query(query, new { items = elements.ToTypesType() }, commandType: CommandType.Text);
			}
		}

		public bool IsExists()
		{
			// Returns true once one Address row is found; nolock lets the read proceed without
			// waiting on uncommitted writes.
			string sql = "SELECT TOP(1) Id FROM [dbo].[Address] with(nolock)";

			using (var dbConnection = GetConnection())
			{
				return dbConnection.Query<long>(sql, commandType: CommandType.Text).Any();
			}
		}
	}
}
