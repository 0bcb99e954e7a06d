using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases;
using Bralanor.Search.Core.FileDataBases.Entities;
using Bralanor.Search.Core.FileDataBases.Interfaces;
using Bralanor.Search.Core.FileDataBases.V3;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Indexes.Entities;
using Bralanor.Search.Core.Indexes.Queues;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Repositories;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using Bralanor.Search.Core.Searcher;
using Bralanor.Search.Core.Searcher.IndexContainers;
using Bralanor.Search.Core.Terms;
using Bralanor.Search.Core.Common.Extensions;

namespace Bralanor.Search.Core.Indexes
{
	/// <summary>
	/// Disk document index.
	/// </summary>
	internal sealed class InternalDiskDocumentIndex : DocumentIndexBase, IDocumentIndex, IDocumentIndexTerm, IDisposable, IDeletedDocumentFilter
	{
		private static string _termIndexingLockKey = "Indexed";
		private readonly string _folderName;
		private readonly string _name;
		private readonly ILocalLogger _localLogger;
		private readonly string _fileNameInfo;
		private readonly Sequence _sequence = new Sequence(-1);
		private readonly object _lockFile = new object();
		private readonly object _lockLoadFile = new object();
		private bool _isReady;
		private long _count;
		private bool _isNewIndex;
		private readonly object _lockDict = new object();
		private readonly object _lockIndex = new object();
		private Dictionary<long, CacheContainer<IndexDocument>> _documents = new Dictionary<long, CacheContainer<IndexDocument>>();
		// Documents awaiting sync. The buffer keeps the documents visible until
		// they are committed: it is read under _lockIndex and handed over under it as well.
		private List<IndexDocument> _newDocuments = new List<IndexDocument>();
		// Searches read this snapshot and never wait for an index commit.
		// Swaps are lock-free; an already running search keeps its snapshot.
		private volatile InternalMemoryDocumentIndex _memoryDocumentIndex;
		// Documents of a sync that is committing to disk. They stay visible to
		// search and Get(id) until the on-disk commit is complete.
		private volatile InternalMemoryDocumentIndex _syncingMemoryIndex;
		private readonly FileDataBaseIncrementalV3 _fileDataBaseShort;
		private readonly IFileDataBaseV4 _fileDataBaseTerms;
		private readonly FileDataBaseDeleted _fileDataBaseDeleted;
		// Background sync state: at most one background commit at a time.
		internal static int BackgroundSyncThreshold = 20000;
		internal static int MaxPendingBeforeBlockingSync = 40000;
		internal static bool CheckDiskVersionsOnSave = false;
		private int _backgroundSyncRunning;
		private bool _useLocalTermRepository;
		private DocumentFilterRepository _filter;
		private bool _deferDiskVersionCheck;
		private readonly ConcurrentDictionary<string, long> _deferredVersions = new ConcurrentDictionary<string, long>(StringComparer.Ordinal);
		private Task _deferredVersionTask = Task.CompletedTask;
		private readonly object _lockFileRepository = new object();
		internal string Name => _name;
		public override ITermRepository TermRepository
		{
			get
			{
				if (_termRepository == null)
				{
					lock (_lockFileRepository)
					{
						if (_termRepository == null)
						{
							_termRepository = new FileTermRepository(_folderName, _localLogger, _cancellationTokenSource.Token);
						}

						// Marks the repository as created here, so Close clears and disposes it.
						_useLocalTermRepository = true;
					}
				}
				else if (!_termRepository.IsReady())
				{
					// A repository that is not ready is asked to load again on every read of this
					// property.
					_termRepository.TryLoad(_cancellationTokenSource.Token);
				}

				return _termRepository;
			}
		}

		public InternalDiskDocumentIndex(string folderName, string name) : this(folderName, name, (IWordSelector)null)
		{
		}

		public InternalDiskDocumentIndex(string folderName, string name, IWordSelector wordSelector)
			: this(folderName, name, new DefaultMorphology(wordSelector), null, wordSelector)
		{
		}

		public InternalDiskDocumentIndex(string folderName, string name, IMorphology morphology, IWordSelector wordSelector = null)
			: this(folderName, name, morphology, null, wordSelector)
		{
		}

		public InternalDiskDocumentIndex(string folderName, string name, IMorphology morphology, IWordSelector wordSelector, ILocalLogger localLogger = null)
			: this(folderName, name, morphology, null, wordSelector, localLogger)
		{
		}

		private readonly object _syncIndexLock = new object();
		private readonly object _termsLock = new object();
		private readonly object _syncReadyTask = new object();
		private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
		private volatile Task _shortHeadersTask;
		private volatile Exception _shortHeadersError;

		public InternalDiskDocumentIndex(string folderName, string name, IMorphology morphology, ITermRepository termRepository,
			IWordSelector wordSelector, ILocalLogger localLogger = null) : base(termRepository, morphology, wordSelector)
		{
			_folderName = folderName;

			// An empty name keeps the index in folderName itself.
			if (!string.IsNullOrEmpty(name))
			{
				this._folderName = Path.Combine(_folderName, name);
			}

			this._name = name;
			this._localLogger = localLogger;

			if (!Directory.Exists(_folderName))
			{
				Directory.CreateDirectory(_folderName);
				
				_isNewIndex = true;
			}

			_indexSearcher = new IndexSearcher(this, this.Morphology, localLogger);
			_fileNameInfo = Path.Combine(_folderName, "Meta.info");
			_documentExternalIds = new DiskDocumentExternalIdsRepository(_folderName);
			_indexContainer = new IndexTermDocumentContainer(100);
			_fileDataBaseShort = new FileDataBaseIncrementalV3(_folderName, $"ShortDocuments", localLogger);
			_fileDataBaseDeleted = new FileDataBaseDeleted(_folderName, "Deleted", localLogger);
			_fileDataBaseTerms = new FileDb4IncrementalBytesV3(_folderName, "Terms", localLogger);
		}

		private readonly ReaderWriterLockSlim _memoryLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
		private readonly object _loadSync = new object();
		public bool IsReady
		{
			get
			{
				if (IndexState == IndexState.Error)
					return false;
				// States above Close only report; below that, the first read starts the load under
				// _syncReadyTask.
				if (IndexState > IndexState.Close)
					return _isReady && TermRepository.IsReady();

				if (!this.IsLoadStartOrReady)
				{
					lock (_syncReadyTask)
					{
						this.InitIndex();
					}
				}

				return _isReady && IndexState != IndexState.Error && TermRepository.IsReady();
			}
		}

		private bool IsLoadStartOrReady => _isReady || IndexState >= IndexState.StartMapFromDisk;

		private void InitIndex()
		{
			if (IsLoadStartOrReady)
			{
				return;
			}

			try
			{
				TermRepository.IsReady();
				Load();
			}
			catch (Exception ex)
			{
					// After a failed load IsReady returns false.
					IndexState = IndexState.Error;
					ErrorMessage = ex.ToString();
					_localLogger?.Error($@"{_name}: load failed: {ex.Message}", ex);
			}
		}

		private InternalMemoryDocumentIndex CreateMemoryIndex() =>
			new InternalMemoryDocumentIndex(TermRepository, Morphology, WordSelector);

		/// <summary>
		/// Number of documents in the buffer that are not saved to the index yet.
		/// </summary>
		private int PendingCount()
		{
			lock (_lockIndex)
			{
				return _newDocuments.Count;
			}
		}

