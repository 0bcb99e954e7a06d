/*
 * Reads and writes cities, countries and named places in a geo database, and uses an MD5 hash of a
 * lowercased name as each row's identity. The three Save overloads insert a row only when no row
 * with the same Hash exists, then read back the Id of the row holding that hash, so saving the
 * same name twice returns the first row's Id. Get looks places up by the hash of a name and joins
 * each to its country and city, copying flat GeoNameData rows into nested GeoName, Country and
 * City objects. Every query is given a 300-second command timeout.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Entities.Geo;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Geo;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Geo
{
    public class GeoNamesRepository : RepositoryBase, IGeoNamesRepository
    {
        public GeoNamesRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
            ConstsRepositories.GeoNamesConnection)
        {
        }

        public City GetCity(long id)
        {
            using (var connection = GetConnection())
            {
                // Returns the type's default when no city has this id.
                return connection.QueryFirstOrDefault<City>("SELECT  \"Id\" ,\"LocalName\" ,\"Name\" ,\"Json\" ,\"Hash\"  FROM public.\"Cities\" WHERE \"Id\" = :id LIMIT 1",
                    new { id }, commandTimeout: 300);
            }
        }

        /// <summary>
        /// Matching is a case-insensitive prefix match: "par" is bound as "par%" and ILIKE matches
        /// "Paris" and "parma". Any % or _ inside like also act as wildcards. With no ORDER BY,
        /// which 30 rows come back is up to the database.
        /// </summary>
        public List<City> Search(string like)
        {
            var Wheres = new List<string>();

            if (!string.IsNullOrEmpty(like)) Wheres.Add(@"""Name"" Ilike :like");

            using var connection = GetConnection();

            // With like null or empty, Wheres stays empty and the like parameter is still bound,
            // as "%".
            var query = string.Format("SELECT \"Id\" ,\"LocalName\" ,\"Name\" ,\"Json\" ,\"Hash\" FROM public.\"Cities\" {0} LIMIT 30", SqlHelper.GetWhere(Wheres, " AND "));
            return connection.Query<City>(query, new { like = like + "%" }, commandTimeout: 300, commandType: CommandType.Text).ToList();
        }

        public City Save(City city)
        {
            using (var connection = GetConnection())
            {
                // The hash comes from LocalName, not Name, so LocalName must be non-null. Two
                // cities whose LocalName differs only in case share one row, and that row keeps
                // the Name and Json of the first save. The INSERT yields no rows, so ExecuteScalar
                // returns the Id from the trailing SELECT, whether the row is new or old.
                city.Id = connection.ExecuteScalar<long>(@"INSERT INTO ""Cities""(""LocalName"",""Name"",""Json"",""Hash"")  (SELECT :LocalName, :Name,:Json,:Hash where not exists(select ""Id"" FROM ""Cities"" o  where o.""Hash""=:Hash)); SELECT ""Id"" FROM ""Cities"" o  where o.""Hash""=:Hash",
                    new { Name = city.Name, LocalName = city.LocalName, Hash = city.LocalName.ToLower().ComputeMd5String(), Json = city.Json },
                    commandTimeout: 300, commandType: CommandType.Text);
            }

            return city;
        }

        public Country Save(Country country)
        {
            using (var connection = GetConnection())
            {
                // Works the same way as the city Save: the hash of the lowercased LocalName
                // decides whether a row is inserted, and the existing row's Id is returned
                // otherwise.
                country.Id = connection.ExecuteScalar<long>(@"INSERT INTO ""Countries""(""LocalName"",""Name"",""Json"",""Hash"")  (SELECT :LocalName, :Name,:Json,:Hash where not exists(select ""Id"" FROM ""Countries"" o  where o.""Hash""=:Hash)); SELECT ""Id"" FROM ""Countries"" o  where o.""Hash""=:Hash ",
                    new { Name = country.Name, LocalName = country.LocalName, Hash = country.LocalName.ToLower().ComputeMd5String(), Json = country.Json },
                    commandTimeout: 300, commandType: CommandType.Text);
            }

            return country;
        }

        public GeoName Save(GeoName geo)
        {
            using (var connection = GetConnection())
            {
                // A Hash set by the caller is kept; otherwise the hash of the lowercased Name is
                // used, which is what Get(name) looks up.
                geo.Hash = string.IsNullOrEmpty(geo.Hash)
                    ? geo.Name.ToLower().ComputeMd5String()
                    : geo.Hash;

                // Country must be set, since its Id is read directly; a null City binds CityId as
                // null. When the hash already exists, the stored row is left unchanged and only
                // its Id is copied onto geo.
                geo.Id = connection.ExecuteScalar<long>(@"INSERT INTO ""GeoNames""(""Name"",""Hash"",""CountryId"",""CityId"",""Latitude"",""Longitude"",""Json"")  (SELECT @Name,@Hash,@CountryId,@CityId,@Latitude,@Longitude,@Json where not exists(select ""Id"" FROM ""GeoNames"" o  where o.""Hash""=@Hash)); SELECT ""Id"" FROM ""GeoNames"" o  where o.""Hash""=@Hash ",
                    new
                    {
                        Name = geo.Name,
                        Hash = geo.Hash,
                        CountryId = geo.Country.Id,
                        CityId = geo.City?.Id,
                        Latitude=geo.Latitude,
                        Longitude=geo.Longitude,
                        Json = geo.Json
                    },
                    commandTimeout: 300, commandType: CommandType.Text
                );
            }

            return geo;
        }

        /// <summary>
        /// Name must be non-null. All rows with the hash are mapped, but only the first is
        /// returned, or null when none matches.
        /// </summary>
        public GeoName Get(string name)
        {
            var geo = new List<GeoName>
            {
            };

            using (var connection = GetConnection())
            {
                // The left join on Cities keeps a place saved without a city; its City carries
                // Id 0.
                var data = connection.Query<GeoNameData>(@"SELECT g.""Id"",g.""Name"",g.""Hash"",g.""CountryId"",g.""CityId"",g.""Latitude"",g.""Longitude"",g.""Json"" ,co.""LocalName"" CountryLocalName,co.""Name"" CountryName,co.""Json"" CountryJson,co.""Hash"" CountryHash ,c.""LocalName"" CityLocalName,c.""Name"" CityName,c.""Json"" CityJson,c.""Hash"" CityHash FROM public.""GeoNames"" g  JOIN public.""Countries"" co ON co.""Id""=g.""CountryId"" LEFT JOIN public.""Cities"" c ON c.""Id""=g.""CityId"" where g.""Hash""=:hash",
                    new { hash = name.ToLowerInvariant().ComputeMd5String() }, commandTimeout: 300, commandType: CommandType.Text).ToList();
                // Country and City objects are always created; for a place without a city, the
                // City's name, local name, hash and json are null.
                foreach (var d in data)
                    geo.Add(new GeoName
                    {
                        Id = d.Id,
                        Hash = d.Hash,
                        Name = d.Name,
                        Latitude = d.Latitude,
                        Longitude = d.Longitude,
                        Json = d.Json,
                        City = new City
                        {
                            Id = d.CityId,
                            Name = d.CityName,
                            LocalName = d.CityLocalName,
                            Hash = d.CityHash,
                            Json = d.CityJson
                        },
                        Country = new Country
                        {
                            Id = d.CountryId,
                            Name = d.CountryName,
                            LocalName = d.CountryLocalName,
                            Hash = d.CountryHash,
                            Json = d.CountryJson
                        }
                    });
            }

            return geo.FirstOrDefault();
        }

        /// <summary>
        /// Loads every place with its country and city, with no limit or paging.
        /// </summary>
        public List<GeoName> Get()
        {
            var geo = new List<GeoName>
            {
            };

            using (var connection = GetConnection())
            {
                // The inner join leaves out places whose country row is missing; places without a
                // city are kept.
                var data = connection.Query<GeoNameData>(@"SELECT g.""Id"",g.""Name"",g.""Hash"",g.""CountryId"",g.""CityId"",g.""Latitude"",g.""Longitude"",g.""Json"" ,co.""LocalName"" CountryLocalName,co.""Name"" CountryName,co.""Json"" CountryJson,co.""Hash"" CountryHash ,c.""LocalName"" CityLocalName,c.""Name"" CityName,c.""Json"" CityJson,c.""Hash"" CityHash FROM public.""GeoNames"" g  JOIN public.""Countries"" co ON co.""Id""=g.""CountryId"" LEFT JOIN public.""Cities"" c ON c.""Id""=g.""CityId""",
                    commandTimeout: 300, commandType: CommandType.Text).ToList();
                // Uses the same mapping as Get(name), including the empty City for places without
                // a city.
                foreach (var d in data)
                    geo.Add(new GeoName
                    {
                        Id = d.Id,
                        Hash = d.Hash,
                        Name = d.Name,
                        Latitude = d.Latitude,
                        Longitude = d.Longitude,
                        Json = d.Json,
                        City = new City
                        {
                            Id = d.CityId,
                            Name = d.CityName,
                            LocalName = d.CityLocalName,
                            Hash = d.CityHash,
                            Json = d.CityJson
                        },
                        Country = new Country
                        {
                            Id = d.CountryId,
                            Name = d.CountryName,
                            LocalName = d.CountryLocalName,
                            Hash = d.CountryHash,
                            Json = d.CountryJson
                        }
                    });
            }

            return geo;
        }
    }


    /// <summary>
    /// Flat row shape that Dapper fills by column name; the SELECT aliases such as CountryLocalName
    /// and CityHash must match these property names, or the properties stay null.
    /// </summary>
    class GeoNameData
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Hash { get; set; }
        public long CountryId { get; set; }
        /// <summary>
        /// Not nullable, so a null CityId column is read as 0.
        /// </summary>
        public long CityId { get; set; }
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public string Json { get; set; }

        public string CountryLocalName { get; set; }

        public string CountryName { get; set; }

        public string CountryHash { get; set; }

        public string CountryJson { get; set; }

        public string CityLocalName { get; set; }

        public string CityName { get; set; }
        public string CityHash { get; set; }
        public string CityJson { get; set; }
    }
}
