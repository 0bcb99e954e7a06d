/*
 * Two file access levels, read or write, numbered zero and one.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public enum AccessTypeFile
    {
        Read = 0,
        Write = 1
    }
}
