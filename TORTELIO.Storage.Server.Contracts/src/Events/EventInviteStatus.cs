namespace TORTELIO.Storage.Server.Contracts.Events
{
    /// <summary>
    /// None is 0 and means not processed. Updating means moving the meeting to another slot and
    /// setting the status back to New. Canceled means the user should get a delete message, and
    /// Outdated means removal from the calendar.
    /// </summary>
    public enum EventInviteStatus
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
        /// Canceled. User have canceled meeing invite.
        /// User should receive delete message
        /// </summary>
        Canceled = 2,

        /// <summary>
        /// User had accepted invite by himself
        /// </summary>
        Accepted = 3,

        /// <summary>
        /// User declined invite
        /// </summary>
        Declined = 4,

        /// <summary>
        /// User probably will attend. Not sure
        /// </summary>
        Tentative = 5,

        /// <summary>
        /// Outdated, and should be deleted from calendar
        /// </summary>
        Outdated = 6,

        /// <summary>
        /// Meeting info is updating.
        /// Should just move meeting info to another time slot, and change status to New
        /// </summary>
        Updating = 7
    }
}
