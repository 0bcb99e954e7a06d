/*
 * Post in a subscription's feed, tied to Subscription by SubscriptionId;
 * SubscriptionFeedAttachment rows point back to it through SubscriptionFeedId. HostId and
 * Timestamp are nullable, while Type, PostId and ClusterId are strings.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public sealed class SubscriptionFeed
    {
        public long Id { get; set; }

        public DateTime PublishTime { get; set; }

        public long SubscriptionId { get; set; }

        public string Title { get; set; }

        public string Type { get; set; }

        public string Content { get; set; }

        public string PostId { get; set; }

        public string ClusterId { get; set; }

        public Nullable<long> HostId { get; set; }

        public Nullable<DateTime> Timestamp { get; set; }
    }
}
