namespace TORTELIO.Storage.Server.Contracts.Notifications
{
    /// <summary>
    /// Values 6 and 7 are unused. EventIntersection is 8.
    /// </summary>
    public enum NotificationType
    {
        Default = 0,
        Warning = 1,
        Information = 2,
        Update = 3,

        /// <summary>
        /// Нотификация для предупреждения о наступлении итема события
        /// </summary>
        Event = 4,

        /// <summary>
        /// Нотификация о новом сообщении
        /// </summary>
        NewDocument = 5,

        /// <summary>
        /// Нотификация для оповещения о i пересечениях в событии
        /// </summary>
        EventIntersection = 8
    }
}
