/*
 * Provides a shared iterator with no docs; IteratorBuilder uses its identity to prune empty
 * branches.
 */
namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    /// <summary>
    /// Stroom zonder segmentnummers.
    /// </summary>
    internal sealed class EmptyIterator : DocIterator
    {
        public static readonly EmptyIterator Instance = new();

        private EmptyIterator()
        {
            // Starting at int.MaxValue makes callers treat it as exhausted before any move.
            Doc = int.MaxValue;
        }

        public override long Cost => 0;
        
        public override int NextDoc() => int.MaxValue;

        public override int Advance(int target) => int.MaxValue;
    }
}
