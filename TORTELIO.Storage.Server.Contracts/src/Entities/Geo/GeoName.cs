using System;

namespace TORTELIO.Storage.Server.Contracts.Entities.Geo
{
    /// <summary>
    /// Unknown Object, for example City or Country etc.
    /// </summary>
    public sealed class GeoName
    {
        /// <summary>
        /// Place id. City and Country may be attached as nested objects.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Имя, которое будет показываться
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Хэш
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// Город\деревня \ город района
        /// </summary>
        public City City { get; set; }

        /// <summary>
        /// Страна
        /// </summary>
        public Country Country { get; set; }

        /// <summary>
        /// Широта
        /// </summary>
        public decimal Latitude { get; set; }

        /// <summary>
        /// Долгота
        /// </summary>
        public decimal Longitude { get; set; }

        /// <summary>
        /// Диапазон
        /// </summary>
        /// <value>The json.</value>
        public string Json { get; set; }
    }
}
