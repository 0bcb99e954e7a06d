/*
 * Reads address-register objects from PostgreSQL through Dapper, on connections the base class
 * opens. Get and Search choose one of three table pairs (element table joined to its type table)
 * by AddressObjType and add a filter. GetUpTree walks the Relations table upward from an object
 * with a recursive query. Every method disposes its connection before returning and throws a plain
 * Exception for an unknown type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Addresses;
using TORTELIO.Storage.Server.Dal.Addresses.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Addresses
{
    /// <summary>
    /// PostgreSQL twin of the T-SQL AddressRepository: streets, houses and apartments of the
    /// address register with their parent relations.
    /// </summary>
    public class AddressRepository : RepositoryBase, IAddressRepository
    {
        /// <summary>
        /// The base class opens connections for the connection name in
        /// ConstsRepositories.R7StorageServerConnection.
        /// </summary>
        public AddressRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Looks up one element by ObjectId in the table chosen by type. Houses return PostIndex in
        /// place of Level. In the Name column the type's ShortName follows the element name
        /// directly, with no separator. QueryFirstOrDefault returns null when no row matches.
        /// </summary>
        public AddressElement Get(long id, AddressObjType type)
        {
            string sql;
            switch (type)
            {
                case AddressObjType.Address:
                    sql = @"SELECT a.""ObjectId"", a.""ObjectGuid"", a.""Name"" || at.""ShortName"" as ""Name"", a.""TypeId"", a.""Level"", a.""IsActual"", a.""IsActive"" FROM public.""Address"" a JOIN public.""AddressTypes"" at ON at.""Id"" = a.""TypeId""";
                    break;
                case AddressObjType.House:
                    sql = @"SELECT a.""ObjectId"", a.""ObjectGuid"", a.""Name"" || at.""ShortName"" as ""Name"", a.""TypeId"", a.""PostIndex"", a.""IsActual"", a.""IsActive"" FROM public.""Houses"" a JOIN public.""HouseTypes"" at ON at.""Id"" = a.""TypeId""";
                    break;
                case AddressObjType.Room:
                    sql = @"SELECT a.""ObjectId"", a.""ObjectGuid"", a.""Name"" || at.""ShortName"" as ""Name"", a.""TypeId"", a.""Level"", a.""IsActual"", a.""IsActive"" FROM public.""Apartments"" a JOIN public.""ApartmentTypes"" at ON at.""Id"" = a.""TypeId""";
                    break;
                default:
                    throw new Exception();
            }
            using var dbConnection = GetConnection();
            return dbConnection.QueryFirstOrDefault<AddressElement>(sql + @" WHERE a.""ObjectId"" = :id", new { id });
        }

        /// <summary>
        /// The element and all its ancestors, streets and houses named with their type.
        /// </summary>
        public IEnumerable<AddressElement> GetUpTree(long id)
        {
            // The anchor takes the Relations rows of the object itself, and each step adds the
            // rows whose ObjectId is the ParentId of a row already found. For a house this yields
            // the house, then its street, then the street's parent, until an object has no
            // relation row. Names get the ShortName prefix and a space, and houses get the fixed
            // Level 100. Objects found in neither Address nor Houses, such as apartments, get null
            // Name and Level. There is no ORDER BY, so row order is not guaranteed.
            const string sql = @"WITH RECURSIVE rec (""Id"", ""ParentId"", ""ObjectId"", ""ObjectType"") AS (
                SELECT ""Id"", ""ParentId"", ""ObjectId"", ""ObjectType"" FROM public.""Relations"" WHERE ""ObjectId"" = :id
                UNION ALL
                SELECT dep.""Id"", dep.""ParentId"", dep.""ObjectId"", dep.""ObjectType"" FROM public.""Relations"" dep JOIN rec ON dep.""ObjectId"" = rec.""ParentId"")
                SELECT q.""ParentId"", q.""ObjectId"",
                    case when a.""Name"" IS NOT NULL THEN at.""ShortName"" || ' ' || a.""Name"" when ap.""Name"" IS NOT NULL THEN ht.""ShortName"" || ' ' || ap.""Name"" END as ""Name"",
                    case when a.""Name"" IS NOT NULL THEN a.""Level"" when ap.""Name"" IS NOT NULL THEN 100 END as ""Level"",
                    ap.""PostIndex""
                FROM rec q
                LEFT JOIN public.""Address"" a ON a.""ObjectId"" = q.""ObjectId"" LEFT JOIN public.""AddressTypes"" at ON at.""Id"" = a.""TypeId""
                LEFT JOIN public.""Houses"" ap ON ap.""ObjectId"" = q.""ObjectId"" LEFT JOIN public.""HouseTypes"" ht ON ht.""Id"" = ap.""TypeId""";
            using var dbConnection = GetConnection();
            // ToList reads every row before the using disposes the connection.
            return dbConnection.Query<AddressElement>(sql, new { id }).ToList();
        }

        /// <summary>
        /// Returns elements of one type with their ParentId from Relations. An element with several
        /// relation rows appears once per row, and an element with none is left out by the inner
        /// join.
        /// </summary>
        public IEnumerable<AddressElement> Search(List<string> search, List<long> parentIds, AddressObjType type)
        {
            string sql;
            switch (type)
            {
                case AddressObjType.Address:
                    sql = @"SELECT a.""ObjectId"", a.""ObjectGuid"", (at.""ShortName"" || ' ' || a.""Name"") as ""Name"", a.""TypeId"", a.""Level"", a.""IsActual"", a.""IsActive"", r.""ParentId"" FROM public.""Address"" a JOIN public.""AddressTypes"" at ON at.""Id"" = a.""TypeId"" JOIN public.""Relations"" r ON r.""ObjectId"" = a.""ObjectId""";
                    break;
                case AddressObjType.House:
                    sql = @"SELECT a.""ObjectId"", a.""ObjectGuid"", (at.""ShortName"" || ' ' || a.""Name"") as ""Name"", a.""TypeId"", a.""PostIndex"", a.""IsActual"", a.""IsActive"", r.""ParentId"" FROM public.""Houses"" a JOIN public.""HouseTypes"" at ON at.""Id"" = a.""TypeId"" JOIN public.""Relations"" r ON r.""ObjectId"" = a.""ObjectId""";
                    break;
                case AddressObjType.Room:
                    sql = @"SELECT a.""ObjectId"", a.""ObjectGuid"", (at.""ShortName"" || ' ' || a.""Name"") as ""Name"", a.""TypeId"", a.""Level"", a.""IsActual"", a.""IsActive"", r.""ParentId"" FROM public.""Apartments"" a JOIN public.""ApartmentTypes"" at ON at.""Id"" = a.""TypeId"" JOIN public.""Relations"" r ON r.""ObjectId"" = a.""ObjectId""";
                    break;
                default:
                    throw new Exception();
            }
            // When FastAny is false, no filter is added and every element of the type is returned.
            if (parentIds.FastAny())
                sql += @" WHERE r.""ParentId"" = ANY (:parentIds)";
            using var dbConnection = GetConnection();
            // The list is passed as an array so PostgreSQL can compare it with ANY; a null list
            // becomes a null parameter.
            return dbConnection.Query<AddressElement>(sql, new { parentIds = parentIds?.ToArray() }).ToList();
        }
    }
}
