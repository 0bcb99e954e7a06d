/*
 * Access levels for shared entities, from Deny at -1 up to Full and Lock; the enum has no Flags
 * attribute, so values do not combine.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public enum AccessType
    {
        Deny = -1,

        Read = 0,

        Comment = 1,

        Upload = 2,

        Sharing = 3,

        Write = 4,

        Delete = 8,

        Full = 512,

        Lock = 4086,
    }
}
