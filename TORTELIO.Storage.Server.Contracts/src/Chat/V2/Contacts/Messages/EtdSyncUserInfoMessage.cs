/*
 * Pairs a user id with a token for a sync message.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class EtdSyncUserInfoMessage
    {
        public long UserId { get; set; }
        public string Token { get; set; }
    }
}
