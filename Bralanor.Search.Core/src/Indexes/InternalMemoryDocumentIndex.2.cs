using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Bralanor.Search.Core.Common.Entities;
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
using Bralanor.Search.Core.Terms.Selectors;

namespace Bralanor.Search.Core.Indexes;

internal sealed class InternalMemoryDocumentIndex : DocumentIndexBase, IDocumentIndex
{
    private string _name;
    private int _count;
    /// <summary>
    /// Starts at -1; InitNew and Clear reset it to -1. Its Count is reported as both IndexSize and
    /// Total in GetIndexInfo.
    /// </summary>
    private readonly Sequence _sequence = new(-1);
    private readonly   object _lock     = new();
    /// <summary>
    /// Primary store keyed by document Id. Get by id, Get(top) and Export read from here, and
    /// _count mirrors its size after every save or delete.
    /// </summary>
    private Dictionary<long, IndexDocument>   _documents   = new(3000);
    /// <summary>
    /// Secondary store keyed by external id. Two documents with different Ids but the same external
    /// id leave one entry here and two in _documents.
    /// </summary>
    private Dictionary<string, IndexDocument> _documentsExtIds = new(3000);
    /// <summary>
    /// Guards both dictionaries and _count together, so each save, delete or clear updates them as
    /// one step.
    /// </summary>
    private readonly object _lockDict    = new();

    public InternalMemoryDocumentIndex(ITermRepository termRepository, IMorphology morphology, IWordSelector wordSelector) : base(termRepository,
        morphology, wordSelector)
    {
        InitNew();
    }

    public InternalMemoryDocumentIndex(IMorphology morphology, IWordSelector wordSelector) : base(new MemoryTermRepository(),
        morphology, wordSelector)
    {
        InitNew();
    }

    public InternalMemoryDocumentIndex(IWordSelector wordSelector) : base(new MemoryTermRepository(),
        new DefaultMorphology(wordSelector), wordSelector)
    {
        InitNew();
    }

    /// <summary>
    /// The parameterless chain builds an IndexWordSelector, then an in-memory term repository and a
    /// DefaultMorphology that shares that same selector.
    /// </summary>
    public InternalMemoryDocumentIndex() : this(new IndexWordSelector())
    {
    }

    public InternalMemoryDocumentIndex(ITermRepository termRepository, IMorphology morphology) : this(termRepository,
        morphology, new IndexWordSelector())
    {
    }

    /// <summary>
    /// Resets the index to an empty, ready state with a fresh searcher and a term container of
    /// initial size 100. The name embeds the UTC creation time, so each reset gives a new name.
    /// </summary>
    private void InitNew()
    {
        _name         = $"Memory:{DateTime.UtcNow}";
        _indexSearcher   = new IndexSearcher(this, Morphology);
        _indexContainer  = new IndexTermDocumentContainer(100);
        _sequence.SetCount(-1);
        IsReady       = true;
        IndexState    = IndexState.Ready;
    }

    public override List<IndexDocument> Get(DocumentRequest request)
    {
        IEnumerable<long>? ids   = null;
        var                count = 0;

        // Ids takes precedence. ArrayIds is read only when Ids is null.
        if (request.Ids != null)
        {
            count = request.Ids.Count;
            ids   = request.Ids;
        }
        else if (request.ArrayIds != null)
        {
            count = request.ArrayIds.Length;
            ids   = request.ArrayIds;
        }

        // Returns an empty list when neither id source is set or the chosen one is empty. Unknown
        // ids are skipped, and hits keep the request order, so asking for [5, 9] when only 9
        // exists yields one document.
        if (count == 0 || ids == null)
        {
            return new List<IndexDocument>(0);
        }

        var list = new List<IndexDocument>(count);
        lock (_lockDict)
        {
            foreach (var id in ids)
            {
                if (_documents.ContainsKey(id))
                {
                    list.Add(_documents[id]);
                }
            }
        }

        return list;
    }

    public void LoadTerms(List<long> termIds)
    {
    }

