/*
 * A subscription id plus a CommentDelete text, the input for a deletion.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public sealed class SubscriptionDeleteRequest
    {
        public long Id { get; set; }

        public string CommentDelete { get; set; }
    }
}
