/*
 * Reads and writes city, country and geo-name rows on the geo-names connection, deduplicating each
 * save by a hash column. Each Save sends one batch that inserts only when no row has the computed
 * hash, then selects the id of the row with that hash. Repeated saves of the same name therefore
 * return the existing id and leave that row's other columns unchanged. Get looks a geo name up by
 * the hash of its name and joins its country and optional city into the flat GeoNameData row, then
 * rebuilds the nested GeoName, City and Country objects from it.
 */
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Entities.Geo;
using TORTELIO.Storage.Server.Dal.Geo;
using Dapper;

namespace TORTELIO.Storage.Server.Dal.Impl.Geo
{
	public class GeoNamesRepository : RepositoryBase, IGeoNamesRepository
	{
		public GeoNamesRepository() : base (ConstsRepositories.GeoNamesConnection)
        {

		}

		public City GetCity(long id)
		{
            const string sql = @"SELECT  [Id]
					      ,[LocalName]
					      ,[Name]
					      ,[Json]
					      ,[Hash]
					  FROM [dbo].[Cities] {0}";

            var where = new List<string>();
            where.Add($"[id]=@id");

            using (var c = GetConnection())
            {
                // The where list holds one condition, which SqlHelper.GetWhere places into the {0}
                // slot. First throws InvalidOperationException when no city has the id.
                return c.Query<City>(string.Format(sql, SqlHelper.GetWhere(where, " AND ")), new { id }, commandTimeout: 300).First();
            }
		}

