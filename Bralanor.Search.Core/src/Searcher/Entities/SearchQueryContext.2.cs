/*
 * Accumulates the document set of a query while its clauses are evaluated. Each call to Add merges
 * one clause's hits into FoundDocuments: MUST intersects, SHOULD unions and MUST_NOT subtracts.
 * Contexts can be chained through Prev, and MUST merges also keep only documents present in the
 * parent's FoundDocuments, which confines a nested query to what its parent already found. The
 * Create overloads either start a context from a request's time range and highlight flag, or
 * derive a child that inherits those values and MustDocuments from a parent. Updates in Add run
 * under Lock so that parallel clause evaluations can share one context.
 */
using System;
using System.Collections.Generic;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Indexes.Requests;


namespace Bralanor.Search.Core.Searcher.Entities
{
    public class SearchQueryContext
    {
        public IDictionary<long, FindTermResult> MustDocuments;
        public IDictionary<long, FindTermResult> FoundDocuments;
        public IDictionary<long, FindTermResult> NotDocuments;
        /// <summary>
        /// Taken by Add around every change to FoundDocuments.
        /// </summary>
        public readonly object Lock = new object();

        private SearchQueryContext() { }
        /// <summary>
        /// Builds a child context whose time range, highlight flag and MustDocuments come from the
        /// parent. The parent also becomes Prev, so MUST merges filter against its FoundDocuments.
        /// FoundDocuments itself starts null.
        /// </summary>
        public static SearchQueryContext Create(SearchQueryContext searchQueryContext)
        {
            return new SearchQueryContext
            {
                TimestampTo = searchQueryContext.TimestampTo,
                TimestampFrom = searchQueryContext.TimestampFrom,
                Prev = searchQueryContext,
                MustDocuments = searchQueryContext.MustDocuments,
                ShowHighlight = searchQueryContext.ShowHighlight,
            };
        }
        /// <summary>
        /// Builds a root context from the request's start and end timestamps and its highlight
        /// flag. Prev stays null, so MUST merges are not filtered by a parent.
        /// </summary>
        public static SearchQueryContext Create(SearchQueryRequest request)
        {
            return new SearchQueryContext
            {
                TimestampTo = request.EndTimestamp,
                TimestampFrom = request.StartTimestamp,
                ShowHighlight = request.ShowHighlight,
            };
        }
        public static SearchQueryContext Create()
        {
            return new SearchQueryContext();
        }

        public DateTime? TimestampFrom { get; set; }
        public DateTime? TimestampTo { get; set; }
        public SearchQueryContext Prev { get; set; }