		/// <summary>
		/// Sync buffer to index.
		/// Cheap memory handover runs under the exclusive memory lock; the disk commit
		/// itself runs off that lock, under _syncIndexLock only.
		/// </summary>
		/// <param name="state">State the index must be in for the sync to run.</param>
		/// <param name="force">True - run even a small batch.</param>
		/// <returns>True when the buffer is empty or the commit succeeded; false when sync failed
		/// and the documents went back to the buffer.</returns>
		internal bool SyncIndex(IndexState state = IndexState.Ready, bool force = false)
		{
			if (IndexState != state)
			{
				// Reports success only when nothing is waiting.
				return this.PendingCount() == 0;
			}

			// Unforced syncs skip batches under 999 documents; Close, Flush and Import force even
			// a single document.
			if (!force && this.PendingCount() < 999)
			{
				return true;
			}

			var committed = true;
			lock (_syncIndexLock)
			{
				// The state could change while waiting for the commit lock (drop, sync).
				if (IndexState != state)
				{
					return this.PendingCount() == 0;
				}

				List<IndexDocument> batch = null;
				// Exclusive lock. Saves hold the shared side while they add to the snapshot and
				// the buffer, so both are swapped together and no save lands in one but not the
				// other.
				_memoryLock.EnterWriteLock();
				try
				{
					lock (_lockIndex)
					{
						if (_newDocuments.Count > 0)
						{
							// The whole list is taken over rather than copied; 1000 is only the
							// starting capacity of the fresh buffer.
							batch = _newDocuments;
							_newDocuments = new List<IndexDocument>(1000);
						}
					}

					if (batch != null)
					{
						// From this point on the batch is visible through the syncing snapshot
						// and through Get(id); the fresh empty buffer is searchable right away.
						_syncingMemoryIndex = _memoryDocumentIndex;
						_memoryDocumentIndex = this.CreateMemoryIndex();
					}
				}
				finally
				{
					_memoryLock.ExitWriteLock();
				}

				if (batch != null)
				{
					try
					{
						this.SaveLocal(batch, null);
						this.AddToIndex(batch);
						_documentExternalIds.Save();
						// Cleared only after the rows, terms and external ids are on disk; until
						// then the batch is served from the syncing snapshot. On failure
						// RestoreBuffer clears it instead.
						_syncingMemoryIndex = null;
					}
					catch (Exception ex)
					{
						_localLogger?.Error($@"{_name}: sync failed, documents returned to buffer: {ex.Message}", ex);
						this.RestoreBuffer(batch);
						committed = false;
					}
				}
			}

			// Expired cache entries are swept on every call, also when no batch was committed.
			lock (_lockDict)
			{
				var items = _documents.ToList();
				var now = DateTime.UtcNow;
				foreach (var item in items)
				{
					if (now > item.Value.ExpirationDate)
					{
						_documents.Remove(item.Key);
					}
				}
			}

			return committed;
		}

		/// <summary>
		/// Returns documents of a broken sync to the beginning of the buffer.
		/// Documents already visible in the active snapshot are skipped so a failed
		/// sync that was rolled back does not duplicate documents.
		/// </summary>
		private void RestoreBuffer(List<IndexDocument> indexDocuments)
		{
			_memoryLock.EnterWriteLock();
			try
			{
				lock (_lockIndex)
				{
					// Inserted at the front so the failed batch stays ahead of documents saved
					// while the commit ran.
					_newDocuments.InsertRange(0, indexDocuments);
				}

				// A document goes back into the active snapshot only if its external id is not
				// there yet. A newer version saved during the commit wins, and a batch restored
				// twice is not added twice.
				var active = _memoryDocumentIndex;
				var restore = indexDocuments
					.Where(d => d != null && !String.IsNullOrEmpty(d.ExternalId) && d._fields.FastAny())
					.Where(d => active.Exists(new[] { d.ExternalId }).Count == 0)
					.ToList();
				if (restore.Count > 0)
				{
					active.Save(restore);
				}

				// The syncing snapshot is dropped because its documents are now in the active
				// snapshot or replaced by newer versions there.
				_syncingMemoryIndex = null;
			}
			finally
			{
				_memoryLock.ExitWriteLock();
			}
		}

		public override TopFieldDocsShard Search(SearchQueryRequest request)
		{
			var result = new TopFieldDocsShard
			{
				ShardResult = new List<TopFieldDocs>(),
				IsReady = false
			};

			// Reading IsReady may start the load; until then an empty result marked not ready is
			// returned.
			if (IsReady == false)
			{
				return result;
			}

			result.IsReady = true;
			// One batch = one snapshot: every sync result stays always available,
			// possibly with a short delay while the term index is being committed.
			var activeMemory = _memoryDocumentIndex;
			var syncingMemory = _syncingMemoryIndex;
			var indexDocuments = base.Search(request);
			result.ShardResult.AddRange(indexDocuments.ShardResult);
			AddMemoryResult(result, activeMemory, request);
			// A reader that took both fields around a swap may hold one snapshot twice; it is
			// searched once.
			if (syncingMemory != null && !Object.ReferenceEquals(syncingMemory, activeMemory))
			{
				AddMemoryResult(result, syncingMemory, request);
			}

			return result;
		}

		private static void AddMemoryResult(TopFieldDocsShard result, InternalMemoryDocumentIndex memory,
			SearchQueryRequest request)
		{
			if (memory == null || memory.GetCount() == 0)
			{
				return;
			}

			var indexDocuments = memory.Search(request.Clone());
			indexDocuments.ShardResult.ForEach(x => x.Shard = "Memory");
			if (indexDocuments.ShardResult.Any(x => x.FoundDocs.Count > 0))
			{
				result.ShardResult.AddRange(indexDocuments.ShardResult);
			}
		}

		public void Save(IndexDocument[] items)
		{
			if (items == null)
				return;

			SaveToMemoryAndIndexing(items.ToList());
		}

		public void Save(List<IndexDocument> items)
		{
			SaveToMemoryAndIndexing(items);
		}

		/// <summary>
		/// Save documents to memory and index them.
		/// Assigns ids, marks previous versions as deleted and puts the documents to the memory index
		/// and the sync buffer. A large buffer is synced in the background or, when too large, at once.
		/// </summary>
		private void SaveToMemoryAndIndexing(List<IndexDocument> items)
		{
			if (!items.FastAny())
				return;

			// Bad input (empty ExternalId) fails before anything is saved.
			this.CheckIndex();
			// Only documents with fields need an external id. Null items are dropped below, and
			// items without fields pass even with an empty ExternalId.
			foreach (var garbage in items)
			{
				if (garbage != null && garbage._fields.FastAny() && String.IsNullOrEmpty(garbage.ExternalId))
				{
					throw new ArgumentException("IndexDocument.ExternalId is required", nameof(items));
				}
			}

			var indexDocuments = DeduplicateByExternalId(items);
			if (indexDocuments.Count == 0)
				return;

			this.EnsureShortHeadersLoaded();

			// The batch is handed to memory and the buffer under the shared lock,
			// so a sync handover never splits it.
			_memoryLock.EnterReadLock();
			try
			{
				foreach (var item in indexDocuments)
				{
					// Ids come from the sequence, so a later save always gets a larger id; the
					// deferred version check relies on this ordering.
					item._id = _sequence.Increment();
				}

				// Previous document versions are marked as deleted to remove duplicates from search results
				this.MarkPreviousVersionsDeleted(indexDocuments);
				// The batch joins the snapshot only after old versions are looked up, so that
				// lookup finds earlier versions only.
				_memoryDocumentIndex.Save(indexDocuments);

				lock (_lockIndex)
				{
					_newDocuments.AddRange(indexDocuments);
				}
			}
			finally
			{
				_memoryLock.ExitReadLock();
			}

			// Above MaxPendingBeforeBlockingSync the caller commits inline and waits. Between
			// BackgroundSyncThreshold and that limit a background commit starts, and below it the
			// buffer just grows. With the defaults, 25,000 pending schedules a background sync and
			// 45,000 blocks.
			var pending = this.PendingCount();
			if (pending > MaxPendingBeforeBlockingSync)
			{
				this.SyncIndex(IndexState.Ready, false);
				return;
			}

			if (pending > BackgroundSyncThreshold)
			{
				this.ScheduleBackgroundSync();
			}
		}

		/// <summary>
		/// Kicks off a background commit unless one is already running.
		/// </summary>
		private void ScheduleBackgroundSync()
		{
			// Only the thread that flips the flag from 0 to 1 starts a task. The others return and
			// leave their documents in the buffer for a later sync.
			if (Interlocked.CompareExchange(ref _backgroundSyncRunning, 1, 0) != 0)
			{
				return;
			}

			Task.Run(() =>
			{
				try
				{
					this.SyncIndex(IndexState.Ready, false);
				}
				catch (Exception ex)
				{
					_localLogger?.Error($@"{_name}: background sync failed: {ex.Message}", ex);
				}
				finally
				{
					// Reset in finally so a failed or throwing sync does not block every later
					// background sync.
					Volatile.Write(ref _backgroundSyncRunning, 0);
				}
			});
		}

