/*
 * Plain data holder that pairs a jid and a name with a numeric contact id.
 */
namespace TORTELIO.Storage.Server.ChatServer.Services.Entities
{
    public sealed class ChatMemberShort
    {
        public string Jid { get; set; }
        public long ContactId { get; set; }
        public string Name { get; set; }
    }
}
