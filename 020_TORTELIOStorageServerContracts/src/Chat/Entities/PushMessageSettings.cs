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
    }
}
