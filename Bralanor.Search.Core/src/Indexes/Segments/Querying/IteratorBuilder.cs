/*
 * Turns a query tree into a DocIterator tree for one segment source. Term queries become one
 * TermIterator per distinct term id that has postings in the source, combined by OR. Phrase, span
 * and boolean queries wrap their child trees in iterators that check positions or apply MUST,
 * SHOULD and exclusion logic. Whenever a branch cannot match, the builder returns the shared
 * EmptyIterator, and callers test for it by reference to prune whole subtrees. IDF values come
 * from all sources and are memoized per builder, so the executor can rebuild a tree for the same
 * source and get the same scores.
 */
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    /// <summary>
    /// Vertaalt de informatie-objecten naar iteratorbomen voor één segmentbron.
    /// Iteratoren worden per query opgebouwd; de gedeelde postingscache voorkomt het opnieuw lezen.
    /// </summary>
    internal sealed class IteratorBuilder
    {
        private readonly IReadOnlyList<ISegmentSource> _sources;
        private readonly SegmentFieldRegistry _fields;
        private readonly Bm25Scorer _scorer;
        private readonly PostingsCache _cache;
        /// <summary>
        /// IDF per term id, filled lazily and reused across every source and rebuild handled by
        /// this builder.
        /// </summary>
        private readonly Dictionary<long, double> _idf = new();

        public IteratorBuilder(
            IReadOnlyList<ISegmentSource> sources,
            SegmentFieldRegistry fields,
            Bm25Scorer scorer,
            PostingsCache cache)
        {
            _sources = sources;
            _fields = fields;
            _scorer = scorer;
            _cache = cache;
        }

        /// <summary>
        /// Bouwt de iteratorboom van het informatie-object in deze bron.
        /// De retourwaarde is <see cref="EmptyIterator"/> als geen enkele term in de bron voorkomt.
        /// </summary>
        public DocIterator Build(Query query, ISegmentSource source) => query switch
        {
            TermQuery term => BuildTerms(term.BacketIds, _fields.GetMask(term.Field), source),
            PhraseQuery phrase => BuildPhrase(phrase, source),
            SpanQuery span => BuildSpan(span, source),
            BooleanQuery boolean => BuildBoolean(boolean, source),
            _ => EmptyIterator.Instance
        };

        private DocIterator BuildTerms(IEnumerable<long> termIds, ulong fieldMask, ISegmentSource source)
        {
            // A mask of 0 means the field maps to no searchable bits, so no posting could pass the
            // field filter.
            if (termIds == null || fieldMask == 0)
                return EmptyIterator.Instance;

            var children = new List<DocIterator>();
            // Without Distinct, a repeated term id would add two iterators on the same doc and the
            // disjunction would score it twice.
            foreach (var termId in termIds.Distinct())
            {
                // A null result means the term does not occur in this source, and it is left out.
                var postings = source.GetPostings(termId, _cache);
                if (postings != null)
                    children.Add(new TermIterator(postings, fieldMask, Idf(termId), _scorer, source));
            }

            return Combine(children);
        }

        private DocIterator BuildPhrase(PhraseQuery phrase, ISegmentSource source)
        {
            var backets = phrase.Backets;
            if (backets == null || backets.Length == 0)
                return EmptyIterator.Instance;

            var fieldMask = _fields.GetMask(phrase.Field);
            var words = new DocIterator[backets.Length];
            for (var i = 0; i < backets.Length; i++)
            {
                // Each phrase slot is the OR of its alternative term ids. A null bucket or an
                // empty slot makes the whole phrase impossible.
                words[i] = BuildTerms(backets[i]?.TermIds, fieldMask, source);
                if (words[i] == EmptyIterator.Instance)
                    return EmptyIterator.Instance;
            }

            // A single word has no neighbour to check, so no position check is needed.
            return words.Length == 1 ? words[0] : new PhraseIterator(words);
        }

        private DocIterator BuildSpan(SpanQuery span, ISegmentSource source)
        {
            var left = Build(span.Left, source);
            var right = Build(span.Right, source);

            // A span needs both sides in the same doc, so one empty side empties the span.
            if (left == EmptyIterator.Instance || right == EmptyIterator.Instance)
                return EmptyIterator.Instance;
            return new SpanIterator(left, right, span.Distance, span.InOrder);
        }

        private DocIterator BuildBoolean(BooleanQuery query, ISegmentSource source)
        {
            var must = new List<DocIterator>();
            var should = new List<DocIterator>();
            var mustNot = new List<DocIterator>();
            // Tells "no SHOULD clauses" apart from "SHOULD clauses that all turned out empty".
            var hasShould = false;

            foreach (var clause in query.Clauses)
            {
                var child = Build(clause.Query, source);
                switch (clause.Occur)
                {
                    case Occur.MUST:
                        // One impossible MUST clause makes the whole boolean impossible, so the
                        // remaining clauses are not built.
                        if (child == EmptyIterator.Instance)
                            return EmptyIterator.Instance;
                        must.Add(child);
                        break;
                    case Occur.SHOULD:
                        hasShould = true;
                        if (child != EmptyIterator.Instance)
                            should.Add(child);
                        break;
                    // Every occur value other than MUST and SHOULD is treated as an exclusion. An
                    // empty exclusion excludes nothing and is dropped.
                    default:
                        if (child != EmptyIterator.Instance)
                            mustNot.Add(child);
                        break;
                }
            }

            // Een SHOULD-serie zonder resultaat doet alle andere eisen tenietgaan.
            if (hasShould && should.Count == 0)
                return EmptyIterator.Instance;
            // The SHOULD clauses become one required OR, so when any are present at least one of
            // them must match, even next to MUST clauses.
            if (should.Count > 0)
                must.Add(Combine(should));
            // A query made only of exclusions has nothing to exclude from and yields no docs.
            if (must.Count == 0)
                return EmptyIterator.Instance;

            var main = must.Count == 1 ? must[0] : new ConjunctionIterator(must);
            // All exclusions are merged into one OR so that a single ExclusionIterator can skip
            // all of them.
            return mustNot.Count > 0 ? new ExclusionIterator(main, Combine(mustNot)) : main;
        }

        private double Idf(long termId)
        {
            if (_idf.TryGetValue(termId, out var value))
                return value;

            long documentFrequency = 0;
            // The document frequency is summed over every source, so a term gets the same IDF in
            // each segment.
            foreach (var source in _sources)
                documentFrequency += source.GetDocumentFrequency(termId, _cache);

            value = _scorer.Idf(documentFrequency);
            _idf[termId] = value;
            return value;
        }

        private static DocIterator Combine(List<DocIterator> children)
        {
            // Keeps the tree minimal: nothing becomes the empty iterator, and a single child is
            // returned without a wrapper.
            if (children.Count == 0)
                return EmptyIterator.Instance;
            if (children.Count == 1)
                return children[0];
            return new DisjunctionIterator(children);
        }
    }
}
