/*
 * Carries one favorite add or delete action: a favorite type, single-entity fields (EntityId,
 * Entity) and array fields (EntityIds, Names). All of these except Type start as null, and the
 * base-class fields come with them.
 */
namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class AddDeleteFavoriteUserActionJson : UserActionJsonBase
    {
        public Dal.Favorites.FavoriteTypes Type { get; set; }

        public long? EntityId { get; set; } = null;

        public UserActionEntity Entity { get; set; } = null;

        public long[] EntityIds { get; set; } = null;

        public string[] Names { get; set; } = null;
    }
}