		/// <summary>
		/// Keeps only the last document per <see cref="IndexDocument.ExternalId"/> within the batch.
		/// </summary>
		private static List<IndexDocument> DeduplicateByExternalId(List<IndexDocument> items)
		{
			// Maps each external id to its last index, so the last occurrence wins. [A(v1), B,
			// A(v2)] gives [B, A(v2)] in original order. Documents with an empty ExternalId are
			// all kept.
			var map = new Dictionary<string, int>();
			for (var i = 0; i < items.Count; i++)
			{
				var externalId = items[i]?.ExternalId;
				if (!String.IsNullOrEmpty(externalId))
				{
					map[externalId] = i;
				}
			}

			var result = new List<IndexDocument>(items.Count);
			for (var i = 0; i < items.Count; i++)
			{
				var document = items[i];
				if (document == null)
				{
					continue;
				}

				if (String.IsNullOrEmpty(document.ExternalId) || map[document.ExternalId] == i)
				{
					result.Add(document);
				}
			}

			return result;
		}

		/// <summary>
		/// Mark old versions of the documents with the same external id as deleted.
		/// </summary>
		/// <param name="batch">New documents with assigned ids.</param>
		private void MarkPreviousVersionsDeleted(List<IndexDocument> batch)
		{
			var externalIds = batch.Select(d => d.ExternalId).Where(x => !String.IsNullOrEmpty(x)).Distinct().ToList();
			if (externalIds.Count == 0)
			{
				return;
			}

			var newIds = new HashSet<long>(batch.Select(d => d.Id));

			var oldIds = new HashSet<long>();
			// Three modes: a direct disk lookup, a deferred one that only records ids, or neither.
			// With neither, only versions still in memory are found below. CheckDiskVersionsOnSave
			// is static and applies to every index.
			if (CheckDiskVersionsOnSave)
			{
				// Old versions on disk are found by external id.
				var diskIds = _documentExternalIds.Find(externalIds as IList<string> ?? externalIds.ToList());
				if (diskIds != null)
				{
					oldIds.UnionWith(diskIds);
				}
			}
			else if (Volatile.Read(ref _deferDiskVersionCheck))
			{
				// While the check is deferred, remember the latest id per external id;
				// old versions on disk are removed when the deferral ends.
				foreach (var doc in batch)
				{
					if (!String.IsNullOrEmpty(doc.ExternalId))
					{
						// Keeps the highest id per external id, which is the newest version
						// because ids only grow.
						_deferredVersions.AddOrUpdate(doc.ExternalId, doc.Id, (_, current) => Math.Max(current, doc.Id));
					}
				}
			}

			// Old versions that are not synced yet live in the buffer.
			foreach (var memory in new[] { _memoryDocumentIndex, _syncingMemoryIndex })
			{
				if (memory == null)
				{
					continue;
				}

				foreach (var doc in memory.Get(externalIds))
				{
					oldIds.Add(doc.Id);
				}
			}

			// The batch's own ids are never deleted, and ids already marked deleted are not
			// written again.
			var toDelete = oldIds.Where(id => !newIds.Contains(id) && !_fileDataBaseDeleted.ContainsKey(id)).ToList();
			if (toDelete.Count == 0)
			{
				return;
			}

			// Cached copies are dropped so the cache holds no deleted version.
			lock (_lockDict)
			{
				foreach (var id in toDelete)
				{
					_documents.Remove(id);
				}
			}

			_fileDataBaseDeleted.Write(toDelete);
		}

		private void CheckIndex()
		{
			if (this.IndexState == IndexState.Sync)
			{
				_localLogger?.Info("index is sync: " + _name);
				return;
			}

			// Polls every 300 ms for as long as the state is ClearMemory, with no timeout.
			while (this.IndexState == IndexState.ClearMemory)
			{
				_localLogger?.Info("Wait while index is sync: " + _name);
				Thread.Sleep(300);
			}

			// Reading IsReady also starts the load if it has not begun; the single wait gives that
			// load time before the save gives up.
			if (this.IndexState < IndexState.FirstSyncStart || !this.IsReady)
			{
				Thread.Sleep(4000);
				if (this.IndexState < IndexState.FirstSyncStart || !TermRepository.IsReady())
				{
					throw new InvalidOperationException($@"{_name} Index is not ready for save. State:{this.State()}");
				}
			}
		}

		public void Delete(IEnumerable<string> externalIds)
		{
			if (externalIds == null)
				return;

			var ids = externalIds.Where(x => !String.IsNullOrEmpty(x)).Distinct().ToList();
			if (ids.Count == 0)
				return;
			
			var toDelete = new HashSet<long>();
			var diskIds = _documentExternalIds.Find(ids as IList<string> ?? ids.ToList());
			if (diskIds != null)
			{
				toDelete.UnionWith(diskIds);
			}

			_memoryLock.EnterReadLock();
			try
			{
				foreach (var memory in new[] { _memoryDocumentIndex, _syncingMemoryIndex })
				{
					if (memory == null)
					{
						continue;
					}

					foreach (var doc in memory.Get(ids))
					{
						toDelete.Add(doc.Id);
					}

					// Removed from both snapshots before the delete is written, so search and Get
					// stop returning them first.
					memory.Delete(ids);
				}
			}
			finally
			{
				_memoryLock.ExitReadLock();
			}

			lock (_lockDict)
			{
				foreach (var id in toDelete)
				{
					_documents.Remove(id);
				}
			}

			// Only ids not yet marked are written, so repeated deletes of one external id add
			// nothing.
			var newDeletes = toDelete.Where(id => !_fileDataBaseDeleted.ContainsKey(id)).ToList();
			if (newDeletes.Count > 0)
			{
				_fileDataBaseDeleted.Write(newDeletes);
			}
		}

		/// <summary>
		/// Wipe files from disk.
		/// </summary>
		public void Drop()
		{
			// The state changes first so SyncIndex calls expecting Ready return without
			// committing; the cancel reaches load tasks given this token.
			this.IndexState = IndexState.StartDrop;
			_cancellationTokenSource.Cancel();
			// With isDrop, Close skips the final sync and empties the buffer and the snapshot.
			this.Close(true, true);
			lock (_lockIndex)
			{
				// Held so no save can add to the buffer while the folder is removed.
				FileIoHelper.Delete(_folderName);
				this.IndexState = IndexState.Delete;
			}
		}

		/// <summary>
		/// Close all files. After call this method all resource are closed.
		/// </summary>
		public void Close()
		{
			this.Close(false, false);
		}

		/// <summary>
		/// Close all files. After call this method all resource are closed.
		/// </summary>
		public void Close(bool wait, bool isDrop = false)
		{
			// Returns at once while rows are read from disk during load; nothing is synced or
			// closed then.
			if (IndexState == IndexState.ReadRowsDisk)
			{
				return;
			}

			// An index that never finished loading is closed only when it is dropped.
			if (!isDrop && !_isReady)
			{
				return;
			}

			try
			{
				// Waits for the deferred version check so its deletes are written before the
				// deleted-document file closes.
				_deferredVersionTask?.Wait();
			}
			catch (AggregateException)
			{
				// The task logs its own failure.
			}

			if (isDrop == false)
			{
				// Forced, so even a few pending documents are written before the files close.
				this.SyncIndex(IndexState.Ready, true);
			}

			lock (_lockFile)
			{
				this.Clear();
				_fileDataBaseShort.Close(isDrop);
				_fileDataBaseTerms.Close(isDrop);
				_fileDataBaseDeleted.Close();
				_isReady = false;
				IndexState = IndexState.Close;
				_indexContainer.Close();
				_documentExternalIds.Clear();

				if (isDrop == true)
				{
					lock (_lockIndex)
					{
						_newDocuments = new List<IndexDocument>();
					}
					_memoryDocumentIndex?.Clear();
					_syncingMemoryIndex = null;
				}

				// Only a repository created by the TermRepository getter is cleared and disposed;
				// one passed to the constructor is left open.
				if (_useLocalTermRepository)
				{
					_termRepository?.Clear();
					// The empty using block disposes the repository; null is allowed there.
					using (_termRepository) { }
					_termRepository = null;
				}
			}
		}

		/// <summary>
		/// Reindex term database.
		/// </summary>
		public void Reindex()
		{
			if (this.IndexState == IndexState.Ready && _isReady)
			{
				_fileDataBaseTerms.Reindex();
			}
		}

