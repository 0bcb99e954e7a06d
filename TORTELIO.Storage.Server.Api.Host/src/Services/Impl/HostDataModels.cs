using System;
using TORTELIO.Storage.Server.Dal.Favorites;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Settings
{
    /// <summary>
    /// A tab of the user's client as the device settings send it.
    /// </summary>
    public class UsersTabDataModel
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public TabType Type { get; set; }

        public string Settings { get; set; }
    }
}

namespace TORTELIO.Storage.Server.Services.Impl.Favorites
{
    /// <summary>
    /// An entity the user marked as favourite.
    /// </summary>
    public class UserFavoriteDataModel
    {
        public long Id { get; set; }

        public long EntityId { get; set; }

        public FavoriteTypes Type { get; set; }

        public DateTime? Timestamp { get; set; }
    }
}
