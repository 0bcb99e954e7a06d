/*
 * Carries term buckets for a query, either as phrase buckets or as arrays of term-id lists.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Searcher.Entities
{
    internal sealed class TermBacketContainer
    {
        public PhraseBacket[] TermBackets { get; set; }
        public List<long>[] TermBacketIds { get; set; }
    }
}
