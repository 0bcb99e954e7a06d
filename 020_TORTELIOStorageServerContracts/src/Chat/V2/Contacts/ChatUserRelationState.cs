namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>
    /// Non-negative values are relation stages, negative ones are refusal or removal states.
    /// </summary>
    public enum ChatUserRelationState
    {
        Imported = 0,
        Invited = 1,
        WaitInviteApprove = 2,
        Viewed = 3,
        Approved = 4,
        CallApproved = 5,
        ApprovedByContactList = 6,

        /// <summary>
        /// The negative values -1 to -4 mark refused, blocked, deleted or no-relation states.
        /// </summary>
        Rejected = -1,
        Blocked = -2,
        Deleted = -3,
        NoRelationDisableInvite = -4,
    }
}
