/*
 * Builds a singly linked chain from a bucket array by recursion: three buckets give three nodes,
 * the last with a null Next, and an index past the end gives null.
 */
namespace Bralanor.Search.Core.Searcher.Entities
{
    internal sealed class TermBacketTree
    {
        public TermBacket Value;
        public TermBacketTree Next;

        public static TermBacketTree Create(TermBacket[] backets, int index = 0)
        {
            if (backets.Length <= index)
            {
                return null;
            }
            return new TermBacketTree
            {
                Value = backets[index],
                Next = Create(backets, index + 1)
            };
        }
    }
}
