/*
 * Kinds of action on an event: viewing, changing or deleting.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public enum AccessTypeEvent
    {
        View = 0,
        Change = 1,
        Delete = 2
    }
}
