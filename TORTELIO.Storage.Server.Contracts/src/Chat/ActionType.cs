/*
 * Membership actions numbered 0 to 7; an unset field defaults to Unknown at 0.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat
{
    public enum ActionType
    {
        Unknown = 0,

        Created = 1,

        Invited = 2,

        Entered = 3,

        Removed = 4,

        Leaved = 5,

        Rejected = 6,

        Blocked = 7,
    }
}
