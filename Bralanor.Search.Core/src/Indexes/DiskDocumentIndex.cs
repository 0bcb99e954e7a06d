/*
 * Keeps the documents of one folder in a single-shard index, and converts a folder in the previous
 * on-disk format into that index. The constructor runs PrepareLegacy before it opens the shard, so
 * any old files are first moved into a Legacy subfolder. The first call to IsMigrated then starts
 * Migrate on a background task. Migrate waits for the shard, replays the legacy documents and the
 * legacy journal through Save, and renames Legacy away when it finishes. Saves, deletes, exports
 * and imports go through EnsureMigrated, so they block until the conversion has finished or throw
 * if it failed. Searches, gets and term lookups are passed to the shard straight away.
 * _migrationPending, _migrationTask and _migrationError carry the conversion state between these
 * paths, and task creation is guarded by _migrationSync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Repositories;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Terms.Selectors;
using Bralanor.Search.Core.Indexes.Requests;

namespace Bralanor.Search.Core.Indexes
{
    public sealed class DiskDocumentIndex : DocumentIndexBase, IDocumentIndex, IDocumentIndexTerm, IDisposable
    {
        internal const string LegacyFolderName = "Legacy";
        private const string LegacyDoneFolderName = "Legacy.done";
        private const string MetaFileName = "Meta.info";
        private const string LegacyMetaFileName = "Meta.legacy";
        private const string LegacyShortDocumentsFile = "ShortDocuments.idb";

        /// <summary>
        /// The single-shard engine that the public members forward to. It is created only after
        /// PrepareLegacy has moved any old files out of the folder.
        /// </summary>
        private readonly ShardDocumentIndex _index;
        private readonly string _folderName;
        private readonly string _legacyFolder;
        private readonly ILocalLogger _localLogger;
        private readonly ITermRepository _externalTermRepository;
        private readonly object _migrationSync = new object();
        private readonly object _filterSync = new object();
        /// <summary>
        /// True while a Legacy folder is waiting to be converted. It is volatile so that the
        /// unlocked first check in IsMigrated and the read in IndexState see the write Migrate
        /// makes from its own thread.
        /// </summary>
        private volatile bool _migrationPending;
        /// <summary>
        /// Set once, under _migrationSync, by the first IsMigrated call that finds a conversion
        /// pending. Nothing here resets it, so a failed conversion is not started again in this
        /// instance.
        /// </summary>
        private Task _migrationTask;
        /// <summary>
        /// Message of the exception that ended Migrate. Once it is set, IndexState reports Error
        /// and EnsureMigrated throws.
        /// </summary>
        private string _migrationError;
        /// <summary>
        /// Created lazily by the Filter property.
        /// </summary>
        private DocumentFilterRepository _filter;

        public DiskDocumentIndex(string folderName, string name) : this(folderName, name, new IndexWordSelector())
        { }

        public DiskDocumentIndex(string folderName, string name, IWordSelector wordSelector) : this(folderName, name, new DefaultMorphology(wordSelector), null, wordSelector)
        { }

        public DiskDocumentIndex(string folderName, string name, IMorphology morphology) : this(folderName, name, morphology, null, new IndexWordSelector())
        { }

        public DiskDocumentIndex(string folderName, string name, IMorphology morphology, IWordSelector wordSelector, ILocalLogger localLogger = null) : this(folderName, name, morphology, null, wordSelector, localLogger)
        { }

        public DiskDocumentIndex(string folderName, string name, IMorphology morphology, ITermRepository termRepository, IWordSelector wordSelector, ILocalLogger localLogger = null) : base(termRepository, morphology, wordSelector)
        {
            // With an empty or null name the folder itself is used: ("data", "") gives "data",
            // while ("data", "news") gives data and news combined with the platform separator.
            _folderName = (string.IsNullOrEmpty(name) ? folderName : Path.Combine(folderName, name));
            _legacyFolder = Path.Combine(_folderName, LegacyFolderName);
            _localLogger = localLogger;
            _externalTermRepository = termRepository;

            if (!Directory.Exists(_folderName))
                Directory.CreateDirectory(_folderName);

            // Must run before the shard is created, so the shard does not open the files of the
            // previous format that are left in the folder.
            PrepareLegacy();

            // PrepareLegacy has already renamed any old Meta.info to Meta.legacy inside Legacy, so
            // a converted folder gets a fresh file here.
            var info = Path.Combine(_folderName, MetaFileName);
            if (!File.Exists(info))
                File.WriteAllText(info, "0", System.Text.Encoding.UTF8);

            // The shard gets the same folder and name as this wrapper, is built as one shard, and
            // shares the optional external term repository.
            _index = ShardDocumentIndex.Create(new ShardSettings(folderName, name, ShardSize.One), morphology, wordSelector, localLogger, termRepository);
        }

        /// <summary>
        /// Decides what to do with the previous format before the current engine is opened.
        /// </summary>
        private void PrepareLegacy()
        {
            // A Legacy.done left behind means a finished conversion whose cleanup failed. It is
            // only removed, never read.
            var done = Path.Combine(_folderName, LegacyDoneFolderName);
            if (Directory.Exists(done))
                TryDeleteDirectory(done);

            // The legacy documents file in the folder root marks a folder that has not been
            // converted yet.
            if (File.Exists(Path.Combine(_folderName, LegacyShortDocumentsFile)))
            {
                //the previous format was found - it is parked so the current engine can start
                //fresh and, once everything is read, its files are indexed into it
                Directory.CreateDirectory(_legacyFolder);
                // Only top-level files are moved. Meta.sinfo stays in place, and subfolders other
                // than Temp stay where they are.
                foreach (var file in Directory.GetFiles(_folderName))
                {
                    var name = Path.GetFileName(file);
                    if (string.Equals(name, "Meta.sinfo", StringComparison.OrdinalIgnoreCase))
                        continue;

                    //META.info names the format version: it must not describe the fresh index
                    var legacyName = string.Equals(name, MetaFileName, StringComparison.OrdinalIgnoreCase) ? LegacyMetaFileName : name;
                    File.Move(file, Path.Combine(_legacyFolder, legacyName));
                }

                // Files in Temp are moved into Legacy/Temp, where MigrateJournal reads them. The
                // empty Temp folder itself remains.
                var tempFolder = Path.Combine(_folderName, "Temp");
                if (Directory.Exists(tempFolder))
                {
                    var legacyTemp = Path.Combine(_legacyFolder, "Temp");
                    Directory.CreateDirectory(legacyTemp);
                    foreach (var file in Directory.GetFiles(tempFolder))
                        File.Move(file, Path.Combine(legacyTemp, Path.GetFileName(file)));
                }

                _localLogger?.Info(_folderName + ": index in the previous format moved to " + _legacyFolder + " for conversion");
            }
            else if (Directory.Exists(_legacyFolder))
            {
                //a conversion was interrupted: the fresh files it may have left are dropped and
                //the conversion starts again from what is still there
                var legacyIndex = Path.Combine(_folderName, "0");
                // The subfolder "0" and the files in Temp are treated as output left by the
                // interrupted run. Legacy itself is kept intact, so its documents are read again
                // from the start.
                if (Directory.Exists(legacyIndex))
                    Directory.Delete(legacyIndex, true);

                var legacyTemp = Path.Combine(_folderName, "Temp");
                if (Directory.Exists(legacyTemp))
                    foreach (var file in Directory.GetFiles(legacyTemp))
                        File.Delete(file);

                _localLogger?.Warn(_folderName + ": conversion of the previous format was interrupted, restarting it");
            }

            // Both branches leave Legacy in place, so a conversion is pending exactly when that
            // folder exists, whether it was just created or left by an earlier run.
            _migrationPending = Directory.Exists(_legacyFolder);
        }

        private bool IsMigrated()
        {
            //the conversion of the previous format starts as soon as the engine is usable,
            //and the answers are read back once it has reported it is done
            if (!_migrationPending)
                return true;

            lock (_migrationSync)
            {
                // Checked again under the lock because Migrate may have cleared the flag after the
                // first, unlocked read.
                if (!_migrationPending)
                    return true;
                // Only the first caller creates the task. Later callers get false without starting
                // another one, and that includes callers after a failed conversion.
                if (_migrationTask == null)
                    _migrationTask = Task.Run(Migrate);
            }
            // Still false even though a task was just started. Callers that need the converted
            // data wait in EnsureMigrated.
            return false;
        }

        /// <summary>
        /// Makes sure the previous format has already been read back, so an answer never
        /// misses the documents sitting in the legacy folder.
        /// </summary>
        private void EnsureMigrated()
        {
            // Returns at once when nothing is pending. Otherwise IsMigrated has made sure the
            // conversion task exists.
            if (IsMigrated())
                return;

            // Polls every 100 ms until the shard is ready or has failed. A failed shard makes
            // Migrate record an error, which is thrown below.
            while (!_index.IsReady && _index.IndexState != IndexState.Error)
                System.Threading.Thread.Sleep(100);

            // Migrate catches its own exceptions, so waiting on the task does not throw. A failure
            // shows up only through _migrationError.
            Task task;
            lock (_migrationSync)
                task = _migrationTask;
            task?.Wait();

            if (_migrationError != null)
                throw new InvalidOperationException(_folderName + ": conversion of the previous format failed: " + _migrationError);
        }

        /// <summary>
        /// Reads the previous format and feeds it into the current engine. Every document
        /// goes through the ordinary indexing path, so morphology and term analysis end up
        /// exactly as if they had been indexed this way from the start and, once the folder
        /// is committed, nothing that references the old term identifiers remains.
        /// </summary>
        private void Migrate()
        {
            try
            {
                // Polls the shard until it is ready. An error state aborts with the shard's
                // message, which the catch below records.
                while (!_index.IsReady)
                {
                    if (_index.IndexState == IndexState.Error)
                        throw new InvalidOperationException(_index.ErrorMessage);
                    System.Threading.Thread.Sleep(100);
                }

                // The conversion writes directly into the one shard the index holds.
                var shard = _index.SingleShard;

                using (new TimingLog(_localLogger, "Convert index " + _folderName, 1000))
                {
                    //one check for the whole conversion, see InternalDiskDocumentIndex
                    shard.BeginDeferredVersionCheck();
                    try
                    {
                        // Documents go first and the journal second, so journal entries saved
                        // later replace older versions of the same documents.
                        MigrateDocuments(shard);
                        MigrateJournal(shard);

                        // The sync must report success. Otherwise the conversion counts as failed
                        // and Legacy stays in place for the next start.
                        if (!shard.SyncIndex(IndexState.Ready, true))
                            throw new InvalidOperationException("Shard sync failed: " + shard.ErrorMessage);
                    }
                    finally
                    {
                        // The deferred check is ended and awaited even when the conversion failed.
                        shard.EndDeferredVersionCheck().Wait();
                    }
                }

                //the documents are once more in the main index, the rest is no longer needed
                var doneFolder = Path.Combine(_folderName, LegacyDoneFolderName);
                // Legacy is renamed before the pending flag is cleared. If the process stops right
                // after the rename, the next start finds only Legacy.done, deletes it and does not
                // convert again.
                Directory.Move(_legacyFolder, doneFolder);
                // From here on, IsMigrated, IsReady and IndexState report the index as converted.
                _migrationPending = false;

                // Deletion is best effort. A leftover folder is removed by PrepareLegacy at the
                // next construction.
                TryDeleteDirectory(doneFolder);
                _localLogger?.Info(_folderName + ": conversion of the previous format completed");
            }
            catch (Exception ex)
            {
                // The pending flag stays true, so IsReady stays false, IndexState reports Error,
                // and each EnsureMigrated call throws with this message.
                _migrationError = ex.Message;
                _localLogger?.Error(_folderName + ": conversion of the previous format failed: " + ex.Message, ex);
            }
        }

        private void MigrateDocuments(InternalDiskDocumentIndex shard)
        {
            // A Legacy folder without the documents file goes straight on to the journal.
            if (!File.Exists(Path.Combine(_legacyFolder, LegacyShortDocumentsFile)))
                return;

            var newTerms = shard.TermRepository;
            var oldTerms = _externalTermRepository;
            FileTermRepository oldTermRepository = null;

            // Without an external repository, the old term ids are resolved from the term files
            // moved into Legacy. That repository is polled every 100 ms until it is ready.
            if (oldTerms == null)
            {
                //the repository of the previous format
                oldTermRepository = new FileTermRepository(_legacyFolder, _localLogger);
                oldTerms = oldTermRepository;
                while (!oldTerms.IsReady())
                    System.Threading.Thread.Sleep(100);
            }

            // When the external repository is also the shard's repository, the old ids are already
            // valid and documents are saved unchanged. Otherwise termMap caches the new term for
            // each old id.
            var termMap = ReferenceEquals(oldTerms, newTerms) ? null : new ConcurrentDictionary<long, Term>();

            var deleted = new FileDataBaseDeleted(_legacyFolder, "Deleted", _localLogger);
            var documents = new FileDataBaseIncremental(_legacyFolder, "ShortDocuments", _localLogger);
            try
            {
                // Deleted ids are loaded first so that removed documents are skipped during the
                // export.
                deleted.LoadHeaders(300);
                // Export hands over rows in batches. Each batch is filtered, remapped and saved
                // with a single Save call.
                documents.Export(rows =>
                {
                    var list = new List<IndexDocument>(rows.Count);
                    foreach (var row in rows)
                    {
                        // Rows with no payload, or whose id is in the deleted set, are not
                        // converted.
                        if (row?.bytes == null || deleted.ContainsKey(row.id))
                            continue;

                        IndexDocument document;
                        // A row that cannot be parsed is logged with its row id and skipped, so
                        // one bad row does not stop the conversion.
                        try { document = DocumentExtensions.MapFromShort(System.Text.Encoding.UTF8.GetString(row.bytes)); }
                        catch (Exception ex)
                        {
                            _localLogger?.Error($"{_folderName}: cannot read legacy document {row.id}: {ex.Message}", ex);
                            continue;
                        }

                        // Documents marked deleted, or lacking an external id or fields, cannot be
                        // saved and are skipped.
                        if (document == null || document._documentType == DocumentType.Deleted)
                            continue;
                        if (string.IsNullOrEmpty(document.ExternalId) || document._fields == null || document._fields.Count == 0)
                            continue;

                        // A document that had terms but keeps no remapped term in any field is dropped.
                        if (termMap != null && !RemapTerms(document, oldTerms, newTerms, termMap))
                            continue;

                        list.Add(document);
                    }

                    // Batches in which every row was skipped are not saved.
                    if (list.Count > 0)
                        shard.Save(list);
                });
            }
            finally
            {
                // Both databases are closed even after a failure. The term repository is disposed
                // only if it was opened here; an external one is left open.
                documents.Close(false);
                deleted.Close();
                oldTermRepository?.Dispose();
            }
        }

        /// <summary>
        /// Swaps old term ids for new ones by matching word values. Returns true if at least
        /// one field ends up with terms, or if no field had terms to begin with.
        /// </summary>
        private static bool RemapTerms(IndexDocument document, ITermRepository oldTerms, ITermRepository newTerms, ConcurrentDictionary<long, Term> termMap)
        {
            // Starts true only when no field has terms, so a document without any terms is kept as
            // it is.
            var changed = document._fields.All(f => f.Terms == null || f.Terms.Length == 0);
            foreach (var field in document._fields)
            {
                var terms = field.Terms;
                if (terms == null || terms.Length == 0)
                    continue;

                var list = new List<IndexFieldTerm>(terms.Length);
                foreach (var term in terms)
                {
                    if (term == null)
                        continue;

                    // The cache also holds null for an old id whose term is missing or has no
                    // value, so such ids are looked up in the old repository only once.
                    if (!termMap.TryGetValue(term._termId, out var mapped))
                    {
                        var oldTerm = oldTerms.Get(term._termId);
                        // The new id is found or created from the old term's word value, which is
                        // what links the two repositories.
                        mapped = string.IsNullOrEmpty(oldTerm?.Value) ? null : newTerms.GetOrAdd(oldTerm.Value, true);
                        //concurrent saves may race on the same word: both resolve to the same id,
                        //the only cost of the later write is a harmless cache miss
                        termMap[term._termId] = mapped;
                    }

                    // A term that could not be resolved is dropped from its field, while the other
                    // terms of that field are kept.
                    if (mapped == null)
                        continue;

                    // Position, start index and length are copied unchanged, so offsets stay as
                    // they were. Only the id and the word change.
                    list.Add(new IndexFieldTerm
                    {
                        _termId = mapped.Id,
                        _position = term._position,
                        _startIndex = term._startIndex,
                        _length = term._length,
                        _word = mapped.Value
                    });
                }

                // Example: a field with old ids 5 and 7, where 7 has no value in the old
                // repository, ends with a single term for 5 and makes the result true. If neither
                // id resolves, the field's array becomes empty, and if no other field keeps a term
                // the method returns false and the document is dropped.
                field._terms = list.ToArray();
                changed |= list.Count > 0;
            }
            return changed;
        }

        private void MigrateJournal(InternalDiskDocumentIndex shard)
        {
            // Journal files come from Legacy/Temp, where PrepareLegacy moved them.
            var journalFolder = Path.Combine(_legacyFolder, "Temp");
            if (!Directory.Exists(journalFolder))
                return;

            //a later file overrides an earlier one, so files are fed oldest first
            foreach (var file in Directory.GetFiles(journalFolder, "*.idb").OrderBy(File.GetLastWriteTimeUtc).ToList())
            {
                // Each journal is opened by its file name without extension and closed in finally.
                // If its export throws, the exception ends the conversion.
                var journal = new FileDataBaseIncremental(journalFolder, Path.GetFileNameWithoutExtension(file), _localLogger);
                try
                {
                    journal.Export(rows =>
                    {
                        //everything that still needed saving is re-indexed: the documents are
                        //allowed to be somewhat newer than the search index anyway
                        var list = DocumentExtensions.Map(rows, false, null)
                            .Where(x => x != null
                                && !string.IsNullOrEmpty(x.ExternalId)
                                && x._fields != null && x._fields.Count > 0)
                            .ToList();
                        if (list.Count > 0)
                            shard.Save(list);
                    });
                }
                finally
                {
                    journal.Close(false);
                }
            }
        }

        private void TryDeleteDirectory(string folder)
        {
            // Recursive delete whose failure is only logged as a warning, so cleanup does not make
            // construction or conversion fail.
            try { Directory.Delete(folder, true); }
            catch (Exception ex) { _localLogger?.Warn(folder + ": cannot delete: " + ex.Message); }
        }

        public bool IsReady
        {
            get
            {
                // Reading IsReady also starts a pending conversion. It stays false until that
                // conversion completes, and it also stays false after a failed one.
                if (!_index.IsReady)
                    return false;
                return IsMigrated();
            }
        }

        public IndexState IndexState
        {
            get
            {
                // A conversion failure overrides whatever state the shard reports.
                if (_migrationError != null)
                    return IndexState.Error;
                var state = _index.IndexState;
                // While a conversion is pending, a ready shard is reported as LoadIndex, so
                // callers do not take the partly filled index as complete.
                return (_migrationPending && state == IndexState.Ready) ? IndexState.LoadIndex : state;
            }
        }

        public string ErrorMessage => _migrationError ?? _index.ErrorMessage;

        /// <summary>
        /// The external repository if one was given, otherwise the shard's own repository.
        /// </summary>
        public override ITermRepository TermRepository => _externalTermRepository ?? _index.SingleShard.TermRepository;

        public IndexState State()
        {
            return IndexState;
        }

        public void Save(IndexDocument[] items)
        {
            // Blocks until the conversion is done and throws InvalidOperationException if it
            // failed, before anything is written.
            EnsureMigrated();
            _index.Save(items);
        }

        public void Save(List<IndexDocument> items)
        {
            EnsureMigrated();
            _index.Save(items);
        }

        /// <summary>
        /// Previous format API: documents are indexed by Save immediately, there is no
        /// separate document collection to merge any more.
        /// </summary>
        [Obsolete("Use Save: documents are indexed when they are saved", false)]
        public void AddToIndex(List<IndexDocument> documents)
        {
            // A null or empty list is ignored without waiting for the conversion.
            if (documents == null || documents.Count == 0)
                return;
            Save(documents);
        }

        [Obsolete("Use Save: documents are indexed when they are saved", false)]
        public void AddToIndexFast(List<IndexDocument> documents)
        {
            if (documents == null || documents.Count == 0)
                return;
            Save(documents);
        }

        public void Delete(IEnumerable<string> externalIds)
        {
            EnsureMigrated();
            _index.Delete(externalIds);
        }

        public void AddFilter(List<DocumentFilter> items)
        {
            // Filters are saved under the key "default" in a repository kept in the index folder.
            // This does not wait for the conversion.
            Filter.Save(items, "default");
        }

        internal DocumentFilterRepository Filter
        {
            get
            {
                // Double-checked creation, so concurrent first callers end up sharing one
                // repository.
                if (_filter == null)
                    lock (_filterSync)
                        _filter = _filter ?? new DocumentFilterRepository(_folderName);
                return _filter;
            }
        }

        public void Flush()
        {
            _index.Flush();
        }

        public void Drop()
        {
            _index.Drop();
        }

        public void Close()
        {
            Close(false);
        }

        public void Close(bool wait)
        {
            // A running conversion is waited for before the shard closes, so the conversion is not
            // left writing into a closed shard.
            Task task;
            lock (_migrationSync)
                task = _migrationTask;
            task?.Wait();

            _index.Close();
        }

        public void Dispose()
        {
            Close(true);
        }

        public void Clear()
        {
            _index.Clear();
        }

        public void Reindex()
        {
            _index.Reindex();
        }

        /// <summary>
        /// Searches and reads are passed on without EnsureMigrated. While a conversion runs, they
        /// see only the documents already saved into the shard.
        /// </summary>
        public override TopFieldDocsShard Search(SearchQueryRequest request)
        {
            return _index.Search(request);
        }

        public IEnumerable<IndexDocument> Get(int top)
        {
            return _index.Get(top);
        }

        public override IEnumerable<IndexDocument> Get(List<long> ids)
        {
            return _index.Get(ids);
        }

        public override List<IndexDocument> Get(DocumentRequest request)
        {
            return _index.Get(request);
        }

        public override IndexDocument Get(long id)
        {
            // Uses the list overload for a single id. Both a null result and an empty result give
            // null.
            var result = _index.Get(new List<long> { id });
            return result == null ? null : result.FirstOrDefault();
        }

        public IEnumerable<IndexDocument> Get(IEnumerable<string> externalIds)
        {
            return _index.Get(externalIds);
        }

        public IDictionary<long, string> GetExternalIds(IEnumerable<long> ids)
        {
            return _index.GetExternalIds(ids);
        }

        public List<string> Exists(IEnumerable<string> externalIds)
        {
            return _index.Exists(externalIds);
        }

        [Obsolete("will be delete in next version please use IDocumentIndexTerm",false)]
        public IIndexTermDocumentContainer GetIndex()
        {
            return _index.SingleShard.GetIndex();
        }

        public IIndexTermDocumentContainer GetIndex(IEnumerable<string> externalIds)
        {
            return _index.GetIndex(externalIds);
        }

        public long Sequence()
        {
            return _index.Sequence();
        }

        public long GetCount()
        {
            return _index.GetCount();
        }

        public long SizeOf()
        {
            return _index.SizeOf();
        }

        public IndexRepositoryInfo GetIndexInfo()
        {
            var result = _index.GetIndexInfo();
            if (result != null)
            {
                // The shard's own state and error are replaced by this wrapper's, so LoadIndex
                // during a conversion and a conversion error both show in the info.
                result.State = IndexState;
                if (_migrationError != null)
                    result.ErrorMessage = _migrationError;
            }
            return result;
        }

        public void Export(IDocumentIndex documentIndex)
        {
            // Exports, copies, streams and imports wait for the conversion like saves do, so an
            // export includes the legacy documents.
            EnsureMigrated();
            _index.Export(documentIndex);
        }

        public void CopyTo(IDocumentIndex documentIndex)
        {
            EnsureMigrated();
            _index.SingleShard.CopyTo(documentIndex);
        }

        public void Stream(Stream stream, string type)
        {
            EnsureMigrated();
            _index.SingleShard.Stream(stream, type);
        }

        public void Export(Stream stream)
        {
            EnsureMigrated();
            _index.SingleShard.Export(stream);
        }

        public void Import(Stream stream)
        {
            EnsureMigrated();
            _index.SingleShard.Import(stream);
        }

        /// <summary>
        /// Term lookups and Find calls go to the shard without waiting for the conversion.
        /// </summary>
        public IndexFieldTerm[] GetTerms(IndexField field)
        {
            return _index.SingleShard.GetTerms(field);
        }

        public List<Term> GetTerms(List<long> ids)
        {
            return _index.GetTerms(ids);
        }

        public Term GetTerm(string word)
        {
            return _index.GetTerm(word);
        }

        public List<Term> FindTerms(string word)
        {
            return _index.FindTerms(word);
        }

        public void LoadTerms(List<long> termIds)
        {
            _index.LoadTerms(termIds);
        }

        public List<long> GetExistsTermIds(List<long> termIds)
        {
            return _index.GetExistsTermIds(termIds);
        }

        public long GetFreqOfTerms(List<long> termids)
        {
            return _index.GetFreqOfTerms(termids);
        }

        public double GetTfidfTerms(List<long> termids)
        {
            return _index.SingleShard.GetTfidfTerms(termids);
        }

        public double GetIdf(List<long> termids)
        {
            return _index.GetIdf(termids);
        }

        public IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds)
        {
            return _index.SingleShard.Find(termIds, docIds);
        }

        public IDictionary<long, FindTermResult> Find(string field, List<long> termIds, IDictionary<long, FindTermResult> docIds)
        {
            return _index.SingleShard.Find(field, termIds, docIds);
        }

        public IDictionary<long, FindTermResult> Find(List<long> termIds, IDictionary<long, FindTermResult> docIds, bool highlight)
        {
            return _index.SingleShard.Find(termIds, docIds, highlight);
        }

        public IDictionary<long, FindTermResult> Find(List<long> termIds)
        {
            return _index.SingleShard.Find(termIds);
        }

        public IDictionary<long, FindTermResult> Find(string field, List<long> termIds)
        {
            return _index.SingleShard.Find(field, termIds);
        }

        public IDictionary<long, FindTermResult> FindGroup(string field, List<long> termIds, List<long> termIds2)
        {
            return _index.SingleShard.FindGroup(field, termIds, termIds2);
        }

        public override string ToString()
        {
            return _folderName;
        }
    }
}
