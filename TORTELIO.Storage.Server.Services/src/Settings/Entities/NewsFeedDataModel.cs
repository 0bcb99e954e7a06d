/*
 * One news feed item for a customer, with an optional owner and external id, a type, title,
 * description, image link, optional read date and an untyped Json object. Nested holds child items
 * of the same type; IsCluster is a separate flag, and nothing ties it to Nested being filled.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Settings.Entities
{
    public sealed class NewsFeedDataModel
    {
        public long Id { get; set; }

        public int CustomerId { get; set; }

        public long? OwnerId { get; set; }

        public NewsFeedType Type { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string ImageUrl { get; set; }

        public long? ExternalId { get; set; }

        public bool IsCluster { get; set; }

        public object Json { get; set; }

        public DateTime Timestamp { get; set; }

        public DateTime? ReadDate { get; set; }

        public bool? HideOnTopicSelection { get; set; }

        public List<NewsFeedDataModel> Nested { get; set; }
    }
}
