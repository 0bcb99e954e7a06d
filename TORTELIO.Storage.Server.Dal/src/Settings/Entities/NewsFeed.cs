/*
 * Describes a news feed item for a customer. It has an optional owner and external id, display
 * text and an image, a loosely typed Json object, and timestamps. Nested child items make it a
 * tree.
 */
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Settings.Entities
{
    public class NewsFeed
    {
        public long Id { get; set; }

        public int CustomerId { get; set; }

        public long? OwnerId { get; set; }

        public NewsFeedType Type { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string ImageUrl { get; set; }

        public long? ExternalId { get; set; }

        public object Json { get; set; }

        public DateTime Timestamp { get; set; }

        public DateTime? ReadDate { get; set; }

        public bool? HideOnTopicSelection { get; set; }

        public List<NewsFeed> Nested { get; set; }
    }
}
