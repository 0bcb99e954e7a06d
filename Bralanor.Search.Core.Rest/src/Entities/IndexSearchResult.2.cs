namespace Bralanor.Search.Core.Rest.Entities
{
    /// <summary>
    /// Used both for search results and for the isReady check, where only IsReady is read.
    /// </summary>
    public sealed class IndexSearchResult
    {
        /// <summary>
        /// Флаг готовности
        /// </summary>
        public bool IsReady { get; set; }
        
        /// <summary>
        /// Результаты поиска
        /// </summary>
        public IndexSearchResultHits[] Hits { get; set; }
    }

    public sealed class IndexSearchResultHits
    {
        /// <summary>
        ///  Id документа
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        ///  Timestamp date as UNIX
        /// </summary>
        public long Timestamp { get; set; }

        /// <summary>
        ///  Published date as UNIX
        /// </summary>
        public long Published { get; set; }

        /// <summary>
        ///  Terms
        /// </summary>
        public string[] Terms { get; set; }

        /// <summary>
        ///  Relevance score
        /// </summary>
        public double? Score { get; set; }
    }

    /// <summary>
    /// Values for SearchDocumentRequest.Order.
    /// </summary>
    public static class SortOrderFields {
        public const string Published = "PUBLISHED";
        public const string Timestamp = "TIMESTAMP";
        public const string Relevance = "RELEVANCE";
    }
}
