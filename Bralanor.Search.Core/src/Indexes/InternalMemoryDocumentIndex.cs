/*
 * Keeps indexed documents in memory in two dictionaries, one keyed by numeric id and one by
 * external id, both guarded by a single lock object. Saving computes any missing field terms,
 * stores a clone stripped of indexing data, replaces an earlier document with the same external
 * id, then feeds the clones and their term containers into the term-document container and updates
 * its document count. Lookups by id or external id copy matches into new lists while holding the
 * lock. Clear, Close and Dispose all rebuild empty maps and a fresh searcher and container through
 * InitNew.
 */
using System.Collections.Concurrent;
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;

namespace Bralanor.Search.Core.Indexes;

/// <summary>
/// In-process <see cref="IDocumentIndex"/>. Mutable access is guarded by a single lock for correct multi-threaded use.
/// </summary>
internal sealed partial class InternalMemoryDocumentIndex: DocumentIndexBase, IDocumentIndex, IDocumentIndexTerm, IDisposable, IDeletedDocumentFilter
{
	/// <summary>
	/// Set by InitNew to "Memory:" plus the current UTC time, so it changes on every reset.
	/// </summary>
	private string _name = null!;
	private int _count;
	/// <summary>
	/// Primary store keyed by IndexDocument.Id; IsDeleted treats any id missing here as deleted.
	/// </summary>
	private Dictionary<long, IndexDocument> _documents = new Dictionary<long, IndexDocument>(3000);
	/// <summary>
	/// Points at the same instances as _documents, keyed by ExternalId; SaveLocal and Delete keep
	/// both maps in step.
	/// </summary>
	private Dictionary<string, IndexDocument> _documentsExtIds = new Dictionary<string, IndexDocument>(3000);
	/// <summary>
	/// One lock covers both dictionaries, _count and _maxId.
	/// </summary>
	private readonly object _lockDict = new object();
	/// <summary>
	/// Highest Id saved since the last reset, or -1 when nothing was saved; Delete does not lower
	/// it.
	/// </summary>
	private long _maxId = -1;

	public InternalMemoryDocumentIndex()
		: this((IWordSelector?)null)
	{
	}

	/// <summary>
	/// Uses an in-memory term repository and a DefaultMorphology built from the same word selector.
	/// </summary>
	public InternalMemoryDocumentIndex(IWordSelector? wordSelector)
		: base(new MemoryTermRepository(), new DefaultMorphology(wordSelector, null), wordSelector, null)
	{
		InitNew();
	}

	public InternalMemoryDocumentIndex(IMorphology morphology, IWordSelector? wordSelector)
		: base(new MemoryTermRepository(), morphology, wordSelector, null)
	{
		InitNew();
	}

	public InternalMemoryDocumentIndex(ITermRepository termRepository, IMorphology morphology)
		: this(termRepository, morphology, null)
	{
	}

	public InternalMemoryDocumentIndex(ITermRepository termRepository, IMorphology morphology, IWordSelector? wordSelector)
		: base(termRepository, morphology, wordSelector, null)
	{
		InitNew();
	}

	/// <summary>
	/// Replaces the searcher and the term-document container, so every earlier term posting is
	/// dropped along with the documents.
	/// </summary>
	private void InitNew()
	{
		_name = $"Memory:{DateTime.UtcNow}";
		_indexSearcher = new IndexSearcher(this, Morphology, null);
		_indexContainer = new IndexTermDocumentContainer(100);
		IsReady = true;
		IndexState = IndexState.Ready;
	}

	/// <summary>
	/// Caller must hold _lockDict. Fresh dictionaries are allocated, and the inherited
	/// _documentExternalIds is cleared too.
	/// </summary>
	private void ResetNoLock()
	{
		_documents = new Dictionary<long, IndexDocument>(3000);
		_documentsExtIds = new Dictionary<string, IndexDocument>(3000);
		_documentExternalIds.Clear();
		_count = 0;
		_maxId = -1;
		InitNew();
	}

	/// <summary>
	/// Ids takes precedence over ArrayIds; if both are null or empty, an empty list is returned
	/// without taking the lock.
	/// </summary>
	public override List<IndexDocument> Get(DocumentRequest request)
	{
		IEnumerable<long>? ids = null;
		int cnt = 0;
		if (request.Ids != null)
		{
			cnt = request.Ids.Count;
			ids = request.Ids;
		}
		else if (request.ArrayIds != null)
		{
			cnt = request.ArrayIds.Length;
			ids = request.ArrayIds;
		}

		if (cnt == 0 || ids == null)
		{
			return new List<IndexDocument>(0);
		}

		return GetByIds(ids, cnt);
	}

	/// <summary>
	/// Unknown ids are skipped, so the result can be shorter than capacity; output order follows
	/// the input, and a repeated id yields the document twice.
	/// </summary>
	private List<IndexDocument> GetByIds(IEnumerable<long> ids, int capacity)
	{
		List<IndexDocument> ret = new List<IndexDocument>(capacity);
		lock (_lockDict)
		{
			foreach (var id in ids)
			{
				if (_documents.TryGetValue(id, out var document))
				{
					ret.Add(document);
				}
			}
		}

		return ret;
	}

