namespace TORTELIO.Storage.Server.Services.Settings.Entities
{
    /// <summary>
    /// Kind of a user tab; it sets the format of the tab's Settings.
    /// </summary>
    public enum TabType
    {
    }
}
