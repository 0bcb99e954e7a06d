/*
 * A named geographic point with latitude and longitude, its city and country, a hash string, and a
 * GeoType telling what kind of place it is.
 */
namespace TORTELIO.Storage.Server.Contracts.Entities
{
    public sealed class GeoData
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Hash { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public City City { get; set; }
        public Country Country { get; set; }
        public GeoType Type { get; set; }
    }
}
