/*
 * Pairs one subquery with the Occur that says how its matches combine inside a BooleanQuery.
 */
namespace Bralanor.Search.Core.Searcher.Entities
{
    public sealed class BooleanClause
    {
        public BooleanClause(Query query, Occur occur)
        {
            Query = query;
            Occur = occur;
        }

        public Occur Occur { get; set; }
        public Query Query { get; set; }
    }
}
