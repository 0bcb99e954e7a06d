/*
 * Numbers the room event kinds 0 to 19 in sequence, then adds alias names that reuse existing
 * values instead of taking new numbers.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    /// <summary>
    /// Kinds of room event that produce a push message.
    /// </summary>
    public enum PushMessageSettings
    {
        Invite = 0,
        InviteUser = 1,
        InviteAll = 2,
        Delete = 3,
        Join = 4,
        JoinFromLink = 5,
        NameAdd = 6,
        NameChange = 7,
        AvatarAdd = 8,
        AvatarChange = 9,

        InviteReject = 10,
        InviteRequest = 11,
        InviteAccept = 12,
        RoomTitleChanged = 13,
        MemberCanEnterChanged = 14,
        MemberMakeAdmin = 15,
        MemberRemoveAdmin = 16,
        NewGroup = 17,
        NewTextMessage = 18,
        OutOfChatMemberPush = 19,
        /// <summary>
        /// Each alias shares its number with an earlier member. For example, RoomNameChanged and
        /// ChangeGroupName both equal NameChange (7), so they cannot be told apart once stored as a
        /// number.
        /// </summary>
        ServiceInvite = Invite,
        InviteChatMember = InviteUser,
        SettingsInviteRequests = InviteRequest,
        DeleteMemberRemove = Delete,
        RoomNameChanged = NameChange,
        ChangeGroupName = NameChange,
        /// <summary>
        /// Maps to AvatarChange (9), not AvatarAdd (8).
        /// </summary>
        RoomPhotoChanged = AvatarChange
    }
}
