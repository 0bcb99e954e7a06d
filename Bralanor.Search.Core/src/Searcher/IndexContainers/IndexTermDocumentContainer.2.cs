/*
 * Per-index term store that wraps a DocFieldIndexContainer and keeps a document count, a term
 * count and a changed flag around it. The document count grows through a background task on
 * document adds and feeds GetIdf. Terms arrive only through AddTerms, which also refreshes the
 * term count from the inner map. The Find and Get methods reject empty input and delegate to the
 * inner container, and Close swaps in a new empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core.Searcher.IndexContainers
{
    public sealed class IndexTermDocumentContainer : IIndexTermDocumentContainer
    {
        public long Count => _count;
        private bool _wasChanged;
        private long _count;
        private long _termcount;

        private DocFieldIndexContainer _indexContainer;

        public long InMemoryTermCount => _termcount;

        public bool WasChanged => _wasChanged;

        /// <summary>
        /// The count is added by a background task, so Count can still read short right after the
        /// constructor returns.
        /// </summary>
        public IndexTermDocumentContainer(List<IndexDocument> docs)
            : this(docs.Count)
        {
            List<IndexDocument> docsToAdd = docs.ToList();
            Add(docsToAdd);
        }

        private readonly object _lock = new();
        private readonly object _lockTermCount = new();
        private readonly object _lockChanges = new();

        public IndexTermDocumentContainer(int capacity = 100)
        {
            InitNew(capacity);
        }

        private void InitNew(int capacity)
        {
            _count = 0;
            _termcount = 0;
            _indexContainer = new DocFieldIndexContainer(capacity);
        }

        private void Add(List<IndexDocument> indexDocuments)
        {
            // The task is not awaited; the flag below is set at once, possibly before the task
            // runs.
            Task.Factory.StartNew(() =>
            {
                AddNewDocuments(indexDocuments);
            });

            lock (_lockChanges)
            {
                _wasChanged = true;
            }
        }

        private void AddCount(int count)
        {
            lock (_lock)
            {
                _count += count;
            }
        }

        public void AddTerms(List<TermDocumentContainer> items)
        {
            _indexContainer.Add(items);
            // The term count is read from the map after the merge rather than added up per item.
            SetTermCount(_indexContainer.TermDocIds.Count);
        }

        private void SetTermCount(int termcount)
        {
            lock (_lockTermCount)
            {
                _termcount = termcount;
            }
        }

        #region NEW optimized with Fields
        /// <summary>
        /// Only counts the documents and marks the container changed; no term is indexed here.
        /// </summary>
        public void AddNewDocuments(List<IndexDocument> indexDocuments)
        {
            AddCount(indexDocuments.Count);
            _wasChanged = true;
        }
        #endregion

        public bool ContainsTerm(long termId)
        {
            return _indexContainer.ContainsTerm(termId);
        }

        public long GetDocCountForTerm(long termId)
        {
            // A missing term gives 0 rather than an exception.
            if (!_indexContainer.TermDocIds.ContainsKey(termId))
            {
                return 0;
            }

            return _indexContainer.TermDocIds[termId]?.Count ?? 0;
        }

        public long GetTermFreq(long termId)
        {
            if (!_indexContainer.TermDocIds.ContainsKey(termId))
            {
                return 0;
            }

            return _indexContainer.TermDocIds[termId].Count;
        }

        /// <summary>
        /// Idf = ln(N / df), where N is Count (at least 1). For example, N=1000 and df=10 give
        /// ln(100) ≈ 4.605. The value is computed on each call, so it follows changes of N and df,
        /// and kept on the term. If df exceeds N, the result is negative.
        /// </summary>
        public double GetIdf(long termId)
        {
            if (!_indexContainer.TermDocIds.ContainsKey(termId))
            {
                return 0;
            }

            var indexTerm = _indexContainer.TermDocIds[termId];
            var cnt = Count;//Not include current document
            if (cnt == 0)
            {
                cnt = 1;
            }
            var division = ((float)cnt) / indexTerm.Count;
            // A term with Count 0 makes the float division infinite, and 0 is stored instead of
            // its logarithm.
            indexTerm.Idf = indexTerm.Count == 0 && division > 0 ? 0 : Math.Log(division);
            return indexTerm.Idf.Value;
        }

        public Dictionary<long, FindTermResult> Find(List<long> termIds)
        {
            if (!termIds.FastAny())
            {
                return null;
            }

            return _indexContainer.Find(termIds);
        }

        public Dictionary<long, FindTermResult> Find(List<long> termIds, List<long> termIds2)
        {
            // With no second list the call falls back to the plain union over termIds.
            if (!termIds2.FastAny())
            {
                return Find(termIds);
            }

            if (!termIds.FastAny())
            {
                return null;
            }

            return _indexContainer.Find(termIds, termIds2);
        }

        public List<TermDocumentContainer> Get(List<long> termIds)
        {
            if (!termIds.FastAny())
            {
                return null;
            }

            return _indexContainer.Get(termIds);
        }

        public IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds)
        {
            if (!termIds.FastAny())
            {
                return null;
            }

            IDictionary<long, FindTermResult> localResult = null;
            // When docIds has no entries the search is not restricted, and the plain union is
            // returned.
            if (docIds.FastAny())
            {
                localResult = _indexContainer.Find(termIds, docIds);
            }
            else
            {
                localResult = _indexContainer.Find(termIds);
            }

            return localResult;
        }

        /// <summary>
        /// Drops every term and resets both counts by replacing the inner container with one of
        /// capacity 100; WasChanged keeps its value.
        /// </summary>
        public void Close()
        {
            lock (_lock)
            {
                InitNew(100);
            }
        }

        /// <summary>
        /// Overwrites the document count that GetIdf divides by.
        /// </summary>
        public void Set(long count)
        {
            _count = count;
        }
    }
}
