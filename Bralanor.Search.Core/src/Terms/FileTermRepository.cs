/*
 * Keeps a two-way map between uppercase words and long Ids in an in-memory term table. It persists
 * the map by appending to a text file in which line i holds the word for Id i, and also appends
 * "Id separator word" lines to a legacy file. The constructor either starts with an empty table or
 * begins a background load through TryLoad → LoadFromDisk → LoadTerms. LoadTerms serves a mapped
 * snapshot, converts the legacy file, or streams the text file, then hands the result to
 * PublishLoaded, which swaps the table in, bumps the version and moves the Id sequence past the
 * loaded Ids. Public calls first pass Check, which waits briefly for that load. New words get Ids
 * under _sync and queue in _newIds until Save writes them and adds them to every cached wildcard
 * result that Find has built.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bralanor.Search.Core.Common.Collections;
using Bralanor.Search.Core.Common.Dictionaries;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Indexes.Queues;

namespace Bralanor.Search.Core.Terms
{
    /// <summary>
    /// Serves lookups by word and by Id, adds words with increasing Ids, and answers wildcard
    /// queries from per-pattern caches.
    /// </summary>
    public sealed class FileTermRepository : ITermRepository, ITermVersion
    {
        /// <summary>
        /// Upper bound on how many terms one wildcard pattern collects in GetTermsLike; once it is
        /// reached, the scan stops and a warning is logged.
        /// </summary>
        internal static int MaxWildcardTerms = 100_000;

        /// <summary>
        /// Start with 0
        /// </summary>
        private long _termVersion;
        /// <summary>
        /// Read through Interlocked so the 64-bit value is never torn; it changes on every table
        /// swap, word addition, import and Clear, so readers can tell their cached view is stale.
        /// </summary>
        long ITermVersion.TermVersion => Interlocked.Read(in _termVersion);
        /// <summary>
        /// Called after every change to the table contents or identity, always after the change
        /// itself is in place.
        /// </summary>
        private void IncrementTermVersion()
        {
            Interlocked.Increment(ref _termVersion);
        }

        /// <summary>
        /// Guards table mutation, the file writes and the swap of _newIds.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Serializes disk loading with Clear.
        /// </summary>
        private readonly object _syncLoad = new();
        /// <summary>
        /// Keeps two Save calls from writing overlapping batches.
        /// </summary>
        private readonly object _syncSave = new();
        /// <summary>
        /// Guards only the lazy creation of the two append streams.
        /// </summary>
        private readonly object _lockStream = new();

        private readonly ILocalLogger? _localLogger;

        private readonly string _fileNameOld;
        private readonly string _fileName;
        private readonly string? _folder;

        /// <summary>
        /// 0 or 1; set through CompareExchange so at most one background snapshot build runs, and
        /// reset to 0 when a build fails so a later publish can try again.
        /// </summary>
        private int _snapshotStarted;
        /// <summary>
        /// Fixed at construction; when false, snapshots are neither read nor built.
        /// </summary>
        private readonly bool _buildSnapshot;
        private CancellationTokenSource? _snapshotCts;
        private Task? _snapshotTask;

        private readonly object _syncDictWildCard = new object();
        /// <summary>
        /// Per-pattern containers holding the terms that matched each wildcard; FindNew reads them
        /// and AddDict extends them.
        /// </summary>
        private readonly WildcardDictionary _wildcardDictionary = new();
        /// <summary>
        /// Keyed by the uppercase pattern and holding the caller's original spelling; its keys mark
        /// which patterns are already computed.
        /// </summary>
        private readonly Dictionary<string, string> _termWildcards = new(30);
        /// <summary>
        /// The patterns Save tests every newly written term against.
        /// </summary>
        private readonly List<string> _wildcards = new List<string>();

        /// <summary>
        /// Source of new Ids in AddLocal; after each load or import, SetCount places it at the
        /// highest known Id so new Ids follow the existing ones.
        /// </summary>
        private readonly Sequence _sequence = new(-1);
        /// <summary>
        /// True only while LoadFromDisk is inside its load, so a second load thread returns at
        /// once.
        /// </summary>
        private bool _startLoad;

        /// <summary>
        /// Volatile because loads, Clear and Import replace it from other threads; readers copy it
        /// into a local once and work on that copy.
        /// </summary>
        private volatile ITermTable? _table;

        private FileStream _vWriter;
        /// <summary>
        /// Double-checked lazy open: the outer ??= skips the lock once the stream exists, and the
        /// inner one stops two threads from both opening it. The share flags let ReadTermsFile
        /// read, and others delete, while this append handle stays open.
        /// </summary>
        internal FileStream Writer => _vWriter ??= SequenceLockExtensions.ResultLocked(_lockStream,
            () => _vWriter ??= new FileStream(_fileName,
                FileMode.Append,
                FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete));

        private FileStream _vWriterOld;
        /// <summary>
        /// Same lazy, double-checked append stream for the legacy "terms.info" file; it is written
        /// only when SaveLocal gets non-blank legacy text.
        /// </summary>
        internal FileStream WriterOld => _vWriterOld ??= SequenceLockExtensions.ResultLocked(_lockStream,
            () => _vWriterOld ??= new FileStream(_fileNameOld,
            FileMode.Append,
            FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete));

        /// <summary>
        /// Repository in the application base directory
        /// </summary>
        /// <param name="localLogger"></param>
        public FileTermRepository(ILocalLogger localLogger)
            : this()
        {
            // Set after the chained parameterless constructor has run, which uses the application
            // base directory and passes no logger.
            _localLogger = localLogger;
        }

        /// <summary>
        /// Uses the application base directory as the folder, with no logger, no token and no
        /// snapshot.
        /// </summary>
        public FileTermRepository()
            : this(AppDomain.CurrentDomain.BaseDirectory, null)
        {

        }

        /// <param name="folder">The folder of files</param>
        /// <param name="localLogger"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="buildSnapshot">
        /// Write a memory-mapped snapshot in the background and serve later loads from it.
        /// Off by default.
        /// </param>
        public FileTermRepository(string folder, ILocalLogger? localLogger = null, CancellationToken? cancellationToken = null,
            bool buildSnapshot = false)
        {
            _localLogger = localLogger;
            _cancellationToken = cancellationToken;
            _buildSnapshot = buildSnapshot;
            _folder = folder;
            // The legacy file name; _fileName below is the current format that new writes go to.
            _fileNameOld = GetFileName(folder);
            _fileName = GetFileNameNew(folder);
            // When either file exists, the load runs as a background task and the constructor
            // returns at once; _isInit stays false until PublishLoaded, so early callers wait in
            // Check.
            if (File.Exists(_fileName) || File.Exists(_fileNameOld))
            {
                TryLoad(_cancellationToken);
                return;
            }


            // No file at all: an empty table is published right away and the repository is ready
            // without any disk read.
            try
            {
                ErrorMessage = string.Empty;
                _table = new CompactTermTable();
                IncrementTermVersion();
                _isInit = true;
            }
            catch (Exception ex)
            {
                _localLogger?.Error(ex.ToString());
                ErrorMessage = ex.ToString();
            }
        }

        /// <summary>
        /// Legacy file path: "terms.info" in the given folder.
        /// </summary>
        private static string GetFileName(string folder)
        {
            return Path.Combine(folder, "terms.info");
        }

        /// <summary>
        /// Current-format file path: "terms.ninfo" in the given folder.
        /// </summary>
        private static string GetFileNameNew(string folder)
        {
            return Path.Combine(folder, "terms.ninfo");
        }

        /// <summary>
        /// Checks only the current-format file, so a folder holding just the legacy file reports
        /// false.
        /// </summary>
        internal static bool IsExistsTermRepository(string folder)
        {
            return File.Exists(GetFileNameNew(folder));
        }

        /// <summary>
        /// Task body started by TryLoad. The flags are checked once without the lock and again
        /// inside _syncLoad, so a finished or running load makes every later call a no-op.
        /// </summary>
        private void LoadFromDisk()
        {
            if (_startLoad || _isInit)
            {
                return;
            }

            lock (_syncLoad)
            {
                if (_startLoad || _isInit)
                {
                    return;
                }

                try
                {
                    // A failed load leaves _isInit false and ErrorMessage set; Check then throws
                    // after its retries, and TryLoad can start another attempt because the earlier
                    // task has completed.
                    ErrorMessage = string.Empty;
                    _startLoad = true;
                    using (new TimingLog(_localLogger, "End load term repository:" + _fileName))
                    {
                        LoadTerms();
                    }
                }
                catch (Exception innEx)
                {
                    _localLogger?.Error("fileName:" + _fileName + ";Message:" + innEx.Message, innEx);
                    ErrorMessage = innEx.ToString();
                    Task.Delay(2000);
                }
                finally
                {
                    // Cleared in every case so a failed attempt does not block the next TryLoad.
                    _startLoad = false;
                }
            }
        }


        /// <summary>
        /// Picks one source under _sync, in this order: a valid mapped snapshot, then the legacy
        /// file when the new file is missing or empty, then the new file, then an empty table.
        /// </summary>
        private void LoadTerms()
        {
            var fileOld = new FileInfo(_fileNameOld);
            var conceptFile = new FileInfo(_fileName);
            lock (_sync)
            {
                if (_buildSnapshot && TryServeFromSnapshot(conceptFile))
                {
                    return;
                }
                // The legacy file is used only when the new file is missing or empty and the
                // legacy file has content; it is converted into the new format here.
                if (!conceptFile.Exists || conceptFile.Length == 0)
                {
                    if (fileOld.Exists && fileOld.Length > 0)
                    {
                        using (var readOldStream = new FileStream(_fileNameOld,
                                   FileMode.Open,
                                   FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                        {
                            // Returns terms indexed by Id, so terms[i] is null where the legacy
                            // file had no line for Id i.
                            var terms = ReadFileByLines(readOldStream)!;
                            var maxId = terms.Any() ? terms.Max(x => x.Id) : 0L;
                            var buf = new List<string>(500);
                            // Every Id from 0 to maxId must be present, because line i of the new
                            // file must stand for Id i. For example, Ids 0, 1 and 3 fail at i = 2;
                            // the only gap allowed is a missing Id 0 with maxId 0, which means the
                            // file was empty.
                            for (var i = 0; i <= maxId; i++)
                            {
                                var t = terms[i];
                                if (t == null)
                                {
                                    if (i == maxId && maxId == 0)
                                    {
                                        break; //Empty file
                                    }

                                    throw new InvalidDataException($"file:{_fileNameOld};Id:{i};maxId:{maxId};term is null");
                                }

                                buf.Add(t.Value);
                            }

                            if (buf.Any())
                            {
                                // Writes one word per line in Id order into the new file; the
                                // legacy text is empty so nothing is appended back to the old
                                // file.
                                var concatenated = string.Join(Environment.NewLine, buf) + Environment.NewLine;
                                SaveLocal(concatenated, string.Empty);
                            }


                            var newTable = new CompactTermTable();
                            // maxId + 1 slots, because Ids start at 0.
                            newTable.EnsureCapacity(maxId + 1);
                            long duplicate = 0;
                            foreach (var term in terms)
                            {
                                if (term == null)
                                {
                                    continue;
                                }
                                // A failed Add counts as a duplicate only when the value is
                                // non-empty, so blank entries are not reported.
                                if (!newTable.Add(term.Id, term.Value) && !string.IsNullOrEmpty(term.Value))
                                {
                                    LogDuplicate(ref duplicate, term.Id);
                                }
                            }
                            PublishLoaded(newTable, duplicate);
                        }

                        // Returns even when the legacy file was absent or empty and the new file
                        // is missing, so the empty-table fallback below only runs for a missing
                        // new file.
                        return;
                    }
                }

                // Reached when the new file has content, or when it is empty and the legacy file
                // is also unusable; an empty file yields an empty table.
                if (File.Exists(_fileName))
                {
                    _localLogger?.Info("Start Read file " + _fileName);
                    CompactTermTable table = ReadTermsFile(_fileName, out long duplicate);
                    _localLogger?.Info("End Read file " + _fileName);
                    // The file length is passed on so a snapshot built from this table records the
                    // size it reflects.
                    PublishLoaded(table, duplicate, conceptFile.Length);
                    return;
                }

                // Neither file exists: the repository is ready with an empty table.
                _table = new CompactTermTable();
                IncrementTermVersion();
                _isInit = true;
            }
        }

        /// <summary>
        /// Serves the load from the mapped snapshot of an earlier run (valid while the
        /// write-ahead file has not grown since), without parsing the text file.
        /// </summary>
        private bool TryServeFromSnapshot(FileInfo fileInfo)
        {
            // Returning false in any case makes LoadTerms fall back to parsing the text files.
            if (!MappedTermStore.Exists(_folder))
            {
                return false;
            }

            MappedTermStore? store = null;
            try
            {
                store = MappedTermStore.Open(_folder);
                if (store == null)
                {
                    return false;
                }

                // A snapshot counts only when its recorded source length equals the current length
                // of the new file; any append since the build changes the length and rejects it.
                var sourceLength = fileInfo.Exists ? fileInfo.Length : 0L;
                if (store.SourceLength != sourceLength)
                {
                    store.Dispose();
                    return false;
                }

                (_table as IDisposable)?.Dispose();
                // The mapped store holds the loaded words and the extra compact table receives
                // words added from now on.
                _table = new HybridTermTable(store, new CompactTermTable());
                if (store.MaxId >= 0)
                {
                    // Moves the Id sequence past the snapshot's Ids so new words do not reuse
                    // them.
                    _sequence.SetCount(store.MaxId);
                }

                IncrementTermVersion();
                _isInit = true;
                _localLogger?.Info($"Term repository {_folder}: served from mapped snapshot (words:{store.Count}; maxId:{store.MaxId})");
                return true;
            }
            catch (Exception ex)
            {
                _localLogger?.Error("Mapped snapshot not used for " + _folder + ": " + ex.Message, ex);
                // A store that opened but failed later is released before falling back.
                store?.Dispose();
                return false;
            }
        }

        /// <summary>
        /// Swaps a freshly parsed table in; sourceLength stays 0 for the legacy conversion path.
        /// </summary>
        private void PublishLoaded(CompactTermTable table, long duplicate, long sourceLength = 0)
        {
            // LogDuplicate reports only the first duplicate Id, so the total is logged here.
            if (duplicate > 0)
            {
                _localLogger?.Error($"{_fileName}:duplicate term count {duplicate}");
            }

            (_table as IDisposable)?.Dispose();
            _table = table;
            IncrementTermVersion();
            _isInit = true;
            long maxId = table.MaxId;
            // Memory is divided by 1048576 (2^20) to report whole megabytes.
            _localLogger?.Info($"End load file {_fileName}; {maxId}; words:{table.WordCount}; memory:{table.MemorySize / 1048576L} MB");
            if (maxId >= 0)
            {
                // maxId is -1 for an empty table, in which case the sequence is left as it is.
                _sequence.SetCount(maxId);
            }

            BuildMappedSnapshot(table, sourceLength);
        }

        /// <summary>
        /// Builds the versioned memory-mapped snapshot on a background thread, so the
        /// repository accepts queries immediately via the in-memory table.
        /// </summary>
        private void BuildMappedSnapshot(CompactTermTable table, long sourceLength)
        {
            // Skipped when snapshots are off, when there is no folder, when the table is empty, or
            // when a snapshot already exists on disk.
            if (!_buildSnapshot)
            {
                return;
            }
            if (table == null || string.IsNullOrEmpty(_folder) || table.WordCount == 0)
            {
                return;
            }
            if (MappedTermStore.Exists(_folder))
            {
                return;
            }
            // Only the first caller that flips the flag from 0 to 1 starts a build.
            if (Interlocked.CompareExchange(ref _snapshotStarted, 1, 0) != 0)
            {
                return;
            }

            var cts = new CancellationTokenSource();
            _snapshotCts = cts;
            // The table passed in is captured, so the snapshot reflects that table and the source
            // length given with it.
            _snapshotTask = Task.Run(() =>
            {
                try
                {
                    using (new TimingLog(_localLogger, "Build mapped term store:" + _folder))
                    {
                        MappedTermStore.BuildFrom(_folder!, table, sourceLength, cts.Token);
                    }
                }
                catch (Exception ex)
                {
                    _localLogger?.Error("Mapped term store is not built for " + _folder + ": " + ex.Message, ex);
                    // Resets the flag so a later PublishLoaded may try the build again.
                    Interlocked.Exchange(ref _snapshotStarted, 0);
                }
            }, cts.Token);
        }

        /// <summary>
        /// Waits for the background snapshot build (bounded) and releases its resources.
        /// </summary>
        private void StopSnapshot()
        {
            // Copies the fields first so the cleanup below works on one consistent pair.
            var cts = _snapshotCts;
            var task = _snapshotTask;
            if (cts == null && task == null)
            {
                return;
            }

            try
            {
                cts?.Cancel();
                // Waits at most 30 seconds; a build still running after that is left to finish on
                // its own.
                task?.Wait(TimeSpan.FromSeconds(30));
            }
            catch
            {
                // Cancelled or incomplete build
            }
            finally
            {
                cts?.Dispose();
                _snapshotCts = null;
                _snapshotTask = null;
            }
        }

        /// <summary>
        /// Increments the shared counter and logs only the first duplicate Id (counter equal to 1),
        /// which keeps logs small on badly corrupted files.
        /// </summary>
        private void LogDuplicate(ref long duplicate, long id)
        {
            duplicate++;
            if (duplicate < 2)
            {
                _localLogger?.Error($"{_fileName}:duplicate term {id}");
            }
        }

        /// <summary>
        /// The bulk load path: a single streaming pass over the file, one line per term Id.
        /// The file is never locked exclusively (only FileShare.Read|Write|Delete).
        /// </summary>
        private CompactTermTable ReadTermsFile(string fileName, out long duplicate)
        {
            // Two passes over the file: the first counts lines so the table can size its slots
            // once, and the second assigns Id 0, 1, 2… to consecutive lines.
            var table = new CompactTermTable();
            duplicate = 0;
            // 1 MiB read chunk; the FileStream is opened with buffer size 1 so reads go straight
            // into this buffer.
            const int bufferSize = 1024 * 1024;
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read,
                       FileShare.Read | FileShare.Write | FileShare.Delete, 1, FileOptions.SequentialScan))
            {
                var buffer = new byte[bufferSize];

                //One pass for the row count, so the slot array is allocated once
                long lines = 1;
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var span = buffer.AsSpan(0, read);
                    int nl;
                    while ((nl = span.IndexOf((byte)'\n')) >= 0)
                    {
                        lines++;
                        span = span.Slice(nl + 1);
                    }
                }
                table.EnsureCapacity(lines);

                stream.Position = 0;
                long id = 0;

                int count = 0;
                int pos = 0;

                // A '\r' ending a full buffer may still be completed by a following '\n'
                // in the next chunk; the flag carries that across reads
                bool firstRead = true;
                bool skipLf = false;
                // Disposal stops the loop, and the table read so far is returned.
                while (!_isDispose)
                {
                    read = stream.Read(buffer, count, buffer.Length - count);
                    bool eof = read <= 0;
                    if (!eof)
                    {
                        count += read;
                    }

                    if (firstRead)
                    {
                        // With fewer than 3 bytes and more to come, it reads again before checking
                        // for the UTF-8 byte order mark.
                        if (count < 3 && !eof)
                        {
                            continue; // Need the full BOM, only ever shows in the first chunk
                        }
                        if (count >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF)
                        {
                            pos = 3;
                        }
                        firstRead = false;
                    }

                    while (true)
                    {
                        // Finishes a "\r\n" pair split across chunks, so the '\n' does not produce
                        // an extra empty line and Id.
                        if (skipLf && pos < count)
                        {
                            if (buffer[pos] == (byte)'\n')
                            {
                                pos++;
                            }
                            skipLf = false;
                        }

                        if (pos >= count)
                        {
                            break;
                        }

                        // A line ends at '\n', at '\r', or at "\r\n"; a lone '\r' also ends a
                        // line.
                        int newLine = buffer.AsSpan(pos, count - pos).IndexOfAny((byte)'\n', (byte)'\r');
                        if (newLine < 0)
                        {
                            break;
                        }

                        // Empty lines still take an Id, which keeps line numbers and Ids aligned;
                        // a failed Add is logged as a duplicate only for non-empty lines.
                        if (!table.Add(id, buffer.AsSpan(pos, newLine)) && newLine > 0)
                        {
                            LogDuplicate(ref duplicate, id);
                        }
                        id++;

                        int terminator = pos + newLine;
                        // Example: "A\r\nB" gives A Id 0, sets skipLf at the '\r', skips the '\n'
                        // on the next pass, and B gets Id 1 at end of file.
                        if (buffer[terminator] == (byte)'\r')
                        {
                            skipLf = true;
                        }

                        pos = terminator + 1;
                    }

                    if (eof)
                    {
                        // Text after the final terminator gets the next Id; after a trailing
                        // newline, pos equals count and nothing is added.
                        if (pos < count && !table.Add(id, buffer.AsSpan(pos, count - pos)) && (count - pos) > 0)
                        {
                            LogDuplicate(ref duplicate, id);
                        }
                        break;
                    }

                    // Shift the unfinished line to the buffer start; a line longer
                    // than the chunk doubles the chunk instead
                    int remain = count - pos;
                    // When no terminator was found in a completely full buffer, the buffer doubles
                    // (1 MiB, 2 MiB, …) so the long line fits on the next read.
                    byte[] grown = remain == buffer.Length ? new byte[buffer.Length * 2] : buffer;
                    Buffer.BlockCopy(buffer, pos, grown, 0, remain);
                    buffer = grown;
                    count = remain;
                    pos = 0;
                }
            }

            return table;
        }

        /// <summary>
        /// The legacy (pre ninfo) file, parsed in batches of 500 lines by queued tasks.
        /// </summary>
        private IBigDataDictionaryLong<Term>? ReadFileByLines(Stream stream)
        {
            var result = new ChunkedArray<Term>();
            var buf = new List<string>(501);
            int count = 0;
            ErrorMessage = string.Empty;
            var tasks = new List<Task>();
            using (var sr = new StreamReader(stream))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (_isDispose)
                    {
                        sr.Close();
                    }

                    count++;
                    // With 8 tasks pending, all are awaited and the line joins the buffer; count
                    // is not reset, so the next line dispatches the enlarged buffer.
                    if (count > 500)
                    {
                        if (tasks.Count < 8)
                        {
                            var inplist = buf.ToList();
                            buf.Clear();
                            count = 0;
                            var t = IndexLoadQueue.Instance.Add(() =>
                            {
                                foreach (var term in inplist.GetTermsConcurrentBagSecond(_localLogger))
                                {
                                    result[term.Id] = term;
                                }
                            });
                            tasks.Add(t);
                        }
                        else
                        {
                            // When the wait reports a failure, the message is kept in ErrorMessage
                            // and the load aborts with it.
                            var res = tasks.ToArray().WaitAll();
                            if (res.Item1)
                            {
                                ErrorMessage = res.Item2;
                                throw new InvalidOperationException(res.Item2);
                            }

                            tasks.Clear();
                        }
                    }

                    buf.Add(line);
                }

                sr.Close();
            }

            // The final partial batch is parsed on the calling thread before the remaining tasks
            // are awaited.
            if (buf.FastAny())
            {
                foreach (var term in buf.GetTermsConcurrentBagSecond(_localLogger))
                {
                    result[term.Id] = term;
                }
            }

            Task.WaitAll(tasks.ToArray());
            return result;
        }

        /// <summary>
        /// Merges imported batches into the table and returns the highest Id seen, or long.MinValue
        /// when the queue held no terms.
        /// </summary>
        private long MapProcess(ConcurrentQueue<Term[]> concQueue, ITermTable table)
        {
            var maxId = long.MinValue;
            long duplicate = 0;
            while (!concQueue.IsEmpty)
            {
                if (concQueue.TryDequeue(out Term[]? items))
                {
                    for (var index = 0; index < items.Length; index++)
                    {
                        var term = items[index];
                        if (term == null)
                        {
                            // A null entry is skipped and logged with the Id of the entry before
                            // it, if any, to help locate it in the input.
                            long prevId = index <= 0 ? 0L : items[index - 1]?.Id ?? 0L;
                            _localLogger?.Error($"Term is null PrevTermId:{prevId}");
                            continue;
                        }
                        if (term.Id > maxId)
                        {
                            maxId = term.Id;
                        }
                        if (table.Add(term.Id, term.Value))
                        {
                            // Imported words are written to the file by the next Save, like new ones.
                            _newIds.Add(term.Id);
                        }
                        else if (!string.IsNullOrEmpty(term.Value))
                        {
                            LogDuplicate(ref duplicate, term.Id);
                        }
                    }
                }
            }

            if (duplicate > 0)
            {
                _localLogger?.Error($"{_fileName}:duplicate term count {duplicate}");
            }

            return maxId;
        }

        /// <summary>
        /// Returns null for an Id with no word, which is how gaps in the Id range show up to
        /// callers. The value is uppercased by the callers that add words, not here.
        /// </summary>
        private static Term? CreateTerm(ITermTable table, long id, string? value = null)
        {
            value ??= table.GetWord(id);
            if (value == null)
            {
                return null;
            }

            return new Term(table.GetCount(id)) { Id = id, Value = value };
        }

        private IEnumerable<Term> EnumerateTerms(long fromExclusive = -1L)
        {
            // Copies the table once so a concurrent swap cannot mix two tables in one enumeration;
            // the results are produced lazily.
            ITermTable? table = _table;
            if (table == null)
            {
                yield break;
            }

            foreach (long id in table.GetIds(fromExclusive))
            {
                Term? term = CreateTerm(table, id);
                if (term != null)
                {
                    yield return term;
                }
            }
        }

        /// <summary>
        /// Adds the term to the cached result of every non-empty pattern it matches; empty values
        /// never match anything.
        /// </summary>
        private void AddDict(Term term, string[] wildcards)
        {
            var value = term.Value;
            if (string.IsNullOrEmpty(value) || value.Length <= 0)
            {
                return;
            }

            for (var i = 0; i < wildcards.Length; i++)
            {
                if (i >= wildcards.Length)
                {
                    break;
                }

                var wildcard = wildcards[i];
                if (wildcard.Length == 0)
                {
                    continue;
                }

                if (WildcardPattern.IsMatch(wildcard, term.Value))
                {
                    _wildcardDictionary.Add(wildcard, term);
                }
            }
        }

        internal List<Term> GetTermsList()
        {
            var fromExclusive = -1L;
            return GetTermsFrom(fromExclusive);
        }

        /// <summary>
        /// Terms with Id strictly above <paramref name="maxId"/>, ascending.
        /// </summary>
        internal List<Term> GetTermsFrom(long maxId)
        {
            return EnumerateTerms(maxId).ToList();
        }

        /// <summary>
        /// Upper bound for term Id iteration. May contain gaps (<see cref="GetTermsFrom"/>
        /// skips deleted IDs); callers must tolerate null lookups.
        /// </summary>
        internal long GetMaxTermId()
        {
            // -1 when there is no table.
            return _table?.MaxId ?? -1L;
        }

        /// <summary>
        /// Writes a batch of terms to both files in Id order; SaveLocal does the actual writes.
        /// </summary>
        private void SaveTerms(List<Term> terms)
        {
            if (!terms.FastAny())
            {
                return;
            }


            // The dictionary lets the loop below fill every Id from min to max, including those
            // missing from the batch.
            var dic = new Dictionary<long, Term>(terms.Count);
            long min = long.MaxValue;
            long max = long.MinValue;
            foreach (var term in terms)
            {
                dic[term.Id] = term;
                if (term.Id < min)
                {
                    min = term.Id;
                }
                if (term.Id > max)
                {
                    max = term.Id;
                }
            }

            var sb = new StringBuilder(terms.Count * 40);
            var old = new StringBuilder(terms.Count * 40);
            // Line i of the new file stands for Id i, so this block lines up only when the file
            // already holds lines for all Ids below min. An Id absent from the batch becomes an
            // empty line; for example, Ids 10 and 12 write "W10", "" and "W12".
            for (long i = min; i <= max; i++)
            {
                dic.TryGetValue(i, out var term);
                var value = term?.Value?.ToUpperInvariant() ?? string.Empty;
                sb.AppendLine(value);
                // The legacy file lists Ids explicitly, so gaps are simply left out there.
                if (term != null)
                {
                    old.Append(term.Id)
                        .Append(TermInternalExtensions._separator)
                        .AppendLine(value);
                }
            }


            SaveLocal(sb.ToString(), old.ToString());
        }

        /// <summary>
        /// Writes and flushes to disk under _sync; the legacy file is written only when its text is
        /// not blank, which the conversion path relies on.
        /// </summary>
        private void SaveLocal(string sb, string old)
        {
            if (sb.Length > 0)
            {
                lock (_sync)
                {
                    if (sb.Length > 0)
                    {
                        this.Writer.Write(Encoding.UTF8.GetBytes(sb));
                        Writer.Flush(true);
                        if (!string.IsNullOrWhiteSpace(old))
                        {
                            this.WriterOld.Write(Encoding.UTF8.GetBytes(old));
                            WriterOld.Flush(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new empty set on every call.
        /// </summary>
        internal HashSet<string> GetStopWords()
        {
            return new HashSet<string>();
        }

        public List<Term>? GetAll()
        {
            // May block up to about three seconds while a load is in progress, then throw.
            Check();
            if (_table == null)
            {
                return null;
            }

            var fromExclusive = -1L;
            return GetTermsFrom(fromExclusive);
        }


        /// <summary>
        /// Looks up the word exactly as given, with no uppercasing, unlike GetOrAdd, Add and Find.
        /// </summary>
        public Term? Get(string term)
        {
            Check();
            var table = _table;
            if (table == null || string.IsNullOrEmpty(term))
            {
                return null;
            }

            if (!table.TryGetId(term, out var id))
            {
                return null;
            }

            return CreateTerm(table, id, term);
        }

        /// <summary>
        /// Returns null for null or empty input. The count goes up on every call, whether the word
        /// was found or just added, and the returned Term carries the updated count.
        /// </summary>
        public Term? GetOrAdd(string term, bool isUpperCase)
        {
            if (string.IsNullOrEmpty(term))
            {
                return null;
            }

            Check();
            if (!isUpperCase)
            {
                term = term.ToUpperInvariant();
            }

            // Non-null once Check has returned.
            var table = _table!;
            if (!table.TryGetId(term, out var id))
            {
                id = AddLocal(table, term);
            }

            table.IncrementCount(id);
            return new Term(table.GetCount(id)) { Id = id, Value = term };
        }

        /// <summary>
        /// Returns at once when the repository is initialized or already has a table. Otherwise it
        /// sleeps 1 second up to three times, then throws InvalidOperationException; it exits early
        /// only when both _isInit and _table are set.
        /// </summary>
        private void Check()
        {
            if (_isInit || _table != null)
            {
                return;
            }

            var count = 1;
            while (!_isInit || _table == null)
            {
                if (count > 3)
                {
                    throw new InvalidOperationException("TermRepository is not ready");
                }

                Thread.Sleep(1000);
                _localLogger?.Info($"TermRepository is not ready");
                count++;
            }
        }

        /// <summary>
        /// Returns null for an Id with no word.
        /// </summary>
        public Term? Get(long id)
        {
            Check();
            var table = _table;
            return table == null ? null : CreateTerm(table, id);
        }

        /// <summary>
        /// Ids with no word are dropped, so the result can be shorter than ids; found terms keep
        /// the input order.
        /// </summary>
        public List<Term> Get(List<long> ids)
        {
            Check();
            var items = new List<Term>(ids.Count);
            var table = _table;
            if (table == null)
            {
                return items;
            }

            foreach (var id in ids)
            {
                var term = CreateTerm(table, id);
                if (term != null)
                {
                    items.Add(term);
                }
            }

            return items;
        }

        /// <summary>
        /// Uppercases and adds missing words without touching counts; null and empty entries are
        /// skipped. The unlocked lookup is only a fast path, and AddLocal checks again.
        /// </summary>
        public void Add(List<string> items)
        {
            Check();
            var table = _table!;
            foreach (var term in items)
            {
                if (string.IsNullOrEmpty(term))
                {
                    continue;
                }

                var key = term.ToUpperInvariant();
                if (!table.TryGetId(key, out _))
                {
                    AddLocal(table, key);
                }
            }
        }

        /// <summary>
        /// The short exclusive section of a new-word write: one TryGetId, one table
        /// Add and the pending-ID bookkeeping. Called from <see cref="GetOrAdd"/>
        /// and <see cref="Add"/>; appends to the persistence file and the wildcard
        /// maintenance are bulk operations done in <see cref="Save"/>.
        /// </summary>
        private long AddLocal(ITermTable table, string key)
        {
            // The lookup is repeated under the lock so two threads adding the same word get a
            // single Id.
            lock (_sync)
            {
                if (table.TryGetId(key, out var existing))
                {
                    return existing;
                }

                var id = _sequence.Increment();
                table.Add(id, key);
                _newIds.Add(id);
                IncrementTermVersion();
                return id;
            }
        }

        /// <summary>
        /// Returns an empty list for null or empty input; otherwise it makes sure the uppercase
        /// pattern's cache is filled, then returns a copy of it.
        /// </summary>
        public List<Term> Find(string word)
        {
            Check();
            if (string.IsNullOrEmpty(word))
            {
                return new List<Term>(0);
            }

            string upperWord = word.ToUpperInvariant();
            LoadWildcard(word, upperWord);

            return FindNew(upperWord);
        }

        private void LoadWildcard(string word, string upperWord)
        {
            // Holds _syncDictWildCard for the whole computation, so Find calls serialize while a
            // pattern's scan runs; the nested lock on the same object succeeds because Monitor
            // locks are re-entrant.
            lock (_syncDictWildCard)
            {
            if (!_termWildcards.ContainsKey(upperWord))
            {
                var fullKey = upperWord;
                // The container is fetched and filled while the outer lock is held, so a
                // concurrent caller for the same pattern waits until it is filled.
                WildcardContainerItem container = _wildcardDictionary.GetOrAdd(fullKey);
                lock (_syncDictWildCard)
                {
                    if (_termWildcards.ContainsKey(upperWord))
                    {
                        return;
                    }

                    // Registering the pattern in _wildcards makes later Save calls extend its
                    // container with newly saved words.
                    _wildcards.Add(fullKey);
                    _termWildcards[upperWord] = word;
                }

                var dict = GetTermsLike(fullKey);
                container.Add(dict);
            }
            }
        }

        /// <summary>
        /// Scans only Ids whose UTF-8 words start with the pattern's literal prefix, then applies
        /// the full pattern to each candidate word.
        /// </summary>
        private List<Term> GetTermsLike(string fullKey)
        {
            var res = new List<Term>(20);
            var table = _table;
            if (table == null || string.IsNullOrEmpty(fullKey))
            {
                return res;
            }

            // Candidates share the literal prefix of the wildcard; only the canonical
            // Id of each matching word is taken
            byte[] prefixUtf8 = Encoding.UTF8.GetBytes(WildcardPattern.GetLiteralPrefix(fullKey));
            foreach (long id in table.PrefixMatch(prefixUtf8))
            {
                string? word = table.GetWord(id);
                // Keeps a word only under the Id that TryGetId returns for it, so a word stored
                // under several Ids appears once.
                if (word != null && WildcardPattern.IsMatch(fullKey, word)
                    && table.TryGetId(word, out long canonicalId) && canonicalId == id)
                {
                    res.Add(CreateTerm(table, id, word)!);
                    if (res.Count >= MaxWildcardTerms)
                    {
                        _localLogger?.Warn($"{_fileName}: wildcard {fullKey} matched more than {MaxWildcardTerms} terms, truncated");
                        break;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// The indexer can yield null for an unknown pattern; the terms are copied so callers
        /// cannot change the cached container.
        /// </summary>
        private List<Term> FindNew(string word)
        {
            var terms = new List<Term>();
            WildcardContainerItem? container = _wildcardDictionary[word];
            if (container != null)
            {
                terms.AddRange(container.Terms);
            }

            return terms;
        }


        /// <summary>
        /// Writes words added since the last Save, then adds them to the cached wildcard results.
        /// The first unlocked count check skips all locking when there is nothing to do.
        /// </summary>
        public void Save()
        {
            if (_newIds.Count == 0)
            {
                return;
            }

            Check();
            // _syncSave keeps batches in order, because each batch's lines must follow the
            // previous batch's lines in the file.
            lock (_syncSave)
            {
            List<long> ids;
            // Swaps in a fresh list under _sync, so words added during the write go into the next
            // batch and are not lost.
            lock (_sync)
            {
                ids = _newIds;
                _newIds = new List<long>();
            }
            if (ids.Count == 0)
            {
                return;
            }

            ITermTable? table = _table;
            var buf = new List<Term>(ids.Count);
            foreach (var id in ids)
            {
                // Ids whose words cannot be read are dropped here; SaveTerms writes empty lines
                // for the gaps they leave inside the batch.
                Term? term = CreateTerm(table!, id);
                if (term != null)
                {
                    buf.Add(term);
                }
            }

            if (!buf.FastAny())
            {
                return;
            }

            SaveTerms(buf);

            // A snapshot of the patterns is taken so parallel matching works on a fixed array.
            var wildcards = _wildcards.ToArray();
            if (_wildcards.FastAny())
            {
                Parallel.For(0, buf.Count, i => { AddDict(buf[i], wildcards); });
            }
            }
        }

        /// <summary>
        /// There is a repository and it is ready to work
        /// </summary>
        /// <returns></returns>
        public bool IsReady()
        {
            // Tracks _isInit only; after Clear it reports false even though lookups keep working
            // on the empty table.
            return _isInit;
        }

        /// <summary>
        /// Replaces the table with an empty one only when one existed, drops all wildcard caches
        /// and closes the append streams, which reopen lazily on the next write. The files on disk
        /// are left as they are.
        /// </summary>
        public void Clear()
        {
            lock (_syncLoad)
            {
                if (_table != null)
                {
                    (_table as IDisposable)?.Dispose();
                    _table = new CompactTermTable();
                }

                IncrementTermVersion();
                _wildcardDictionary?.Clear();
                _termWildcards?.Clear();
                _wildcards?.Clear();
                _vWriter?.Close();
                _vWriterOld?.Close();
                _vWriter = null;
                _vWriterOld = null;
                // Check still passes while a table exists, but LoadFromDisk is no longer
                // short-circuited, so a later TryLoad reads the files again.
                _isInit = false;
            }
        }

        /// <summary>
        /// Clears wildcard indexes only! Without clearing the terms!
        /// </summary>
        internal void ClearWildCard()
        {
            // Term data and Ids stay as they are; only the pattern caches go.
            lock (_syncDictWildCard)
            {
                _termWildcards?.Clear();
                _wildcardDictionary?.Clear();
                _wildcards?.Clear();
            }
        }
        private CancellationToken? _cancellationToken;
        /// <summary>
        /// Load data from disk. If it has been initialized, then we do nothing
        /// </summary>
        public void TryLoad(CancellationToken? cancellationToken = null)
        {
            if (_isReadyTask == null || _isReadyTask.IsCompleted)
            {
                lock (_syncReadyTask)
                {
                    if (_isReadyTask == null || _isReadyTask.IsCompleted)
                    {
                        _cancellationToken = cancellationToken;
                        var valueOrDefault = cancellationToken.GetValueOrDefault();
                        // The token only prevents the task from starting if it is already
                        // cancelled; LoadFromDisk itself does not observe it.
                        _isReadyTask = new Task(LoadFromDisk, valueOrDefault);
                        _isReadyTask.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Set by Dispose; ReadTermsFile polls it to stop reading.
        /// </summary>
        private bool _isDispose;
        public string ErrorMessage { get; private set; }
        private bool _isInit;
        private Task? _isReadyTask;
        private readonly object _syncReadyTask = new();

        /// <summary>
        /// Term Ids of this repository that were not saved to the file yet
        /// </summary>
        private List<long> _newIds = new List<long>();

        /// <summary>
        /// Count comes from the Id sequence, not from the table, so gaps in the Id range are
        /// included in it.
        /// </summary>
        public TermRepositoryInfo GetInfo()
        {
            return new TermRepositoryInfo()
            {
                IsReady = IsReady(),
                ErrorMessage = ErrorMessage,
                Count = _sequence.Count,
                TreeItemCount = _wildcardDictionary.Count,
                WildCardCount = _termWildcards.Count
            };
        }

        public void Export(Stream stream)
        {
            // Exports the current table lazily, term by term, through EnumerateTerms.
            TermInternalExtensions.Export(EnumerateTerms(), stream);
        }

        /// <summary>
        /// Parses the stream before taking the lock, then merges the terms into the current table,
        /// or a new one when none exists.
        /// </summary>
        public void Import(Stream stream)
        {
            var concQueue = TermInternalExtensions.Import(stream, _localLogger);
            lock (_sync)
            {
                var t = _table ?? new CompactTermTable();
                ITermTable table = _table = t;
                var maxId = MapProcess(concQueue, table);
                IncrementTermVersion();
                if (maxId >= 0)
                {
                    // Keeps the larger of the imported maximum and the current count, so Ids
                    // handed out later never collide with either.
                    _sequence.SetCount(Math.Max(maxId, _sequence.Count));
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Runs only once; later calls return at once. It stops any snapshot build before Clear
        /// closes the streams.
        /// </summary>
        private void Dispose(bool isDispose)
        {
            if (_isDispose)
            {
                return;
            }

            StopSnapshot();
            Clear();
            if (_vWriter != null)
            {
                using (_vWriter)
                {
                    _vWriter = null!;
                }
            }

            _isDispose = true;
        }
    }
}