        /// <summary>
        /// Links a parent and shares its MustDocuments reference. Unlike
        /// Create(SearchQueryContext), it does not copy timestamps or the highlight flag.
        /// </summary>
        public SearchQueryContext(SearchQueryContext prev)
        {
            Prev = prev;
            MustDocuments = prev != null ? prev.MustDocuments : null;
        }
        public bool ShowHighlight { get; set; }
        /// <summary>
        /// addIntersectTerm is handed to AddMust, so it only matters when a MUST merge meets an
        /// existing FoundDocuments.
        /// </summary>
        public void Add(IDictionary<long, FindTermResult> docs, Occur occur, bool addIntersectTerm = true)
        {
            // A MUST clause with no hits resets FoundDocuments to null, while an empty SHOULD or
            // MUST_NOT clause changes nothing.
            if (!docs.FastAny())
            {
                if (occur == Occur.MUST)
                {
                    lock (Lock)
                    {
                        FoundDocuments = null;
                    }
                }
                return;
            }

            lock (Lock)
            {
                var foundDocuments = FoundDocuments;
                switch (occur)
                {
                    case Occur.MUST:
                        var prevFoundDocumets = Prev?.FoundDocuments;
                        // When documents were already found, the new hits are intersected with
                        // them, and with the parent's set if there is one, by AddMust.
                        if (foundDocuments != null)
                        {
                            FoundDocuments = AddMust(docs, foundDocuments, prevFoundDocumets, addIntersectTerm);
                        }
                        else
                        {
                            // First MUST result: with a non-empty parent set, only hits the parent
                            // also found are kept, and if none survive FoundDocuments stays null.
                            // Without a parent set, docs itself is stored rather than a copy, so
                            // later SHOULD merges write into the caller's dictionary.
                            if (prevFoundDocumets.FastAny())
                            {
                                var newDocs = new Dictionary<long, FindTermResult>(prevFoundDocumets.Count);
                                foreach (var pair in docs)
                                {
                                    var doc = pair.Key;
                                    if (prevFoundDocumets.ContainsKey(doc))
                                    {
                                        var result = pair.Value;
                                        if (!newDocs.ContainsKey(doc))
                                        {
                                            newDocs.Add(doc, result);
                                        }
                                    }
                                }
                                if (newDocs.FastAny())
                                {
                                    FoundDocuments = newDocs;
                                }
                            }
                            else
                            {
                                FoundDocuments = docs;
                            }
                        }
                        break;
                    case Occur.SHOULD:
                        // Union: a new dictionary sized docs.Count + 5 is made on first use.
                        if (foundDocuments == null)
                        {
                            foundDocuments = new Dictionary<long, FindTermResult>((int)(docs.Count + 5));
                            FoundDocuments = foundDocuments;
                        }
                        foreach (var pair in docs)
                        {
                            var doc = pair.Key;
                            var result = docs[doc];
                            // A document already present has the new term ids and field terms
                            // appended to its existing FindTermResult, which changes that object
                            // in place. New documents are inserted using the incoming result
                            // object.
                            if (foundDocuments.ContainsKey(doc))
                            {
                                var fresult = foundDocuments[doc];
                                fresult.TermIds.AddRange(result.TermIds);
                                if (result.FieldTerms != null)
                                {
                                    if (fresult.FieldTerms != null)
                                    {
                                        fresult.FieldTerms.AddRange(result.FieldTerms);
                                    }
                                    else
                                    {
                                        fresult.FieldTerms = result.FieldTerms;
                                    }
                                }
                            }
                            else
                            {
                                foundDocuments[doc] = result;
                            }
                        }
                        break;
                    case Occur.MUST_NOT:
                        if (foundDocuments == null)
                        {
                            // Nothing is found yet, so there is nothing to exclude from.
                            return;
                        }
                        else
                        {
                            // Subtraction builds a new dictionary of the found documents whose ids
                            // are absent from docs; found {1,2,3} minus docs {2} leaves {1,3}.
                            var newDocs = new Dictionary<long, FindTermResult>(foundDocuments.Count);
                            foreach (var pair in foundDocuments)
                            {
                                var doc = pair.Key;
                                if (!docs.ContainsKey(doc))
                                {
                                    newDocs.Add(doc, pair.Value);
                                }
                            }
                            FoundDocuments = newDocs;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Intersects interDocs and inDocs, and when prevDocuments is not null it also keeps only
        /// ids found there. It loops over the smaller dictionary and probes the other, and on equal
        /// counts it loops over interDocs. For example, interDocs {1,2,3}, inDocs {2,3,4} and
        /// prevDocuments {3} have equal counts, so interDocs is walked and only 3 is kept. Each new
        /// FindTermResult reuses the TermIds list of the interDocs entry, so with addTerm set the
        /// inDocs ids are appended into that same list.
        /// </summary>
        public static IDictionary<long, FindTermResult> AddMust(
            IDictionary<long, FindTermResult> interDocs,
            IDictionary<long, FindTermResult> inDocs,
            IDictionary<long, FindTermResult> prevDocuments,
            bool addTerm = true)
        {
            // Capacity is the smaller count, which is the most entries an intersection can hold.
            var newDocs = new Dictionary<long, FindTermResult>(Math.Min(interDocs.Count, inDocs.Count));
            if (interDocs.Count > inDocs.Count)
            {
                foreach (var pair in inDocs)
                {
                    var doc = pair.Key;
                    if (prevDocuments == null || prevDocuments.ContainsKey(doc))
                    {
                        if (interDocs.ContainsKey(doc))
                        {
                            var result = interDocs[doc];
                            var newFr = new FindTermResult { TermIds = result.TermIds, DocumentId = doc };
                            if (addTerm)
                            {
                                newFr.FieldTerms = result.FieldTerms;
                                var fr = inDocs[doc];
                                newFr.TermIds.AddRange(fr.TermIds);
                                if (fr.FieldTerms != null)
                                {
                                    if (newFr.FieldTerms != null)
                                    {
                                        newFr.FieldTerms.AddRange(fr.FieldTerms);
                                    }
                                    else
                                    {
                                        newFr.FieldTerms = fr.FieldTerms;
                                    }
                                }
                            }
                            newDocs.Add(doc, newFr);
                        }
                    }
                }
            }
            else
            {
                foreach (var pair in interDocs)
                {
                    var doc = pair.Key;
                    if (prevDocuments == null || prevDocuments.ContainsKey(doc))
                    {
                        if (inDocs.ContainsKey(doc))
                        {
                            var result = interDocs[doc];
                            var newFr = new FindTermResult { TermIds = result.TermIds, DocumentId = doc, FieldTerms = result.FieldTerms };
                            if (addTerm)
                            {
                                var fr = inDocs[doc];
                                newFr.TermIds.AddRange(fr.TermIds);
                                if (fr.FieldTerms != null)
                                {
                                    if (newFr.FieldTerms != null)
                                    {
                                        newFr.FieldTerms.AddRange(fr.FieldTerms);
                                    }
                                    else
                                    {
                                        newFr.FieldTerms = fr.FieldTerms;
                                    }
                                }
                            }
                            newDocs.Add(doc, newFr);
                        }
                    }
                }
            }
            return newDocs;
        }
    }
}
