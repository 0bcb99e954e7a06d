/*
 * Join row linking an attachment id to a subscription feed id, with its own Id and a timestamp.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public sealed class SubscriptionFeedAttachment
    {
        public long Id { get; set; }

        public long AttachmentId { get; set; }

        public long SubscriptionFeedId { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
