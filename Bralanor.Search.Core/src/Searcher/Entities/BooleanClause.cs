/*
 * Binds one subquery to the Occur mode under which it joins a boolean query.
 */
namespace Bralanor.Search.Core.Searcher.Entities
{
	public sealed class BooleanClause
	{

		public BooleanClause(Query query, Occur occur)
		{
			this.Query = query;
			this.Occur = occur;
		}

		public Occur Occur { get; set; }

		public Query Query { get; set; }


	}
}
