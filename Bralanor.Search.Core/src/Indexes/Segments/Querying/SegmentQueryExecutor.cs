/*
 * Runs one query over a snapshot of segment sources and returns the top hits with a total count.
 * Execute picks the sort mode and limits, then builds a SearchRun holding the iterator builder,
 * filters and collector. Date-sorted queries with a finite limit visit date ranges in
 * best-bound-first order and stop collecting early. Everything else walks each source completely.
 * Iterators are cached per source and reused while the ranges for that source keep moving forward.
 * Finally the kept hits become ShortDocs keyed by an id built from idPrefix, segment id and local
 * doc.
 */
using System;
using System.Collections.Generic;
using Bralanor.Search.Core.Common.Entities.Searchers;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    /// <summary>
    /// Voert een zoekvraag over één snapshot van de segmentbronnen uit.
    /// Elke bron draait afzonderlijk.
    /// </summary>
    internal sealed class SegmentQueryExecutor
    {
        private readonly SegmentFieldRegistry _fields;
        private readonly SegmentIndexSettings _settings;

        public SegmentQueryExecutor(SegmentFieldRegistry fields, SegmentIndexSettings settings)
        {
            _fields = fields;
            _settings = settings;
        }

        public TopFieldDocs Execute(IReadOnlyList<ISegmentSource> sources, Query query, SearchQueryRequest request, long idPrefix)
        {
            // Document filters are rejected outright instead of being ignored.
            if (request.Filter != null)
                throw new NotSupportedException("Document filters are not supported by the segment index");

            var mode = GetMode(request.OrderField);
            // Every order value other than Asc sorts descending, including an unset one.
            var descending = request.Order != SortOrder.Asc;
            // The collector keeps offset + size hits, widened to long so the sum cannot overflow
            // before being capped at int.MaxValue. Example: Offset 20 and Size 10 keep 30 hits.
            var limit = request.Size == null ? int.MaxValue : (int)Math.Min(int.MaxValue, (long)request.Offset + request.Size.Value);

            var run = new SearchRun
            {
                Sources = sources,
                Query = query,
                Builder = new IteratorBuilder(sources, _fields, CreateScorer(sources), new PostingsCache()),
                Filter = new SearchFilter(request, sources),
                Collector = new TopHitsCollector(mode, descending, limit),
                Mode = mode,
                Descending = descending,
                TotalLimit = request.TotalHitsLimit == null ? int.MaxValue : Math.Max(0, request.TotalHitsLimit.Value),
                Iterators = new DocIterator[sources.Count],
                IteratorEnds = new int[sources.Count]
            };

            // Early termination needs both a date key that ranges can bound and a finite number of
            // hits to keep.
            if ((mode == SortMode.Published || mode == SortMode.Timestamp) && limit < int.MaxValue)
                CollectByDate(run);
            else
                CollectAll(run);

            return CreateResult(sources, run.Collector, mode, idPrefix);
        }

        private static void CollectAll(SearchRun run)
        {
            for (var i = 0; i < run.Sources.Count; i++)
            {
                // A false return means the total-hit limit was reached while only counting, so
                // later sources are skipped.
                if (!CollectRange(run, i, 0, int.MaxValue))
                    return;
            }
        }

        /// <summary>
        /// Onderzoekt de intervallen in datumvolgorde en stopt met verzamelen zodra de grenswaarde
        /// van het volgende interval de bewaarde treffers niet meer kan verbeteren.
        /// De overige intervallen worden daarna alleen nog geteld, tot het totaallimiet bereikt is.
        /// </summary>
        private static void CollectByDate(SearchRun run)
        {
            var ranges = new List<(int Source, DocRange Range)>();
            for (var i = 0; i < run.Sources.Count; i++)
            {
                foreach (var range in run.Sources[i].GetDateRanges())
                {
                    // Ranges that the date filters rule out are dropped before sorting and are
                    // never iterated.
                    if (run.Filter.MayMatch(range))
                        ranges.Add((i, range));
                }
            }

            ranges.Sort((x, y) =>
            {
                // Descending puts the range with the largest maximum first, and ascending the one
                // with the smallest minimum. Ties are ordered by source, then by start.
                var comparison = run.Descending
                    ? Bound(run, y.Range).CompareTo(Bound(run, x.Range))
                    : Bound(run, x.Range).CompareTo(Bound(run, y.Range));
                if (comparison != 0)
                    return comparison;
                return x.Source == y.Source ? x.Range.Start.CompareTo(y.Range.Start) : x.Source.CompareTo(y.Source);
            });

            var index = 0;
            for (; index < ranges.Count; index++)
            {
                var (sourceIndex, range) = ranges[index];
                // Ranges come in order of bound, so once one range cannot beat the worst kept hit,
                // no later range can either.
                if (!run.Collector.IsCompetitive(Bound(run, range)))
                    break;
                CollectRange(run, sourceIndex, range.Start, range.End);
            }

            // The leftover ranges still add to TotalHits, up to TotalLimit, without any key
            // lookups.
            while (index < ranges.Count && run.Collector.TotalHits < run.TotalLimit)
            {
                var (sourceIndex, range) = ranges[index];
                CountRange(run, sourceIndex, range.Start, range.End);
                index++;
            }
        }

        /// <summary>Onderzoekt de documentnummers in [<paramref name="start"/>, <paramref name="end"/>). Stopt als het totaal bereikt is.</summary>
        private static bool CollectRange(SearchRun run, int sourceIndex, int start, int end)
        {
            var source = run.Sources[sourceIndex];
            var iterator = GetIterator(run, sourceIndex, start, end);
            var collector = run.Collector;

            // Positions the iterator at the first doc at or after start.
            var doc = First(iterator, start);
            while (doc < end)
            {
                // Deleted docs and docs rejected by the id or date filters are neither stored nor
                // counted.
                if (!source.IsDeleted(doc) && run.Filter.Matches(source, sourceIndex, doc))
                {
                    // IsFull can be true only in unsorted mode; after that, hits are just counted
                    // until TotalLimit.
                    if (collector.IsFull)
                    {
                        if (collector.TotalHits >= run.TotalLimit)
                            return false;
                        collector.TotalHits++;
                    }
                    else
                    {
                        var hit = new SegmentHit
                        {
                            Source = sourceIndex,
                            LocalId = doc,
                            // Documentnummer-volgorde per bron, bronnen niet door elkaar gemengd.
                            Sequence = ((long)sourceIndex << 32) | (uint)doc
                        };
                        // In unsorted mode, Score and Ticks stay 0, since the collector does not
                        // compare them.
                        switch (run.Mode)
                        {
                            case SortMode.Relevance:
                                hit.Score = iterator.Score();
                                break;
                            case SortMode.Published:
                                hit.Ticks = source.GetPublished(doc);
                                break;
                            case SortMode.Timestamp:
                                hit.Ticks = source.GetTimestamp(doc);
                                break;
                        }
                        collector.Collect(hit);
                    }
                }
                doc = iterator.NextDoc();
            }

            // Tells CollectAll whether to keep going with the next source.
            return !collector.IsFull || collector.TotalHits < run.TotalLimit;
        }

        /// <summary>Telt alle treffers van een interval zonder ze te verzamelen.</summary>
        private static void CountRange(SearchRun run, int sourceIndex, int start, int end)
        {
            var source = run.Sources[sourceIndex];
            var iterator = GetIterator(run, sourceIndex, start, end);
            var collector = run.Collector;

            var doc = First(iterator, start);
            while (doc < end)
            {
                if (!source.IsDeleted(doc) && run.Filter.Matches(source, sourceIndex, doc))
                {
                    // Stops as soon as the limit is hit, so a large range is not walked to its
                    // end.
                    if (collector.TotalHits >= run.TotalLimit)
                        return;
                    collector.TotalHits++;
                }
                doc = iterator.NextDoc();
            }
        }

        private static DocIterator GetIterator(SearchRun run, int sourceIndex, int start, int end)
        {
            var iterator = run.Iterators[sourceIndex];
            // An iterator only moves forward, so it is rebuilt when the previous range ended after
            // this start. Example: the last range ended at 200; a new start of 50 rebuilds, while
            // a start of 200 reuses the iterator. The builder's postings cache and IDF memo serve
            // the rebuild.
            if (iterator == null || run.IteratorEnds[sourceIndex] > start)
            {
                // Een iterator loopt alleen vooruit; voor een interval dat voor de vorige begint is een nieuwe boom nodig.
                iterator = run.Builder.Build(run.Query, run.Sources[sourceIndex]);
                run.Iterators[sourceIndex] = iterator;
            }
            // Records the end of this range so the next call can decide whether to reuse.
            run.IteratorEnds[sourceIndex] = end;

            return iterator;
        }

        private static int First(DocIterator iterator, int start)
        {
            // A fresh iterator has Doc -1. The empty iterator has Doc int.MaxValue, falls through,
            // and returns it, which ends the caller's loop at once.
            if (iterator.Doc < 0 && start == 0)
                return iterator.NextDoc();
            return iterator.Doc < start ? iterator.Advance(start) : iterator.Doc;
        }

        private static long Bound(SearchRun run, DocRange range)
        {
            // Picks the best key any doc in the range could have for the current sort direction.
            return run.Mode == SortMode.Published
                ? (run.Descending ? range.MaxPublished : range.MinPublished)
                : (run.Descending ? range.MaxTimestamp : range.MinTimestamp);
        }

        private static TopFieldDocs CreateResult(IReadOnlyList<ISegmentSource> sources, TopHitsCollector collector, SortMode mode, long idPrefix)
        {
            var hits = collector.GetHits();
            var found = new Dictionary<long, ShortDocs>(hits.Count);
            foreach (var hit in hits)
            {
                var source = sources[hit.Source];
                // Example: SegmentId 3 and local doc 7 give (3 << 32) | 7, combined with the bits
                // of idPrefix.
                var id = idPrefix | (source.SegmentId << 32) | (uint)hit.LocalId;
                found[id] = new ShortDocs
                {
                    Id = id,
                    ExternalId = source.GetExternalId(hit.LocalId),
                    Score = mode == SortMode.Relevance ? hit.Score : null,
                    Published = new DateTime(source.GetPublished(hit.LocalId), DateTimeKind.Utc),
                    Timestamp = new DateTime(source.GetTimestamp(hit.LocalId), DateTimeKind.Utc)
                };
            }

            return new TopFieldDocs { FoundDocs = found, TotalHits = collector.TotalHits };
        }

        /// <summary>De globale BM25-statistieken en de tuning van de evaluator.</summary>
        private Bm25Scorer CreateScorer(IReadOnlyList<ISegmentSource> sources)
        {
            // Doc count and total length are summed over the whole snapshot, so the BM25 average
            // length is shared by all sources.
            long documentCount = 0;
            long totalLength = 0;
            foreach (var source in sources)
            {
                documentCount += source.DocCount;
                totalLength += source.TotalLength;
            }
            return new Bm25Scorer(_settings.Bm25K1, _settings.Bm25B, documentCount, totalLength);
        }

        private static SortMode GetMode(string orderField)
        {
            // Matching ignores case. Any other value, including null, gives unsorted mode.
            if (string.Equals(orderField, "RELEVANCE", StringComparison.OrdinalIgnoreCase))
                return SortMode.Relevance;
            if (string.Equals(orderField, "PUBLISHED", StringComparison.OrdinalIgnoreCase))
                return SortMode.Published;
            if (string.Equals(orderField, "TIMESTAMP", StringComparison.OrdinalIgnoreCase))
                return SortMode.Timestamp;
            return SortMode.None;
        }

        /// <summary>De status van één uitvoering van de zoekvraag over een snapshot.</summary>
        private sealed class SearchRun
        {
            public IReadOnlyList<ISegmentSource> Sources;
            public Query Query;
            public IteratorBuilder Builder;
            public SearchFilter Filter;
            public TopHitsCollector Collector;
            public SortMode Mode;
            public bool Descending;
            public int TotalLimit;
            public DocIterator[] Iterators;
            /// <summary>
            /// The end of the last range read per source, used by GetIterator to decide on reuse.
            /// </summary>
            public int[] IteratorEnds;
        }
    }
}
