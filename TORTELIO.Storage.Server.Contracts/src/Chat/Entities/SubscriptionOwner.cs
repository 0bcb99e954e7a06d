/*
 * Links a user to a subscription by their ids, with an int Role that no enum here defines.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public sealed class SubscriptionOwner
    {
        public long Id { get; set; }

        public long SubscriptionId { get; set; }

        public long UserId { get; set; }

        public int Role { get; set; }
    }
}