		/// <summary>
		/// Export data.
		/// </summary>
		public void Export(IDocumentIndex documentIndex)
		{
			// Held for the whole export so no commit moves documents from the buffer to disk
			// midway, which would skip them or export them twice.
			lock (_syncIndexLock)
			{
				foreach (var group in ReadStoredDocuments(200))
				{
					if (group.Count == 0)
					{
						continue;
					}

					foreach (var doc in group)
					{
						this.RestoreValuesFromTerms(doc);
					}

					documentIndex.Save(group.ToArray());
				}

				// Buffered documents follow the stored ones; GetPendingDocuments returns clones,
				// so values are filled on the copies.
				var pending = this.GetPendingDocuments();
				if (pending.Count > 0)
				{
					foreach (var doc in pending)
					{
						this.RestoreValuesFromTerms(doc);
					}

					documentIndex.Save(pending.ToArray());
				}
			}
		}

		private void RestoreValuesFromTerms(IndexDocument document)
		{
			if (document?._fields == null)
				return;

			foreach (var field in document._fields)
			{
				if (String.IsNullOrEmpty(field.Value) && field.Terms != null && field.Terms.Length > 0)
				{
					var termIds = field.Terms.Select(x => x.TermId).ToList();
					var terms = this.TermRepository.Get(termIds);
					// The value is rebuilt from terms joined with single spaces, not read back
					// from the stored text.
					field._value = String.Join(" ", terms.Select(x => x.Value));
				}
			}
		}

		/// <summary>
		/// Documents that are not synced to the index yet, copied together with their terms.
		/// </summary>
		private List<IndexDocument> GetPendingDocuments()
		{
			List<IndexDocument> all;
			lock (_lockIndex)
			{
				all = _newDocuments.ToList();
			}

			return all
				.Where(d => d != null && !_fileDataBaseDeleted.ContainsKey(d.Id))
				.Select(CloneWithTerms)
				.ToList();
		}

		/// <summary>
		/// Stream all documents from stored data.
		/// </summary>
		/// <returns>Disk documents that are not deleted.</returns>
		private IEnumerable<List<IndexDocument>> ReadStoredDocuments(int take = 200)
		{
			this.EnsureShortHeadersLoaded();
			// The header list is copied once; the method is lazy and reads each chunk only when
			// the caller asks for it.
			var all = _fileDataBaseShort.Values.ToList();
			var skip = 0;
			while (skip < all.Count)
			{
				var temp = all.GetRange(skip, Math.Min(take, all.Count - skip));
				var bag = new ConcurrentBag<IndexDocument>();
				// The filter below also drops the MapShort placeholders, which have an empty
				// ExternalId. With 450 rows and take 200 the chunks hold 200, 200 and 50 rows
				// before filtering.
				this._fileDataBaseShort.Read(temp, list =>
				{
					foreach (var doc in this.MapShort(list))
					{
						bag.Add(doc);
					}
				});

				// One document per id, ordered by id.
				yield return bag
					.Where(d => d != null && !String.IsNullOrEmpty(d.ExternalId) && !_fileDataBaseDeleted.ContainsKey(d.Id))
					.GroupBy(d => d.Id)
					.Select(g => g.First())
					.OrderBy(d => d.Id)
					.ToList();

				skip += take;
			}
		}

		private static IndexDocument CloneWithTerms(IndexDocument source)
		{
			var result = source.Clone();
			if (source._fields != null && result._fields != null)
			{
				for (var i = 0; i < result._fields.Count && i < source._fields.Count; i++)
				{
					// Term arrays are shared by reference between source and clone, not copied.
					result._fields[i]._terms = source._fields[i]._terms;
				}
			}

			return result;
		}

		/// <summary>
		/// Get index information.
		/// </summary>
		/// <returns>Index state and statistics.</returns>
		public IndexRepositoryInfo GetIndexInfo()
		{
			var isReady = IndexState == IndexState.Ready;
			return new IndexRepositoryInfo
			{
				Name = _name,
				InMemoryTermCount = isReady ? _indexContainer.InMemoryTermCount : 0,
				TermCount = isReady ? _fileDataBaseTerms.Count : 0,
				IndexSize = isReady ? _indexContainer.Count : 0,
				LoadDocumentCount = this.GetCount(),
				UniqueCount = _documentExternalIds.Count,
				Total = this.Sequence(),
				IsReady = _isReady,
				State = IndexState,
				TermRepositoryInfo = _termRepository?.GetInfo(),
				ErrorMessage = this.ErrorMessage
			};
		}

		/// <summary>
		/// Save data.
		/// </summary>
		/// <param name="indexDocuments">Document list to save to disk in a shard.</param>
		/// <param name="array">Document array.</param>
		private void SaveLocal(List<IndexDocument> indexDocuments, IndexDocument[] array)
		{
			IList<IndexDocument> temp = null;
			if (indexDocuments.FastAny())
			{
				temp = indexDocuments;
			}
			else if (array.FastAny())
			{
				temp = array;
			}

			if (temp == null)
				return;

			this.TermIndex(temp, temp.Count);
			TermRepository.Save();
			// Meta.info gets the current sequence before the rows are written, so the stored count
			// already covers this batch.
			this.SaveIndexInfo();
			using (new TimingLog(_localLogger, $"Write {_name}:{temp.Count}"))
			{
				lock (_lockFile)
				{
					this._fileDataBaseShort.Write(temp);
				}
			}
		}

		/// <summary>
		/// Index documents.
		/// </summary>
		/// <param name="indexDocuments">Documents to index.</param>
		/// <param name="len">Documents count.</param>
		private void TermIndex(IEnumerable<IndexDocument> indexDocuments, int len)
		{
			var encoding = Encoding.UTF8;
			using (new TimingLog(_localLogger, $"{_termIndexingLockKey} {_name}:{len}"))
			{
				Parallel.ForEach(indexDocuments, (doc) =>
				{
					if (!doc._fields.FastAny())
					{
						return;
					}

					foreach (var field in doc._fields)
					{
						// Fields that already hold terms keep them; only fields without terms are
						// tokenized.
						if (field.TermCount == 0)
						{
							field._terms = this.GetTerms(field);
						}
					}

					var text = doc.SerializeShortBytes();
					doc.FileRow = new FileRow { id = doc.Id, bytes = encoding.GetBytes(text) };
				});
			}
		}

		/// <summary>
		/// Stores the sequence as plain text, which LoadIndexMetaInfo reads back.
		/// </summary>
		private void SaveIndexInfo() => File.WriteAllText(_fileNameInfo, _sequence.Count.ToString(), Encoding.UTF8);

		public IEnumerable<IndexDocument> Get(int top)
		{
			// Asks for ids 0 to top - 1, so top = 3 gives 0, 1 and 2; missing ids are simply
			// absent from the result.
			var ids = new long[top];
			for (int i = 0; i < top; i++)
			{
				ids[i] = i;
			}

			return this.Get(new DocumentRequest { ArrayIds = ids });
		}

		public override IEnumerable<IndexDocument> Get(List<long> ids)
		{
			return this.Get(new DocumentRequest { Ids = ids, IsShort = true });
		}

		/// <summary>
		/// Load index from disk.
		/// </summary>
		private void Load()
		{
			if (_isReady)
			{
				return;
			}

			if (this.IsLoadStartOrReady)
			{
				return;
			}

			lock (_lockLoadFile)
			{
				if (this.IsLoadStartOrReady)
				{
					return;
				}

				// Set before the meta info loads so IsLoadStartOrReady is true for other callers,
				// which then return instead of loading twice.
				this.IndexState = IndexState.StartMapFromDisk;
				using (new TimingLog(_localLogger, _name ?? ""))
				{
					var loadResult = LoadIndexMetaInfo();
					_localLogger?.Info($@"End {_name};Size:{_sequence.Count}");
					if (!loadResult)
					{
						this.IndexState = IndexState.Error;
						return;
					}
				}
			}

			this.IndexState = IndexState.MapFromDisk;
			this.IndexState = IndexState.Ready;

			_isReady = true;
			_isNewIndex = false;
		}

		/// <summary>
		/// Starts deferring the disk check of previous versions on save.
		/// </summary>
		internal void BeginDeferredVersionCheck() => Volatile.Write(ref _deferDiskVersionCheck, true);

