/*
 * Contract for geographic data: saving cities, countries and names, reading a city by id,
 * searching cities by pattern and reading names.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities.Geo;

namespace TORTELIO.Storage.Server.Dal.Geo
{
    public interface IGeoNamesRepository
    {
        City GetCity(long id);

        List<City> Search(string like);

        City Save(City city);

        Country Save(Country country);

        GeoName Save(GeoName geo);

        GeoName Get(string name);

        List<GeoName> Get();
    }
}
