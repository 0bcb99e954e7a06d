/*
 * Maps document ids to external id strings and back, keeping both on disk: a file database holds
 * one row per document id with the external id as UTF-8 bytes, and a hash index on disk maps
 * hashes of external ids to candidate document ids. The database opens lazily through
 * FileDataBaseExternalIds, and the hash index through EnsureHashIndex. Add records pairs in a
 * pending in-memory list and, when the hash index is already open, in that index too. Save takes
 * the pending list through GetNewIds, writes it to the database and flushes the index. Find(ids)
 * looks up hash candidates and checks them against the stored strings through Find(long ids), then
 * adds matches from the pending list that are not yet saved.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.FileDataBases;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.Interfaces;
using Bralanor.Search.Core.Repositories.Interfaces;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;

namespace Bralanor.Search.Core.Repositories
{
    internal sealed class DiskDocumentExternalIdsRepository : IDocumentExternalIdsRepository
    {
        private readonly string _folder;

        /// <summary>
        /// In-memory lookup that Find(long ids) checks before the database; it is filled by
        /// ReadAllData, and Add updates only ids it already holds.
        /// </summary>
        private IndexContainerExternalId _indexContainerExternalId;

        private bool _isLoadAll;
        private readonly object _lockDict = new object();

        private string _name = "ExternalIds";
        private readonly object _lockFile = new object();
        private readonly object _lockInstance = new object();
        /// <summary>
        /// Pending (external id, document id) pairs not yet written to the database, guarded by
        /// _lockNew; GetNewIds swaps in a fresh list to take them.
        /// </summary>
        private List<Tuple<string, long>> _newDocIds = new List<Tuple<string, long>>();
        private readonly object _lockNew = new object();

        private bool _reindex;
        private IFileDataBaseV4 _fileDataBaseExternalIds;
        /// <summary>
        /// Double-checked lock: the unlocked null test is the fast path, and the second test inside
        /// the lock keeps two threads from opening the database twice.
        /// </summary>
        private IFileDataBaseV4 FileDataBaseExternalIds
        {
            get
            {
                if (_fileDataBaseExternalIds == null)
                {
                    lock (_lockInstance)
                    {
                        if (_fileDataBaseExternalIds == null)
                        {
                            var fileDataBaseExternalIds = new FileDb4Incremental(_folder, _name);
                            // Headers and count are loaded before the field is assigned, so
                            // another thread's fast path never returns a database that is only
                            // partly loaded.
                            Load(fileDataBaseExternalIds);

                            _fileDataBaseExternalIds = fileDataBaseExternalIds;
                            _reindex = !FileDb4Incremental.IsExists(_folder, _name);
                        }
                    }
                }

                return _fileDataBaseExternalIds;
            }
        }

        private readonly object _lockChanges = new object();

        private readonly object _lockHash = new object();

        /// <summary>
        /// Null until EnsureHashIndex opens or builds it; it is replaced and disposed only while
        /// _lockHash is held.
        /// </summary>
        private ExternalIdHashIndex _hashIndex;



        /// <summary>
        /// Performs no IO; the database and the hash index both open on first use.
        /// </summary>
        public DiskDocumentExternalIdsRepository(string folder)
        {
            _folder = folder;
            _indexContainerExternalId = new IndexContainerExternalId(100);
        }


        /// <summary>
        /// Disposes the hash index and closes the database, so the next access through the property
        /// or EnsureHashIndex reopens them from disk.
        /// </summary>
        public void Clear()
        {
            lock (_lockHash)
            {
                _hashIndex?.Dispose();
                _hashIndex = null;
            }

            _fileDataBaseExternalIds?.Close(false);
            _fileDataBaseExternalIds = null;

            _indexContainerExternalId = new IndexContainerExternalId(100);
            _count = 0;
        }

        /// <summary>
        /// Returns document ids for the given external ids. Null entries are dropped and duplicates
        /// collapse under ordinal comparison, so ["A","A",null] is looked up as {"A"}. Disk matches
        /// come first in candidate order, then pending ones, and each document id appears once.
        /// </summary>
        public List<long> Find(IList<string> ids)
        {
            var result = new List<long>();
            if (ids == null || ids.Count == 0)
                return result;

            var set = new HashSet<string>(ids.Where(x => x != null), StringComparer.Ordinal);
            if (set.Count == 0)
                return result;

            // 1) on-disk индекс: hash → кандидаты → подтверждение по фактическим ExternalId
            //    (исключает коллизии).
            var hashIndex = EnsureHashIndex();
            // One shared list collects the candidates for every requested id; since hashes can
            // collide, they are only candidates until checked.
            var candidates = new List<long>();
            foreach (var id in set)
                hashIndex.Find(ExternalIdHashIndex.Hash(id), candidates);

            var emitted = new HashSet<long>();
            if (candidates.Count > 0)
            {
                // A document can be a candidate more than once, for example when two requested ids
                // share a hash, so duplicates are removed before the read.
                var distinctCandidates = candidates.Distinct().ToArray();
                var verified = Find(distinctCandidates);
                foreach (var id in distinctCandidates)
                {
                    // A candidate is kept only if its stored external id is really one of those
                    // requested; candidates with no stored row are missing from verified and are
                    // dropped.
                    if (verified.TryGetValue(id, out var externalId)
                        && set.Contains(externalId)
                        && emitted.Add(id))
                    {
                        result.Add(id);
                    }
                }
            }

            // 2) in-memory дельта (еще не сохранена):
            List<Tuple<string, long>> delta;
            lock (_lockNew)
            {
                // Copies the list under the lock so the loop below does not race with a concurrent
                // Add or with GetNewIds swapping the list.
                delta = _newDocIds.ToList();
            }

            foreach (var tuple in delta)
            {
                if (tuple == null)
                    continue;
                var id = tuple.Item1;
                // Pending entries hold the string exactly as passed to Add, while stored values
                // pass through SplitExternalId when read, so both forms are tested.
                if (!set.Contains(id) && !set.Contains(id.SplitExternalId()))
                    continue;
                if (emitted.Add(tuple.Item2))
                    result.Add(tuple.Item2);
            }

            return result;
        }

        /// <summary>
        /// Открывает (и при первом обращении строит) on-disk ExternalId-индекс.
        /// Если файла индекса нет — строит его из уже существующей БД ExternalIds.
        /// </summary>
        private ExternalIdHashIndex EnsureHashIndex()
        {
            // Lock-free fast path once the index is published; the check is repeated inside the
            // lock.
            var idx = _hashIndex;
            if (idx != null)
                return idx;

            lock (_lockHash)
            {
                if (_hashIndex != null)
                    return _hashIndex;

                // Reading the property opens the database first, since both the build and the
                // catch-up below read it.
                var db = FileDataBaseExternalIds;
                if (!ExternalIdHashIndex.Exists(_folder, _name))
                {
                    // Capacity is the row count plus one, at least 16 and capped at int.MaxValue:
                    // 0 rows gives 16, 1000 rows gives 1001.
                    var records = new List<(ulong, long)>(
                        (int)System.Math.Min(System.Math.Max(db.Count + 1L, 16L), int.MaxValue));
                    ReadStoredExternalIds(db, db.Values.Select(x => x.id),
                        (id, externalId) => records.Add((ExternalIdHashIndex.Hash(externalId), id)));
                    ExternalIdHashIndex.Create(_folder, _name, records);
                }

                var index = ExternalIdHashIndex.Open(_folder, _name);
                try
                {
                    // Инкрементальное дополнение: только записи с id > MaxId индекса.
                    var covered = index.MaxId;
                    // Rows with id at or below the index's MaxId are taken as already indexed.
                    // With MaxId 500 and stored ids 1 to 520, only 501 to 520 are read and added.
                    var uncovered = db.Count > 0
                        ? db.Values.Select(x => x.id).Where(id => id > covered).ToList()
                        : new List<long>(0);
                    if (uncovered.Count > 0)
                    {
                        ReadStoredExternalIds(db, uncovered,
                            (id, externalId) => index.Add(ExternalIdHashIndex.Hash(externalId), id));
                        index.Flush();
                    }

                    // Догнать дельту: записи, добавленные этим процессом (Add),
                    // но еще не залитые в индекс.
                    lock (_lockNew)
                    {
                        // Entries added while the index was still null were skipped by
                        // AddToHashIndex, so they are added here. They are hashed from the split
                        // form, as in AddToHashIndex.
                        foreach (var tuple in _newDocIds)
                        {
                            if (tuple != null)
                                index.Add(ExternalIdHashIndex.Hash(tuple.Item1.SplitExternalId()), tuple.Item2);
                        }
                    }
                }
                catch
                {
                    // On failure the opened index is disposed and _hashIndex stays null, so the
                    // next call retries from the start.
                    index.Dispose();
                    throw;
                }

                // Published only after the catch-up steps, so the fast path never sees an index
                // that is missing rows.
                _hashIndex = index;
                return index;
            }
        }

        /// <summary>
        /// Читает записи БД пачками и отдает каждую как (docId, ExternalId).
        /// Пустые записи пропускаются.
        /// </summary>
        private static void ReadStoredExternalIds(IFileDataBaseV4 fileDb, IEnumerable<long> ids,
            Action<long, string> action)
        {
            // Ids are read in batches of 50000. For 120000 ids, the reads are 50000, 50000, then
            // 20000 from the final flush; an empty batch makes no read.
            var batch = new List<long>(50000);
            var encoding = Encoding.UTF8;
            Action flush = () =>
            {
                if (batch.Count == 0)
                    return;

                fileDb.Read(batch, rows =>
                {
                    foreach (var row in rows)
                    {
                        if (row?.bytes == null)
                            continue;
                        // Stored bytes are decoded as UTF-8 and then passed through
                        // SplitExternalId, the same form that Find(ids) compares against.
                        action(row.id, encoding.GetString(row.bytes).SplitExternalId());
                    }
                });
                batch.Clear();
            };

            foreach (var id in ids)
            {
                batch.Add(id);
                if (batch.Count >= 50000)
                    flush();
            }
            flush();
        }

        /// <summary>
        /// Resolves document ids to external ids, first from the in-memory container and then from
        /// the database for the misses; ids with no row anywhere are left out of the result.
        /// </summary>
        public IDictionary<long, string> Find(IEnumerable<long> ids)
        {
            var arrayIds = ids as long[] ?? ids.ToArray();
            var result = _indexContainerExternalId.Find(arrayIds);
            List<long> findIds = null;

            foreach (var id in arrayIds)
            {
                if (!result.ContainsKey(id))
                    (findIds ?? (findIds = new List<long>())).Add(id);
            }

            if (findIds != null)
            {
                var encoding = Encoding.UTF8;
                // Misses are deduplicated, because repeated input ids add the same miss more than
                // once; rows read are written into the dictionary returned by the container.
                FileDataBaseExternalIds.Read(findIds.Distinct().ToList(), rows =>
                {
                    foreach (FileRow row in rows)
                    {
                        result[row.id] = encoding.GetString(row.bytes).SplitExternalId();
                    }
                });
            }

            return result;
        }

        /// <summary>
        /// Hands the pending pairs to the caller and replaces the list, so the same pair is never
        /// returned twice; Adds made after the swap go into the new list. Returns an empty array if
        /// nothing was ever added or nothing is pending.
        /// </summary>
        public Tuple<string, long>[] GetNewIds()
        {
            if (!_wasChanged)
            {
                lock (_lockChanges)
                {
                    if (!_wasChanged)
                        return new Tuple<string, long>[0];
                }
            }

            // The unlocked check is a fast path; the check is repeated under _lockNew because
            // another caller may have taken the list in between.
            if (_newDocIds.FastAny())
            {
                lock (_lockNew)
                {
                    if (_newDocIds.FastAny())
                    {
                        var res = _newDocIds.ToArray();
                        _newDocIds = new List<Tuple<string, long>>();
                        return res;
                    }
                }
            }

            return new Tuple<string, long>[0];
        }

        /// <summary>
        /// Writes under _lockFile so two saves never write to the database at once; the hash index
        /// already holds these entries from Add or EnsureHashIndex, so it only needs flushing.
        /// </summary>
        public void Save()
        {
            var items = GetNewIds();
            if (items.FastAny())
            {
                lock (_lockFile)
                {
                    SaveNew(items);
                    lock (_lockHash)
                        _hashIndex?.Flush();
                }
            }
        }

        /// <summary>
        /// Each pair becomes one row keyed by document id and holding the raw UTF-8 external id;
        /// SplitExternalId is applied only when rows are read back. Null pairs are skipped.
        /// </summary>
        private void SaveNew(Tuple<string, long>[] tuples)
        {
            var fileRows = new List<FileRow>();

            foreach (var tuple in tuples)
            {
                if (tuple == null)
                    continue;
                fileRows.Add(new FileRow
                {
                    id = tuple.Item2,
                    bytes = Encoding.UTF8.GetBytes(tuple.Item1)
                });
            }

            FileDataBaseExternalIds.Write(fileRows);
        }

        public void Load()
        {
            // Открывает БД ExternalIds и on-disk hash-индекс.
            var _ = FileDataBaseExternalIds.Count;
            // Builds the hash index if its file is missing, otherwise opens it and catches up, so
            // the first Find does not pay that cost.
            EnsureHashIndex();
        }

        private void Load(IFileDataBaseV4 fileDb)
        {
            fileDb.LoadHeaders(1000);
            // Sets _count to the database's row count each time the database is opened.
            _count = fileDb.Count;
        }

        /// <summary>
        /// Loads every stored row into the in-memory container once; the flag is set only after
        /// Init, so a thread passing the first check always sees a filled container.
        /// </summary>
        private void ReadAllData(IFileDataBaseV4 fileDb)
        {
            if (_isLoadAll)
                return;

            lock (_lockDict)
            {
                if (_isLoadAll)
                    return;

                var count = fileDb.Count;
                var encoding = Encoding.UTF8;
                var bagValues = new List<ExternalIdDocumentContainer>((int)count);
                fileDb.ReadAll(rows =>
                {
                    foreach (var row in rows)
                    {
                        var terms = encoding.GetString(row.bytes).SplitExternalId();
                        var context = new ExternalIdDocumentContainer(terms, row.id);
                        bagValues.Add(context);
                    }
                });

                _indexContainerExternalId.Init(bagValues);
                _isLoadAll = true;
            }
        }

        /// <summary>
        /// Decodes fixed-width records of an 8-byte integer followed by stringSize bytes of UTF-8.
        /// With the default of 32, each record is 40 bytes: 100 bytes give 2 records, and the 20
        /// left over are ignored.
        /// </summary>
        public static Tuple<long, string>[] ReadDataFromBytes(byte[] bytes, int stringSize = 32)
        {
            if (bytes == null || bytes.Length == 0 || stringSize < 0)
                return new Tuple<long, string>[0];

            var lineSize = stringSize + 8;
            var countItems = bytes.Length / lineSize;
            var res = new Tuple<long, string>[countItems];
            for (var index = 0; index < countItems; index++)
            {
                var offset = index * lineSize;
                // BitConverter reads the integer in the machine's byte order.
                var longValue = BitConverter.ToInt64(bytes, offset);
                var str = Encoding.UTF8.GetString(bytes, offset + 8, stringSize);
                // Trailing NUL padding is removed from the fixed-width string field.
                var item = Tuple.Create(longValue, str.TrimEnd('\0'));

                res[index] = item;
            }

            return res;
        }

        /// <summary>
        /// Set from the database row count on open, then raised by one for each Add call, whatever
        /// the number of document ids.
        /// </summary>
        private long _count;
        /// <summary>
        /// Set by Add; until then GetNewIds returns an empty array without taking _lockNew.
        /// </summary>
        private bool _wasChanged;

        /// <summary>
        /// Checks the database only, so pairs added but not yet saved are not found here.
        /// </summary>
        public bool ContainsId(long id)
        {
            return FileDataBaseExternalIds.ContainsKey(id);
        }

        public void Add(string id, IEnumerable<long> docIds)
        {
            // The sequence is made into an array once, so it is enumerated a single time before
            // being reused.
            var items = docIds as long[] ?? docIds.ToArray();
            Add(id, items);
        }

        /// <summary>
        /// Добавляет ExternalId в уже открытый on-disk индекс (если он открыт).
        /// </summary>
        private void AddToHashIndex(string id, long[] docIds)
        {
            lock (_lockHash)
            {
                var index = _hashIndex;
                if (index == null)
                    return;

                var hash = ExternalIdHashIndex.Hash(id.SplitExternalId());
                foreach (var docId in docIds)
                    index.Add(hash, docId);
            }
        }

        /// <summary>
        /// Updates the container, then the pending list, then the hash index. For example, Add("X",
        /// [5, 6]) queues ("X",5) and ("X",6) and raises _count by one.
        /// </summary>
        public void Add(string id, long[] docIds)
        {
            _wasChanged = true;

            if (_indexContainerExternalId.Contains(id))
            {
                _indexContainerExternalId.Add(id, docIds);
            }

            {
                lock (_lockNew)
                {
                    _count++;
                    foreach (var docId in docIds)
                        _newDocIds.Add(new Tuple<string, long>(id, docId));
                }
            }

            AddToHashIndex(id, docIds);
        }

        public long Count => _count;

    }
}
