namespace TORTELIO.Storage.Server.Dal.Notifications
{
    /// <summary>
    /// Delivery state of an event notification; stored as its number.
    /// </summary>
    public enum EventNotificationStatus
    {
        None = 0,
        Error = 1,
    }
}