		/// <summary>
		/// Ends the deferral and removes the old versions noticed meanwhile on a background thread.
		/// </summary>
		internal Task EndDeferredVersionCheck()
		{
			// Turned off first, so saves from now on stop recording into _deferredVersions.
			Volatile.Write(ref _deferDiskVersionCheck, false);
			if (_deferredVersions.IsEmpty)
			{
				return Task.CompletedTask;
			}

			// The recorded pairs are taken as one array, and the map is cleared for the next
			// deferral.
			var pending = _deferredVersions.ToArray();
			_deferredVersions.Clear();

			// Stored so Close can wait for these deletes to finish.
			Task task = Task.Run(() => ApplyDeferredVersionCheck(pending));
			_deferredVersionTask = task;
			return task;
		}

		private void ApplyDeferredVersionCheck(KeyValuePair<string, long>[] pending)
		{
			try
			{
				using (new TimingLog(_localLogger, $"Deferred version check {_name}:{pending.Length}"))
				{
					const int batch = 10000;
					// Handled in chunks of 10,000 entries; 25,000 entries give chunks of 10,000,
					// 10,000 and 5,000.
					for (int index = 0; index < pending.Length; index += batch)
					{
						var len = Math.Min(batch, pending.Length - index);
						var latest = new Dictionary<string, long>(len, StringComparer.Ordinal);
						for (int i = index; i < index + len; i++)
						{
							latest[pending[i].Key] = pending[i].Value;
						}

						var ids = _documentExternalIds.Find(latest.Keys.ToList() as IList<string>);
						if (ids == null || ids.Count <= 0)
						{
							continue;
						}

						var ext = _documentExternalIds.Find((IEnumerable<long>)ids);
						var toDelete = new List<long>();
						foreach (var id in ids)
						{
							// An id on disk is deleted only when it is lower than the newest id
							// recorded for its external id. Example: a key saved as id 7 before
							// the deferral and as 12 during it loses 7 and keeps 12.
							if (ext.TryGetValue(id, out var externalId) && latest.TryGetValue(externalId, out var latestId) && id < latestId && !_fileDataBaseDeleted.ContainsKey(id))
							{
								toDelete.Add(id);
							}
						}

						if (toDelete.Count <= 0)
						{
							continue;
						}

						lock (_lockDict)
						{
							foreach (var id in toDelete)
							{
								_documents.Remove(id);
							}
						}

						_fileDataBaseDeleted.Write(toDelete);
					}
				}
			}
			catch (Exception ex)
			{
				// Failures are logged and swallowed, so the returned task completes without a
				// fault.
				_localLogger?.Error($@"{_name}: deferred version check failed: {ex.Message}", ex);
			}
		}

		private IDictionary<long, IndexDocument> LoadShortDocumentsToCache(List<FileRowPositionInfo> rows)
		{
			var loaded = new ConcurrentDictionary<long, IndexDocument>();
			this._fileDataBaseShort.Read(rows, list =>
			{
				var indexDocuments = this.MapShort(list);
				this.AddDocuments(indexDocuments);
				foreach (var document in indexDocuments)
				{
					if (document != null)
					{
						// The documents are returned as well as cached, so the caller gets them
						// even if the cache entry is removed before it reads them.
						loaded[document.Id] = document;
					}
				}
			});

			return loaded;
		}

		/// <summary>
		/// Added documents from disk.
		/// </summary>
		/// <param name="rows">Disk documents.</param>
		/// <param name="addToIndex">Add documents to index.</param>
		/// <param name="addToStore">Add document with fields.</param>
		private void LoadShortDocuments(List<FileRowPositionInfo> rows, bool addToIndex, bool addToStore = true)
		{
			if (rows.Count > 0)
			{
				this._fileDataBaseShort.Read(rows, list => MapDataFromDisk(addToIndex, addToStore, list));
			}
		}

		private void MapDataFromDisk(bool addToIndex, bool addToStore, List<FileRow> list)
		{
			var temp = MapShort(list);
			if (addToStore)
			{
				this.Add(temp, addToIndex);
			}
			else
			{
				this.AddToIndexFast(temp);
			}
		}

		private List<IndexDocument> MapShort(List<FileRow> list)
		{
			var temp = new List<IndexDocument>(list.Count);
			Parallel.ForEach(list, (row) =>
			{
				try
				{
					var bytes = row.bytes;
					// A row without bytes yields no document at all.
					if (bytes == null) return;

					var indexDocument = DocumentExtensions.MapFromShort(Encoding.UTF8.GetString(bytes));
					// Whole megabytes, rounded down: 6,291,456 bytes give 6 and are logged, while
					// 5.9 MB gives 5 and is not.
					var sizeMb = row.bytes.Length >> 20;
					if (sizeMb > 5)
					{
						_localLogger?.Warn(
							$"To large document index:{this._name};OwnerId:{indexDocument["OwnerId"]},Size:{sizeMb} MB;Id:{indexDocument.ExternalId};");
					}

					// Documents serialized without an id take the row id.
					if (indexDocument._id == 0)
					{
						indexDocument._id = row.id;
					}

					// Parallel.ForEach adds from several threads, so the list is locked; the
					// result is not in row order.
					lock (temp)
					{
						temp.Add(indexDocument);
					}
				}
				catch (Exception ex)
				{
					Log($"Cannot load short row:{row.id}, {_name}", ex);
					lock (temp)
					{
						// A row that fails to parse becomes a placeholder with its id and an empty
						// ExternalId, which the ExternalId filters elsewhere drop.
						temp.Add(new IndexDocument(string.Empty, row.id));
					}
				}
			});

			return temp;
		}

		/// <summary>
		/// Load index meta info.
		/// </summary>
		/// <returns>True if index meta info is loaded, otherwise false.</returns>
		private bool LoadIndexMetaInfo()
		{
			var maxId = 0L;
			if (File.Exists(_fileNameInfo))
			{
				// A missing file or text that does not parse leaves maxId at 0.
				long.TryParse(File.ReadAllText(_fileNameInfo, Encoding.UTF8), out maxId);
			}

			if (this.IndexState >= IndexState.LoadIndex)
				return true;

			this.IndexState = IndexState.LoadIndex;
			_memoryDocumentIndex = CreateMemoryIndex();
			_syncingMemoryIndex = null;

			Task[] tasks = null;
			// A folder created by the constructor has nothing to read, so no load tasks are
			// queued.
			if (!_isNewIndex)
			{
				var taskTerm = InternalIndexLoadQueue.Instance.Add(() =>
				{
					using (new TimingLog(_localLogger, $"Load term index {_name}"))
					{
						_fileDataBaseTerms.LoadHeaders((int)maxId + 10000);
						_indexContainer = new IndexTermDocumentContainer(1024);
					}
				}, _cancellationTokenSource.Token);

				_shortHeadersError = null;
				var metaMaxId = maxId;
				// Short headers are only needed for search and reads by id, not for startup.
				_shortHeadersTask = InternalIndexLoadQueue.Instance.AddBackground(() =>
				{
					try
					{
						using (new TimingLog(_localLogger, $"End read headers of short documents:{_name}"))
						{
							_fileDataBaseShort.ReadHeaders(0);
						}

						// Raise the sequence when the stored documents hold a larger id than the meta file.
						var onDisk = _fileDataBaseShort.MaxId;
						// Raised, never lowered, so the sequence stays above every stored id and
						// new documents do not get an id already on disk.
						lock (_sequence)
						{
							if (onDisk > metaMaxId && onDisk > _sequence.Count)
							{
								_sequence.SetCount(onDisk);
								SaveIndexInfo();
							}
						}
					}
					catch (Exception ex)
					{
						_shortHeadersError = ex;
						this.IndexState = IndexState.Error;
						this.ErrorMessage += $"Short document headers: {ex}{Environment.NewLine}";
						_localLogger?.Error($"{_name}: short document headers are not loaded: {ex.Message}", ex);
						// Rethrown so the task faults. EnsureShortHeadersLoaded reads
						// _shortHeadersError and throws on later saves and reads by id.
						throw;
					}
				}, _cancellationTokenSource.Token);

				var taskDeleted = InternalIndexLoadQueue.Instance.Add(() =>
				{
					using (new TimingLog(_localLogger, $"End read deleted documents:{_name}"))
					{
						_fileDataBaseDeleted.LoadHeaders(300);
					}
				}, _cancellationTokenSource.Token);

				// Only term and deleted headers are awaited; short headers and external ids keep
				// loading in the background.
				tasks = new[] { taskTerm, taskDeleted };

				InternalIndexLoadQueue.Instance.AddBackground(() =>
				{
					try
					{
						using (new TimingLog(_localLogger, $"End read headers of external ids:{_name}"))
						{
							_documentExternalIds.Load();
						}
					}
					catch (Exception ex)
					{
						// A failure here is only logged and does not stop the load.
						_localLogger?.Error($"{_name}: external id headers are not preloaded: {ex.Message}", ex);
					}
				}, _cancellationTokenSource.Token);
			}

			var result = false;
			if (tasks != null)
			{
				try
				{
					Task.WaitAll(tasks);
				}
				catch (AggregateException)
				{
					// The failed task and its reason are handled below.
				}

				foreach (var task in tasks)
				{
					if (task.IsFaulted || task.IsCanceled)
					{
						_localLogger?.Error($"{task.Exception}");
						this.IndexState = IndexState.Error;
						this.ErrorMessage += (task.Exception?.ToString() ?? "Load task was canceled") + Environment.NewLine;
						// Here result means failure: any faulted or canceled task ends the load in
						// Error.
						result = true;
					}
				}
			}

			if (result)
				return false;

			_indexContainer.Set(_documentExternalIds.Count);
			// The sequence is raised to at least the meta value; the background header task may
			// raise it further, and a value it already set is kept.
			lock (_sequence)
			{
				if (_sequence.Count < maxId)
				{
					_sequence.SetCount(maxId);
				}

				SaveIndexInfo();
			}
			// Blocks until the term repository reports ready, with no timeout.
			SpinWait.SpinUntil(() => TermRepository.IsReady());
			_documents = new Dictionary<long, CacheContainer<IndexDocument>>(2000);
			this.IndexState = IndexState.ReadRowsDisk;
			this.IndexState = IndexState.Reindex;

			_isNewIndex = false;
			this.IndexState = IndexState.ReadyForWrite;
			return true;
		}

