/*
 * Message states. Sent is an alias of Default, both 0, and Removed is -1.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public enum ChatMessageStatus
    {
        Removed = -1,

        Default = 0,

        Edited = 1,

        Vieved = 2,

        Sent = Default
    }
}
