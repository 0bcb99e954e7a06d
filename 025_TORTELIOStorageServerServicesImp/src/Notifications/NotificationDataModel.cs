namespace TORTELIO.Storage.Server.Services.Impl.Notifications
{
    /// <summary>
    /// A notification as a user sees it.
    /// </summary>
    public sealed class NotificationDataModel
    {
    }
}