		private List<FileRowPositionInfo> LoadFromDiskNotIndexedFileRowInfos()
		{
			const int capacity = 2000;
			var result = new List<FileRowPositionInfo>(capacity);
			var localLock = new object();
			Parallel.ForEach((IEnumerable<FileRowPositionInfo>)this._fileDataBaseShort, (row) =>
				{
					try
					{
						if (row == null)
							return;

						var id = row.id;

						// Rows whose id has no external id entry are the ones not indexed yet.
						if (!_documentExternalIds.ContainsId(id))
						{
							lock (localLock)
							{
								result.Add(row);
							}
						}

						// Count is read without the lock as a cheap test and checked again under
						// it, so only one thread takes each full chunk of 2,000.
						if (result.Count > capacity - 1)
						{
							List<FileRowPositionInfo> temp = null;
							lock (localLock)
							{
								if (result.Count > capacity - 1)
								{
									temp = result.ToList();
									result.Clear();
								}
							}

							if (temp.FastAny())
							{
								LoadShortDocuments(temp, true, false);
								this.SyncIndex();
							}
						}
					}
					catch (Exception)
					{
						throw;
					}
				});

			if (result.FastAny())
			{
				// The remainder under 2,000 is indexed after the loop, and external ids are saved
				// once at the end.
				LoadShortDocuments(result, true, false);
				this.SyncIndex();
				_documentExternalIds.Save();
			}

			return result;
		}

		private void Log(string info, Exception ex)
		{
			this._localLogger?.Error($"{info}.{ex}");
		}

		/// <summary>
		/// Add load document to memory and index.
		/// </summary>
		/// <param name="documents">Last loaded documents for adding to memory index.</param>
		public void AddToIndex(List<IndexDocument> documents)
		{
			if (!documents.FastAny()) return;
			var termList = GetTermDict(documents);
			// Term writes here and term reads in LoadTerms share _termsLock, so a row is never
			// read while this batch writes it.
			lock (_termsLock)
			{
				if (termList.FastAny())
				{
					var merged = this.MergeHotTerms(termList);
					var fileRows = new List<FileRow>(termList.Count);
					foreach (var pair in termList)
					{
						// Hot terms are written with the union of the disk row and the new ids;
						// other terms get a row with the new ids only.
						var documentIds = (merged != null && merged.TryGetValue(pair.Key, out var union))
							? union
							: pair.Value;
						fileRows.Add(new FileRow
						{
							id = pair.Key,
							bytes = TermDocumentContainer.SerializeBytes(pair.Key, documentIds)
						});
					}

					if (merged != null && _fileDataBaseTerms is FileDb4IncrementalBytesV3 v3)
					{
						v3.Write(fileRows, merged.Keys);
					}
					else
					{
						_fileDataBaseTerms.Write(fileRows);
					}

					var containers = new List<TermDocumentContainer>();
					foreach (var pair in termList)
					{
						// Only terms already in memory get the new ids here; the rest are read
						// from disk when LoadTerms needs them.
						if (!_indexContainer.ContainsTerm(pair.Key))
						{
							continue;
						}

						var data = new TermDocumentContainer(pair.Key);
						data.AddNoLock(pair.Value);
						containers.Add(data);
					}

					if (containers.Count > 0)
					{
						_indexContainer.AddTerms(containers);
					}
				}
			}

			_indexContainer.AddNewDocuments(documents);
			AddExternalIds(documents);
		}

		/// <summary>
		/// Unions the documents of the hot terms with the current on-disk rows.
		/// </summary>
		/// <returns>Hot term-ids with merged document ids; null when nothing is hot.</returns>
		private Dictionary<long, List<long>> MergeHotTerms(Dictionary<long, List<long>> termList)
		{
			if (_fileDataBaseTerms is not FileDb4IncrementalBytesV3 v3)
			{
				return null;
			}

			List<long> hot;
			try
			{
				hot = v3.GetMergeCandidates(termList.Keys);
			}
			catch (Exception ex)
			{
				_localLogger?.Error($"{_name}: merge candidates failed: {ex.Message}", ex);
				return null;
			}

			if (hot.Count == 0)
			{
				return null;
			}

			var sets = new Dictionary<long, HashSet<long>>(hot.Count);
			v3.Read(hot, rows =>
			{
				foreach (var row in rows)
				{
					var container = TermDocumentContainer.DeserializeBytes(row.bytes);
					if (container == null)
					{
						continue;
					}

					if (!sets.TryGetValue(container.TermId, out var set))
					{
						set = new HashSet<long>();
						sets.Add(container.TermId, set);
					}

					set.UnionWith(container.Documents);
				}
			});

			var merged = new Dictionary<long, List<long>>(hot.Count);
			foreach (var termId in hot)
			{
				// A hot term with no row read back keeps its plain row.
				if (!sets.TryGetValue(termId, out var set))
				{
					continue;
				}

				// Example: disk row {1, 2, 3}, new ids {9} and id 2 deleted give {1, 3, 9}.
				set.UnionWith(termList[termId]);
				// Deleted documents are removed from the row as well.
				set.RemoveWhere(id => _fileDataBaseDeleted.ContainsKey(id));
				merged[termId] = new List<long>(set);
			}

			return merged.Count == 0 ? null : merged;
		}

		/// <summary>
		/// Add loaded documents to the index without merging with the term rows on disk.
		/// </summary>
		/// <param name="documents">Last loaded documents for adding to memory index.</param>
		public void AddToIndexFast(List<IndexDocument> documents)
		{
			if (!documents.FastAny()) return;
			var termList = GetTermDict(documents);
			var fileRows = new ConcurrentBag<FileRow>();
			if (termList.FastAny())
			{
				// No merge and no _termsLock here; each term row holds only the ids of this call.
				Parallel.ForEach(termList, r =>
				{
					var termId = r.Key;
					FileRow temp = new FileRow
					{
						id = termId,
						bytes = TermDocumentContainer.SerializeBytes(r.Key, r.Value)
					};
					fileRows.Add(temp);
				});

				_fileDataBaseTerms.Write(fileRows.ToList());
			}

			this._indexContainer.AddNewDocuments(documents);
			AddExternalIds(documents);
		}

		/// <summary>
		/// To add documents to memory and store now.
		/// </summary>
		/// <param name="temp"></param>
		/// <param name="addToIndex">Add term data to disk TERM database.</param>
		private void Add(List<IndexDocument> temp, bool addToIndex)
		{
			if (addToIndex)
			{
				AddToIndex(temp);
			}

			AddDocuments(temp);
		}

		private void AddDocuments(List<IndexDocument> temp)
		{
			lock (_lockDict)
			{
				foreach (var doc in temp)
				{
					_documents[doc.Id] = new CacheContainer<IndexDocument>(doc, 60 * 60);
				}

				// _count is the size of this cache, which GetCount returns, not the number of
				// documents on disk.
				_count = _documents.Count;
			}
		}

