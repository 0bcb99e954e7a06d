/*
 * Push notification kinds numbered 1 to 16 without gaps; Unknown is 0, so an unassigned field of
 * this type reads as Unknown.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Push
{
    public enum PushNotificationType
    {
        Unknown = 0,
        PeerToPeerMessage = 1,
        PeerToGroupMessage = 2,
        Call = 3,
        VideoCall = 4,
        GroupCall = 5,
        VideoGroupCall = 6,
        /// <summary>
        /// Values 7 to 16 are the System group-event kinds.
        /// </summary>
        SystemUserAddedUserToGroup = 7,
        SystemUserRemovedUserFromGroup = 8,
        SystemYoureBeenAddedToGroup = 9,
        SystemYouHaveBeenDeletedFromGroup = 10,
        SystemUserJoinedtoGroupByInviteLink = 11,
        SystemUserAddedGroupName = 12,
        SystemUserChangedGroupName = 13,
        SystemUserAddedGroupAvatar = 14,
        SystemUserChangedGroupAvatar = 15,
        SystemUserLeftGroup = 16,
    }
}
