namespace TORTELIO.Storage.Server.Dal.Favorites
{
    /// <summary>
    /// Kind of a favourite entity; stored as its number in UserFavorites.Type.
    /// </summary>
    public enum FavoriteTypes
    {
        Documents = 0,
        File = 1,
        Contact = 2,
    }
}
