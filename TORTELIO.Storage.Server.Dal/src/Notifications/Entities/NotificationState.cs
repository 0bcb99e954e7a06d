namespace TORTELIO.Storage.Server.Dal.Notifications.Entities
{
    /// <summary>
    /// Delivery state of a notification; stored as its number.
    /// </summary>
    public enum NotificationState
    {
        Scheduled = 0,
        Arrived = 1,
        Archived = 2,
    }
}
