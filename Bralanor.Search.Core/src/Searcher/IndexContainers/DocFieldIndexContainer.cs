/*
 * Maps term ids to containers of the documents that hold each term, and turns term lookups into
 * per-document hit records. Writes go through Add: the per-document overload finds or creates term
 * containers under _lock and also records each newly added pairing in _newTerms, which GetNew
 * drains and merges by term; the list overloads merge whole containers, either adopting them or
 * copying their documents into indexed ones with AddFrom. The Find overloads build a map from
 * document id to a FindTermResult that lists the matching term ids, either across all of a term's
 * documents, through ForEachIn against a given document map, or for pairs of terms that share
 * documents. _lock guards TermDocIds and _syncNewTerm guards _newTerms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Searcher.Entities;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

#nullable enable

namespace Bralanor.Search.Core.Searcher.IndexContainers
{
    internal sealed class DocFieldIndexContainer
    {
        /// <summary>
        /// Key is the term id and the value holds that term's documents; the Add paths change it
        /// only while holding _lock.
        /// </summary>
        public Dictionary<long, TermDocumentContainer> TermDocIds;

        private readonly object _lock = new object();

        private readonly object _syncNewTerm = new object();

        /// <summary>
        /// Per-call deltas from Add(terms, docId), one fresh container per term per call, so the
        /// same term id can appear several times until GetNew groups them.
        /// </summary>
        private List<TermDocumentContainer> _newTerms = new(100);

        /// <summary>
        /// Lists shorter than 64 are handled in a plain loop; 64 or more go through
        /// Parallel.ForEach.
        /// </summary>
        internal const int ParallelAddThreshold = 64;

        public DocFieldIndexContainer(int capacity = 10_000)
        {
            TermDocIds = new Dictionary<long, TermDocumentContainer>(capacity);
        }

        /// <summary>
        /// Indexes one document under each given term. Each dictionary find-or-create is locked on
        /// its own, while the container's own Add runs outside _lock.
        /// </summary>
        public void Add(IEnumerable<long> terms, long docId)
        {
            Dictionary<long, TermDocumentContainer> newTerms = new Dictionary<long, TermDocumentContainer>();

            foreach (long term in terms)
            {
                TermDocumentContainer result;
                // Lookup and insert share one lock, so two threads cannot both create a container
                // for the same term.
                lock (_lock)
                {
                    if (TermDocIds.ContainsKey(term))
                    {
                        result = TermDocIds[term];
                    }
                    else
                    {
                        result = new TermDocumentContainer(term);
                        TermDocIds.Add(term, result);
                    }
                }

                // Only pairings that result.Add reports as added go into the delta, held in fresh
                // containers, so GetNew hands back only the new document ids and not the whole
                // term.
                if (result.Add(docId))
                {
                    if (!newTerms.ContainsKey(term))
                    {
                        TermDocumentContainer newTerm = new TermDocumentContainer(term);
                        newTerms[term] = newTerm;
                        newTerm.Add(docId);
                    }
                    else
                    {
                        newTerms[term].Add(docId);
                    }
                }
            }

            // The delta is built locally and published in one locked step, so _syncNewTerm is
            // taken once per call and not once per term.
            if (newTerms.FastAny())
            {
                lock (_syncNewTerm)
                {
                    foreach (KeyValuePair<long, TermDocumentContainer> newTerm in newTerms)
                    {
                        TermDocumentContainer value = newTerms[newTerm.Key];
                        _newTerms.Add(value);
                    }
                }
            }
        }

        /// <summary>
        /// Never adopts the given containers; their documents are copied into indexed ones.
        /// </summary>
        public void Add(List<TermDocumentContainer> fields) => Add(fields, takeOwnership: false);

        /// <summary>
        /// With takeOwnership the incoming containers can become the indexed instances themselves,
        /// so the caller must not keep changing them afterwards. Null or empty input returns at
        /// once.
        /// </summary>
        public void Add(List<TermDocumentContainer> fields, bool takeOwnership)
        {
            if (fields == null || fields.Count == 0) return;

            if (takeOwnership)
            {
                AddOwned(fields);
                return;
            }

            // AddOne holds _lock only for the dictionary step, so parallel calls contend only
            // there and run AddFrom concurrently.
            if (fields.Count < ParallelAddThreshold)
            {
                foreach (var f in fields)
                    AddOne(f, takeOwnership);
            }
            else
            {
                Parallel.ForEach(fields, f => AddOne(f, takeOwnership));
            }
        }

        /// <summary>
        /// Adopts a batch in one locked pass: a term that is missing, or mapped to null, takes the
        /// incoming container itself, and a term already present is queued as an overlap. Overlaps
        /// are merged with AddFrom after _lock is released, so no copying happens while the
        /// dictionary is locked.
        /// </summary>
        private void AddOwned(List<TermDocumentContainer> fields)
        {
            List<(TermDocumentContainer existing, TermDocumentContainer incoming)> overlaps = null;
            lock (_lock)
            {
                // Grows the dictionary at most once for the batch; EnsureCapacity(0) just returns
                // the current capacity. Example: 1,000 entries, capacity 1,500 and 800 incoming
                // need 1,800, so capacity becomes max(1,800, 3,000) = 3,000.
                int needed = TermDocIds.Count + fields.Count;
                int current = TermDocIds.EnsureCapacity(0);
                if (needed > current)
                    TermDocIds.EnsureCapacity(Math.Max(needed, current * 2));

                foreach (var incoming in fields)
                {
                    // One hash lookup that returns a reference to the value slot, inserting a null
                    // slot for a new key; writing through slot updates the dictionary directly,
                    // which holds only while nothing else inserts or removes, hence inside _lock.
                    ref var slot = ref CollectionsMarshal.GetValueRefOrAddDefault(TermDocIds, incoming.TermId, out bool existed);
                    if (!existed || slot == null)
                    {
                        slot = incoming;
                    }
                    else
                    {
                        overlaps ??= new List<(TermDocumentContainer, TermDocumentContainer)>();
                        overlaps.Add((slot, incoming));
                    }
                }
            }

            if (overlaps == null) return;

            if (overlaps.Count < ParallelAddThreshold)
            {
                foreach (var pair in overlaps)
                    pair.existing.AddFrom(pair.incoming);
            }
            else
            {
                Parallel.ForEach(overlaps, pair => pair.existing.AddFrom(pair.incoming));
            }
        }

        /// <summary>
        /// Finds or creates the indexed container for f's term under _lock, then merges f's
        /// documents into it outside the lock; with takeOwnership a missing term adopts f itself
        /// and nothing is copied.
        /// </summary>
        private void AddOne(TermDocumentContainer f, bool takeOwnership)
        {
            var termId = f.TermId;

            TermDocumentContainer existing;
            lock (_lock)
            {
                if (!TermDocIds.TryGetValue(termId, out existing))
                {
                    if (takeOwnership)
                    {
                        TermDocIds.Add(termId, f);
                        return;
                    }

                    existing = new TermDocumentContainer(termId);
                    TermDocIds.Add(termId, existing);
                }
            }

            existing.AddFrom(f);
        }

#nullable enable
        /// <summary>
        /// Returns null when docIds is null or empty or none of ids is indexed. The result is
        /// allocated at the first indexed term with capacity min(docIds.Count, that term's Count)
        /// clamped to 16..1,048,576: 40 docIds and a term with 3,000 documents give 40, while 5 and
        /// 3 give 16.
        /// </summary>
        public IDictionary<long, FindTermResult>? Find(List<long> ids, IDictionary<long, FindTermResult> docIds)
        {
            // A null map makes the lifted comparison false, so this also catches null.
            if (!(docIds?.Count > 0))
                return null;

            Dictionary<long, FindTermResult>? result = null;
            bool any = false;

            foreach (var id in ids)
            {
                if (TermDocIds.TryGetValue(id, out var document))
                {
                    result ??= new Dictionary<long, FindTermResult>(
                        Math.Min(Math.Max(Math.Min(docIds.Count, document.Count), 16), 1_048_576));
                    any = true;
                    // result is non-null from here on; the local copy is what the callback
                    // captures.
                    var localResult = result;
                    var termId = id;
                    document.ForEachIn(docIds, doc =>
                    {
                        if (localResult.TryGetValue(doc, out var res))
                        {
                            res.TermIds.Add(termId);
                            return;
                        }
                        // New lists are sized from the source entry's term count plus one, or 2
                        // when docIds has no entry or no list for it; a source entry with 3 term
                        // ids gives capacity 4.
                        int capacity = (docIds.TryGetValue(doc, out var src) && src.TermIds != null)
                            ? src.TermIds.Count + 1
                            : 2;
                        localResult[doc] = new FindTermResult
                        {
                            DocumentId = doc,
                            TermIds = new List<long>(capacity) { termId }
                        };
                    });
                }
            }

            return any ? result : null;
        }
#nullable disable

        public bool ContainsTerm(long termId) => TermDocIds.ContainsKey(termId);

        /// <summary>
        /// Builds, for each document that holds at least one of ids, a FindTermResult with the
        /// matching term ids in ids order and DocumentCount summed over those terms. _lock covers
        /// only the lookups; containers are walked outside it. Returns null for empty ids or when
        /// no term is indexed.
        /// </summary>
        public Dictionary<long, FindTermResult> Find(List<long> ids)
        {
            if (!ids.FastAny())
                return null;

            Dictionary<long, FindTermResult> result = null;
            bool any = false;

            for (int i2 = 0; i2 < ids.Count; i2++)
            {
                var id = ids[i2];
                TermDocumentContainer document;
                bool found;
                lock (_lock)
                {
                    found = TermDocIds.TryGetValue(id, out document);
                }
                if (found)
                {
                    if (result == null)
                    {
                        // Capacity hint = max per-term docCount.
                        long maxCount = 0;
                        lock (_lock)
                        {
                            foreach (var tid in ids)
                                if (TermDocIds.TryGetValue(tid, out var td) && td.Count > maxCount) maxCount = td.Count;
                        }
                        // Clamped to 16..4,194,304: terms with 10 and 50,000 documents give
                        // 50,000, and a maximum of 5 gives 16.
                        result = new Dictionary<long, FindTermResult>((int)Math.Min(Math.Max(maxCount, 16), 4_194_304));
                    }
                    any = true;
                    NewVariant(document, result);
                }
            }

            return any ? result : null;
        }

        /// <summary>
        /// Example: term 7 with 3 documents, then term 9 with 2 documents sharing document 42,
        /// leaves document 42 with TermIds [7, 9] and DocumentCount 5.
        /// </summary>
        private static void NewVariant(TermDocumentContainer termDocumentContainer, Dictionary<long, FindTermResult> localResult)
        {
            // Documents are unique per term, so add directly - no HashSet needed.
            long termId = termDocumentContainer._termId;
            // Read once before the walk, so every document of this term adds the same count.
            int documentCount = termDocumentContainer.Count;
            termDocumentContainer.ForEach(documentId =>
            {
                if (localResult.TryGetValue(documentId, out var result))
                {
                    result.TermIds.Add(termId);
                    result.DocumentCount += documentCount;
                    return;
                }
                localResult[documentId] = new FindTermResult
                {
                    DocumentId = documentId,
                    TermIds = new List<long>(2) { termId },
                    DocumentCount = documentCount
                };
            });
        }

        private static void OldVariant2(TermDocumentContainer termDocumentContainer, Dictionary<long, FindTermResult> result)
        {
            foreach (var documentId in termDocumentContainer.Documents)
            {
                if (!result.ContainsKey(documentId))
                {
                    result[documentId] = new FindTermResult()
                    {
                        DocumentCount = termDocumentContainer.Count,
                        DocumentId = documentId,
                        TermIds = new List<long>(3) { termDocumentContainer.TermId }

                    };
                    continue;
                }

                var res = result[documentId];
                res.TermIds.Add(termDocumentContainer.TermId);
                res.DocumentCount += termDocumentContainer.Count;
            }
        }

        /// <summary>
        /// For each indexed term in ids paired with each indexed term in ids2, records both term
        /// ids on every document the two share, so TermIds can repeat: ids [1], ids2 [2, 3] with
        /// document 8 in all three give document 8 TermIds [1, 2, 1, 3]. Returns null when ids is
        /// empty or no pair shares a document.
        /// </summary>
        public Dictionary<long, FindTermResult> Find(List<long> ids, List<long> ids2)
        {
            if (!ids.FastAny())
                return null;

            Dictionary<long, FindTermResult> result = null;

            var any = false;
            for (int i2 = 0; i2 < ids.Count; i2++)
            {
                var id = ids[i2];
                if (TermDocIds.TryGetValue(id, out var document))
                {
                    result ??= new Dictionary<long, FindTermResult>(1_000);

                    for (int key = 0; key < ids2.Count; key++)
                    {
                        var val = ids2[key];
                        if (TermDocIds.TryGetValue(val, out var document2))
                        {
                            // Intersect yields each shared document id once.
                            var list = document.Intersect(document2).ToList();
                            if (list.FastAny())
                            {
                                Fill(list, result, id, val);
                                any = true;
                            }
                        }
                    }
                }
            }

            if (!any)
                return null;

            return result;
        }

        /// <summary>
        /// The first hit creates the entry with both ids; later hits append both again.
        /// </summary>
        private static void Fill(List<long> documents, Dictionary<long, FindTermResult> result, long termId, long termId2)
        {
            int i1 = documents.Count;
            for (int i = 0; i < i1; i++)
            {
                var documentId = documents[i];
                if (result.TryGetValue(documentId, out var res))
                {
                    res.TermIds.Add(termId);
                    res.TermIds.Add(termId2);
                    continue;
                }
                result[documentId] = new()
                {
                    DocumentId = documentId,
                    TermIds = new List<long> { termId, termId2 }
                };
            }
        }

        /// <summary>
        /// Returns the indexed container instances themselves, in ids order, so a repeated id
        /// appears twice; null when none of ids is indexed.
        /// </summary>
        public List<TermDocumentContainer> Get(List<long> ids)
        {
            if (!ids.FastAny())
                return null;

            List<TermDocumentContainer> result = null;
            bool any = false;

            for (int i2 = 0; i2 < ids.Count; i2++)
            {
                var id = ids[i2];
                if (TermDocIds.ContainsKey(id))
                {
                    result ??= new List<TermDocumentContainer>(ids.Count);
                    any = true;
                    var term = TermDocIds[id];
                    result.Add(term);
                }
            }

            return any ? result : null;
        }

        /// <summary>
        /// The array is a snapshot taken under _lock, but its containers are the live indexed ones.
        /// </summary>
        public TermDocumentContainer[] GetAll()
        {
            lock (_lock)
            {
                return TermDocIds.Values.ToArray();
            }
        }

        /// <summary>
        /// Drains the delta list, merging entries with the same term id into one fresh container:
        /// if Add({5}, 1) and Add({5, 6}, 2) both added new pairings, GetNew returns term 5 with
        /// documents 1 and 2 and term 6 with document 2. The unlocked check is repeated under
        /// _syncNewTerm, and the list is cleared before returning, so a delta is handed out once;
        /// with nothing pending the result is an empty array.
        /// </summary>
        public TermDocumentContainer[] GetNew()
        {
            if (_newTerms.FastAny())
            {
                lock (_syncNewTerm)
                {
                    if (_newTerms.FastAny())
                    {
                        // GroupBy keeps term ids in order of first appearance.
                        var toMerge = _newTerms.GroupBy(x => x.TermId).ToList();
                        List<TermDocumentContainer> res = new(toMerge.Count);
                        foreach (var kvp in toMerge)
                        {
                            var term = new TermDocumentContainer(kvp.Key);
                            foreach (var value in kvp)
                            {
                                term.Add(value.Documents);
                            }
                            res.Add(term);
                        }
                        var value1 = res.ToArray();
                        //Clear
                        _newTerms.Clear();

                        return value1;
                    }
                }
            }
            return new TermDocumentContainer[0];
        }
    }
}