    /// <summary>
    /// Keeps only the ids the in-memory term container knows, in input order and with duplicates
    /// kept.
    /// </summary>
    public List<long> GetExistsTermIds(List<long> termIds)
    {
        var resultsList = new List<long>(termIds.Count);

        foreach (var termId in termIds)
        {
            if (_indexContainer.ContainsTerm(termId))
            {
                resultsList.Add(termId);
            }
        }

        return resultsList;
    }

    public override IEnumerable<IndexDocument> Get(List<long> ids)
    {
        var list = new List<IndexDocument>(ids.Count); 
        foreach (var id in ids)
        {
            if(_documents.ContainsKey(id))
            {
                list.Add(_documents[id]);
            }
        }
        
        return list;
    }


    public IIndexTermDocumentContainer GetIndex()
    {
        return _indexContainer;
    }

    public bool IsReady{ get; private set; }

    #region CRUD

    /// <summary>
    /// Resets the counter and empties both dictionaries. Above 9000 documents they are replaced
    /// with new ones of capacity 3000 rather than cleared, because Dictionary.Clear keeps its grown
    /// backing arrays. The term container is closed, not replaced.
    /// </summary>
    public void Clear()
    {
        lock (_lockDict)
        {
            _sequence.SetCount(-1);
            if (_documents.Count > 9000)
            {
                _documents       = new Dictionary<long, IndexDocument>(3000);
                _documentsExtIds = new Dictionary<string, IndexDocument>(3000);
            }
            else
            {
                _documents.Clear();
                _documentsExtIds.Clear();
            }

            _indexContainer.Close();
            _count = 0;
        }
    }

    public long SizeOf()
    {
        return -1;
    }

    public void Save(IndexDocument[] items)
    {
        SaveLocal(items, null);
    }

    /// <summary>
    /// Either the array or the list is used, with the array taking precedence when it has items.
    /// With neither, nothing happens.
    /// </summary>
    private void SaveLocal(IndexDocument[]? items, List<IndexDocument>? list)
    {
        List<IndexDocument> saveItems;

        if (items.FastAny())
        {
            saveItems = new List<IndexDocument>(items.Length);
            foreach (var it in items)
            {
                // Null documents and documents with no fields are dropped silently. Terms are
                // computed only for fields that do not already carry them.
                if (it == null || !it._fields.FastAny())
                {
                    continue;
                }

                saveItems.Add(it);
                foreach (var field in it._fields)
                {
                    field._terms ??= GetTerms(field);
                }
            }
        }
        else if (list.FastAny())
        {
            saveItems = new List<IndexDocument>(list.Count);
            foreach (var it in list)
            {
                if (it == null || !it._fields.FastAny())
                {
                    continue;
                    
                }

                saveItems.Add(it);
                foreach (var field in it._fields)
                {
                    field._terms ??= GetTerms(field);
                }
            }
        }
        else
        {
            return;
        }

        // Term-to-document containers are built from the filtered batch first. Then the documents,
        // their external ids and the term containers are handed to the index container, and only
        // then are the dictionaries updated.
        var containers = GetTermDocContainer(saveItems);

        _indexContainer.AddNewDocuments(saveItems);

        AddExternalIds(saveItems);

        _indexContainer.AddTerms(containers);

        lock (_lockDict)
        {
            foreach (var doc in saveItems)
            {
                // A repeated Id or external id overwrites the earlier entry, so _count can stay
                // the same after a save.
                _documents[doc.Id]              = doc;
                _documentsExtIds[doc._externalId] = doc;
            }

            _count = _documents.Count;
        }
    }

    public void Save(List<IndexDocument>? items)
    {
        SaveLocal(null, items);
    }


    /// <summary>
    /// Each entry of the term dictionary yields one container for its term id. For example, if
    /// terms 7 and 12 appear in the batch, two containers come back, each holding the document data
    /// mapped to that term.
    /// </summary>
    private List<TermDocumentContainer> GetTermDocContainer(List<IndexDocument> saveList)
    {
        var dict = GetTermDict(saveList);

        var containerDict = new Dictionary<long, TermDocumentContainer>();
        if (dict.FastAny())
        {
            foreach (var pair in dict)
            {
                var                   termId        = pair.Key;
                TermDocumentContainer containerTerm;
                if (!containerDict.ContainsKey(termId))
                {
                    containerTerm = new TermDocumentContainer(termId);
                }
                else
                {
                    containerTerm = containerDict[termId];
                }

                containerTerm.AddNoLock(pair.Value);
                containerDict.Add(termId, containerTerm);
            }
        }

        return containerDict.Values.ToList();
    }


