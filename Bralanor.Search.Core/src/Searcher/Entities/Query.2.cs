using System.Collections.Generic;

namespace Bralanor.Search.Core.Searcher.Entities
{
    public abstract class Query
    {
        /// <summary>
        /// Starts with no parent, so MustDocuments is null until replaced.
        /// </summary>
        internal SearchQueryContext SearchQueryContext = new SearchQueryContext(null);
        public abstract Query Clone();

        /// <summary>
        /// By default a query supplies no terms.
        /// </summary>
        internal virtual IEnumerable<TermBacketContainer> ExtractTerms()
        {
            return new List<TermBacketContainer>(0);
        }

        /// <summary>
        /// Если часть запроса полностью вычислена,
        /// то на следующем прогоне она не участвует в вычислениях. 
        /// </summary>
        public virtual bool IsFill { get; set; }
        public virtual bool IsProcessed { get; set; }
        public virtual bool IsFreqCalc { get; set; }
        public virtual long Freq { get; set; }
        protected Query()
        {
        }
    }
}
