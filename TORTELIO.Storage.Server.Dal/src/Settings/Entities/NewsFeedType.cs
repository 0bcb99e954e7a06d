namespace TORTELIO.Storage.Server.Dal.Settings.Entities
{
    /// <summary>
    /// Kind of a news feed item.
    /// </summary>
    public enum NewsFeedType
    {
        UnitDocuments = 0,
    }
}
