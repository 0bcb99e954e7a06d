namespace TORTELIO.Storage.Server.Dal.Settings.Entities
{
    /// <summary>
    /// What happened to a news feed item.
    /// </summary>
    public enum ChangeType
    {
        Add = 0,
    }
}
