namespace TORTELIO.Storage.Server.Services.Impl.Contacts
{
    /// <summary>
    /// Where a document search looks: everywhere, in names only, or for the exact text.
    /// </summary>
    public enum SearchField
    {
        All,
        Name,
        Exactly,
        AllTime
    }
}