		/// <summary>
		/// Save document filters.
		/// </summary>
		/// <param name="items">Document filters to add.</param>
		public void AddFilter(List<DocumentFilter> items)
		{
			Filter.Save(items, "default");
		}

		internal DocumentFilterRepository Filter
		{
			get
			{
				if (_filter == null)
				{
					lock (_loadSync)
					{
						if (_filter == null)
						{
							_filter = new DocumentFilterRepository(_folderName);
						}
					}
				}

				return _filter;
			}
		}

		/// <summary>
		/// Add documents to memory index.
		/// </summary>
		/// <param name="document">Last loaded document for adding to memory index.</param>
		internal void SaveToMemory(IndexDocument document)
		{
			// Goes to the active snapshot only, not to the sync buffer, so SyncIndex does not
			// write it to disk.
			_memoryDocumentIndex.Save(new[] { document });
		}

		/// <summary>
		/// Get documents by ids.
		/// </summary>
		/// <param name="request">Request information.</param>
		public override List<IndexDocument> Get(DocumentRequest request)
		{
			var total = 0;
			if (request.ArrayIds != null)
			{
				total = request.ArrayIds.Length;
			}

			// When both id forms are set, Ids decides the capacity, as it does in GetShort.
			if (request.Ids != null)
			{
				total = request.Ids.Count;
			}

			var result = new List<IndexDocument>(total);
			var seen = new HashSet<long>();

			// One batch = one snapshot: a document is either in the buffer or on disk,
			// never visible zero times and never twice.
			var activeMemory = _memoryDocumentIndex;
			var syncingMemory = _syncingMemoryIndex;
			// Memory copies come first, so a document found both in memory and on disk comes from
			// memory; seen keeps each id once.
			AddUnique(result, seen, activeMemory?.Get(request));
			if (syncingMemory != null && !Object.ReferenceEquals(syncingMemory, activeMemory))
			{
				AddUnique(result, seen, syncingMemory.Get(request));
			}

			AddUnique(result, seen, GetShort(request));

			return result;
		}

		private static void AddUnique(List<IndexDocument> result, HashSet<long> seen, IEnumerable<IndexDocument> documents)
		{
			if (documents == null)
			{
				return;
			}

			foreach (var document in documents)
			{
				if (document != null && seen.Add(document.Id))
				{
					result.Add(document);
				}
			}
		}

		/// <summary>
		/// Get documents by external ids.
		/// </summary>
		/// <param name="externalIds">Document external ids.</param>
		public IEnumerable<IndexDocument> Get(IEnumerable<string> externalIds)
		{
			if (externalIds == null)
				return new List<IndexDocument>(0);

			var ids = externalIds.Where(x => !String.IsNullOrEmpty(x)).Distinct().ToList();
			if (ids.Count == 0)
				return new List<IndexDocument>(0);

			var result = new List<IndexDocument>();
			var seen = new HashSet<long>();

			// 1. a document is either in the buffer or on disk, one snapshot only
			var activeMemory = _memoryDocumentIndex;
			var syncingMemory = _syncingMemoryIndex;
			AddUnique(result, seen, activeMemory?.Get(ids));
			if (syncingMemory != null && !Object.ReferenceEquals(syncingMemory, activeMemory))
			{
				AddUnique(result, seen, syncingMemory.Get(ids));
			}

			// 2. already synced documents
			var diskIds = _documentExternalIds.Find(ids as IList<string> ?? ids.ToList());
			// Disk ids can include old versions; GetShort skips those marked deleted.
			if (diskIds.FastAny())
			{
				AddUnique(result, seen, this.GetShort(new DocumentRequest { Ids = diskIds }));
			}

			return result;
		}

		/// <summary>
		/// Resolves external ids only for non-deleted rows.
		/// </summary>
		public IDictionary<long, string> GetExternalIds(IEnumerable<long> ids)
		{
			var source = base.GetExternalIds(ids);
			var result = new Dictionary<long, string>(source?.Count ?? 0);
			if (source == null)
			{
				return result;
			}

			foreach (var pair in source)
			{
				if (!_fileDataBaseDeleted.ContainsKey(pair.Key))
				{
					result[pair.Key] = pair.Value;
				}
			}

			return result;
		}

		/// <summary>
		/// Gets documents that exist in index by external ids.
		/// </summary>
		/// <param name="externalIds">Document external ids.</param>
		public List<string> Exists(IEnumerable<string> externalIds)
		{
			var result = new List<string>();
			if (externalIds == null)
				return result;

			// One snapshot per batch: an id found there is answered even if it is deleted on disk.
			var activeMemory = _memoryDocumentIndex;
			var syncingMemory = _syncingMemoryIndex;
			foreach (var externalId in externalIds.Where(x => !String.IsNullOrEmpty(x)).Distinct())
			{
				var single = new List<string> { externalId };
				var exists = (activeMemory != null && activeMemory.Exists(single).Count > 0)
					|| (syncingMemory != null && syncingMemory.Exists(single).Count > 0);
				if (!exists)
				{
					var ids = _documentExternalIds.Find(single as IList<string> ?? single.ToList());
					exists = ids != null && ids.Any(x => !_fileDataBaseDeleted.ContainsKey(x));
				}

				if (exists)
				{
					result.Add(externalId);
				}
			}

			return result;
		}

		/// <summary>
		/// Loads selected terms from file.
		/// </summary>
		/// <param name="termIds">Term ids.</param>
		public void LoadTerms(List<long> termIds)
		{
			if (this.IndexState < IndexState.FirstSyncStart || !termIds.FastAny())
				return;
			
			var missing = _indexContainer.GetMissingTerms(termIds);
			if (missing.Count == 0)
				return;

			lock (_termsLock)
			{
				// Checked again under the lock because another thread may have loaded these terms
				// meanwhile.
				var secondCheck = _indexContainer.GetMissingTerms(missing);
				if (secondCheck.Count == 0)
					return;

				this._fileDataBaseTerms.Read(
					secondCheck,
					rows =>
					{
						var tempDocumentFileRows = new Dictionary<long, TermDocumentContainer>();
						foreach (var row in rows)
						{
							var data = TermDocumentContainer.DeserializeBytes(row.bytes);
							if (data != null)
							{
								var termId = data.TermId;
								if (!tempDocumentFileRows.ContainsKey(termId))
								{
									tempDocumentFileRows.Add(termId, data);
								}
								else
								{
									// Several rows for one term are merged into one container.
									tempDocumentFileRows[termId].AddNoLock(data.Documents);
								}
							}
						}

						_indexContainer.AddLoadedTerms(tempDocumentFileRows.Values.ToList());
					});
			}
		}

		/// <summary>
		/// Get exists terms.
		/// </summary>
		/// <param name="termIds">Iterm ids list.</param>
		public List<long> GetExistsTermIds(List<long> termIds)
		{
			var result = new List<long>(termIds.Count);
			foreach (var id in termIds)
			{
				if (this._fileDataBaseTerms.ContainsKey(id))
				{
					result.Add(id);
				}
			}

			return result;
		}

		public bool IsDeleted(long id)
		{
			return this._fileDataBaseDeleted.ContainsKey(id);
		}

		private void EnsureShortHeadersLoaded()
		{
			var task = _shortHeadersTask;
			if (task != null && !task.IsCompleted)
			{
				// Promotes the header task in the load queue and blocks until it ends; a failure
				// surfaces through _shortHeadersError below.
				InternalIndexLoadQueue.Instance.Promote(task);
				try
				{
					task.Wait();
				}
				catch (AggregateException)
				{
					// The failed task and its reason are handled below.
				}
			}

			var error = _shortHeadersError;
			if (error != null)
			{
				// Thrown on each call until a new load resets the error.
				throw new InvalidOperationException($@"{_name}: short document headers are not loaded", error);
			}
		}

