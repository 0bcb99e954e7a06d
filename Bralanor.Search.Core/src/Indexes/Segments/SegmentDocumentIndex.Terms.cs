/*
 * Serves term lookups and term statistics for the segment index. Lookups by id or word go straight
 * to the term repository without the index lock. Document frequency, existence and idf are
 * computed from the current sources under the read lock. The per-term Find, FindGroup and GetIndex
 * methods of the older searcher API always throw NotSupportedException, pointing the caller to
 * Search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;
using Term = Bralanor.Search.Core.Common.Entities.Terms.Term;

namespace Bralanor.Search.Core.Indexes.Segments;

public sealed partial class SegmentDocumentIndex
{
    /// <summary>
    /// Goes to the term repository and does not look at the segments.
    /// </summary>
    public List<Term> GetTerms(List<long> ids)
    {
        return _termRepository.Get(ids);
    }

    public Term? GetTerm(string word)
    {
        return _termRepository.Get(word);
    }

    public List<Term> FindTerms(string word)
    {
        return _termRepository.Find(word);
    }

    /// <summary>
    /// Accepts the ids and does nothing, because no term data is preloaded here.
    /// </summary>
    public void LoadTerms(List<long> termIds)
    {
    }

    /// <summary>
    /// The result keeps the input order, and a repeated id appears twice.
    /// </summary>
    public List<long> GetExistsTermIds(List<long> termIds)
    {
        var result = new List<long>();
        ReadLocked(() =>
        {
            foreach (var termId in termIds ?? [])
            {
                // A term counts as existing if any source reports a nonzero document frequency,
                // including segments that are still in memory.
                if (_sources.Any(x => x.GetDocumentFrequency(termId, null) > 0))
                    result.Add(termId);
            }
        });
        return result;
    }

    /// <summary>
    /// A document holding two of the listed terms is counted once per term, so the sum can exceed
    /// the document count.
    /// </summary>
    public long GetFreqOfTerms(List<long> termIds)
    {
        long frequency = 0;
        ReadLocked(() =>
        {
            foreach (var termId in termIds ?? [])
            {
                foreach (var source in _sources)
                    frequency += source.GetDocumentFrequency(termId, null);
            }
        });
        return frequency;
    }

    public double GetIdf(List<long> termIds)
    {
        // Idf is the sum of ln(N/df) over terms, with N at least 1. For example, N=1000 and df=10
        // gives about 4.6. Terms with df 0 add nothing.
        var total = Math.Max(1, GetCount());
        double idf = 0;
        foreach (var termId in termIds ?? [])
        {
            // Each term takes its own read lock, so the counts can shift between terms.
            var freq = GetFreqOfTerms([termId]);
            if (freq > 0)
                idf += Math.Log((double)total / freq);
        }
        return idf;
    }

    /// <summary>
    /// This and the other Find overloads always throw.
    /// </summary>
    public IDictionary<long, FindTermResult> Find(string field, List<long> termIds, IDictionary<long, FindTermResult> docIds)
    {
        throw NotSupported(nameof(Find));
    }

    public IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds, bool highlight)
    {
        throw NotSupported(nameof(Find));
    }

    public IDictionary<long, FindTermResult> Find(string field, List<long> termIds)
    {
        throw NotSupported(nameof(Find));
    }

    public IDictionary<long, FindTermResult> Find(List<long> termIds)
    {
        throw NotSupported(nameof(Find));
    }

    public IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds)
    {
        throw NotSupported(nameof(Find));
    }

    public IDictionary<long, FindTermResult> FindGroup(string field, List<long> termIds, List<long> termIds2)
    {
        throw NotSupported(nameof(FindGroup));
    }

    /// <summary>
    /// The false argument makes use of this method a compiler warning rather than an error.
    /// </summary>
    [Obsolete("will be delete in next version please use IDocumentIndexTerm", false)]
    public IIndexTermDocumentContainer GetIndex()
    {
        throw NotSupported(nameof(GetIndex));
    }

    public IIndexTermDocumentContainer GetIndex(IEnumerable<string> externalIds)
    {
        throw NotSupported(nameof(GetIndex));
    }

    /// <summary>
    /// The message names the calling method and directs the caller to Search.
    /// </summary>
    private static NotSupportedException NotSupported(string method)
    {
        return new NotSupportedException($"{method} of the old searcher is not supported by the segment index: use Search");
    }
}
