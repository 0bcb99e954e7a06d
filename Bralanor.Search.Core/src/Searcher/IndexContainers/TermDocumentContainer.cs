/*
 * Holds one term's set of document ids, guarded by a private lock, with Count cached after every
 * add. Readers either copy the set under the lock or enumerate it while holding the lock. The
 * iterator methods keep the lock until enumeration ends. There are two serialized forms: text
 * "termId;doc,doc", and a byte array of 8-byte longs whose first value is the term id. Static
 * helpers turn grouped file rows into either form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.Searcher.Entities;
namespace Bralanor.Search.Core.Searcher.IndexContainers
{
	public sealed class TermDocumentContainer
	{
		private readonly object _lock = new object();
		/// <summary>
		/// A set, so a repeated document id is stored once.
		/// </summary>
		private HashSet<long> _documents;
		internal long _termId;

		/// <summary>
		/// Cached set size, refreshed after each add and read without the lock.
		/// </summary>
		public int Count;
		/// <summary>
		/// Nullable score slot that this class never sets.
		/// </summary>
		public double? Idf;
		public long TermId => _termId;
		public TermDocumentContainer(long termId)
		{
			_termId = termId;
			_documents = new HashSet<long>();
		}
		/// <summary>
		/// Count is the distinct count: [3,3,5] gives 2.
		/// </summary>
		internal TermDocumentContainer(long termId, List<long> documentIds)
		{
			_termId = termId;
			_documents = new HashSet<long>(documentIds.Count);
			foreach (var documentId in documentIds)
			{
				_documents.Add(documentId);
			}

			Count = _documents.Count;
		}
		/// <summary>
		/// Element 0 is the term id and the rest are documents, so [9,1,2] means term 9 with docs
		/// {1,2}.
		/// </summary>
		public TermDocumentContainer(long[] deserializedIds)
		{
			_termId = deserializedIds[0];
			var len = deserializedIds.Length;
			_documents = new HashSet<long>(Math.Max(len - 1, 0));
			if (len > 1)
			{
				for (int i = 1; i < len; i++)
				{
					_documents.Add(deserializedIds[i]);
				}

				Count = _documents.Count;
			}
		}

		/// <summary>
		/// A copy, so changes to the returned list do not affect the set.
		/// </summary>
		public List<long> Documents
		{
			get
			{
				lock (_lock)
				{
					return new List<long>(_documents);
				}
			}
		}
		/// <summary>
		/// The lock is taken on the first MoveNext and held until enumeration ends or the
		/// enumerator is disposed. Adding to this container inside the loop changes the set
		/// mid-enumeration, which HashSet rejects with InvalidOperationException.
		/// </summary>
		public IEnumerable<FindTermResultSingle> GetSingle()
		{
			lock (_lock)
			{
				foreach (var item in _documents)
				{
					yield return new FindTermResultSingle()
					{
						TermId = TermId,
						DocumentId = item
					};
				}
			}
		}
		/// <summary>
		/// Returns one result per document. Each starts with this term id and records the set size:
		/// docs {4,8} give two results, each with DocumentCount 2.
		/// </summary>
		public FindTermResult[] Get()
		{
			FindTermResult[] items;
			lock (_lock)
			{
				var count = _documents.Count;
				items = new FindTermResult[count];
				var counter = 0;
				foreach (var item in _documents)
				{
					items[counter] = new FindTermResult
					{
						DocumentId = item,
						TermIds = new List<long>(3) { TermId },
						DocumentCount = count
					};
					counter++;
				}
			}
			return items;
		}
		/// <summary>
		/// Snapshots whichever set is smaller by Count, taking this one on a tie. It then probes
		/// the other set without its lock. Evaluation is lazy.
		/// </summary>
		public IEnumerable<long> Intersect(TermDocumentContainer container)
		{
			var less = Count <= container.Count ? this : container;
			var large = less == this ? container : this;
			var many = less.ToArray();
			foreach (var doc in many)
			{
				if (large.ContainsDoc(doc))
				{
					yield return doc;
				}
			}
		}
		internal long[] ToArray()
		{
			lock (_lock)
			{
				var items = new long[_documents.Count];
				_documents.CopyTo(items);
				return items;
			}
		}
		/// <summary>
		/// Loops over whichever of filter and set is smaller: a 3-key filter against 1000 docs
		/// checks 3 keys. The action runs while the lock is held.
		/// </summary>
		internal void ForEachIn(IDictionary<long, FindTermResult> filter, Action<long> action)
		{
			lock (_lock)
			{
				if (filter.Count < _documents.Count)
				{
					foreach (var item in filter.Keys)
					{
						if (_documents.Contains(item))
						{
							action(item);
						}
					}
				}
				else
				{
					foreach (var item in _documents)
					{
						if (filter.ContainsKey(item))
						{
							action(item);
						}
					}
				}
			}
		}
		/// <summary>
		/// Always loops over this set and yields a doc only when the other container has it and
		/// func returns true. A null func yields nothing. The lock is held between yields.
		/// </summary>
		public IEnumerable<long> Intersect(TermDocumentContainer container, Func<long, bool> func)
		{
			lock (_lock)
			{
				foreach (var doc in _documents)
				{
					if (container.ContainsDoc(doc) && func?.Invoke(doc) == true)
					{
						yield return doc;
					}
				}
			}
		}
		/// <summary>
		/// A null func yields nothing. Evaluation is lazy, with the lock held during enumeration.
		/// </summary>
		public IEnumerable<long> ForEach(Func<long, bool> func)
		{
			lock (_lock)
			{
				foreach (var doc in _documents)
				{
					if (func?.Invoke(doc) == true)
					{
						yield return doc;
					}
				}
			}
		}
		/// <summary>
		/// Runs eagerly under the lock.
		/// </summary>
		public void ForEach(Action<long> func)
		{
			lock (_lock)
			{
				foreach (var doc in _documents)
				{
					func(doc);
				}
			}
		}
		public bool ContainsDoc(long id)
		{
			return _documents.Contains(id);
		}
		/// <summary>
		/// The caller must ensure no other thread uses this container, as during index building.
		/// Capacity is pre-sized only when the input is a collection.
		/// </summary>
		public void AddNoLock(IEnumerable<long> documentIds)
		{
			if (documentIds is System.Collections.Generic.ICollection<long> countable)
			{
				_documents.EnsureCapacity(_documents.Count + countable.Count);
			}
			foreach (var item in documentIds)
			{
				_documents.Add(item);
			}
			Count = _documents.Count;
		}
		public void Add(List<long> documentIds)
		{
			lock (_lock)
			{
				_documents.EnsureCapacity(_documents.Count + documentIds.Count);
				foreach (var item in documentIds)
				{
					_documents.Add(item);
				}

				Count = _documents.Count;
			}
		}

		/// <summary>
		/// Snapshots the source before taking its own lock, so the two locks are never held
		/// together. An empty source changes nothing.
		/// </summary>
		internal void AddFrom(TermDocumentContainer source)
		{
			var documentIds = source.ToArray();
			if (documentIds.Length == 0)
			{
				return;
			}

			lock (_lock)
			{
				_documents.EnsureCapacity(_documents.Count + documentIds.Length);
				foreach (var item in documentIds)
				{
					_documents.Add(item);
				}

				Count = _documents.Count;
			}
		}

		/// <summary>
		/// Returns false and leaves Count unchanged for an id already present.
		/// </summary>
		public bool Add(long documentId)
		{
			lock (_lock)
			{
				if (_documents.Add(documentId))
				{
					Count = _documents.Count;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Documents appear in set enumeration order, not sorted: term 5 with {1,2} gives "5;1,2".
		/// An empty set gives "5;".
		/// </summary>
		public string Serialize()
		{
			string res;
			lock (_lock)
			{
				res = string.Join(",", _documents);
			}
			return $"{TermId};{res}";
		}

		/// <summary>
		/// Duplicates are removed and the list's order is kept.
		/// </summary>
		public static string Serialize(long termId, List<long> documents)
		{
			var res = string.Join(",", documents.Distinct());
			return $"{termId};{res}";
		}

		/// <summary>
		/// Stores 8 bytes per long in machine byte order, term id first. A term with 2 docs gives
		/// 24 bytes.
		/// </summary>
		public static byte[] SerializeBytes(long termId, List<long> documents)
		{
			var all = new List<long>(documents.Count + 1);
			all.Add(termId);
			all.AddRange(documents.Distinct());
			var items = all.ToArray();
			var bytes = new byte[items.Length << 3];
			Buffer.BlockCopy(items, 0, bytes, 0, bytes.Length);
			return bytes;
		}

		/// <summary>
		/// The constructor reads element 0 as the term id.
		/// </summary>
		public static TermDocumentContainer DeserializeBytes(byte[] bytes)
		{
			var deSz = FileRowInfo.DeserializeUnsafe(bytes);
			return new TermDocumentContainer(deSz);
		}

		/// <summary>
		/// Writes the group key, then each row without its first 8 bytes, so each row's leading
		/// long is replaced by one shared key. Two 24-byte rows give 8+16+16 = 40 bytes. Ids
		/// repeated across rows are kept.
		/// </summary>
		public static byte[] SerializeBytes(IGrouping<long, FileRow> g)
		{
			var items = g.ToArray();
			var all = new List<byte>(items.Sum(x => x.bytes.Length));
			all.AddRange(BitConverter.GetBytes(g.Key));
			foreach (var item in items)
			{
				all.AddRange(item.bytes.Skip(8));
			}
			return all.ToArray();
		}

		/// <summary>
		/// Decodes each row as UTF-8 text and keeps the part after the last ';'. Key 5 with rows
		/// "5;1,2" and "5;3" gives "5;1,2,3".
		/// </summary>
		public static string Serialize(IGrouping<long, FileRow> g)
		{
			return g.Key.ToString() + ";" + string.Join(",", g.Select(x => DeserializeStr2(Encoding.UTF8.GetString(x.bytes))));
		}
		/// <summary>
		/// Splits on both separators and drops empty entries, so "5;" gives term 5 with no
		/// documents. The first token is always the term id.
		/// </summary>
		public static TermDocumentContainer Deserialize(string value)
		{
			var splitted = value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
			var item = new TermDocumentContainer(splitted[0].FastParseUnsigInt64());
			if (splitted.Length > 1)
			{
				var docs = new List<long>(splitted.Length - 1);
				for (int j = 1; j < splitted.Length; j++)
				{
					var doc = splitted[j].FastParseUnsigInt64();
					docs.Add(doc);
				}
				item.Add(docs);
			}
			return item;
		}

		public static string[] DeserializeStr(string value)
		{
			return value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// Returns the last non-empty ';' part, so "5;1,2" gives "1,2". Input with no non-empty
		/// part returns string.Empty.
		/// </summary>
		public static string DeserializeStr2(string value)
		{
			var splitted = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			if (!splitted.FastAny()) return string.Empty;
			return splitted.Last();
		}
	}
}