		/// <summary>
		/// Get documents from disk.
		/// </summary>
		/// <param name="request">Request information.</param>
		/// <returns>Documents.</returns>
		private List<IndexDocument> GetShort(DocumentRequest request)
		{
			IEnumerable<long> ids = null;
			var count = 0;
			// Ids takes precedence over ArrayIds.
			if (request.Ids != null)
			{
				count = request.Ids.Count;
				ids = request.Ids;
			}
			else if (request.ArrayIds != null)
			{
				ids = request.ArrayIds;
				count = request.ArrayIds.Length;
			}

			if (count == 0 || ids == null) return new List<IndexDocument>(0);

			this.EnsureShortHeadersLoaded();
			var temp = new List<FileRowPositionInfo>(count);
			lock (_lockDict)
			{
				foreach (var id in ids)
				{
					if (_fileDataBaseDeleted.ContainsKey(id))
					{
						continue;
					}

					// Cached documents are not read from disk again.
					if (_documents.ContainsKey(id))
					{
						continue;
					}

					var info = _fileDataBaseShort[id];
					if (info != null)
					{
						temp.Add(info);
					}
				}
			}

			var loaded = temp.Count <= 0
				? (IDictionary<long, IndexDocument>)new Dictionary<long, IndexDocument>(0)
				: this.LoadShortDocumentsToCache(temp);

			var documentList = new List<IndexDocument>(count);
			// Second pass in the requested order; the cache is asked again because
			// LoadShortDocumentsToCache has filled it.
			foreach (var id in ids)
			{
				if (_fileDataBaseDeleted.ContainsKey(id))
				{
					continue;
				}

				IndexDocument document = null;
				lock (_lockDict)
				{
					if (_documents.TryGetValue(id, out var container))
					{
						document = container.Value;
					}
				}

				if (document == null)
				{
					loaded.TryGetValue(id, out document);
				}

				if (document != null)
				{
					if (request.IsShort == false)
					{
						document = this.WithTermValues(document);
					}

					documentList.Add(document);
				}
			}

			return documentList;
		}

		private IndexDocument WithTermValues(IndexDocument source)
		{
			var result = CloneWithTerms(source);
			if (result._fields == null || source._fields == null)
			{
				return result;
			}

			for (var i = 0; i < result._fields.Count && i < source._fields.Count; i++)
			{
				var sourceField = source._fields[i];
				// A stored value is kept; only empty fields are rebuilt from their terms.
				if (!String.IsNullOrEmpty(sourceField.Value))
				{
					result._fields[i]._value = sourceField.Value;
					continue;
				}

				if (sourceField.Terms == null || sourceField.Terms.Length <= 0)
				{
					continue;
				}

				var termIds = sourceField.Terms.Select(x => x.TermId).ToList();
				var terms = this.TermRepository.Get(termIds);
				result._fields[i]._value = String.Join(" ", terms.Select(x => x.Value));
			}

			return result;
		}

		/// <summary>
		/// Get index as TermDocumentContainer.
		/// </summary>
		/// <returns>TermDocumentContainer.</returns>
		public IIndexTermDocumentContainer GetIndex()
		{
			return _indexContainer;
		}

		/// <summary>
		/// Get the last assigned document id.
		/// </summary>
		/// <returns>Count.</returns>
		public long Sequence()
		{
			return _sequence.Count;
		}

		public IndexState State()
		{
			return this.IndexState;
		}

		/// <summary>
		/// Get count documents in index.
		/// </summary>
		/// <returns>Count.</returns>
		public long GetCount()
		{
			return _count;
		}

		public void Dispose()
		{
			this.Close(true, false);
		}

		/// <summary>
		/// Clear index from memory.
		/// </summary>
		public void Clear()
		{
			lock (_lockDict)
			{
				_indexContainer?.Close();
				_documents = new Dictionary<long, CacheContainer<IndexDocument>>();
				_count = 0;
			}
		}

		/// <summary>
		/// Get memory size in bytes.
		/// </summary>
		/// <returns>Memory size in bytes.</returns>
		public long SizeOf()
		{
			return -1;
		}

		/// <summary>
		/// Get document information by id.
		/// </summary>
		/// <param name="id">Document id.</param>
		/// <returns>Document information.</returns>
		public override IndexDocument Get(long id)
		{
			return Get(new DocumentRequest { ArrayIds = new[] { id } }).FirstOrDefault();
		}

		public override string ToString()
		{
			return _name ?? "";
		}

		public void CopyTo(IDocumentIndex documentIndex)
		{
			
		}

		public void Stream(Stream stream, string type)
		{
			
		}

		public void Export(Stream stream)
		{
			using (var answer = new MemoryStream())
			using (var streamData = new MemoryStream())
			using (var streamTerm = new MemoryStream())
			{
				this.TermRepository.Export(answer);

				// Layout: a 48-byte header of three (offset, length) pairs as 8-byte integers in
				// machine byte order, then the term repository, the term section and the data
				// section. Offsets count from the end of the header. Lengths 100, 40 and 500 give
				// (0, 100), (100, 40), (140, 500).
				var result = new List<Byte>();
				long to = 0;

				result.AddRange(BitConverter.GetBytes(to));
				result.AddRange(BitConverter.GetBytes(answer.Length));
				to += answer.Length;
				answer.Position = 0;

				// Pending documents go first, then stored ones. Both are read under _syncIndexLock
				// so no commit moves documents between the two.
				lock (_syncIndexLock)
				{
					var pending = this.GetPendingDocuments();
					if (pending.Count > 0)
					{
						FileBaseHelper.ExportDocument(pending, streamData, streamTerm);
					}

					foreach (var group in this.ReadStoredDocuments(200))
					{
						if (group.Count > 0)
						{
							FileBaseHelper.ExportDocument(group, streamData, streamTerm);
						}
					}
				}

				result.AddRange(BitConverter.GetBytes(to));
				result.AddRange(BitConverter.GetBytes(streamTerm.Length));
				to += streamTerm.Length;
				streamTerm.Position = 0;

				result.AddRange(BitConverter.GetBytes(to));
				result.AddRange(BitConverter.GetBytes(streamData.Length));
				to += streamData.Length;
				streamData.Position = 0;

				// The header is written only after both sections are built because it needs their
				// lengths.
				stream.Write(result.ToArray());

				answer.CopyTo(stream);
				streamTerm.CopyTo(stream);
				streamData.CopyTo(stream);

				stream.Flush();
			}
		}

		public void Import(Stream stream)
		{
			if (stream == null)
			{
				throw new ArgumentNullException(nameof(stream));
			}

			if (stream.CanSeek)
			{
				stream.Position = 0;
			}

			// Three (offset, length) section pairs.
			var header = UnsafeMappingHelper.MapLong(ReadExactly(stream, 48));
			// The offsets are not used. The sections are read one after another, so the stream
			// must hold them in the written order. Indexes 1, 3 and 5 hold the lengths.
			this.TermRepository.Import(new MemoryStream(ReadExactly(stream, ToLength(header[1]))));

			var streamTerm = new MemoryStream(ReadExactly(stream, ToLength(header[3])));
			var streamData = new MemoryStream(ReadExactly(stream, ToLength(header[5])));

			FileBaseHelper.ReadLinesMemory(streamTerm, (rowInfos, l) =>
			{
				// Null row infos are skipped, and documents without an ExternalId are dropped
				// before the save.
				var rows = rowInfos.Where(x => x != null).ToList();
				var temp = FileBaseHelper.ReadMemoryRows(streamData, rows).Map()
					.Where(d => d != null && !String.IsNullOrEmpty(d.ExternalId))
					.ToList();

				if (temp.Count > 0)
				{
					// The import finishes with one forced SyncIndex call.
					this.SaveToMemoryAndIndexing(temp);
				}
			}, 500);

			// One forced sync at the end writes whatever the saves left in the buffer.
			this.SyncIndex(IndexState.Ready, true);
		}

		private static int ToLength(long length)
		{
			// Each section is read into one array, so its length must fit an int; a negative
			// length is rejected too.
			if (length < 0 || length > Int32.MaxValue)
			{
				throw new InvalidDataException($@"Bad section length in index stream: {length}");
			}

			return (int)length;
		}

		private static byte[] ReadExactly(Stream stream, int count)
		{
			var result = new byte[count];
			var offset = 0;
			while (offset < count)
			{
				// Stream.Read may return fewer bytes than asked, so the read loops; 0 means the
				// stream ended early.
				var read = stream.Read(result, offset, count - offset);
				if (read <= 0)
				{
					throw new EndOfStreamException($@"Unexpected end of index stream: expected {count} bytes, read {offset}");
				}

				offset += read;
			}

			return result;
		}

		public void Flush()
		{
			this.SyncIndex(IndexState.Ready, true);
		}
	}
}
