/*
 * Keeps an in-memory inverted index from term ids to containers of the document ids that hold each
 * term, and answers lookups over it. Writers either add one document's terms or merge whole term
 * containers in parallel. Map changes go under _lock, and each single-document add also queues its
 * newly added pairs as small per-term containers in _newTerms under _syncNewTerm. GetNew drains
 * that queue, merged by term, so a consumer picks up only what changed since the last drain. The
 * Find overloads build one result per document: a union over terms, a union limited to a given
 * document set, or pairwise intersections of two term lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core.Searcher.IndexContainers
{
    internal sealed class DocFieldIndexContainer
    {
        /// <summary>
        /// Guards the get-or-create and merge steps on TermDocIds and the snapshot taken in GetAll.
        /// </summary>
        private readonly object _lock = new();
        private readonly object _syncNewTerm = new();
        /// <summary>
        /// Pending per-term deltas from the single-document Add; one term can appear here many
        /// times until GetNew merges and clears them.
        /// </summary>
        private List<TermDocumentContainer> _newTerms = new List<TermDocumentContainer>(100);
        /// <summary>
        /// Term id to the container of documents holding that term; it is public, and
        /// IndexTermDocumentContainer reads its Count and keys directly.
        /// </summary>
        public Dictionary<long, TermDocumentContainer> TermDocIds;

        public DocFieldIndexContainer(int capacity = 10000)
        {
            TermDocIds = new Dictionary<long, TermDocumentContainer>(capacity);
        }

        /// <summary>
        /// Indexes one document under each given term id and queues every newly added term-document
        /// pair for GetNew.
        /// </summary>
        public void Add(IEnumerable<long> terms, long docId)
        {
            var newTerms = new Dictionary<long, TermDocumentContainer>();
            foreach (var termId in terms)
            {
                TermDocumentContainer field;
                // Get-or-create has to be atomic, so that two writers meeting the same new term
                // both end up with one shared container.
                lock (_lock)
                {
                    if (TermDocIds.ContainsKey(termId))
                    {
                        field = TermDocIds[termId];
                    }
                    else
                    {
                        field = new TermDocumentContainer(termId);
                        TermDocIds.Add(termId, field);
                    }
                }

                // Only the map lookup is locked; the document is added to the container after the
                // lock is released, and only a true result queues the pair.
                var pathAdded = field.Add(docId);
                if (pathAdded)
                {
                    // newTerms is local to this call, so it needs no lock; a term repeated in
                    // terms reuses its delta container.
                    if (!newTerms.ContainsKey(termId))
                    {
                        var t = new TermDocumentContainer(termId);
                        newTerms[termId] = t;
                        t.Add(docId);
                    }
                    else
                    {
                        newTerms[termId].Add(docId);
                    }
                }
            }
            // Pending pairs are published in one batch under _syncNewTerm, which keeps that lock
            // short and separate from the map lock.
            if (newTerms.FastAny())
            {
                lock (_syncNewTerm)
                {
                    foreach (var docField in newTerms)
                    {
                        TermDocumentContainer field = newTerms[docField.Key];
                        _newTerms.Add(field);
                    }
                }
            }
        }

        /// <summary>
        /// Merges whole term containers into the map in parallel, one task per entry of fields;
        /// nothing is queued for GetNew.
        /// </summary>
        public void Add(List<TermDocumentContainer> fields)
        {

            Parallel.ForEach(fields, (f) =>
            {

                var termId = f.TermId;
                bool known;
                lock (_lock)
                {
                    known = TermDocIds.ContainsKey(termId);
                }
                // For an unknown term the check is repeated under the lock, because another task
                // may have created it between the two locks: two entries for term 5 both see it
                // missing, the first creates it and the second merges its documents into that
                // container.
                if (!known)
                {
                    lock (_lock)
                    {
                        if (!TermDocIds.ContainsKey(termId))
                        {
                            TermDocumentContainer result = new TermDocumentContainer(termId);
                            TermDocIds.Add(termId, result);
                            result.Add(f.Documents);
                        }
                        else
                        {
                            TermDocIds[termId].Add(f.Documents);
                        }
                    }
                }
                else
                {
                    // For a known term only the lookup is locked, and the documents are merged
                    // after the lock is released.
                    TermDocumentContainer tmpField = null;
                    lock (_lock)
                    {
                        tmpField = TermDocIds[termId];
                    }
                    tmpField.Add(f.Documents);
                }

            });
        }

        /// <summary>
        /// Keeps only documents already present in docIds, and gives each of them the ids from ids
        /// whose containers hold it, in the order of ids. Returns null when docIds is null or empty
        /// or when no id is a known term, and an empty dictionary when terms are known but none of
        /// their documents is in docIds.
        /// </summary>
        public IDictionary<long, FindTermResult> Find(List<long> ids, IDictionary<long, FindTermResult> docIds)
        {
            if (docIds == null || docIds.Count <= 0)
            {
                return null;
            }

            IDictionary<long, FindTermResult> localResult = null;
            var found = false;
            foreach (var id in ids)
            {
                if (TermDocIds.ContainsKey(id))
                {
                    if (localResult == null)
                    {
                        var capacity = docIds.Count;
                        // The result cannot outgrow docIds, so its size sets the initial capacity,
                        // capped at 1000.
                        if (capacity > 1000)
                        {
                            capacity = 1000;
                        }

                        localResult = new Dictionary<long, FindTermResult>(capacity);
                    }

                    found = true;
                    var documentIds = TermDocIds[id].Documents;
                    var documentCount = documentIds.Count;
                    for (var l = 0; l < documentCount; l++)
                    {
                        var documentId = documentIds[l];
                        //Find same documents
                        if (docIds.ContainsKey(documentId))
                        {
                            //Add to result if not exists
                            if (!localResult.ContainsKey(documentId))
                            {
                                // The new entry starts with only this term id; the TermIds already
                                // held in docIds only size the list and are not copied into it.
                                var termIds = new List<long>(docIds[documentId].TermIds.Count + 1) { id };

                                localResult[documentId] = new FindTermResult
                                {
                                    DocumentId = documentId,
                                    TermIds = termIds
                                };
                            }
                            else
                            {
                                // A term listed twice in ids is appended twice.
                                localResult[documentId].TermIds.Add(id);
                            }
                        }
                    }
                }
            }

            if (!found)
            {
                return null;
            }

            return localResult;
        }

        public bool ContainsTerm(long termId)
        {
            return TermDocIds.ContainsKey(termId);
        }

        /// <summary>
        /// Union over the terms: every document of any known term gets the ids of the terms holding
        /// it. Returns null for an empty list or when no id is a known term.
        /// </summary>
        public Dictionary<long, FindTermResult> Find(List<long> ids)
        {
            if (!ids.FastAny())
            {
                return null;
            }

            Dictionary<long, FindTermResult> localResult = null;
            var found = false;
            for (var i = 0; i < ids.Count; i++)
            {
                var id = ids[i];
                if (TermDocIds.ContainsKey(id))
                {
                    if (localResult == null)
                    {
                        localResult = new Dictionary<long, FindTermResult>(ids.Count);
                    }

                    found = true;
                    var termDocumentContainer = TermDocIds[id];
                    NewVariant(termDocumentContainer, localResult);
                }
            }

            if (!found)
            {
                return null;
            }

            return localResult;
        }

        /// <summary>
        /// Adds one term's documents to the union. DocumentCount sums the container Count of every
        /// term that holds the document: a document in term A with Count 3 and term B with Count 5
        /// ends with TermIds [A, B] and DocumentCount 8.
        /// </summary>
        private static void NewVariant(TermDocumentContainer termDocumentContainer, Dictionary<long, FindTermResult> localResult)
        {
            var termId = termDocumentContainer._termId;
            termDocumentContainer.ForEach(documentId =>
            {
                if (!localResult.ContainsKey(documentId))
                {
                    localResult[documentId] = new FindTermResult
                    {
                        DocumentId = documentId,
                        TermIds = new List<long>(2) { termId },
                        DocumentCount = termDocumentContainer.Count
                    };
                }
                else
                {
                    var result = localResult[documentId];
                    result.TermIds.Add(termId);
                    result.DocumentCount += termDocumentContainer.Count;
                }
            });
        }

        /// <summary>
        /// Pairs every known id from ids with every known id from ids2 and keeps the documents both
        /// terms hold. Returns null when ids is empty or when no pair shares a document, even if
        /// the map has already been allocated.
        /// </summary>
        public Dictionary<long, FindTermResult> Find(List<long> ids, List<long> ids2)
        {
            if (!ids.FastAny())
            {
                return null;
            }

            Dictionary<long, FindTermResult> localResult = null;
            var found = false;
            for (var i = 0; i < ids.Count; i++)
            {
                var id = ids[i];

                if (TermDocIds.ContainsKey(id))
                {
                    var containerTerm1 = TermDocIds[id];

                    if (localResult == null)
                    {
                        localResult = new Dictionary<long, FindTermResult>(1000);
                    }
                    for (var i2 = 0; i2 < ids2.Count; i2++)
                    {
                        var id2 = ids2[i2];
                        if (TermDocIds.ContainsKey(id2))
                        {
                            var containerTerm2 = TermDocIds[id2];
                            // LINQ Intersect yields each shared document id once, in the order of
                            // the first container.
                            var documents = containerTerm1.Intersect(containerTerm2).ToList();

                            if (documents.FastAny())
                            {
                                Fill(documents, localResult, id, id2);
                                found = true;
                            }
                        }
                    }
                }
            }

            if (!found)
            {
                return null;
            }

            return localResult;
        }

        /// <summary>
        /// Records the pair on each document: with ids [A], ids2 [B, C] and a document held by A, B
        /// and C, two calls leave its TermIds as [A, B, A, C].
        /// </summary>
        private static void Fill(List<long> documents, Dictionary<long, FindTermResult> result, long termId, long termId2)
        {
            var docuemntsCount = documents.Count;
            for (var li = 0; li < docuemntsCount; li++)
            {
                var documentId = documents[li];
                //Add to result if not exists
                if (!result.ContainsKey(documentId))
                {
                    result[documentId] = new FindTermResult
                    {
                        DocumentId = documentId,
                        TermIds = new List<long>() { termId, termId2 }
                    };
                }
                else
                {
                    var existsResult = result[documentId];
                    existsResult.TermIds.Add(termId);
                    existsResult.TermIds.Add(termId2);
                }
            }
        }

        /// <summary>
        /// Returns the stored container instances for the known ids, in the order of ids and
        /// repeated if an id repeats; returns null when the list is empty or no id is known.
        /// </summary>
        public List<TermDocumentContainer> Get(List<long> ids)
        {
            if (!ids.FastAny())
            {
                return null;
            }

            List<TermDocumentContainer> localResult = null;
            var found = false;
            for (var i = 0; i < ids.Count; i++)
            {
                var id = ids[i];

                if (TermDocIds.ContainsKey(id))
                {
                    if (localResult == null)
                    {
                        localResult = new List<TermDocumentContainer>(ids.Count);
                    }

                    found = true;
                    var termDocumentContainer = TermDocIds[id];
                    localResult.Add(termDocumentContainer);
                }
            }

            if (!found)
            {
                return null;
            }

            return localResult;
        }

        /// <summary>
        /// The snapshot is taken under _lock, so the returned array stays usable while writers keep
        /// adding terms.
        /// </summary>
        public TermDocumentContainer[] GetAll()
        {
            lock (_lock)
            {
                return TermDocIds.Values.ToArray();
            }
        }

        /// <summary>
        /// Drains the queue. Entries for the same term are merged into one fresh container and the
        /// queue is cleared: two single-document adds of documents 1 and 2 under term 9 give one
        /// container for term 9 holding both.
        /// </summary>
        public TermDocumentContainer[] GetNew()
        {
            if (_newTerms.FastAny())
            {
                lock (_syncNewTerm)
                {
                    // Checked again under the lock, because another caller may have drained the
                    // queue after the first check.
                    if (_newTerms.FastAny())
                    {
                        var uniNeewTerms = _newTerms.GroupBy(x => x.TermId).ToList();
                        var list = new List<TermDocumentContainer>(uniNeewTerms.Count);
                        foreach (var newTerm in uniNeewTerms)
                        {
                            var termDoc = new TermDocumentContainer(newTerm.Key);
                            foreach (var d in newTerm)
                            {
                                termDoc.Add(d.Documents);
                            }
                            list.Add(termDoc);
                        }
                        var result = list.ToArray();
                        _newTerms.Clear();
                        return result;
                    }
                }
            }

            // An empty queue yields an empty array rather than null.
            return new TermDocumentContainer[0];
        }
    }
}
