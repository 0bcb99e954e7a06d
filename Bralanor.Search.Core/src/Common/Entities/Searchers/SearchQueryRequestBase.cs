namespace Bralanor.Search.Core.Common.Entities.Searchers
{
    /// <summary>
    /// Base class for all search query requests
    /// </summary>
    public abstract class SearchQueryRequestBase<TQuery> {
        /// <summary>
        /// Query
        /// </summary>
        public TQuery Query { get; set; }

        /// <summary>
        /// Field
        /// </summary>
        public string Field { get; set; }

        /// <summary>
        /// Size
        /// </summary>
        public int? Size { get; set; }

        /// <summary>
        /// Ofset
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// Fields
        /// </summary>
        public System.Collections.Generic.List<string> Fields { get; set; }

        /// <summary>
        /// Order
        /// </summary>
        public SortOrder Order { get; set; }

        /// <summary>
        /// OrderField
        /// </summary>
        public string OrderField { get; set; }

        /// <summary>
        /// Protected, so only derived request types that fix TQuery are built; until set, Size is
        /// null, Offset 0 and Fields null.
        /// </summary>
        protected SearchQueryRequestBase() {
        }
    }
}
