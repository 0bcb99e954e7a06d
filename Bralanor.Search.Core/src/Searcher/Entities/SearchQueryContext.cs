/*
 * Holds the state of one level of a boolean search: the time range, the highlight flag, the sets
 * of must, found and excluded documents, and Prev, the enclosing level. Add folds each clause's
 * matches into FoundDocuments: MUST intersects them, including with Prev's found set, SHOULD takes
 * the union and merges term lists, and MUST_NOT removes entries. Every change Add makes to
 * FoundDocuments is made while holding Lock, which is the instance itself, so clauses can be
 * merged from several threads. Create(context) makes a child level that copies the range, must set
 * and highlight flag and points Prev at the parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Indexes.Requests;

namespace Bralanor.Search.Core.Searcher.Entities
{
    public class SearchQueryContext
    {
        private SearchQueryContext()
        {
            Lock = this;
        }

        /// <summary>
        /// Makes a child level: FoundDocuments and NotDocuments start null, and MustDocuments
        /// refers to the parent's dictionary itself.
        /// </summary>
        public static SearchQueryContext Create(SearchQueryContext searchQueryContext)
        {
            return new SearchQueryContext
            {
                TimestampTo = searchQueryContext.TimestampTo,
                TimestampFrom = searchQueryContext.TimestampFrom,
                Prev = searchQueryContext,
                MustDocuments = searchQueryContext.MustDocuments,
                ShowHighlight = searchQueryContext.ShowHighlight
            };
        }

        /// <summary>
        /// Makes a top-level context with no Prev and no must set.
        /// </summary>
        public static SearchQueryContext Create(SearchQueryRequest request)
        {
            return new SearchQueryContext
            {
                TimestampTo = request.EndTimestamp,
                TimestampFrom = request.StartTimestamp,
                ShowHighlight = request.ShowHighlight
            };
        }

        public static SearchQueryContext Create()
        {
            return new SearchQueryContext();
        }

        public DateTime? TimestampFrom { get; set; }

        public DateTime? TimestampTo { get; set; }

        public SearchQueryContext Prev { get; set; }

        public IDictionary<long, FindTermResult> MustDocuments;

        public IDictionary<long, FindTermResult> FoundDocuments;
        public IDictionary<long, FindTermResult> NotDocuments;
        /// <summary>
        /// The context itself, so any outside code that locks the context contends with Add.
        /// </summary>
        public readonly object Lock;

        /// <summary>
        /// Unlike Create(context), copies only Prev and the must set, leaving the time range and
        /// highlight flag at their defaults; prev may be null.
        /// </summary>
        public SearchQueryContext(SearchQueryContext prev)
        {
            Lock = this;
            Prev = prev;
            MustDocuments = prev != null ? prev.MustDocuments : null;
        }

        public bool ShowHighlight { get; set; }

        /// <summary>
        /// Merges one clause's matches into FoundDocuments according to occur. Empty input clears
        /// the set for MUST and leaves it unchanged for SHOULD and MUST_NOT.
        /// </summary>
        public void Add(IDictionary<long, FindTermResult> docs, Occur occur, bool addIntersectTerm = true)
        {
            if (!docs.FastAny())
            {
                // A MUST clause with no matches means no document can match here, so the found set
                // is dropped.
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
                // Read under the lock so the whole merge works on one consistent set.
                var foundDocuments = FoundDocuments;
                switch (occur)
                {
                    case Occur.MUST:
                        // When the enclosing level has results, MUST matches are also restricted
                        // to them.
                        var prevDocuments = Prev?.FoundDocuments;

                        if (foundDocuments != null)
                        {
                            FoundDocuments = AddMust(docs, foundDocuments, prevDocuments, addIntersectTerm);
                        }
                        else
                        {
                            // First MUST clause with parent results: the loop runs over the
                            // smaller side, so a 3-entry clause against 1000 parent results makes
                            // 3 lookups. The values kept come from docs either way.
                            if (prevDocuments.FastAny())
                            {
                                var dict = new Dictionary<long, FindTermResult>(Math.Min(prevDocuments.Count, docs.Count));
                                if (docs.Count <= prevDocuments.Count)
                                {
                                    foreach (var pair in docs)
                                    {
                                        if (prevDocuments.ContainsKey(pair.Key))
                                        {
                                            dict[pair.Key] = pair.Value;
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (var key in prevDocuments.Keys)
                                    {
                                        if (docs.TryGetValue(key, out var item))
                                        {
                                            dict[key] = item;
                                        }
                                    }
                                }

                                // An empty intersection is stored as an empty set.
                                FoundDocuments = dict;

                                return;
                            }

                            // First MUST clause with no parent results: the clause's dictionary is
                            // stored itself, not copied, so later SHOULD merges change its
                            // entries.
                            FoundDocuments = docs;
                        }
                        return;

                    // Union by document id. With found {1:[t1]} and docs {1:[t2], 2:[t3]}, the
                    // result is {1:[t1,t2], 2:[t3]}.
                    case Occur.SHOULD:
                        if (foundDocuments == null)
                        {
                            // The new dictionary is stored at once, so this clause and later ones
                            // add to the same set.
                            foundDocuments = new Dictionary<long, FindTermResult>(docs.Count + 5);
                            FoundDocuments = foundDocuments;
                        }

                        foreach (var pair in docs)
                        {
                            var key = pair.Key;
                            var value = docs[key];
                            if (foundDocuments.ContainsKey(key))
                            {
                                var foundDocument = foundDocuments[key];
                                // Term lists are extended on the existing result object, which may
                                // also be held by another dictionary, since entries are stored and
                                // not copied.
                                foundDocument.TermIds.AddRange(value.TermIds);
                                // TermIds were already merged, so skipping here skips only the
                                // FieldTerms merge.
                                if (value.FieldTerms == null)
                                    continue;

                                if (foundDocument.FieldTerms != null)
                                {
                                    foundDocument.FieldTerms.AddRange(value.FieldTerms);
                                }
                                else
                                {
                                    foundDocument.FieldTerms = value.FieldTerms;
                                }
                            }
                            else
                            {
                                foundDocuments[key] = value;
                            }
                        }

                        return;

                    case Occur.MUST_NOT:
                    {
                        if (foundDocuments == null)
                        {
                            // Nothing is found yet, so there is nothing to exclude from.
                            return;
                        }
                        else
                        {
                            // Builds a new set of the found entries whose ids are not in docs:
                            // found {1,2,3} minus docs {2} gives {1,3}.
                            Dictionary<long, FindTermResult> dict =
                                new Dictionary<long, FindTermResult>(foundDocuments.Count);

                            foreach (var pair in foundDocuments)
                            {
                                var key = pair.Key;
                                if (!docs.ContainsKey(key))
                                    dict.Add(key, pair.Value);
                            }

                            FoundDocuments = dict;
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Intersects interDocs and inDocs by key, kept to prevDocuments' keys when that is not
        /// null, looping over the smaller dictionary. Each result is a new object that reuses the
        /// TermIds and FieldTerms lists of the interDocs entry, so with addTerm they are extended
        /// in place. With interDocs {1:[a]} and inDocs {1:[b], 2:[c]}, the result is {1:[a,b]}.
        /// </summary>
        public static IDictionary<long, FindTermResult> AddMust(
            IDictionary<long, FindTermResult> interDocs,
            IDictionary<long, FindTermResult> inDocs,
            IDictionary<long, FindTermResult> prevDocuments,
            bool addTerm = true)
        {
            var dict = new Dictionary<long, FindTermResult>(Math.Min(interDocs.Count, inDocs.Count));

            // Equal sizes fall to the second branch; both branches build the same entries.
            if (interDocs.Count > inDocs.Count)
            {
                foreach (var (key, value) in inDocs)
                {
                    if (prevDocuments != null && !prevDocuments.ContainsKey(key))
                        continue;

                    if (interDocs.ContainsKey(key))
                    {
                        // The base entry is always taken from interDocs and the added terms from
                        // inDocs, whichever dictionary the loop runs over.
                        var prevTerm = interDocs[key];
                        {
                            var currentTerm = new FindTermResult()
                            {
                                TermIds = prevTerm.TermIds,
                                DocumentId = key,
                                FieldTerms = prevTerm.FieldTerms
                            };

                            if (addTerm)
                            {
                                // Adds to the list shared with interDocs' entry, not to a copy.
                                currentTerm.TermIds.AddRange(value.TermIds);
                                if (value.FieldTerms != null)
                                {
                                    if (currentTerm.FieldTerms != null)
                                        currentTerm.FieldTerms.AddRange(value.FieldTerms);
                                    else
                                        currentTerm.FieldTerms = value.FieldTerms;
                                }
                            }

                            dict.Add(key, currentTerm);
                        }
                    }
                }
            }
            else
            {
                foreach (var (key, value) in interDocs)
                {
                    if (prevDocuments != null && !prevDocuments.ContainsKey(key))
                        continue;

                    if (inDocs.ContainsKey(key))
                    {
                        var prevTerm = interDocs[key];
                        {
                            var currentTerm = new FindTermResult()
                            {
                                TermIds = prevTerm.TermIds,
                                DocumentId = key,
                                FieldTerms = prevTerm.FieldTerms
                            };

                            if (addTerm)
                            {
                                var inDoc = inDocs[key];
                                currentTerm.TermIds.AddRange(inDoc.TermIds);
                                if (inDoc.FieldTerms != null)
                                {
                                    if (currentTerm.FieldTerms != null)
                                    {
                                        currentTerm.FieldTerms.AddRange(inDoc.FieldTerms);
                                    }
                                    else
                                    {
                                        currentTerm.FieldTerms = inDoc.FieldTerms;
                                    }
                                }
                            }

                            dict.Add(key, currentTerm);
                        }
                    }
                }
            }

            return dict;
        }
    }
}