	public void LoadTerms(List<long> termIds)
	{
		//do nothing
	}

	public List<long> GetExistsTermIds(List<long> termIds)
	{
		// Reads the container without the lock; copying it to a local keeps one instance for the
		// whole loop even if a reset swaps the field.
		var indexContainer = _indexContainer;
		var ret = new List<long>(termIds.Count);
		foreach (var termId in termIds)
		{
			if (indexContainer.ContainsTerm(termId))
			{
				ret.Add(termId);
			}
		}

		return ret;
	}

	public override IEnumerable<IndexDocument> Get(List<long> ids)
	{
		if (ids is null)
		{
			return new List<IndexDocument>(0);
		}

		return GetByIds(ids, ids.Count);
	}

	public IIndexTermDocumentContainer GetIndex()
	{
		return _indexContainer;
	}

	/// <summary>
	/// Null or empty input means the whole index. Otherwise a new container is built from only the
	/// matching documents; when none match, an empty container is returned instead of the full
	/// index.
	/// </summary>
	public IIndexTermDocumentContainer GetIndex(IEnumerable<string>? externalIds)
	{
		if (externalIds == null)
		{
			return _indexContainer;
		}

		var collection = externalIds as IList<string> ?? externalIds.ToList();

		if (collection.Count == 0)
		{
			return _indexContainer;
		}

		var list = GetByExternalIds(collection);
		if (list.Count > 0)
		{
			return new IndexTermDocumentContainer(list);
		}

		return new IndexTermDocumentContainer(0);
	}

	/// <summary>
	/// Null entries are skipped and repeated ids appear once per occurrence.
	/// </summary>
	public List<string> Exists(IEnumerable<string> externalIds)
	{
		var ret = new List<string>();
		if (externalIds == null)
		{
			return ret;
		}

		lock (_lockDict)
		{
			foreach (var id in externalIds)
			{
				if (id is not null && _documentsExtIds.ContainsKey(id))
					ret.Add(id);
			}
		}

		return ret;
	}

	public IDictionary<long, string> GetExternalIds(IEnumerable<long> ids)
	{
		var ret = new Dictionary<long, string>();
		if (ids is null)
		{
			return ret;
		}

		lock (_lockDict)
		{
			foreach (var id in ids)
			{
				if (_documents.TryGetValue(id, out var doc))
				{
					ret[id] = doc.ExternalId!;
				}
			}
		}

		return ret;
	}

	/// <summary>
	/// Ids never saved count as deleted too, because only presence in _documents is checked.
	/// </summary>
	public bool IsDeleted(long id)
	{
		lock (_lockDict)
		{
			return !_documents.ContainsKey(id);
		}
	}

	public bool IsReady { get; private set; }

	public void Clear()
	{
		lock (_lockDict)
		{
			ResetNoLock();
		}
	}

	public long SizeOf()
	{
		return -1L;
	}

	public void Save(IndexDocument[] items)
	{
		SaveLocal(items);
	}

	public void Save(List<IndexDocument> items)
	{
		SaveLocal(items);
	}

	private void SaveLocal(IReadOnlyList<IndexDocument> items)
	{
		if (items == null || items.Count == 0)
		{
			return;
		}

		foreach (var doc in items)
		{
			// Every document is checked before anything is copied, so one document with fields but
			// no ExternalId rejects the whole batch. Field-less documents pass.
			if (doc != null && doc._fields.FastAny() && string.IsNullOrEmpty(doc.ExternalId))
			{
				throw new ArgumentException("IndexDocument.ExternalId is required", nameof(items));
			}
		}

		// Terms are computed once on the caller's fields and shared by reference with the clone;
		// indexing data is then released on both, so the caller's documents are changed as well.
		var cpyItems = PrepareDocuments(items,
			docV =>
			{
				foreach (var fieldV in docV._fields)
				{
					if (fieldV.Terms == null)
						fieldV._terms = GetTerms(fieldV);
				}

				var cpyDoc = docV.Clone();
				for (var j = 0; j < cpyDoc._fields.Count; j++)
				{
					var cpyField = cpyDoc._fields[j];
					cpyField._terms = docV._fields[j]._terms;
					cpyField.ReleaseIndexingData();
				}

				foreach (var fieldV in docV._fields)
					fieldV.ReleaseIndexingData();

				return cpyDoc;
			});

		if (cpyItems.Count == 0)
		{
			return;
		}

		lock (_lockDict)
		{
			foreach (var item in cpyItems)
			{
				// When an external id returns with a new Id, the old Id entry is removed, keeping
				// one document per external id. For example, saving "a" as Id 1 and then as Id 2
				// leaves only Id 2.
				if (_documentsExtIds.TryGetValue(item.ExternalId!, out var prev))
				{
					if (prev.Id != item.Id)
						_documents.Remove(prev.Id);
				}

				_documents[item.Id] = item;
				_documentsExtIds[item.ExternalId!] = item;
				if (item.Id > _maxId)
					_maxId = item.Id;
			}

			// Term containers come from the stored clones; documents are added to the container
			// before their terms, and the count is set last.
			var saveList = GetTermDocContainer(cpyItems);
			_indexContainer.AddNewDocuments(cpyItems);
			_indexContainer.AddLoadedTerms(saveList);
			// Taken from the dictionary rather than incremented, so replacements are not counted
			// twice.
			_count = _documents.Count;
			_indexContainer.Set(_count);
		}
	}

