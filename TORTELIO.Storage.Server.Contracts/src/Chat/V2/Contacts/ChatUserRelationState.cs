/*
 * Relation states in which zero and positive values sit beside negative ones such as Rejected and
 * Blocked, and three names alias earlier members.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public enum ChatUserRelationState
    {
        Imported = 0,
        Invited = 1,
        WaitInviteApprove = 2,
        Viewed = 3,
        Approved = 4,
        CallApproved = 5,
        ApprovedByContactList = 6,

        Rejected = -1,
        Blocked = -2,
        Deleted = -3,
        NoRelationDisableInvite = -4,

        /// <summary>
        /// States of relation requests, imports and subscriptions.
        /// </summary>
        New = 7,
        Confirmed = 8,
        Pos = 9,
        PendingPos = 10,
        PosPending = 11,
        IaT = 12,
        Found = 13,
        On = 14,
        Archive = 15,
        OffApproved = 16,
        RequestRecived = 17,
        ApprovedBySlave = 18,
        InviteConfirm = 19,
        Subscribed = 20,
        ApprovedByUser = 21,
        Undefined = -5,
        DeclinedBySlave = -6,
        UnknownNotAdded = -7,
        Disabled = -8,
        DontWantToBeDisturbed = -9,
        DontWantToSubscribe = -10,
        Expired = -11,
        /// <summary>
        /// Invite, Declined and RequestSend share the values 1, -1 and 2 of Invited, Rejected and
        /// WaitInviteApprove, so ToString on such a value may give either name.
        /// </summary>
        Invite = Invited,
        Declined = Rejected,
        RequestSend = WaitInviteApprove
    }
}
