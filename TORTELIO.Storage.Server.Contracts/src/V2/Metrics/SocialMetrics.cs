namespace TORTELIO.Storage.Server.Contracts.V2.Metrics
{
    /// <summary>
    /// Plain int counters. Nothing here keeps them non-negative or bounds Rating.
    /// </summary>
    public class SocialMetrics
    {
        /// <summary>
        /// Ид записи
        /// </summary>
        public long SocialMetricsId { get; set; }

        /// <summary>
        /// Количество просмотров
        /// </summary>
        public int ViewCount { get; set; }

        /// <summary>
        /// Количество лайков
        /// </summary>
        public int LikesCount { get; set; }

        /// <summary>
        /// Рейтинг
        /// </summary>
        public int Rating { get; set; }

        /// <summary>
        /// Количество комментариев
        /// </summary>
        public int CommentsCount { get; set; }
    }
}
