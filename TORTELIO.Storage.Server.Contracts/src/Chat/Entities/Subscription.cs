/*
 * Subscription record. ExternalId is Nullable<long>, so it can be absent, and Type is a plain int
 * with no enum here.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public sealed class Subscription
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public int Type { get; set; }

        public Nullable<long> ExternalId { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
