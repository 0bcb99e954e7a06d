/*
 * Per-user link to a subscription by ids, with an IsEnabled switch and a timestamp.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public sealed class UserSubscription
    {
        public long Id { get; set; }

        public long UserId { get; set; }

        public long SubscriptionId { get; set; }

        public bool IsEnabled { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
