/*
 * A named place with a city, a country and a position. GeoPoint stores latitude and longitude as
 * decimals, which keep their exact decimal digits.
 */
namespace TORTELIO.Storage.Server.Services.SearchServices.Enitites
{
    public sealed class GeoLocation
    {
        public string City { get; set; }
        public string Country { get; set; }
        public string Name { get; set; }
        public GeoPoint Position { get; set; }
    }

    public class GeoPoint
    {
        public decimal Latitude { get; set; }

        public decimal Longitude { get; set; }
    }
}
