/*
 * Keeps indexed documents in memory, keyed by an internal id taken from a sequence, and records
 * which internal ids belong to each external id. Saving a batch runs in a fixed order: it assigns
 * ids, computes each field's terms, groups term postings into per-term containers, pushes
 * documents and then terms into the index container, and saves the term repository. Only after
 * that are the documents published to the dictionary under a lock. Lookups by external id first
 * resolve internal ids through that map and then read the dictionary. Clear and Close both reset
 * the sequence and the dictionary, but only Close rebuilds the searcher and the container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;
using Bralanor.Search.Core.Terms.Selectors;

namespace Bralanor.Search.Core.Indexes
{
    /// <summary>
    /// In-memory index built on DocumentIndexBase; reads and writes of the document dictionary are
    /// guarded by _lockDict.
    /// </summary>
    internal sealed class HighlightMemoryDocumentIndex : DocumentIndexBase, IDocumentIndex, IDocumentIndexTerm, IDisposable
    {
        private string _name;
        /// <summary>
        /// Source of internal document ids; InitNew and Clear reset it with SetCount(-1), and
        /// Sequence() reports its Count.
        /// </summary>
        private readonly Sequence _sequence = new Sequence(-1);
        private readonly object _lock = new object();
        /// <summary>
        /// Cached document count, refreshed from the dictionary size after each save and zeroed by
        /// Clear.
        /// </summary>
        private int _count;
        private readonly Dictionary<long, IndexDocument> _documents = new Dictionary<long, IndexDocument>(3000);
        private readonly object _lockDict = new object();

        public HighlightMemoryDocumentIndex(ITermRepository termRepository, IMorphology morphology, IWordSelector wordSelector)
            : base(termRepository, morphology, wordSelector)
        {
            InitNew();
        }

        public HighlightMemoryDocumentIndex(IMorphology morphology, IWordSelector wordSelector)
            : base(new MemoryTermRepository(), morphology, wordSelector)
        {
            InitNew();
        }

        public HighlightMemoryDocumentIndex(IWordSelector wordSelector)
            : base(new MemoryTermRepository(), new DefaultMorphology(wordSelector), wordSelector)
        {
            InitNew();
        }

        /// <summary>
        /// The chained constructor has already run InitNew, so the call in this body runs it a
        /// second time, replacing the searcher and container created by the first.
        /// </summary>
        public HighlightMemoryDocumentIndex() : this(new IndexWordSelector())
        {
            InitNew();
        }

        /// <summary>
        /// The chained three-argument constructor already runs InitNew, so this body needs nothing.
        /// </summary>
        public HighlightMemoryDocumentIndex(ITermRepository termRepository, IMorphology morphology) : this(termRepository, morphology, new IndexWordSelector())
        {

        }

        /// <summary>
        /// Every constructor and Close end up here: it stamps a name with the current UTC time,
        /// creates a fresh searcher over this index and a new container with argument 100, and
        /// marks the index Ready.
        /// </summary>
        private void InitNew()
        {
            _name = $"Memory:{DateTime.UtcNow}";
            _indexSearcher = new Searcher.IndexSearcher(this, Morphology);
            _indexContainer = new IndexTermDocumentContainer(100);
            _sequence.SetCount(-1);
            IsReady = true;
            IndexState = IndexState.Ready;
        }

        /// <summary>
        /// Ids takes precedence over ArrayIds. Ids not in the dictionary are skipped silently, so
        /// the result keeps request order but may be shorter. For example, a request for [5, 9]
        /// with only 5 stored returns one document.
        /// </summary>
        public override List<IndexDocument> Get(DocumentRequest request)
        {
            IEnumerable<long> ids = null;
            var total = 0;
            if (request.Ids != null)
            {
                total = request.Ids.Count;
                ids = request.Ids;
            }
            else if (request.ArrayIds != null)
            {
                total = request.ArrayIds.Length;
                ids = request.ArrayIds;
            }

            // A request with neither list set, or with an empty one, returns an empty list.
            if (total == 0 || ids == null)
                return new List<IndexDocument>();

            var documents = new List<IndexDocument>(total);


            lock(_lockDict)
            {
                foreach (var id in ids)
                {
                    if (_documents.ContainsKey(id))
                    {
                        documents.Add(_documents[id]);
                    }
                }
            }

            return documents;
        }

        public void LoadTerms(List<long> termids)
        {

        }

        /// <summary>
        /// Keeps input order and any duplicates, dropping ids the index container does not report
        /// as present.
        /// </summary>
        public List<long> GetExistsTermIds(List<long> termids)
        {
            var existsids = new List<long>(termids.Count);

            foreach (var termid in termids)
            {
                if (_indexContainer.ContainsTerm(termid))
                    existsids.Add(termid);
            }

            return existsids;
        }

        /// <summary>
        /// Same lookup as the request overload, but the dictionary is read without taking
        /// _lockDict.
        /// </summary>
        public override IEnumerable<IndexDocument> Get(List<long> ids)
        {
            var documents = new List<IndexDocument>(ids.Count);

            foreach (var id in ids)
            {
                if (_documents.ContainsKey(id))
                {
                    documents.Add(_documents[id]);
                }
            }

            return documents;
        }

        public IIndexTermDocumentContainer GetIndex() => _indexContainer;

        public bool IsReady { get; protected set; }
        /// <summary>
        /// Holds _lockDict while emptying every store, including the external-id map and the term
        /// repository; the container is closed rather than recreated.
        /// </summary>
        public void Clear()
        {
            lock(_lockDict)
            {
                _sequence.SetCount(-1);
                _documents.Clear();
                _indexContainer.Close();
                _documentExternalIds.Clear();
                _termRepository.Clear();
                _count = 0;
            }
        }

        public long SizeOf()
        {
            return -1;
        }

        public void Save(IndexDocument[]? items)
        {
            SaveLocal(items);
        }

        private void SaveLocal(IndexDocument[]? items)
        {
            // A null or empty batch does nothing.
            if (!items.FastAny()) return;

            var saveList = new List<IndexDocument>(items.Length);

            foreach (var doc in items)
            {
                // Documents that are null or have no fields are left out of the batch and get no
                // id.
                if (doc != null && doc._fields.FastAny())
                {
                    doc._id = _sequence.Increment(); //Очень важно до получения терминов(ибо внутренний индекс в терминах)
                    saveList.Add(doc);
                    foreach (var field in doc._fields)
                    {
                        // Terms already present on a field are reused, and only missing ones are
                        // computed.
                        if (field.Terms == null)
                            field._terms = GetTerms(field);
                    }
                }
            }

            // Postings are built from the whole batch before the container sees it, and documents
            // are added to the container ahead of their terms.
            var terms = GetTermDocContainer(saveList);
            _indexContainer.AddNewDocuments(saveList);
            _indexContainer.AddTerms(terms);

            TermRepository.Save();

            // Documents become visible to readers only here, after the container and term
            // repository are updated; each one is also registered under its external id.
            lock(_lockDict)
            {
                foreach (var item in saveList)
                {
                    _documents[item.Id] = item;
                    _documentExternalIds.Add(item.ExternalId, new long[] { item.Id });
                }
                _count = _documents.Count;
            }
        }

        public void Save(List<IndexDocument> items)
        {
            Save(items.ToArray());
        }

        /// <summary>
        /// Turns the batch's term-to-postings dictionary into one TermDocumentContainer per term
        /// id, filled with that term's postings.
        /// </summary>
        private List<Searcher.IndexContainers.TermDocumentContainer> GetTermDocContainer(List<IndexDocument> saveList)
        {
            var termDict = GetTermDict(saveList);
            var terms = new Dictionary<long, Searcher.IndexContainers.TermDocumentContainer>();
            if (termDict.FastAny())
            {
                foreach (var term in termDict)
                {
                    var tid = term.Key;

                    Searcher.IndexContainers.TermDocumentContainer segmentTerm;

                    if (!terms.ContainsKey(tid))
                    {
                        segmentTerm = new Searcher.IndexContainers.TermDocumentContainer(tid);

                    }
                    else
                    {
                        segmentTerm = terms[tid];
                    }

                    segmentTerm.AddNoLock(term.Value);
                    terms.Add(tid, segmentTerm);
                }
            }

            return terms.Values.ToList();
        }

        public void Drop()
        {
            Close();
        }

        /// <summary>
        /// Resolves external ids to stored documents, flags each as Deleted, and drops it from the
        /// dictionary; the external-id map, the container and _count are not touched here.
        /// </summary>
        public void Delete(IEnumerable<string> externalIds)
        {
            var documents = Get(externalIds);

            lock(_lockDict)
            {
                foreach (var document in documents)
                {
                    document._documentType = DocumentType.Deleted;
                    if(_documents.ContainsKey(document.Id))
                    {
                        _documents.Remove(document.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Empties the dictionary and calls InitNew under _lockDict, giving a new searcher,
        /// container and sequence; the external-id map and term repository keep their contents.
        /// </summary>
        public void Close()
        {
            lock(_lockDict)
            {
                _documents.Clear();
                InitNew();
            }
        }

        public void Reindex()
        {
        }

        /// <summary>
        /// Passes a snapshot array of all stored documents to the target's Save while still holding
        /// _lockDict.
        /// </summary>
        public void Export(IDocumentIndex documentIndex)
        {
            lock(_lockDict)
            {
                if (_documents.FastAny())
                {
                    documentIndex.Save(_documents.Values.ToArray());
                }
            }
        }

        /// <summary>
        /// IndexSize and Total both come from the sequence count, while LoadDocumentCount is the
        /// cached _count.
        /// </summary>
        public IndexRepositoryInfo GetIndexInfo()
        {
            return new IndexRepositoryInfo()
            {
                Name = _name,
                InMemoryTermCount = _indexContainer.InMemoryTermCount,
                TermCount = GetTermCount(),
                IndexSize = _sequence.Count,
                LoadDocumentCount = GetCount(),
                UniqueCount = GetExternalCount(),
                Total = Sequence(),
                State = IndexState,
                TermRepositoryInfo = _termRepository?.GetInfo(),
                ErrorMessage = ErrorMessage
            };
        }

        public IEnumerable<IndexDocument> Get(int top)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Each external id is looked up on its own, and the internal ids found are concatenated in
        /// input order before the documents are read.
        /// </summary>
        public IEnumerable<IndexDocument> Get(IEnumerable<string> externalIds)
        {
            if (externalIds == null) return new List<IndexDocument>(0);

            var extids = externalIds.ToArray();
            if (!extids.Any())
                return new List<IndexDocument>(0);

            var ids = new List<long>();
            foreach(var extid in extids)
            {
                var docids = _documentExternalIds.Find(new List<string>() { extid });
                if (docids.FastAny())
                    ids.AddRange(docids);
            }

            return Get(ids);
        }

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
            return _documentExternalIds.Count;
        }

        public void Dispose()
        {
            
        }

        /// <summary>
        /// Routes through the request overload, so the read is locked; returns null when the id is
        /// absent.
        /// </summary>
        public override IndexDocument Get(long id)
        {
            return Get(new DocumentRequest() { ArrayIds = new[] { id } }).FirstOrDefault();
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

        public void Flush()
        {
        }

        public void CopyTo(IDocumentIndex documentIndex)
        {
            throw new NotImplementedException();
        }

        public void Stream(System.IO.Stream stream, string type)
        {
            throw new NotImplementedException();
        }
    }
}
