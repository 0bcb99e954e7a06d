/*
 * Maps external id strings to long document ids, keeping the pairs in an incremental file database
 * and caching them in an IndexContainerExternalId. The database is opened lazily on first use of
 * FileDataBaseExternalIds, which reads its headers and sets Count. Lookups by external id pull the
 * whole table into the cache once, while lookups by document id read only the ids the cache lacks.
 * Add updates the cache when it can and queues every pair. Save drains that queue through
 * GetNewIds and writes the pairs as rows keyed by document id.
 */
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.Repositories.Interfaces;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Bralanor.Search.Core.Repositories
{
    internal sealed class DiskDocumentExternalIdsRepository : IDocumentExternalIdsRepository
    {
        private readonly string _folder;
        /// <summary>
        /// _lockDict guards the one-time full load in ReadAllData.
        /// </summary>
        private readonly object _lockDict = new object();
        private string _name = "ExternalIds";
        /// <summary>
        /// _lockFile keeps Save calls from writing to the database at the same time.
        /// </summary>
        private readonly object _lockFile = new object();
        /// <summary>
        /// _lockInstance guards the lazy creation of the file database.
        /// </summary>
        private readonly object _lockInstance = new object();

        private IndexContainerExternalId _indexContainerExternalId;
        /// <summary>
        /// Becomes true once ReadAllData has put every stored row into the cache; from then on Add
        /// keeps the cache current for any external id.
        /// </summary>
        private bool _isLoadAll;
        private bool _reindex;
        /// <summary>
        /// Starts from the header count read when the database opens and grows by one per Add call.
        /// </summary>
        private long _count;

        private IFileDataBaseV4 _fileDataBaseExternalIds;
        private IFileDataBaseV4 FileDataBaseExternalIds
        {
            get
            {
                // The field is set only after Load has read the headers and set _count, and the
                // second null check under the lock stops two threads from each opening the file.
                if (_fileDataBaseExternalIds == null)
                {
                    lock (_lockInstance)
                    {
                        if (_fileDataBaseExternalIds == null)
                        {
                            var fileDb = new FileDb4Incremental(_folder, _name, null);
                            Load(fileDb);
                            _fileDataBaseExternalIds = fileDb;
                            // Holds the result of FileDb4Incremental.IsExists, taken after the
                            // database object has been built and its headers loaded.
                            _reindex = !FileDb4Incremental.IsExists(_folder, _name);
                        }
                    }
                }

                return _fileDataBaseExternalIds;
            }
        }

        /// <summary>
        /// Pairs of external id and document id added since the last Save; GetNewIds replaces the
        /// list rather than clearing it.
        /// </summary>
        private List<Tuple<string, long>> _newDocIds = new List<Tuple<string, long>>();
        private readonly object _lockNew = new object();
        private readonly object _lockChanges = new object();
        /// <summary>
        /// Set by Add and read by GetNewIds; the shown code never sets it back to false.
        /// </summary>
        private bool _wasChanged;

        public DiskDocumentExternalIdsRepository(string folder)
        {
            _folder = folder;

            _indexContainerExternalId = new IndexContainerExternalId(100);
        }

        public void Clear()
        {
            // Queued pairs in _newDocIds are kept, so a Save after Clear still writes them through
            // a newly opened database.
            _fileDataBaseExternalIds?.Close(false);
            _fileDataBaseExternalIds = null;
            _isLoadAll = false;

            _indexContainerExternalId = new IndexContainerExternalId(100);
            _count = 0;
        }

        public List<long> Find(IList<string> ids)
        {
            // Resolving external ids needs every stored row in the cache, so ReadAllData loads the
            // whole table on the first call and returns at once afterwards.
            var fileDataBase = FileDataBaseExternalIds;
            ReadAllData(fileDataBase);
            var count = FileDataBaseExternalIds.Count;
            return _indexContainerExternalId.Find(ids);
        }

        public IDictionary<long, string> Find(IEnumerable<long> ids)
        {
            var fileDataBase = FileDataBaseExternalIds;
            var count = fileDataBase.Count;
            // The ids are enumerated twice, so they are materialised once, reusing the array when
            // the caller passed one.
            var readArray = ids as long[] ?? ids.ToArray();


            LoadDataFromDisk(readArray);

            return _indexContainerExternalId.Find(readArray);
        }

        /// <summary>
        /// Collects the document ids the cache lacks, reads only those rows, and adds them to the
        /// cache. When every id is already cached, the database is not touched. Each row's bytes
        /// are UTF-8 text that is passed through SplitExternalId before building the container.
        /// </summary>
        private void LoadDataFromDisk(IEnumerable<long> ids)
        {
            var readList = new List<long>();
            foreach (var id in ids)
            {
                if (!_indexContainerExternalId.Contains(id))
                    readList.Add(id);
            }

            if (readList.FastAny())
            {
                var fileDataBase = FileDataBaseExternalIds;
                var bag = new List<ExternalIdDocumentContainer>(readList.Count);
                var encoding = Encoding.UTF8;

                fileDataBase.Read(readList, rows =>
                {
                    foreach (var row in rows)
                    {
                        var container = new ExternalIdDocumentContainer(encoding.GetString(row.bytes).SplitExternalId(), row.id);
                        bag.Add(container);
                    }
                });

                _indexContainerExternalId.Init(bag);
            }
        }

        public Tuple<string, long>[] GetNewIds()
        {
            // Fast path without locking: the result is empty until some Add has set _wasChanged.
            if (!_wasChanged)
            {
                lock (_lockChanges)
                {
                    if (!_wasChanged) return Array.Empty<Tuple<string, long>>();
                }
            }

            // The list is checked again under _lockNew and swapped for a fresh one. Add takes the
            // same lock, so a pair queued during the swap goes into the next batch and no pair is
            // returned twice.
            if (_newDocIds.FastAny())
            {
                lock (_lockNew)
                {
                    if (_newDocIds.FastAny())
                    {
                        var array = _newDocIds.ToArray();
                        _newDocIds = new List<Tuple<string, long>>();
                        return array;
                    }
                }
            }
            return Array.Empty<Tuple<string, long>>();
        }

        public void Save()
        {
            // The queued pairs are taken out first, so pairs added while the write runs wait for
            // the next Save. If the write throws, the taken pairs are not put back in the queue.
            var tuples = GetNewIds();
            if (tuples.FastAny())
            {
                lock (_lockFile)
                {
                    SaveNew(tuples);
                }
            }
        }

        private void SaveNew(Tuple<string, long>[] tuples)
        {
            // Each pair becomes one row: id is the document id and bytes are the external id in
            // UTF-8. Null entries are skipped.
            var rows = new List<Common.Entities.FileRow>();

            foreach (var tuple in tuples)
            {
                if (tuple == null) continue;

                rows.Add(new Common.Entities.FileRow() { id = tuple.Item2, bytes = Encoding.UTF8.GetBytes(tuple.Item1) });
            }

            var fileDataBase = FileDataBaseExternalIds;
            fileDataBase.Write(rows);
        }

        public void Load()
        {
            // Forces the lazy open, which reads the headers and sets Count.
            var fileDataBase = FileDataBaseExternalIds;
            var count = fileDataBase.Count;
        }


        private void Load(IFileDataBaseV4 fileDb)
        {
            // Only headers are read here; row contents come in later through ReadAll or Read.
            fileDb.LoadHeaders(1000);

            _count = fileDb.Count;
        }

        private void ReadAllData(IFileDataBaseV4 fileDb)
        {
            // Double-checked, so the full read runs once per cache. Clear resets _isLoadAll, so
            // the next lookup by external id reads the table again.
            if (_isLoadAll) return;
            lock (_lockDict)
            {
                if (_isLoadAll)
                    return;

                var count = fileDb.Count;
                var encoding = Encoding.UTF8;
                var bag = new List<ExternalIdDocumentContainer>((int)count);
                fileDb.ReadAll(rows =>
                {
                    foreach (var row in rows)
                    {
                        var container = new ExternalIdDocumentContainer(encoding.GetString(row.bytes).SplitExternalId(), row.id);
                        bag.Add(container);
                    }
                });
                _indexContainerExternalId.Init(bag);
                _isLoadAll = true;
            }
        }

        public static unsafe Tuple<long, string>[] ReadDataFromBytes(byte[] bytes, int stringSize = 32)
        {
            if (bytes.Length == 0)
                return Array.Empty<Tuple<long, string>>();
            var bytesLength = bytes.Length;
            var oneRowLength = stringSize + 8;
            var count = bytesLength / oneRowLength;
            var strings = new Tuple<long, string>[count];

            int pos = 0;
            int num = 0;
            while (count > num)
            {
                var item = strings[num];

                fixed (byte* p = &bytes[pos])
                {
                    var id = *(long*)p;
                }

                fixed (byte* p = &bytes[pos + 8])
                {
                    var id = new string((sbyte*)p, 0, 32, Encoding.UTF8);
                }

                Interlocked.Increment(ref num);
                pos += oneRowLength;
            }
            return strings;
        }

        public bool ContainsId(long id)
        {
            // Asks the file database, not the cache, so pairs still waiting in the queue are not
            // seen here.
            return FileDataBaseExternalIds.ContainsKey(id);
        }

        /// <summary>
        /// The in-memory index is updated when it already knows the id or holds the whole table. Every pair is queued
        /// for the next Save, and Count grows by one per call however many docIds are passed.
        /// </summary>
        public void Add(string id, IEnumerable<long> docIds)
        {
            _wasChanged = true;
            if (_isLoadAll || _indexContainerExternalId.Contains(id))
                _indexContainerExternalId.Add(id, docIds);
            lock (_lockNew)
            {
                _count++;
                foreach (var docId in docIds)
                {
                    _newDocIds.Add(Tuple.Create(id, docId));
                }
            }
        }

        /// <summary>
        /// Same steps as the IEnumerable overload: the cache is updated when the id is known or the
        /// table is loaded, then one pair is queued per document id and Count grows by one.
        /// </summary>
        public void Add(string id, long[] docIds)
        {
            _wasChanged = true;

            if (_isLoadAll || _indexContainerExternalId.Contains(id))
                _indexContainerExternalId.Add(id, docIds);

            lock (_lockNew)
            {
                _count++;
                foreach (var docId in docIds)
                {
                    _newDocIds.Add(Tuple.Create(id, docId));
                }
            }
        }

        /// <summary>
        /// The stored header count plus one per Add call since the last open; it is not recomputed
        /// from the rows.
        /// </summary>
        public long Count => _count;
    }
}
