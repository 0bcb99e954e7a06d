/*
 * In-memory term index that maps term ids to sets of document ids, held in a
 * DocFieldIndexContainer behind a reader-writer lock. Lookups take the read lock; adding terms and
 * Close take the write lock. The document count and term count are separate counters updated with
 * Interlocked. The document count grows through AddNewDocuments or is overwritten by Set, while
 * the term count is refreshed from the inner container after each term add. WasChanged is only
 * ever set to true in this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core.Searcher.IndexContainers
{
	public sealed class IndexTermDocumentContainer : IIndexTermDocumentContainer
	{
		private volatile bool _wasChanged;
		/// <summary>
		/// Counts documents as passed in, so null entries in an added list still count; Set
		/// overwrites it.
		/// </summary>
		private long _count;
		private long _termcount;
		private DocFieldIndexContainer _indexContainer;

		public long Count => Interlocked.Read(ref _count);

		private TermDocumentContainer[] GetNew()
		{
			_rw.EnterReadLock();
			try
			{
				return _indexContainer.GetNew();
			}
			finally
			{
				_rw.ExitReadLock();
			}
		}

		public long InMemoryTermCount => Interlocked.Read(ref _termcount);

		public bool WasChanged => _wasChanged;

		public IndexTermDocumentContainer(List<IndexDocument> docs)
			: this(docs?.Count ?? 0)
		{
			if (docs.FastAny())
			{
				Add(docs);
			}
		}

		/// <summary>
		/// Recursion is allowed, so a thread already holding this lock may acquire it again.
		/// </summary>
		private readonly System.Threading.ReaderWriterLockSlim _rw = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.SupportsRecursion);
		public IndexTermDocumentContainer(int capacity = 100)
		{
			InitNew(capacity);
		}

		/// <summary>
		/// Replaces the inner container and zeroes both counters. Close runs this under the write
		/// lock.
		/// </summary>
		private void InitNew(int capacity)
		{
			Interlocked.Exchange(ref _count, 0);
			Interlocked.Exchange(ref _termcount, 0);
			_indexContainer = new DocFieldIndexContainer(capacity);
		}

		/// <summary>
		/// Inverts documents into term → document ids, skipping null documents, fields and item
		/// maps. Distinct drops repeats when one document has a term in several fields: doc 7 with
		/// term 5 in two fields gives [7,7], which becomes {7}. AddNoLock is used because each new
		/// TermDocumentContainer is not yet visible to other threads.
		/// </summary>
		private void Add(List<IndexDocument> indexDocuments)
		{
			Dictionary<long, List<long>> termIds = new Dictionary<long, List<long>>();
			foreach (var indexDocument in indexDocuments)
			{
				if (indexDocument?._fields == null) continue;
				foreach (var item in indexDocument._fields)
				{
					var dict = item.Items;
					if (dict == null) continue;
					foreach (var key in dict.Keys)
					{
						if (!termIds.TryGetValue(key, out var list))
						{
							list = new List<long>();
							termIds.Add(key, list);
						}
						list.Add(indexDocument.Id);
					}
				}
			}
			var termDocuments = new List<TermDocumentContainer>(termIds.Count);
			foreach (var item in termIds)
			{
				var td = new TermDocumentContainer(item.Key);
				td.AddNoLock(item.Value.Distinct());
				termDocuments.Add(td);
			}
			AddNewDocuments(indexDocuments);
			if (termDocuments.Count > 0)
			{
				AddTerms(termDocuments);
			}
		}

		public void AddTerms(List<TermDocumentContainer> items) => AddTerms(items, false);
		
		/// <summary>Adds terms; the caller must transfer ownership of items.</summary>
		public void AddLoadedTerms(List<TermDocumentContainer> items) => AddTerms(items, true);

		/// <summary>
		/// Empty or null input returns early without setting WasChanged. takeOwnership is passed
		/// through to the inner container.
		/// </summary>
		private void AddTerms(List<TermDocumentContainer> items, bool takeOwnership)
		{
			if (items == null || items.Count == 0) return;

			_rw.EnterWriteLock();
			try
			{
				_indexContainer.Add(items, takeOwnership);
				// Keeps InMemoryTermCount equal to the inner container's term map size, read while
				// the write lock is still held.
				Interlocked.Exchange(ref _termcount, _indexContainer.TermDocIds.Count);
			}
			finally
			{
				_rw.ExitWriteLock();
			}
			_wasChanged = true;
		}

		/// <summary>
		/// Only raises the document count; no terms are indexed here.
		/// </summary>
		public void AddNewDocuments(List<IndexDocument> indexDocuments)
		{
			if (indexDocuments == null) return;
			Interlocked.Add(ref _count, indexDocuments.Count);
			_wasChanged = true;
		}
		public bool ContainsTerm(long termId)
		{
			_rw.EnterReadLock();
			try
			{
				return _indexContainer.ContainsTerm(termId);
			}
			finally
			{
				_rw.ExitReadLock();
			}
		}

		/// <summary>
		/// Checks all ids under one read lock and keeps input order, so a repeated missing id is
		/// listed again.
		/// </summary>
		public List<long> GetMissingTerms(IEnumerable<long> termIds)
		{
			var missing = new List<long>();
			if (termIds == null) return missing;

			_rw.EnterReadLock();
			try
			{
				foreach (var termId in termIds)
				{
					if (!_indexContainer.ContainsTerm(termId))
					{
						missing.Add(termId);
					}
				}
			}
			finally
			{
				_rw.ExitReadLock();
			}

			return missing;
		}

		/// <summary>
		/// Returns the live container; the lock is released before the caller reads it.
		/// </summary>
		private TermDocumentContainer GetTermContainer(long termId)
		{
			_rw.EnterReadLock();
			try
			{
				return _indexContainer.TermDocIds.TryGetValue(termId, out var item) ? item : null;
			}
			finally
			{
				_rw.ExitReadLock();
			}
		}

		public long GetDocCountForTerm(long termId)
		{
			return GetTermContainer(termId)?.Count ?? 0;
		}

		public long GetTermFreq(long termId)
		{
			return GetDocCountForTerm(termId);
		}

		/// <summary>
		/// Unknown terms and empty postings give 0. If the document count lags behind df, N is
		/// raised to df so the result is 0 rather than negative. For example, N=1000 and df=10 give
		/// ln 100 ≈ 4.605.
		/// </summary>
		public double GetIdf(long termId)
		{
			var termContainer = GetTermContainer(termId);
			if (termContainer == null) return 0;

			var docFreq = termContainer.Count;
			if (docFreq == 0) return 0;

			var n = Count;
			if (n < docFreq)
			{
				n = docFreq;
			}

			if (n == 0)
			{
				n = 1;
			}

			// Lucene-like idf: log(N / df)
			return Math.Log((double)n / docFreq);
		}
		/// <summary>
		/// Empty input yields null, not an empty dictionary.
		/// </summary>
		public Dictionary<long, FindTermResult> Find(List<long> termIds)
		{
			if (!termIds.FastAny()) return null;
			_rw.EnterReadLock();
			try
			{
				return _indexContainer.Find(termIds);
			}
			finally
			{
				_rw.ExitReadLock();
			}
		}
		/// <summary>
		/// An empty second list falls back to the single-list search. An empty first list yields
		/// null.
		/// </summary>
		public Dictionary<long, FindTermResult> Find(List<long> termIds, List<long> termIds2)
		{
			if (!termIds2.FastAny()) return Find(termIds);
			if (!termIds.FastAny()) return null;

			_rw.EnterReadLock();
			try
			{
				return _indexContainer.Find(termIds, termIds2);
			}
			finally
			{
				_rw.ExitReadLock();
			}
		}
		public List<TermDocumentContainer> Get(List<long> termIds)
		{
			if (!termIds.FastAny()) return null;
			_rw.EnterReadLock();
			try
			{
				return _indexContainer.Get(termIds);
			}
			finally
			{
				_rw.ExitReadLock();
			}
		}

		/// <summary>
		/// Null or empty docIds means no filter: every document matching the terms is searched.
		/// </summary>
		public IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds)
		{
			if (!termIds.FastAny())
			{
				return null;
			}
			_rw.EnterReadLock();
			try
			{
				if (docIds.FastAny())
				{
					return _indexContainer.Find(termIds, docIds);
				}
				else
				{
					return _indexContainer.Find(termIds);
				}
			}
			finally
			{
				_rw.ExitReadLock();
			}
		}

		/// <summary>
		/// Empties the index back to capacity 100; WasChanged is left as it was.
		/// </summary>
		public void Close()
		{
			_rw.EnterWriteLock();
			try
			{
				InitNew(100);
			}
			finally
			{
				_rw.ExitWriteLock();
			}
		}

		/// <summary>
		/// Overwrites the document count without taking the lock and without setting WasChanged.
		/// </summary>
		public void Set(long count)
		{
			Interlocked.Exchange(ref _count, count);
		}
	}
}