		public List<City> Search(string like)
		{
			const string sql = @"SELECT TOP (30) [Id]
					      ,[LocalName]
					      ,[Name]
					      ,[Json]
					      ,[Hash]
					  FROM [dbo].[Cities] {0}";

            var where = new List<string>();
			// Null or empty input adds no Name condition.
			if (! string.IsNullOrEmpty (like))
            {
            where.Add($"[Name] like @like+'%'");
            }

			using (var c = GetConnection())
			{
			       return c.Query<City>(string.Format(sql, SqlHelper.GetWhere(where," AND " )), new { like },
                                        commandTimeout: 300).ToList();
			}
        }
        public City Save(City city)
        {
            const string sql = @"INSERT INTO [Cities]([LocalName],[Name],[Json],[Hash])  (SELECT @LocalName, @Name,@Json,@Hash where not exists(select top 1 1 FROM [Cities] o with(nolock) where o.Hash=@Hash)) SELECT ID FROM [Cities] o with(nolock) where o.Hash=@Hash";
            using (var c = GetConnection())
            {
                // The hash comes from the lower-cased LocalName, not from Name, so 'Paris' and
                // 'PARIS' resolve to the same row. The hash is not stored back on city, and a null
                // LocalName throws.
                city.Id = c.ExecuteScalar<long>(sql, new {city.Name, city.LocalName, Hash=city.LocalName.ToLower().ComputeMd5String(), city.Json}, commandTimeout:300);
            }
            return city;
        }
        public Country Save(Country country)
        {
            const string sql = @"INSERT INTO [Countries]([LocalName],[Name],[Json],[Hash])  (SELECT @LocalName, @Name,@Json,@Hash where not exists(select top 1 1 FROM [Countries] o with(nolock) where o.Hash=@Hash)) SELECT ID FROM [Countries] o with(nolock) where o.Hash=@Hash ";
            using (var c = GetConnection())
            {
                // Uses the same insert-if-absent scheme as the city save, keyed on the hash of the
                // lower-cased LocalName.
                country.Id = c.ExecuteScalar<long>(sql, new { country.Name, country.LocalName, Hash=country.LocalName.ToLower().ComputeMd5String(), country.Json }, commandTimeout: 300);
            }
            return country;
        }
        public GeoName Save(GeoName geo)
        {
            const string sql = @"INSERT INTO [GeoNames]([Name],[Hash],[CountryId],[CityId],[Latitude],[Longitude],[Json])  (SELECT @Name,@Hash,@CountryId,@CityId,@Latitude,@Longitude,@Json where not exists(select top 1 1 FROM [GeoNames] o with(nolock) where o.Hash=@Hash)) SELECT ID FROM [GeoNames] o with(nolock) where o.Hash=@Hash ";
            using (var c = GetConnection())
            {
                // A caller-supplied Hash is kept; only an empty one is derived from the
                // lower-cased Name.
                geo.Hash = string.IsNullOrEmpty(geo.Hash) ? geo.Name.ToLower().ComputeMd5String() : geo.Hash;
       
                // Country is required and a null one throws, while a missing City sends a null
                // CityId.
                geo.Id = c.ExecuteScalar<long>(sql, new { geo.Name, geo.Hash, CountryId = geo.Country.Id, CityId=geo.City?.Id, geo.Latitude, geo.Longitude, geo.Json }, commandTimeout: 300);
            }
            return geo;
        }
        public GeoName Get(string name)
        {
            const string sql = @"SELECT g.[Id],g.[Name],g.[Hash],g.[CountryId],g.[CityId],g.[Latitude],g.[Longitude],g.[Json] 
,co.[LocalName] CountryLocalName,co.[Name] CountryName,co.[Json] CountryJson,co.[Hash] CountryHash 
,c.[LocalName] CityLocalName,c.[Name] CityName,c.[Json] CityJson,c.[Hash] CityHash
  FROM [dbo].[GeoNames] g with(nolock)
  JOIN [dbo].[Countries] co (nolock) ON co.[Id]=g.[CountryId]
  LEFT JOIN [dbo].[Cities] c (nolock) ON c.[Id]=g.[CityId]
where g.Hash=@Hash";

            var lst = new List<GeoName>();
            using (var c = GetConnection())
            {
                // The name is lower-cased with ToLowerInvariant and hashed. Rows are matched on
                // Hash only, not on the Name column.
                var data = c.Query<GeoNameData>(sql, new {Hash = name.ToLowerInvariant().ComputeMd5String()}, commandTimeout: 300).ToList();
                foreach (var x in data)
                {
                    // A City object is built even when the left join found no city. Because the
                    // country join is an inner join, a geo name whose country row is missing is
                    // never returned.
                    var r = new GeoName()
                    {
                        Id = x.Id,
                        Hash = x.Hash,
                        Name = x.Name,
                        Latitude = x.Latitude,
                        Longitude = x.Longitude,
                        Json = x.Json,
                        City =  new Contracts.Entities.Geo.City() {Id = x.CityId, Name = x.CityName, LocalName = x.CityLocalName, Hash = x.CityHash, Json = x.CityJson},
                        Country = new Contracts.Entities.Geo.Country() {Id = x.CountryId, Name = x.CountryName, LocalName = x.CountryLocalName, Hash = x.CountryHash, Json = x.CountryJson}
                    };
                    lst.Add(r);
                }
            }
            // Returns null when no row has the hash; if several do, the first one returned is
            // used.
            return lst.FirstOrDefault();
        }
        public List<GeoName> Get()
        {
            const string sql = @"SELECT g.[Id],g.[Name],g.[Hash],g.[CountryId],g.[CityId],g.[Latitude],g.[Longitude],g.[Json] 
,co.[LocalName] CountryLocalName,co.[Name] CountryName,co.[Json] CountryJson,co.[Hash] CountryHash 
,c.[LocalName] CityLocalName,c.[Name] CityName,c.[Json] CityJson,c.[Hash] CityHash
  FROM [dbo].[GeoNames] g with(nolock)
  JOIN [dbo].[Countries] co (nolock) ON co.[Id]=g.[CountryId]
  LEFT JOIN [dbo].[Cities] c (nolock) ON c.[Id]=g.[CityId]";
            var lst = new List<GeoName>();
            using (var c = GetConnection())
            {
                // There is no filter, so every geo name with a matching country row is loaded at
                // once.
                var data = c.Query<GeoNameData>(sql, commandTimeout: 300).ToList();
                foreach (var x in data)
                {
                    var r = new GeoName()
                    {
                        Id = x.Id,
                        Hash = x.Hash,
                        Name = x.Name,
                        Latitude = x.Latitude,
                        Longitude = x.Longitude,
                        Json = x.Json,
                        City =  new Contracts.Entities.Geo.City() {Id = x.CityId, Name = x.CityName, LocalName = x.CityLocalName, Hash = x.CityHash, Json = x.CityJson},
                        Country = new Contracts.Entities.Geo.Country() {Id = x.CountryId, Name = x.CountryName, LocalName = x.CountryLocalName, Hash = x.CountryHash, Json = x.CountryJson}
                    };
                    lst.Add(r);
                }
            }
            return lst;
        }
    }
    
    /// <summary>
    /// Flat row for the joined geo-name query. Dapper fills it by matching column aliases such as
    /// CountryLocalName to property names.
    /// </summary>
    internal class GeoNameData
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Hash { get; set; }
        public long CountryId { get; set; }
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