	private List<TermDocumentContainer> GetTermDocContainer(List<IndexDocument> saveList)
	{
		return GetTermContainers(saveList);
	}

	public void Drop()
	{
		Close();
	}

	/// <summary>
	/// Unknown or null ids are ignored. The removed instance is marked Deleted so holders of a
	/// reference can see it, and only the container's count is updated.
	/// </summary>
	public void Delete(IEnumerable<string>? externalIds)
	{
		if (externalIds == null)
		{
			return;
		}

		lock (_lockDict)
		{
			foreach (var id in externalIds)
			{
				if (id is not null && _documentsExtIds.TryGetValue(id, out var document))
				{
					document._documentType = DocumentType.Deleted;
					_documents.Remove(document.Id);
					_documentsExtIds.Remove(id);
				}
			}

			_count = _documents.Count;
			_indexContainer.Set(_count);
		}
	}

	public void Close()
	{
		lock (_lockDict)
		{
			ResetNoLock();
		}
	}

	public void Reindex()
	{
		//do nothing
	}

	/// <summary>
	/// Passes the stored instances from a snapshot array to the target, which saves them through
	/// its own Save.
	/// </summary>
	public void Export(IDocumentIndex documentIndex)
	{
		var items = GetAll();
		if (items.Length == 0)
		{
			return;
		}

		documentIndex.Save(items);
	}

	internal IndexDocument[] GetAll()
	{
		lock (_lockDict)
		{
			return _documents.Values.ToArray();
		}
	}

	/// <summary>
	/// Both IndexSize and Total report Sequence, the highest Id, not the number of stored
	/// documents.
	/// </summary>
	public IndexRepositoryInfo GetIndexInfo()
	{
		var indexRepositoryInfo = new IndexRepositoryInfo()
		{
			Name = _name,
			InMemoryTermCount = _indexContainer.InMemoryTermCount,
			TermCount = GetTermCount(),
			IndexSize = Sequence(),
			LoadDocumentCount = GetCount(),
			UniqueCount = GetExternalCount(),
			Total = Sequence(),
			State = IndexState,
			TermRepositoryInfo = _termRepository?.GetInfo(),
			ErrorMessage = ErrorMessage
		};

		return indexRepositoryInfo;
	}

	/// <summary>
	/// Which documents come first follows dictionary enumeration order, not Id order.
	/// </summary>
	public IEnumerable<IndexDocument> Get(int top)
	{
		lock (_lockDict)
		{
			return _documents.Values.Take(top).ToList();
		}
	}

	public IEnumerable<IndexDocument> Get(IEnumerable<string>? externalIds)
	{
		if (externalIds == null)
		{
			return new List<IndexDocument>(0);
		}

		return GetByExternalIds(externalIds);
	}

	private List<IndexDocument> GetByExternalIds(IEnumerable<string> externalIds)
	{
		var ret = new List<IndexDocument>();
		lock (_lockDict)
		{
			foreach (var id in externalIds)
			{
				if (id is not null && _documentsExtIds.TryGetValue(id, out var document))
				{
					ret.Add(document);
				}
			}
		}

		return ret;
	}

	public long Sequence()
	{
		lock (_lockDict)
		{
			return _maxId;
		}
	}

	public long GetCount()
	{
		// Read without the lock; it is updated only inside locked save and delete blocks.
		return _count;
	}

	internal long GetTermCount()
	{
		return _indexContainer.InMemoryTermCount;
	}

	internal long GetExternalCount()
	{
		lock (_lockDict)
		{
			return _documentsExtIds.Count;
		}
	}

	/// <summary>
	/// Same as Clear: the index is emptied but stays ready for use.
	/// </summary>
	public void Dispose()
	{
		Clear();
	}

	public override IndexDocument? Get(long id)
	{
		lock (_lockDict)
		{
			return _documents.TryGetValue(id, out var doc) ? doc : null;
		}
	}

	public void Flush()
	{
		//do nothing
	}

	public void CopyTo(IDocumentIndex documentIndex)
	{
		throw new NotImplementedException();
	}

	public void Stream(System.IO.Stream stream, string type)
	{
		throw new NotImplementedException();
	}

	public void AddFilter(List<DocumentFilter> items)
	{
		throw new NotImplementedException();
	}

	public void Export(System.IO.Stream stream)
	{
		throw new NotImplementedException();
	}

	public void Import(System.IO.Stream stream)
	{
		throw new NotImplementedException();
	}
}
