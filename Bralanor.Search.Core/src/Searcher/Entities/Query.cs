/*
 * Abstract base for all queries. Each instance gets its own SearchQueryContext, built with null,
 * and inherits a default ExtractTerms that yields no term buckets. It also gets settable state
 * flags and a frequency. Subclasses must implement Clone.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Searcher.Entities
{
	public abstract class Query
	{
		internal SearchQueryContext SearchQueryContext;

		public abstract Query Clone();

		protected Query()
		{
			SearchQueryContext = new SearchQueryContext(null);
		}

		internal virtual IEnumerable<TermBacketContainer> ExtractTerms()
		{
			return new List<TermBacketContainer>(0);
		}

		public virtual bool IsFill { get; set; }
		public virtual bool IsProcessed { get; set; }
		public virtual bool IsFreqCalc { get; set; }

		public virtual long Freq { get; set; }



	}

}
