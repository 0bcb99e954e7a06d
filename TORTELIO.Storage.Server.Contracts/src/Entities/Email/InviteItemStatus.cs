namespace TORTELIO.Storage.Server.Contracts.Entities.Email
{
    /// <summary>
    /// None is 0, not yet processed. Outdated items are to be removed from the calendar.
    /// </summary>
    public enum InviteItemStatus
    {
        /// <summary>
        /// Not proccessed yet
        /// </summary>
        None = 0,

        /// <summary>
        /// New
        /// </summary>
        New = 1,

        /// <summary>
        /// Outdated, and should be deleted from calendar
        /// </summary>
        Outdated = 2
    }

}
