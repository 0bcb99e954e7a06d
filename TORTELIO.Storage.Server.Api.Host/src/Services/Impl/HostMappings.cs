/*
 * Extension methods that copy stored tab and favourite rows into the host's response models, field
 * by field. A null item throws NullReferenceException on first access.
 */
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Favorites;
using TORTELIO.Storage.Server.Services.Impl.Favorites;
using TORTELIO.Storage.Server.Services.Impl.Settings;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Mappings
{
    /// <summary>
    /// The API host's own answers built from the stored settings and favourites.
    /// </summary>
    public static class HostMappings
    {
        public static UsersTabDataModel Map(this UserTab item)
        {
            return new UsersTabDataModel { Id = item.Id, Name = item.Name, Type = item.Type, Settings = item.Settings };
        }

        public static UserFavoriteDataModel Map(this UserFavorite item)
        {
            // The stored Type is cast straight to FavoriteTypes; C# does no range check, so a
            // value with no matching member is kept as that number.
            return new UserFavoriteDataModel
            {
                Id = item.Id, EntityId = item.EntityId, Type = (FavoriteTypes)item.Type, Timestamp = item.Timestamp
            };
        }
    }
}
