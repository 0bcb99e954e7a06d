/*
 * Tracks a count for a search query text and its hash, per customer.
 */
namespace TORTELIO.Storage.Server.Dal.SearchQueryStatistics
{
    public sealed class SearchQueryStatistic
    {
        public long Id { get; set; }

        public string Query { get; set; }

        public string Hash { get; set; }

        public long CustomerId { get; set; }

        public long Count { get; set; }
    }
}