    /// <summary> Удаляет документы </summary>
    public void Drop()
    {
        Close();
    }

    /// <summary> Удаляет документы </summary>
    public void Delete(IEnumerable<string> externalIds)
    {
        // The lookup by external id runs before the lock is taken. Ids with no document are
        // ignored.
        var docs = Get(externalIds);
        lock (_lockDict)
        {
            foreach (var doc in docs)
            {
                // The document object itself is flagged Deleted before removal, so any other code
                // holding the same reference sees the new type.
                doc._documentType = DocumentType.Deleted;
                if (_documents.ContainsKey(doc.Id))
                {
                    _documents.Remove(doc.Id);
                }
                _documentsExtIds.Remove(doc._externalId);
            }

            _count = _documents.Count;
        }
    }

    /// <summary> Закрывает документ </summary>
    public void Close()
    {
        // Unlike Clear, this rebuilds everything through InitNew. It gets a new name, searcher and
        // term container instead of closing the existing container.
        lock (_lockDict)
        {
            _documents.Clear();
            _documentsExtIds.Clear();
            _count = 0;
            InitNew();
        }
    }

    public void Reindex()
    {
    }
    /// <summary> Экспорт индекса </summary>
    public void Export(IDocumentIndex documentIndex)
    {
        // The whole document set is copied to an array and saved into the target while the
        // dictionary lock is held. Saves into this index wait until that call returns.
        lock (_lockDict)
        {
            if (_documents.FastAny())
            {
                documentIndex.Save(_documents.Values.ToArray());
            }
        }
    }

    #endregion

    #region Collections

    /// <summary> Информация об индексе </summary>
    public IndexRepositoryInfo GetIndexInfo()
    {
        // LoadDocumentCount counts Ids and UniqueCount counts external ids. Saving Ids 1 and 2
        // with one shared external id gives 2 and 1.
        return new IndexRepositoryInfo
        {
            Name                 = _name,
            InMemoryTermCount    = _indexContainer.InMemoryTermCount,
            TermCount            = GetTermCount(),
            IndexSize            = _sequence.Count,
            LoadDocumentCount    = GetCount(),
            UniqueCount          = GetExternalCount(),
            Total                = Sequence(),
            State                = IndexState,
            TermRepositoryInfo   = _termRepository?.GetInfo(),
            ErrorMessage         = ErrorMessage,
        };
    }


    public IEnumerable<IndexDocument> Get(int top)
    {
        // Takes the first top values in dictionary enumeration order, not sorted by Id. The
        // sequence is evaluated lazily over the live dictionary.
        return _documents.Values.Take(top);
    }
    
    /// <summary> Находит документы по уникальным Id в источнике данных </summary>
    public IEnumerable<IndexDocument> Get(IEnumerable<string> externalIds)
    {
        var list = new List<IndexDocument>();
        
        foreach (var id in externalIds)
        {
            if(_documentsExtIds.ContainsKey(id))
            {
                list.Add(_documentsExtIds[id]);
            }
        }
        return list;
    }
    #endregion
    #region Size Count sequence

    public long Sequence()
    {
        return _sequence.Count;
    }

    public long GetCount()
    {
        return _count;
    }

    internal long GetTermCount()
    {
        return _indexContainer.InMemoryTermCount;
    }

    internal long GetExternalCount()
    {
        // Read without the lock, so the value may lag a concurrent save.
        return _documentsExtIds.Count;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Routes through the request-based Get. FirstOrDefault makes a missing id return null.
    /// </summary>
    public override IndexDocument Get(long id)
    {
        return Get(new DocumentRequest
        {
            ArrayIds = new[]
            {
                id
            }
        }).FirstOrDefault();
    }

    #endregion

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

    public void Flush()
    {}

    public void CopyTo(IDocumentIndex documentIndex)
    {
        throw new NotImplementedException();
    }

    public void Stream(System.IO.Stream stream, string type)
    {
        throw new NotImplementedException();
    }
}
