/*
 * Kinds of system notices about group changes: membership, avatar, name, admins, description and
 * deletion.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    /// <summary>
    /// Unknown is 0, which an unset value falls back to.
    /// </summary>
    public enum SystemGroupNotificationType
    {
        Unknown = 0,
        UserAddedUserToGroup = 1,
        UserDeletedUserFromGroup = 2,
        UserAddedGroupAvatar = 3,
        UserChangedGroupAvatar = 4,
        UserAddedGroupName = 5,
        UserChangedGroupName = 6,
        UserJoinedToGroupByInviteLink = 7,

        AdminAssigned = 8,
        AdminRemoved = 9,
        ChangedGroupDescription = 10,
        GroupDeleted = 11,
        Update = 12,
        /// <summary>
        /// These are aliases: AvatarGroupChanged equals 4 and ChangedGroupName equals 6, so a
        /// switch cannot list both an alias and its target.
        /// </summary>
        AvatarGroupChanged = UserChangedGroupAvatar,
        ChangedGroupName = UserChangedGroupName
    }
}
