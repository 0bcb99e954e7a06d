/*
 * An in-memory document index that keeps documents in two dictionaries, one by numeric id and one
 * by external id, beside a term-document container and a term repository from DocumentIndexBase.
 * Save clones each incoming document, gives the clone a new id from the sequence and fills in
 * missing field terms. It then feeds the container, the external ids and the term postings, and
 * finally publishes the clones to the dictionaries under _lockDict. Export writes a header of
 * offset and length pairs followed by the term, info and data sections, and Import reads that
 * layout back and merges it. Clear, Close and Dispose reset the state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;
using Bralanor.Search.Core.Terms.Selectors;


namespace Bralanor.Search.Core.Indexes
{
    public sealed class MemoryDocumentIndex : DocumentIndexBase, IDocumentIndex, IDocumentIndexTerm, IDisposable
    {
        private string _name;
        /// <summary>
        /// The sequence starts at -1 and is reset to -1 by InitNew and Clear. Save assigns ids from
        /// it, and Import raises it to the largest imported id when that is higher.
        /// </summary>
        private readonly Sequence _sequence = new(-1);
        private readonly object _lock = new();
        /// <summary>
        /// Keyed by Id. A document saved again with the same external id gets a new id, so both
        /// copies stay here while _documentsExtIds points only at the newer one; GetCount can
        /// therefore exceed GetExternalCount.
        /// </summary>
        private Dictionary<long, IndexDocument> _documents = new(3000);
        private Dictionary<string, IndexDocument> _documentsExtIds = new(3000);
        /// <summary>
        /// Taken by Clear, SaveLocal, Delete, Close and Export around their changes to, or copies
        /// of, the dictionaries.
        /// </summary>
        private readonly object _lockDict = new();
        /// <summary>
        /// Cached from _documents.Count after Save and Import, and set to 0 by Clear.
        /// </summary>
        private int _count;

        public MemoryDocumentIndex(ITermRepository termRepository, IMorphology morphology,
            IWordSelector wordSelector) : base(termRepository, morphology, wordSelector)
        {
            InitNew();
        }

        /// <summary>
        /// Without a repository argument a new MemoryTermRepository is used; without a morphology,
        /// DefaultMorphology is built over the same word selector. Every constructor reaches
        /// InitNew, directly or through the chain.
        /// </summary>
        public MemoryDocumentIndex(IMorphology morphology, IWordSelector wordSelector) : base(new MemoryTermRepository(), morphology, wordSelector)
        {
            InitNew();
        }

        public MemoryDocumentIndex(IWordSelector wordSelector) : base(new MemoryTermRepository(), new DefaultMorphology(wordSelector), wordSelector)
        {
            InitNew();
        }
        public MemoryDocumentIndex() : this(new IndexWordSelector())
        {

        }

        public MemoryDocumentIndex(ITermRepository termRepository, IMorphology morphology) : this(
            termRepository, morphology, new IndexWordSelector())
        {

        }

        /// <summary>
        /// Each call gives a new name stamped with UTC time, a new searcher and an empty container,
        /// and resets the sequence so ids start over.
        /// </summary>
        private void InitNew()
        {
            _name = $"Memory:{DateTime.UtcNow}";
            _indexSearcher = new(this, Morphology);
            _indexContainer = new IndexTermDocumentContainer(100);
            _sequence.SetCount(-1);
            IsReady = true;
            IndexState = IndexState.Ready;
        }

        /// <summary>
        /// Ids takes priority over ArrayIds. Unknown ids are skipped and the order follows the
        /// request: for Ids [5, 9] with only 9 stored, the result is [document 9]. If neither is
        /// set or the count is 0, an empty list is returned.
        /// </summary>
        public override List<IndexDocument> Get(DocumentRequest request)
        {
            IEnumerable<long> ids = null;
            int count = 0;
            if (request.Ids != null)
            {
                count = request.Ids.Count;
                ids = request.Ids;
            }
            else if (request.ArrayIds != null)
            {
                count = request.ArrayIds.Length;
                ids = request.ArrayIds;
            }

            if (count == 0 || ids == null)
            {
                return new List<IndexDocument>(0);
            }

            List<IndexDocument> indexDocuments = new(count);

            foreach (long id in ids)
            {
                if (_documents.ContainsKey(id))
                {
                    indexDocuments.Add(_documents[id]);
                }
            }

            return indexDocuments;
        }

        /// <summary>
        /// Empty body: calling it has no effect on this index.
        /// </summary>
        public void LoadTerms(List<long> termIds)
        {
            
        }

        /// <summary>
        /// Keeps input order and duplicates, dropping ids the container does not report as present.
        /// </summary>
        public List<long> GetExistsTermIds(List<long> termIds)
        {
            List<long> result = new List<long>(termIds.Count);
            foreach (var id in termIds)
            {
                if (this._indexContainer.ContainsTerm(id))
                {
                    result.Add(id);
                }
            }

            return result;
        }
        /// <summary>
        /// Same lookup as the request overload: unknown ids are skipped and order follows the
        /// input.
        /// </summary>
        public override IEnumerable<IndexDocument> Get(List<long> ids)
        {
            List<IndexDocument> indexDocuments = new(ids.Count);

            foreach (long id in ids)
            {
                if (_documents.ContainsKey(id))
                {
                    indexDocuments.Add(_documents[id]);
                }
            }

            return indexDocuments;
        }

        public IIndexTermDocumentContainer GetIndex()
        {
            return _indexContainer;
        }
        public bool IsReady { get; private set; }

        /// <summary>
        /// The dictionaries are replaced rather than emptied. The container is closed and the term
        /// repository cleared in the same locked step.
        /// </summary>
        public void Clear()
        {
            lock (_lockDict)
            {
                _sequence.SetCount(-1);
                _documents = new(3000);
                _documentsExtIds = new(3000);
                _indexContainer.Close();
                _termRepository.Clear();
                _count = 0;
            }
        }

        /// <summary>
        /// Always returns -1; no size is computed.
        /// </summary>
        public long SizeOf()
        {
            return -1;
        }

        public void Save(IndexDocument[] items)
        {
            SaveLocal(items, null);
        }

        /// <summary>
        /// items is used when it is non-empty, otherwise list. Null documents and documents without
        /// fields are skipped and take no id: saving [A, null, B] gives new ids only to the clones
        /// of A and B.
        /// </summary>
        private void SaveLocal(IndexDocument[] items, List<IndexDocument> list)
        {
            var saveList = new List<IndexDocument>();

            if ((items?.FastAny() ?? false))
            {
                saveList = new(items.Length);
                foreach (var item in items)
                {
                    if (item != null && item._fields.FastAny())
                    {
                        var clone = item.Clone();
                        clone._id = _sequence.Increment();
                        saveList.Add(clone);

                        foreach (var indexField in clone._fields)
                        {
                            if (indexField.Terms == null)
                            {
                                indexField._terms = GetTerms(indexField);
                            }
                        }

                        // The caller's own documents also get their missing field terms filled in,
                        // so the objects passed in are changed, though they keep their ids.
                        foreach (var indexField in item._fields)
                        {
                            if (indexField.Terms == null)
                            {
                                indexField._terms = GetTerms(indexField);
                            }
                        }
                    }
                }
            }
            else if ((list?.FastAny() ?? false))
            {
                saveList = new(list.Count);
                foreach (var item in list)
                {
                    if (item != null && item._fields.FastAny())
                    {
                        var clone = item.Clone();
                        clone._id = _sequence.Increment();
                        saveList.Add(clone);

                        foreach (var indexField in clone._fields)
                        {
                            if (indexField.Terms == null)
                            {
                                indexField._terms = GetTerms(indexField);
                            }
                        }

                        foreach (var indexField in item._fields)
                        {
                            if (indexField.Terms == null)
                            {
                                indexField._terms = GetTerms(indexField);
                            }
                        }
                    }
                }
            }
            else
            {
                // Nothing is saved when both inputs are null or empty.
                return;
            }

            // Postings are built from the clones, so they carry the newly assigned ids.
            var termDocContainer = GetTermDocContainer(saveList);

            _indexContainer.AddNewDocuments(saveList);
            AddExternalIds(saveList);
            _indexContainer.AddTerms(termDocContainer);
            TermRepository.Save();

            // The dictionaries are written last, so Get finds a document only after the container
            // and term repository already hold it.
            lock (_lockDict)
            {
                foreach (var indexDocument in saveList)
                {
                    _documents[indexDocument.Id] = indexDocument;
                    _documentsExtIds[indexDocument.ExternalId] = indexDocument;
                }

                _count = _documents.Count;
            }
        }

        public void Save(List<IndexDocument> items)
        {
            SaveLocal(null, items);
        }

        /// <summary>
        /// Each key from GetTermDict gets a new TermDocumentContainer holding that key's value.
        /// AddNoLock is used because these containers stay local until they are returned.
        /// </summary>
        private List<TermDocumentContainer> GetTermDocContainer(List<IndexDocument> saveList)
        {
            var termDic = GetTermDict(saveList);
            var termDocContainers = new Dictionary<long, TermDocumentContainer>();
            if (termDic.FastAny())
            {
                foreach (var keyValuePair in termDic)
                {
                    TermDocumentContainer termDocumentContainer;
                    long key = keyValuePair.Key;
                    if (!termDocContainers.ContainsKey(key))
                    {
                       termDocumentContainer = new(key);
                    }
                    else
                    {
                        termDocumentContainer = termDocContainers[key];
                    }

                    termDocumentContainer.AddNoLock(keyValuePair.Value);

                    termDocContainers.Add(key, termDocumentContainer);
                }
            }

            return termDocContainers.Values.ToList();
        }

        /// <summary>
        /// Same as Close.
        /// </summary>
        public void Drop()
        {
            Close();
        }

        /// <summary>
        /// Matching documents are marked Deleted and removed from _documents. They stay in
        /// _documentsExtIds, so a lookup by external id still returns them, with type Deleted.
        /// </summary>
        public void Delete(IEnumerable<string> externalIds)
        {
            var list = this.Get(externalIds);

            lock (_lockDict)
            {
                foreach (var indexDocument in list)
                {
                    indexDocument._documentType = DocumentType.Deleted;
                    if (_documents.ContainsKey(indexDocument.Id))
                    {
                        _documents.Remove(indexDocument.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Empties _documents and re-runs InitNew under the lock. The external-id map and the term
        /// repository are left as they are.
        /// </summary>
        public void Close()
        {
            lock (_lockDict)
            {
                _documents.Clear();
                InitNew();
            }
        }

        public void Reindex() { }

        /// <summary>
        /// Hands the stored documents to the target's Save under the lock, so the dictionary cannot
        /// be swapped during the copy. When the target is another MemoryDocumentIndex, its Save
        /// clones them and assigns new ids.
        /// </summary>
        public void Export(IDocumentIndex documentIndex)
        {
            lock (_lockDict)
            {
                if (_documents.FastAny())
                {
                    documentIndex.Save(_documents.Values.ToArray());
                }
            }
        }

        /// <summary>
        /// IndexSize and Total both come from the sequence; LoadDocumentCount comes from the cached
        /// count and UniqueCount from the external-id map.
        /// </summary>
        public IndexRepositoryInfo GetIndexInfo()
        {
            return new()
            {
                Name = _name,
                InMemoryTermCount = this._indexContainer.InMemoryTermCount,
                TermCount = GetTermCount(),
                IndexSize = _sequence.Count,
                LoadDocumentCount = GetCount(),
                UniqueCount = GetExternalCount(),
                Total = Sequence(),
                State = IndexState,
                TermRepositoryInfo = this._termRepository?.GetInfo(),
                ErrorMessage = ErrorMessage
            };
        }

        /// <summary>
        /// Takes documents in the dictionary's enumeration order, not sorted by id.
        /// </summary>
        public IEnumerable<IndexDocument> Get(int top)
        {
            return _documents.Values.Take(top);
        }

        /// <summary>
        /// Unknown external ids are skipped; the list holds the stored objects themselves.
        /// </summary>
        public IEnumerable<IndexDocument> Get(IEnumerable<string> externalIds)
        {
            var list = new List<IndexDocument>();

            foreach (var externalId in externalIds)
            {
                if (_documentsExtIds.ContainsKey(externalId))
                {
                    list.Add(_documentsExtIds[externalId]);
                }
            }

            return list;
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
            return _documentsExtIds.Count;
        }

        public new void Dispose()
        {
            Clear();
        }

        /// <summary>
        /// Returns null when the id is not stored.
        /// </summary>
        public override IndexDocument Get(long id)
        {
            return Get(new DocumentRequest() { ArrayIds = new long[] { id } }).FirstOrDefault();
        }

        /// <summary>
        /// The layout is six longs (48 bytes) of offset and length pairs for the terms, info and
        /// data sections, with offsets counted from the end of the header, followed by the sections
        /// in that order. For terms of 100 bytes, info of 20 and data of 300, the header is [0,
        /// 100, 100, 20, 120, 300]. BitConverter writes in machine byte order.
        /// </summary>
        public void Export(Stream stream)
        {
            var ms = new MemoryStream();
            TermRepository.Export(ms);
            var header = new List<byte>();

            long offset = 0;
            header.AddRange(BitConverter.GetBytes(offset));
            header.AddRange(BitConverter.GetBytes(ms.Length));
            offset += ms.Length;
            // Each buffer is rewound before CopyTo, because writing leaves its position at the end
            // and nothing would be copied.
            ms.Position = 0;

            var stData = new MemoryStream();
            var stInfo = new MemoryStream();
            FileBaseHelper.ExportDocument(_documents.Values.ToList(), stData, stInfo);

            header.AddRange(BitConverter.GetBytes(offset));
            header.AddRange(BitConverter.GetBytes(stInfo.Length));
            offset += stInfo.Length;
            stInfo.Position = 0;

            header.AddRange(BitConverter.GetBytes(offset));
            header.AddRange(BitConverter.GetBytes(stData.Length));
            offset += stData.Length;
            stData.Position = 0;

            stream.Write(header.ToArray(), 0, header.Count);

            ms.CopyTo(stream);
            stInfo.CopyTo(stream);
            stData.CopyTo(stream);

            stream.Flush();
        }

        /// <summary>
        /// Reads the 48-byte header written by Export as six longs, but uses only the lengths at
        /// indexes 1, 3 and 5. The sections are read one after another, so their order must match
        /// Export. Imported documents keep their stored ids, unlike documents passed to Save.
        /// </summary>
        public void Import(Stream stream)
        {
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            var headerFirstRow = new byte[48];

            stream.Read(headerFirstRow, 0, headerFirstRow.Length);

            var firstHeaderIndexRow = UnsafeMappingHelper.MapLong(headerFirstRow);

            var termArray = new byte[firstHeaderIndexRow[1]];
            stream.Read(termArray, 0, termArray.Length);
            var terms = new MemoryStream(termArray);
            // Terms are imported before any document is added.
            TermRepository.Import(terms);

            var infoArray = new byte[firstHeaderIndexRow[3]];
            stream.Read(infoArray, 0, infoArray.Length);
            var stInfo = new MemoryStream(infoArray);

            var streamArray = new byte[firstHeaderIndexRow[5]];
            stream.Read(streamArray, 0, streamArray.Length);
            var streamData = new MemoryStream(streamArray);

            var documents = new List<IndexDocument>();

            FileBaseHelper.ReadLinesMemory(stInfo, (rowInfos, l) =>
            {
                var rows = FileBaseHelper.ReadMemoryRows(streamData, rowInfos.Where(x => x != null).ToList());
                documents.AddRange(DocumentExtensions.Map(rows));

            }, 500);
            // Container updates happen before the dictionaries, as in SaveLocal.
            var termDocContainer = GetTermDocContainer(documents);

            _indexContainer.AddNewDocuments(documents);
            AddExternalIds(documents);
            _indexContainer.AddTerms(termDocContainer);

            // max starts at the current sequence, so the sequence never moves back.
            long max = _sequence.Count;
            foreach (var indexDocument in documents)
            {
                var id = indexDocument._id;
                if (max < id)
                {
                    max = id;
                }

                _documents[id] = indexDocument;
                _documentsExtIds[indexDocument._externalId] = indexDocument;
            }

            // With the sequence at 10, imported ids 3 and 15 move it to 15, while imported ids 3
            // and 7 leave it at 10.
            _sequence.SetCount(max);
            _count = _documents.Count;
        }

        /// <summary>
        /// Empty body: there is nothing to flush for this index.
        /// </summary>
        public void Flush()
        {
            
        }

        /// <summary>
        /// Throws NotImplementedException, as do Stream and AddFilter below.
        /// </summary>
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
    }
}
