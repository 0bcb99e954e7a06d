/*
 * Bulk-loads address register data into PostgreSQL. Each public method picks a target table and,
 * for address elements, which optional columns that table has, then hands the list to
 * InsertAddress or InsertTypes. Those helpers turn the list into one parallel array per field and
 * expand the arrays back into rows with unnest, so a whole batch travels in one round trip.
 * Relations get their own statement keyed on the parent and child pair, and IsExists reports
 * whether the Address table holds any row.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Addresses;
using TORTELIO.Storage.Server.Dal.Addresses.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Addresses
{
    /// <summary>
    /// PostgreSQL twin of the T-SQL UploadAddressRepository: bulk load of the address register;
    /// rows already stored (same object id, type id or relation) are skipped.
    /// </summary>
    public class UploadAddressRepository : RepositoryBase, IUploadAddressRepository
    {
        public UploadAddressRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Address is the only table with a Level column; it also carries TypeId but no PostIndex.
        /// </summary>
        public void AddAddresses(List<AddressElement> elements) => InsertAddress(elements, "Address", true, true, false);

        public void AddAddrTypes(List<AddressType> elements) => InsertTypes(elements, "AddressTypes");

        public void AddApartments(List<AddressElement> elements) => InsertAddress(elements, "Apartments", false, true, false);

        public void AddApartmentTypes(List<AddressType> elements) => InsertTypes(elements, "ApartmentTypes");

        /// <summary>
        /// Houses carry TypeId and PostIndex but no Level.
        /// </summary>
        public void AddHouses(List<AddressElement> elements) => InsertAddress(elements, "Houses", false, true, true);

        public void AddHouseTypes(List<AddressType> elements) => InsertTypes(elements, "HouseTypes");

        public void AddRoomTypes(List<AddressType> elements) => InsertTypes(elements, "RoomTypes");

        /// <summary>
        /// Rooms, steads and car places keep only the base columns, so type, level and post index
        /// values on their elements are dropped.
        /// </summary>
        public void AddRooms(List<AddressElement> elements) => InsertAddress(elements, "Rooms", false, false, false);

        public void AddSteads(List<AddressElement> elements) => InsertAddress(elements, "Steads", false, false, false);

        public void AddCarPlaceses(List<AddressElement> elements) => InsertAddress(elements, "Carplaces", false, false, false);

        public void AddRelations(List<AddressRelation> elements)
        {
            using var dbConnection = GetConnection();
            // The skip test sees only rows stored before this statement runs, so two entries with
            // the same parent and object in one list are both inserted. An empty list makes unnest
            // yield no rows, and nothing is written.
            dbConnection.Execute(@"INSERT INTO public.""Relations"" (""ObjectId"",""ParentId"",""ObjectType"")
                SELECT i.""ObjectId"", i.""ParentId"", i.""ObjectType"" FROM unnest(:objectIds, :parentIds, :objectTypes) AS i(""ObjectId"",""ParentId"",""ObjectType"")
                WHERE NOT EXISTS (SELECT 1 FROM public.""Relations"" r WHERE r.""ParentId"" = i.""ParentId"" AND r.""ObjectId"" = i.""ObjectId"")",
                new { objectIds = elements.Select(x => x.ObjectId).ToArray(), parentIds = elements.Select(x => x.ParentId).ToArray(), objectTypes = elements.Select(x => (int)x.ObjectType).ToArray() });
        }

        private void InsertAddress(List<AddressElement> elements, string table, bool hasLevel, bool hasType, bool hasPostIndex)
        {
            // This blanks the GUID on the caller's own objects, so after the call they no longer
            // hold the value they came with, and every row is stored with an empty ObjectGuid.
            elements.ForEach(x => x.ObjectGUID = string.Empty);
            // Example: hasType true, hasLevel false and hasPostIndex true give ObjectId,
            // ObjectGuid, Name, TypeId, PostIndex, IsActual, IsActive.
            var columns = @"""ObjectId"",""ObjectGuid"",""Name""," + (hasType ? @"""TypeId""," : string.Empty) + (hasLevel ? @"""Level""," : string.Empty) + (hasPostIndex ? @"""PostIndex""," : string.Empty) + @"""IsActual"",""IsActive""";
            // All eight arrays are always unnested, and the column list keeps only those this
            // table has. The arrays have equal length because each is projected from the same
            // list.
            var query = $@"INSERT INTO public.""{table}"" ({columns})
                SELECT {columns} FROM unnest(:ObjectId, :ObjectGuid, :Name, :TypeId, :Level, :PostIndex, :IsActual, :IsActive) AS i(""ObjectId"",""ObjectGuid"",""Name"",""TypeId"",""Level"",""PostIndex"",""IsActual"",""IsActive"")
                WHERE NOT EXISTS (SELECT 1 FROM public.""{table}"" a WHERE a.""ObjectId"" = i.""ObjectId"")";
            using var dbConnection = GetConnection();
            dbConnection.Execute(query, new
            {
                ObjectId = elements.Select(x => x.ObjectId).ToArray(),
                ObjectGuid = elements.Select(x => x.ObjectGUID).ToArray(),
                Name = elements.Select(x => x.Name).ToArray(),
                TypeId = elements.Select(x => x.TypeId).ToArray(),
                Level = elements.Select(x => x.Level).ToArray(),
                PostIndex = elements.Select(x => x.PostIndex).ToArray(),
                IsActual = elements.Select(x => x.IsActual).ToArray(),
                IsActive = elements.Select(x => x.IsActive).ToArray()
            });
        }

        private void InsertTypes(List<AddressType> elements, string table)
        {
            var query = $@"INSERT INTO public.""{table}"" (""Id"",""Name"",""ShortName"")
                SELECT i.""Id"", i.""Name"", i.""ShortName"" FROM unnest(:ids, :names, :shortNames) AS i(""Id"",""Name"",""ShortName"")
                WHERE NOT EXISTS (SELECT 1 FROM public.""{table}"" a WHERE a.""Id"" = i.""Id"")";
            using var dbConnection = GetConnection();
            dbConnection.Execute(query, new { ids = elements.Select(x => x.Id).ToArray(), names = elements.Select(x => x.Name).ToArray(), shortNames = elements.Select(x => x.ShortName).ToArray() });
        }

        public bool IsExists()
        {
            using var dbConnection = GetConnection();
            // Only the Address table is checked, so stored houses or rooms alone still make this
            // false.
            return dbConnection.Query<long>(@"SELECT ""Id"" FROM public.""Address"" LIMIT 1").Any();
        }
    }
}
