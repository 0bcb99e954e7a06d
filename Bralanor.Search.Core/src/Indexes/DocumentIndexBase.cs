/*
 * Abstract base for an in-memory document index. It inverts prepared documents into
 * term-to-document postings, maps external ids to internal document ids, and answers term lookups
 * against a shared term-document container, optionally narrowing hits to one field. Indexing runs
 * PrepareDocuments, then GetDocumentTerms, which collects each document's distinct term ids once.
 * GetPostingPartitions then picks sequential or partitioned inversion, BuildPostings inverts each
 * partition, and GetTermDict or GetTermContainers merges the parts. GetTerms turns field text into
 * term ids through the term repository. The Find family reads _indexContainer and calls the
 * abstract Get overloads when hits must be checked against field contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Repositories;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Repositories.Interfaces;
using Bralanor.Search.Core.Terms.Selectors;

namespace Bralanor.Search.Core.Indexes
{
    /// <summary>
    /// Implements ITermsCacheHost by exposing the untyped _searchTermsCache field through an
    /// explicit property, so only code holding the interface sees the cache.
    /// </summary>
    public abstract class DocumentIndexBase : Searcher.ITermsCacheHost
    {
        protected ITermRepository _termRepository;
        internal object _searchTermsCache;

        object Searcher.ITermsCacheHost.SearchTermsCache { get => _searchTermsCache; set => _searchTermsCache = value; }

        protected readonly IWordSelector WordSelector;
        protected IndexTermDocumentContainer _indexContainer;
        internal IDocumentExternalIdsRepository _documentExternalIds;
        internal IndexSearcher _indexSearcher;

        /// <summary>
        /// These are static and mutable, so every instance shares them. ParallelPostingsThreshold
        /// counts (document, distinct term) pairs. ParallelTermsThreshold counts documents and
        /// gates GetDocumentTerms, GetPostingPartitions and PrepareDocuments alike.
        /// </summary>
        internal static long ParallelPostingsThreshold = 200000L;
        internal static int ParallelTermsThreshold = 64;

        public string ErrorMessage { get; protected set; }
        public IndexState IndexState { get; protected set; }

        public abstract IEnumerable<IndexDocument> Get(List<long> ids);
        public abstract IndexDocument Get(long id);
        public abstract List<IndexDocument> Get(DocumentRequest request);

        internal IMorphology Morphology { get; }

        /// <summary>
        /// When no selector is passed, an IndexWordSelectorFast is built from
        /// morphology.Dictionary, which enables the streaming path in GetTerms; morphology is
        /// dereferenced here, so it cannot be null in that case.
        /// </summary>
        protected DocumentIndexBase(ITermRepository termRepository, IMorphology morphology, Common.Interfaces.IWordSelector wordSelector = null, ILocalLogger logger = null)
        {
            _termRepository = termRepository;
            WordSelector = wordSelector ?? new IndexWordSelectorFast(morphology.Dictionary);
            Morphology = morphology;
            _indexContainer = new IndexTermDocumentContainer(0);
            _documentExternalIds = new MemoryDocumentExternalIdsRepository(100);
        }

        public IDictionary<long, string> GetExternalIds(IEnumerable<long> ids)
        {
            return _documentExternalIds.Find(ids);
        }

        protected void AddExternalIds(List<IndexDocument> indexDocuments)
        {
            // Grouping by external id lets each Add call receive every internal id that shares one
            // external id. The groups run in parallel, so the repository's Add is called
            // concurrently, while Save runs once after all groups have finished.
            Parallel.ForEach(indexDocuments.GroupBy(x => x.ExternalId), ext =>
            {
                var ids = ext.Select(x => x.Id).ToArray();
                _documentExternalIds.Add(ext.Key, ids);
            });
            _documentExternalIds.Save();
        }

        protected Dictionary<long, List<long>> GetTermDict(List<IndexDocument> documents)
        {
            // A null or empty list yields an empty map without touching the partitioning logic.
            var count = documents?.Count ?? 0;
            if (count == 0)
            {
                return new Dictionary<long, List<long>>();
            }

            // Parallel inversion only pays off once there are enough terms; below that the
            // per-task overhead exceeds the savings. Either path produces the same
            // term → doc postings map. Per-document distinct term ids are computed once
            // and reused across partitions.
            var documentTerms = GetDocumentTerms(documents, out var pairCount);
            var partitions = GetPostingPartitions(count, pairCount);

            if (partitions == 1)
            {
                return BuildPostings(documents, documentTerms, 0, 1);
            }

            // Each worker writes only its own slot of parts, so the array needs no locking.
            var parts = new Dictionary<long, List<long>>[partitions];
            Parallel.For(0, partitions, p =>
            {
                parts[p] = BuildPostings(documents, documentTerms, p, partitions);
            });

            // Partitions own disjoint term ids, so the merged size is the exact sum and dict.Add
            // below can never hit a duplicate key.
            var size = 0;
            foreach (var part in parts)
            {
                size += part.Count;
            }

            var dict = new Dictionary<long, List<long>>(size);
            foreach (var part in parts)
            {
                foreach (var item in part)
                {
                    dict.Add(item.Key, item.Value);
                }
            }

            return dict;
        }

        /// <summary>
        /// Same inversion as GetTermDict, but each term becomes a TermDocumentContainer. The result
        /// is ordered by partition, then by each dictionary's enumeration order, not by term id.
        /// </summary>
        protected List<TermDocumentContainer> GetTermContainers(List<IndexDocument> documents)
        {
            var count = documents?.Count ?? 0;
            if (count == 0)
            {
                return new List<TermDocumentContainer>(0);
            }

            var documentTerms = GetDocumentTerms(documents, out var pairCount);
            var partitions = GetPostingPartitions(count, pairCount);

            if (partitions == 1)
            {
                return ToContainers(BuildPostings(documents, documentTerms, 0, 1));
            }

            var parts = new List<TermDocumentContainer>[partitions];
            Parallel.For(0, partitions, p =>
            {
                parts[p] = ToContainers(BuildPostings(documents, documentTerms, p, partitions));
            });

            var total = 0;
            foreach (var part in parts)
            {
                total += part.Count;
            }

            var all = new List<TermDocumentContainer>(total);
            foreach (var part in parts)
            {
                all.AddRange(part);
            }

            return all;
        }

        private static List<TermDocumentContainer> ToContainers(Dictionary<long, List<long>> postings)
        {
            var containers = new List<TermDocumentContainer>(postings.Count);
            foreach (var pair in postings)
            {
                containers.Add(new TermDocumentContainer(pair.Key, pair.Value));
            }

            return containers;
        }

        // Cache each document's distinct term ids once; the per-partition inversion
        // then only routes ids instead of re-deserializing every field per partition.
        private static long[][] GetDocumentTerms(List<IndexDocument> documents, out long pairCount)
        {
            // Slots stay null for documents with no fields or no term ids, and BuildPostings skips
            // those slots.
            var count = documents.Count;
            var documentTerms = new long[count][];
            long pairs = 0;
            if (count >= ParallelTermsThreshold)
            {
                Parallel.For(0, count, i =>
                {
                    var terms = GetDistinctTermIds(documents[i]);
                    documentTerms[i] = terms;
                    if (terms != null)
                    {
                        // Parallel workers add into the same counter, so the total goes through
                        // Interlocked; each worker writes only documentTerms[i] for its own index.
                        Interlocked.Add(ref pairs, terms.Length);
                    }
                });
            }
            else
            {
                for (var i = 0; i < count; i++)
                {
                    var terms = GetDistinctTermIds(documents[i]);
                    documentTerms[i] = terms;
                    if (terms != null)
                    {
                        pairs += terms.Length;
                    }
                }
            }

            pairCount = pairs;
            return documentTerms;
        }

        // Partition postings only when the corpus is large enough to amortize the
        // idle-worker, scheduling and merge costs; otherwise build them sequentially.
        private static int GetPostingPartitions(int documentCount, long pairCount)
        {
            // Worked example: on 8 cores with 1,000 documents, 150,000 pairs gives 1 because it is
            // under 200,000, while 250,000 pairs gives 8. On 32 cores the count is capped at 16,
            // and fewer than 64 documents always gives 1.
            var cores = Math.Min(Environment.ProcessorCount, 16);
            if (cores < 2 || documentCount < ParallelTermsThreshold || pairCount < ParallelPostingsThreshold)
            {
                return 1;
            }

            return cores;
        }

        // Each worker owns the term ids whose (id % partitions) equals the worker index,
        // so workers never share a term id; each posting list keeps the document order.
        private static Dictionary<long, List<long>> BuildPostings(List<IndexDocument> documents, long[][] documentTerms, int partition, int partitions)
        {
            var dict = new Dictionary<long, List<long>>();
            for (var i = 0; i < documentTerms.Length; i++)
            {
                var terms = documentTerms[i];
                if (terms == null)
                {
                    continue;
                }

                var id = documents[i].Id;
                foreach (var termId in terms)
                {
                    // The ulong cast keeps negative ids in range: termId 10 with 4 partitions goes
                    // to partition 2, and termId -1 becomes 2^64-1, whose remainder mod 4 is 3.
                    if (partitions > 1 && (long)((ulong)termId % (ulong)partitions) != partition)
                    {
                        continue;
                    }

                    // GetValueRefOrAddDefault returns a reference to the slot and inserts a null
                    // value when the key is new, so each term costs one hash lookup; ??= then
                    // fills a new slot.
                    ref var ids = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrAddDefault(dict, termId, out _);
                    ids ??= new List<long>(4);
                    // Documents are visited in list order and their term ids are already
                    // deduplicated, so each posting list follows input order and holds a document
                    // once unless that document appears twice in the input.
                    ids.Add(id);
                }
            }

            return dict;
        }

        // Collect this document's distinct term ids into pool-rented storage, sort the
        // span in place, dedupe, then copy into an exact-sized array.
        private static long[] GetDistinctTermIds(IndexDocument document)
        {
            // A null document or null field list returns null, which callers treat as "no terms".
            var fields = document?._fields;
            if (fields == null)
            {
                return null;
            }

            var capacity = 0;
            foreach (var field in fields)
            {
                if (field == null)
                {
                    continue;
                }

                if (field._bytes != null)
                {
                    // Fields still held as bytes are deserialized into the field before TermCount
                    // is read, so this pass mutates the document.
                    field._bytes.DeserializeFieldFromBytes(field);
                }

                capacity += field.TermCount;
            }

            if (capacity == 0)
            {
                return null;
            }

            // Rent may return an array longer than requested, so every slice below is bounded by
            // capacity rather than by rented.Length.
            var rented = System.Buffers.ArrayPool<long>.Shared.Rent(capacity);
            try
            {
                var count = 0;
                foreach (var field in fields)
                {
                    if (field != null)
                    {
                        count += field.CopyTermIds(rented.AsSpan(count, capacity - count));
                    }
                }

                if (count == 0)
                {
                    return null;
                }

                var span = rented.AsSpan(0, count);
                span.Sort();
                // Two-pointer dedupe over the sorted span: [3,3,5,7,7] moves 5 to index 1 and 7 to
                // index 2, leaving unique = 3 and the prefix [3,5,7].
                var unique = 1;
                for (var i = 1; i < span.Length; i++)
                {
                    if (span[i] != span[unique - 1])
                    {
                        span[unique++] = span[i];
                    }
                }

                // ToArray copies the prefix before finally returns the buffer to the pool, so the
                // result never aliases pooled memory.
                return span.Slice(0, unique).ToArray();
            }
            finally
            {
                System.Buffers.ArrayPool<long>.Shared.Return(rented);
            }
        }

        /// <summary>
        /// Null documents and documents without fields are dropped first. From 64 survivors on,
        /// prepare runs in parallel and must tolerate concurrent calls. Results keep the filtered
        /// input order, and whatever prepare returns is stored, including null.
        /// </summary>
        protected static List<IndexDocument> PrepareDocuments(IReadOnlyList<IndexDocument> items, Func<IndexDocument, IndexDocument> prepare)
        {
            var source = new List<IndexDocument>(items.Count);
            foreach (var item in items)
            {
                if (item != null && item._fields.FastAny())
                {
                    source.Add(item);
                }
            }

            var prepared = new IndexDocument[source.Count];
            if (source.Count >= ParallelTermsThreshold)
            {
                Parallel.For(0, source.Count, i =>
                {
                    prepared[i] = prepare(source[i]);
                });
            }
            else
            {
                for (var i = 0; i < source.Count; i++)
                {
                    prepared[i] = prepare(source[i]);
                }
            }

            return new List<IndexDocument>(prepared);
        }

        /// <summary>
        /// Tokenizes a field into stored term refs. When the configured selector is the
        /// fast selector and the field has no tokens yet, the tokenizer streams straight
        /// into the refs, so the per-token <see cref="MatchWordToken"/> list is never
        /// allocated; otherwise the generic token path is used.
        /// </summary>
        public IndexFieldTerm[] GetTerms(IndexField field)
        {
            var tokens = field.Tokens;
            var termRepository = TermRepository;
            // The streaming path applies only when the field has no cached tokens; unlike the
            // generic path, it leaves field.Tokens unset.
            if (tokens == null && WordSelector is IndexWordSelectorFast frozen)
            {
                var value = field.Value;
                // Initial capacity assumes about one term per seven characters, with a floor of
                // 16; a 700-character value starts at 100.
                var sink = new FieldTermSink(termRepository, Math.Max(16, value.Length / 7));
                frozen.Tokenize(value, ref sink);
                return sink.Terms.ToArray();
            }

            if (tokens == null)
            {
                // The generic path caches the selector's tokens on the field, so a later call
                // reuses them.
                field.Tokens = tokens = WordSelector.GetMatch(field.Value);
            }

            var terms = new IndexFieldTerm[tokens.Count];
            foreach (var model in tokens)
            {
                // GetOrAdd registers unseen words. The stored term value is preferred over the
                // token's own word when the repository returns one.
                var term = termRepository.GetOrAdd(model.Word, true);
                var indexFieldTerm = new IndexFieldTerm
                {
                    _termId = term.Id,
                    _length = (ushort)model._Length,
                    _position = model._Position,
                    _startIndex = model._StartIndex,
                    _word = term.Value ?? model._Word
                };
                // Terms are placed by their _position, not by enumeration order. Positions must
                // fall within 0..Count-1: an out-of-range position throws, and a repeated position
                // leaves some slot null.
                terms[indexFieldTerm._position] = indexFieldTerm;
            }

            return terms;
        }

        // Sink threaded through the tokenizer: turns each token into a field term
        // via the owning index's term repository.
        private readonly struct FieldTermSink : IWordTokenSink
        {
            private readonly ITermRepository _termRepository;
            public readonly List<IndexFieldTerm> Terms;

            public FieldTermSink(ITermRepository termRepository, int capacity)
            {
                _termRepository = termRepository;
                Terms = new List<IndexFieldTerm>(capacity);
            }

            public void Add(string word, int position, int startIndex, int length)
            {
                var term = _termRepository.GetOrAdd(word, true);
                Terms.Add(new IndexFieldTerm
                {
                    _termId = term.Id,
                    _length = (ushort)length,
                    _position = position,
                    _startIndex = startIndex,
                    _word = term.Value ?? word
                });
            }
        }

        /// <summary>
        /// A null or empty id list returns the whole index container. Otherwise matching documents
        /// are loaded through the abstract Get, their external ids are re-added and saved, and a
        /// new container is built from them. No match gives a new empty container.
        /// </summary>
        public IIndexTermDocumentContainer GetIndex(IEnumerable<string> externalIds)
        {
            if (externalIds == null)
            {
                return _indexContainer;
            }

            // Materializing once avoids enumerating a lazy sequence repeatedly in Any and Find.
            var extIds = externalIds as IList<string> ?? externalIds.ToList();
            if (!extIds.Any())
            {
                return _indexContainer;
            }

            var ids = _documentExternalIds.Find(extIds);
            if (ids.FastAny())
            {
                var docs = Get(ids).ToList();
                AddExternalIds(docs);
                return new IndexTermDocumentContainer(docs);
            }

            return new IndexTermDocumentContainer(0);
        }

        /// <summary>
        /// Each external id is looked up on its own, so the result keeps input order and repeats
        /// any duplicate id that exists.
        /// </summary>
        public List<string> Exists(IEnumerable<string> externalIds)
        {
            if (externalIds == null)
            {
                return new List<string>(0);
            }

            var extIds = externalIds.ToArray();
            if (!extIds.Any())
            {
                return new List<string>(0);
            }

            var result = new List<string>();
            foreach (var id in extIds)
            {
                var ids = _documentExternalIds.Find(new List<string> { id });
                if (ids.FastAny())
                {
                    result.Add(id);
                }
            }

            return result;
        }

        public virtual ITermRepository TermRepository => _termRepository;

        /// <summary>
        /// Sums per-term document counts, so a document holding several of the terms is counted
        /// once per term.
        /// </summary>
        public long GetFreqOfTerms(List<long> termids)
        {
            if (!termids.FastAny())
            {
                return 0;
            }

            return termids.Sum(x => _indexContainer.GetDocCountForTerm(x));
        }

        public double GetTfidfTerms(List<long> termids)
        {
            if (!termids.FastAny())
            {
                return 0;
            }

            return termids.Sum(x => _indexContainer.GetTermFreq(x));
        }

        /// <summary>
        /// Unlike the two methods above, there is no FastAny guard here; an empty list still sums
        /// to 0.
        /// </summary>
        public double GetIdf(List<long> termids)
        {
            return termids.Sum(x => _indexContainer.GetIdf(x));
        }

        /// <summary>
        /// "*" stands for all fields, and FilterByField passes such hits through unfiltered.
        /// </summary>
        public IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds)
        {
            return Find("*", termIds, docIds);
        }

        public IDictionary<long, FindTermResult> Find(string field, List<long> termIds, IDictionary<long, FindTermResult> docIds)
        {
            var find = _indexContainer.Find(termIds, docIds);
            return FilterByField(field, find);
        }

        /// <summary>
        /// With highlight set, documents are reloaded to attach matching field terms, and hits
        /// whose documents contain none of their term ids are dropped.
        /// </summary>
        public IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds, bool highlight)
        {
            var find = _indexContainer.Find(termIds, docIds);
            if (highlight)
            {
                return FilterFound(find);
            }

            return find;
        }

        public IDictionary<long, FindTermResult> Find(List<long> termIds)
        {
            return _indexContainer.Find(termIds);
        }

        public IDictionary<long, FindTermResult> Find(string field, List<long> termIds)
        {
            var found = _indexContainer.Find(termIds);
            return FilterByField(field, found);
        }

        /// <summary>
        /// Empty results and the "*" field both return the input unchanged; any other name goes
        /// through a per-field check.
        /// </summary>
        private IDictionary<long, FindTermResult> FilterByField(string field, IDictionary<long, FindTermResult> found)
        {
            if (!found.FastAny())
            {
                return found;
            }

            if (field != "*")
            {
                return FilterFound(field, found);
            }

            return found;
        }

        /// <summary>
        /// Short documents are loaded for every hit id, and a hit is kept only if some field
        /// contains one of its term ids. FindTermResult objects are mutated in place, so FieldTerms
        /// changes are also visible through the input dictionary.
        /// </summary>
        private IDictionary<long, FindTermResult> FilterFound(IDictionary<long, FindTermResult> found)
        {
            if (!found.FastAny())
            {
                return found;
            }

            var docs = Get(new DocumentRequest { IsShort = true, ArrayIds = found.Keys.ToArray() });
            var result = new Dictionary<long, FindTermResult>(found.Count);
            foreach (var doc in docs)
            {
                if (!found.ContainsKey(doc.Id))
                {
                    continue;
                }

                foreach (var docField in doc.Fields)
                {
                    // FieldTerms accumulates across all fields of the document, with the first
                    // non-empty match list adopted as the list itself.
                    var foundItem = found[doc.Id];
                    var hs = docField.Find(foundItem.TermIds);
                    if (hs.Any())
                    {
                        if (foundItem.FieldTerms == null)
                        {
                            foundItem.FieldTerms = hs;
                        }
                        else
                        {
                            foundItem.FieldTerms.AddRange(hs);
                        }

                        result[doc.Id] = foundItem;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// This overload has no empty check of its own; FilterByField supplies one before calling
        /// it. Hits whose document lacks the named field or whose TermIds is null are dropped.
        /// </summary>
        private IDictionary<long, FindTermResult> FilterFound(string field, IDictionary<long, FindTermResult> found)
        {
            var docs = Get(new DocumentRequest { IsShort = true, ArrayIds = found.Keys.ToArray() });
            var result = new Dictionary<long, FindTermResult>(found.Count);
            foreach (var doc in docs)
            {
                if (!found.ContainsKey(doc.Id))
                {
                    continue;
                }

                var docField = doc[field];
                if (docField == null)
                {
                    continue;
                }

                var foundItem = found[doc.Id];
                if (foundItem?.TermIds == null)
                {
                    continue;
                }

                var hs = docField.Find(foundItem.TermIds);
                if (hs.Any())
                {
                    if (foundItem.FieldTerms == null)
                    {
                        foundItem.FieldTerms = hs;
                    }
                    else
                    {
                        foundItem.FieldTerms.AddRange(hs);
                    }

                    result[doc.Id] = foundItem;
                }
            }

            return result;
        }

        /// <summary>
        /// Without a second list, this is a plain Find on the first list with no field filter. A
        /// non-empty second list with an empty first list returns null, not an empty dictionary.
        /// </summary>
        public IDictionary<long, FindTermResult> FindGroup(string field, List<long> termIds, List<long> termIds2)
        {
            if (!termIds2.FastAny())
            {
                return _indexContainer.Find(termIds);
            }

            if (!termIds.FastAny())
            {
                return null;
            }

            var find = _indexContainer.Find(termIds, termIds2);
            return FilterByField(field, find);
        }

        public List<Term> GetTerms(List<long> ids)
        {
            return TermRepository.Get(ids);
        }

        public Term GetTerm(string word)
        {
            return TermRepository.Get(word);
        }

        public List<Term> FindTerms(string word)
        {
            return TermRepository.Find(word);
        }

        /// <summary>
        /// _indexSearcher is never assigned in this class, so it must be set before Search is
        /// called. The single result is wrapped as the only shard and marked ready.
        /// </summary>
        public virtual TopFieldDocsShard Search(SearchQueryRequest request)
        {
            var docs = _indexSearcher.Search(request);
            return new TopFieldDocsShard { ShardResult = new List<TopFieldDocs> { docs }, IsReady = true };
        }
    }
}
