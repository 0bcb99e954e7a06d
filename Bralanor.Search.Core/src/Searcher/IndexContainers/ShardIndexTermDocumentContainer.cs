/*
 * Combines several term containers into one read-only view that reports only totals. Count and
 * InMemoryTermCount are summed over the shards on every read, and WasChanged is true when any
 * shard reports a change. Every lookup, add, Close and Set throws NotSupportedException, so
 * callers must query the individual shards for terms. The list is kept by reference, so shards
 * later added to or removed from the caller's list change these totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core.Searcher.IndexContainers
{
	public sealed class ShardIndexTermDocumentContainer : IIndexTermDocumentContainer
	{
		/// <summary>
		/// Must be non-null; every aggregate property enumerates it.
		/// </summary>
		private readonly List<IIndexTermDocumentContainer> _items;
		public ShardIndexTermDocumentContainer(List<IIndexTermDocumentContainer> items)
		{
			_items = items;
		}
		public long Count
		{
			get
			{
				return _items.Sum(x => x.Count);
			}
		}

		public long InMemoryTermCount
		{
			get
			{
				return _items.Sum(x => x.InMemoryTermCount);
			}
		}

		public bool WasChanged
		{
			get
			{
				// Stops at the first shard that reports a change.
				return _items.Any(x => x.WasChanged);
			}
		}

		/// <summary>
		/// From here on, all interface members throw; only the three aggregate properties work on
		/// this type.
		/// </summary>
		public void AddTerms(List<TermDocumentContainer> items)
		{
			throw new NotSupportedException();
		}

		public void AddNewDocuments(List<IndexDocument> indexDocuments)
		{
			throw new NotSupportedException();
		}

		public bool ContainsTerm(long termId)
		{
			throw new NotSupportedException();
		}

		public long GetDocCountForTerm(long termId)
		{
			throw new NotSupportedException();
		}

		public long GetTermFreq(long termId)
		{
			throw new NotSupportedException();
		}

		public double GetIdf(long termId)
		{
			throw new NotSupportedException();
		}

		public Dictionary<long, FindTermResult> Find(List<long> termIds)
		{
			throw new NotSupportedException();
		}

		public Dictionary<long, FindTermResult> Find(List<long> termIds, List<long> termIds2)
		{
			throw new NotSupportedException();
		}

		public List<TermDocumentContainer> Get(List<long> termIds)
		{
			throw new NotSupportedException();
		}

		public IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds)
		{
			throw new NotSupportedException();
		}

		public void Close()
		{
			throw new NotSupportedException();
		}

		public void Set(long count)
		{
			throw new NotSupportedException();
		}
	}
}
