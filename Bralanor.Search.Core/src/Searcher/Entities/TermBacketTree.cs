/*
 * Holds term buckets: a TermBacket keeps a term with its expanded words, ids and frequency, and
 * TermBacketTree chains an array of buckets into a singly linked list.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Searcher.Entities
{
    internal sealed class TermBacket
    {
        public Core.Common.Entities.Terms.Term OriginalTerm;
        public List<string> Terms;

        public List<long> TermIds;
        public long Freq;
    }

    internal sealed class TermBacketTree
    {
        public TermBacket Value;

        public TermBacketTree Next;

        /// <summary>
        /// Builds the chain by recursion from index onwards, with one node per element and Next
        /// null on the last node; an empty array, or index past the end, gives null.
        /// </summary>
        public static TermBacketTree Create(TermBacket[] backets, int index = 0)
        {
            if (index >= backets.Length)
                return null;

            return new TermBacketTree
            {
                Value = backets[index],
                Next = Create(backets, index + 1),
            };
        }
    }

    internal sealed class TermBacketContainer
    {
        public PhraseBacket[] TermBackets { get; set; }

        /// <summary>
        /// One list of term ids per bucket.
        /// </summary>
        public List<long>[] TermBacketIds { get; set; }
    }
}
