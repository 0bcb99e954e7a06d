/*
 * Defines the seven numeric states a chat member can hold, plus alias names that reuse those same
 * values.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    /// <summary>
    /// Negative values mean rejected. ChatMember starts at RequestToAdd (1).
    /// </summary>
    public enum ChatMemberStates
    {
        RejectedByUser = -2,

        RejectedByAdmin = -1,

        Invited = 0,

        RequestToAdd = 1,

        ApprovedByAdmin = 2,

        ApprovedByUser = 3,

        Undefined = 4,
        Invite = Invited,
        Waiting = RequestToAdd,
        /// <summary>
        /// Join and ApproveWithMessageHistory both equal ApprovedByUser (3), so a stored 3 cannot
        /// tell them apart.
        /// </summary>
        Join = ApprovedByUser,
        Approve = ApprovedByAdmin,
        ApproveWithMessageHistory = ApprovedByUser,
        Reject = RejectedByUser,
        Kicked = RejectedByAdmin
    }
}
