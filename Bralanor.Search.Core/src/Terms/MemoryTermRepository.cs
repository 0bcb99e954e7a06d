/*
 * Keeps an in-memory set of upper-case terms, each with a numeric id, reachable by text through a
 * concurrent dictionary and by id through a chunked array. New terms come in through GetOrAdd or
 * Add, get the next sequence id, and are queued so that Save can later match them against the
 * wildcard patterns Find has registered. Find registers its word as a pattern the first time it is
 * seen, scans all current terms for it once, and then answers from that pattern's container in the
 * wildcard dictionary. Export and Import move terms as "id;value" text lines, and Clear or Dispose
 * swap in empty collections and reset the sequence. Added terms and Clear bump a version counter
 * that readers can compare.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    public sealed class MemoryTermRepository : ITermRepository, ITermVersion
    {
        /// <summary>
        /// Taken only by Clear, which nests _syncDictWildCard inside it.
        /// </summary>
        private readonly object _sync = new object();
        private readonly object _syncDict = new object();

        /// <summary>
        /// Main lookup by term text with ordinal keys, so callers must pass text that is already
        /// upper-cased the way Add and Find do it (invariant culture), or the lookup misses.
        /// </summary>
        private ConcurrentDictionary<string, Term> _terms
            = new ConcurrentDictionary<string, Term>(StringComparer.Ordinal);

        /// <summary>
        /// Id-indexed view of the same terms; a slot is set back to null when a term loses an
        /// insert race in Add, so lookups by id must expect null.
        /// </summary>
        private ChunkedArray<Term> _termsByIds = new ChunkedArray<Term>();
        /// <summary>
        /// Source of term ids, created with -1; GetInfo reports its count plus one as the number of
        /// terms.
        /// </summary>
        private readonly Sequence _sequence = new Sequence(-1);

        /// <summary>
        /// Only cleared and counted in this class; GetInfo reports its count as TreeItemCount.
        /// </summary>
        private readonly StringDictionary _stringDictionary = new StringDictionary();
        /// <summary>
        /// Terms added since the last Save, waiting to be matched against the registered wildcard
        /// patterns; volatile because Clear replaces the whole queue.
        /// </summary>
        private volatile ConcurrentQueue<Term> _newList = new ConcurrentQueue<Term>();
        private readonly object _syncDictWildCard = new object();

        /// <summary>
        /// Pattern to matching terms; LoadWildcard fills a pattern once when it is registered, and
        /// Save extends it with terms added later.
        /// </summary>
        private WildcardDictionary _wildcardDictionary = new WildcardDictionary();

        /// <summary>
        /// Patterns already registered, keyed by upper-case pattern with the caller's original word
        /// as value; LoadWildcard checks it first so each pattern is scanned only once.
        /// </summary>
        private readonly Dictionary<string, string> _termWildcards
            = new Dictionary<string, string>(3000);

        /// <summary>
        /// Registered patterns in registration order; Save copies it to an array before matching
        /// new terms.
        /// </summary>
        private readonly List<string> _wildcards = new List<string>();


        /// <summary>
        /// Bumped on each new term, each imported term and each Clear, so readers of TermVersion
        /// can tell the set changed by comparing values.
        /// </summary>
        private long _termVersion;

        long ITermVersion.TermVersion => Interlocked.Read( ref _termVersion );

        private void IncrementTermVersion()
        {
            Interlocked.Increment( ref _termVersion );
        }


        public MemoryTermRepository()
        {
            _isInit = true;
        }

        public MemoryTermRepository(ILocalLogger localLogger) : this()
        {
            _localLogger = localLogger;
        }

        private readonly ILocalLogger _localLogger;

        private bool _isInit;

        /// <summary>
        /// Files a newly saved term in the container of every pattern it matches, skipping empty
        /// patterns and terms with empty text. Save calls it in parallel and relies on
        /// WildcardDictionary and its containers to lock internally. Example: term CATS with
        /// patterns CA* and DOG* is added only under CA*.
        /// </summary>
        private void AddDict(Term term, string[] wildcards)
        {

            var value = term.Value ;

            if (string.IsNullOrEmpty(value)) return;
            if (value.Length <= 0) return;

            for (var i = 0; i < wildcards.Length; i++)
            {
                if (i >= wildcards.Length) break;
                var wildcard = wildcards[i];
                if (wildcard.Length <= 0) continue;
                if (!WildcardPattern.IsMatch(wildcard, term.Value))
                    continue;

                _wildcardDictionary.Add(wildcard, term);
            }
        }

        /// <summary>
        /// Returns a snapshot list of all terms in no particular order.
        /// </summary>
        public List<Term> GetAll()
        {
            return _terms?.Values.ToList();
        }

        /// <summary>
        /// Exact, case-sensitive lookup by text; returns null for null input or an unknown term.
        /// </summary>
        public Term Get(string term)
        {
            if (_terms is null || term is null) return null;
            return _terms.TryGetValue(term, out var item) ? item : null;
        }


        /// <summary>
        /// Returns the term for the given text and creates it if it is absent. When isUpperCase is
        /// true the text is used as the key unchanged, so it must already be upper-case to meet
        /// stored keys. Increment is called on the term on every call, whether it was found or just
        /// created.
        /// </summary>
        public Term GetOrAdd(string term, bool isUpperCase)
        {
            if (string.IsNullOrEmpty(term)) return null;
            Check();
            if (!isUpperCase)
                term = term.ToUpperInvariant();

            // Add returns null only when its insert lost a race and the winner could not be read
            // back; the dictionary indexer is then tried once more.
            if (!_terms.TryGetValue(term, out var result)) result = Add(term) ?? _terms[term];

            result.Increment();
            return result;
        }

        /// <summary>
        /// Waits while the repository is not initialised. It polls once a second, logs each time,
        /// and throws InvalidOperationException after ten waits. It returns at once if _isInit is
        /// set or _terms exists.
        /// </summary>
        private void Check()
        {
            if (_isInit) return;
            if (_terms != null) return;
            var i = 1;
            while (!_isInit || _terms is null)
            {
                if (i > 10)
                    throw new InvalidOperationException("TermRepository is not ready");
                Thread.Sleep(1000);
                _localLogger?.Info("TermRepository is not ready");
                i++;
            }
        }

        /// <summary>
        /// Negative ids give null; other ids go straight to the chunked array, where a slot freed
        /// after a lost insert race also gives null.
        /// </summary>
        public Term Get(long id)
        {
            return id < 0 ? null : _termsByIds[id];
        }


        /// <summary>
        /// Keeps input order but drops negative ids and ids whose slot holds null, so the result
        /// can be shorter than ids.
        /// </summary>
        public List<Term> Get(List<long> ids)
        {
            var result = new List<Term>(ids.Count);
            foreach (var id in ids)
            {
                var term = id >= 0 ? _termsByIds[id] : null;
                if (term != null)
                    result.Add(term);
            }

            return result;
        }


        /// <summary>
        /// Upper-cases each item with the invariant culture before adding; texts that are already
        /// present are left as they are.
        /// </summary>
        public void Add(List<string> items)
        {
            Check();
            foreach (var item in items)
            {
                var key = item.ToUpperInvariant();
                Add(key);
            }
        }

        /// <summary>
        /// Adds a term under an already upper-cased key and returns the stored term. The id is
        /// taken and the id slot filled before TryAdd, so if another thread inserts the same key
        /// first, the slot is cleared back to null and the winner's term is returned; that id is
        /// then not reused. Only a successful insert queues the term for Save and bumps the
        /// version.
        /// </summary>
        private Term Add(string key)
        {
            // Local copies keep the whole operation on one pair of collections even if Clear swaps
            // the fields meanwhile.
            var tmp = _terms;
            if (tmp.TryGetValue(key, out var result))
                return result;
            result = new Term()
            {
                Value = key,
                Id = _sequence.Increment(),
            };
            var ary = _termsByIds;
            ary.Add(result.Id, result);
            if (tmp.TryAdd(key, result))
            {
                _newList.Enqueue(result);
                IncrementTermVersion();
                return result;
            }

            ary[result.Id] = null;
            if (!tmp.TryGetValue(key, out result))
                return null;

            return result;
        }


        /// <summary>
        /// Returns the terms that match word as a wildcard pattern (* for any run, ? for one
        /// character), after upper-casing it. The first call for a pattern scans all terms; terms
        /// added later appear only after Save has run. Null or empty input gives an empty list.
        /// </summary>
        public List<Term> Find(string word)
        {
            Check();

            if (string.IsNullOrEmpty(word))
                return new List<Term>(0);
            var key = word.ToUpperInvariant();
            LoadWildcard(word, key);

            return FindNew(key);
        }

        /// <summary>
        /// Copies the pattern's container into a new list, or returns an empty list if the pattern
        /// is not registered.
        /// </summary>
        private List<Term> FindNew(string word)
        {
            var result = new List<Term>();

            var tmp = _wildcardDictionary[word];

            if (tmp != null)
                result.AddRange(tmp.Terms);

            return result;
        }

        private void LoadWildcard(string word, string upperWord)
        {
            // The check, registration and scan run under the lock so only one thread registers and
            // scans a pattern, and later callers see its filled results.
            lock (_syncDictWildCard)
            {
                if (_termWildcards.ContainsKey(upperWord)) return;

                var fullKey = upperWord;
                var item = _wildcardDictionary.GetOrAdd(fullKey);

                _wildcards.Add(fullKey);
                _termWildcards[upperWord] = word;

                var texts = GetTermsLike(fullKey);
                item.Add(texts);
            }
        }

        /// <summary>
        /// Linear scan of all current terms, so its cost grows with the term count; LoadWildcard
        /// runs it once per pattern.
        /// </summary>
        private List<Term> GetTermsLike(string fullKey)
        {
            var result = new List<Term>(20);

            foreach (var item in _terms.Values)
            {
                if (WildcardPattern.IsMatch(fullKey, item.Value))
                    result.Add(item);
            }

            return result;
        }


        /// <summary>
        /// Drains the queue of terms added since the last call and files each one under the
        /// registered patterns it matches. Returns early if nothing is queued. The pattern list is
        /// copied first, so a pattern registered during this run is not applied here; its own scan
        /// in LoadWildcard covers the terms already in the dictionary.
        /// </summary>
        public void Save()
        {
            if (_newList.IsEmpty)
                return;
            Check();
            var newItems = new List<Term>();

            while (_newList.TryDequeue(out var item))
                newItems.Add(item);

            if (!newItems.FastAny())
                return;

            var wildcards = _wildcards.ToArray();
            Parallel.For(0, newItems.Count, i =>
               {
                   AddDict(newItems[i], wildcards);

               }
            );
        }

        public bool IsReady()
        {
            return true;
        }

        /// <summary>
        /// Replaces every collection with an empty one and resets the id sequence to zero. The
        /// wildcard lock is taken inside the main lock, so a pattern registration in Find does not
        /// run while the wildcard collections are being swapped.
        /// </summary>
        public void Clear()
        {
            lock (_sync)
            {
                _terms = new ConcurrentDictionary<string, Term>(StringComparer.Ordinal);
                _termsByIds = new ChunkedArray<Term>();
                _sequence.SetCount(0);
                lock (_syncDictWildCard)
                {
                    _newList = new ConcurrentQueue<Term>();
                    _wildcardDictionary = new WildcardDictionary();
                    _termWildcards.Clear();
                    _wildcards.Clear();
                }
                IncrementTermVersion();
                _stringDictionary.Clear();
            }
        }

        /// <summary>
        /// Clears only the string dictionary; registered patterns and their containers stay.
        /// </summary>
        internal void ClearWildCard()
        {
            this._stringDictionary.Clear();
        }

        public void TryLoad(CancellationToken? token)
        {
        }

        public string ErrorMessage { get; private set; }


        public TermRepositoryInfo GetInfo()
        {
            return new TermRepositoryInfo()
            {
                IsReady = IsReady(),
                ErrorMessage = ErrorMessage,
                Count = _sequence.Count + 1,
                TreeItemCount = _stringDictionary.Count()
            };
        }

        /// <summary>
        /// Writes every term as an "id;value" line through the Export extension.
        /// </summary>
        public void Export(Stream stream)
        {
            _terms.Values.Export(stream);
        }

        /// <summary>
        /// Loads terms from lines written by Export and moves the id sequence to the largest
        /// imported id, so later Add calls continue after it. If nothing was read the result is
        /// long.MinValue, and the sequence is left as it was. Example: batches with highest ids 120
        /// and 87 set the count to 120.
        /// </summary>
        public void Import(Stream stream)
        {
            var batches = stream.Import(_localLogger);
            var id = MapProcess(batches);
            if (id > 0)
                _sequence.SetCount(id);
        }

        /// <summary>
        /// Drains the batch queue, fills the dictionaries from each batch and keeps the largest id
        /// seen; long.MinValue means no term was read.
        /// </summary>
        private long MapProcess(ConcurrentQueue<Term[]> queue)
        {
            var result = long.MinValue;

            while (!queue.IsEmpty)
            {
                if (!queue.TryDequeue(out var items))
                    continue;
                var maxTermId = FillTermDictionary(items);

                if (maxTermId > result)
                    result = maxTermId;
            }

            return result;
        }

        /// <summary>
        /// Adds each non-null term whose text is not yet present, under both its text and its id,
        /// and returns the batch's highest id, duplicates included. Null entries are lines that
        /// failed to parse; each is logged with the previous id for context. The first duplicate is
        /// logged by id and the total once at the end, so a large repeated import does not flood
        /// the log.
        /// </summary>
        private long FillTermDictionary(Term[] array)
        {
            var last = long.MinValue;
            var duplicateCount = 0;

            for (var i = 0; i < array.Length; i++)
            {
                var item = array[i];
                if (item is null)
                {
                    var prev = i > 0
                        ? array[i - 1]?.Id ?? 0
                        : 0;

                    _localLogger?.Error($"Term is null PrevTermId:{prev}");
                    continue;
                }

                var key = item.Value;
                var termId = item.Id;

                if (last < termId)
                {
                    last = termId;
                }

                if (!_terms.ContainsKey(key))
                {
                    _termsByIds.Add(termId, item);
                    _terms[key] = item;
                    IncrementTermVersion();
                }
                else
                {
                    duplicateCount++;
                    if (duplicateCount < 2)
                        _localLogger?.Error($"Memory:duplicate term {item.Id}");
                }
            }

            if (duplicateCount > 0)
            {
                _localLogger?.Error($"Memory:duplicate term count {duplicateCount}");
            }

            return last;
        }

        /// <summary>
        /// Same as Clear; nothing else is released.
        /// </summary>
        public void Dispose()
        {
            Clear();
        }
    }


    internal sealed class TermErrorContainer
    {
        public Term First;
        public Term Second;
    }

    internal static class TermInternalExtensions
    {
        internal static readonly char _separator = ';';

        /// <summary>
        /// Values shorter than len are rejected first, then a cheap test of the fourth character
        /// turns away most values before the full prefix check.
        /// </summary>
        internal static bool IsSame(this string fullKey, string value, int len)
        {
            if (value.Length < len) return false;
            if (value[3] != fullKey[3]) return false;
            return value.StartsWith(fullKey);
        }

        /// <summary>
        /// Reads UTF-8 lines and parses them into term batches on IndexLoadQueue, then returns all
        /// batches once parsing has finished.
        /// </summary>
        internal static ConcurrentQueue<Term[]> Import(this Stream stream, ILocalLogger localLogger)
        {
            // Rewinds so that the whole stream is read, even if it was just written or read.
            if (stream.CanSeek)
                stream.Position = 0;


            var buf = new List<string>(501);
            var index = 0;
            var result = new ConcurrentQueue<Term[]>();


            var tasks = new List<Task>();

            using (var sr = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                while (sr.ReadLine() is { } line)
                {
                    index++;

                    // A batch is sent off when the 501st line since the last reset arrives. The
                    // first batch holds 500 lines and later ones 501, because the line that
                    // triggers a dispatch goes into the fresh buffer after index was reset to 0.
                    if (index > 500)
                    {
                        // At most eight parse tasks are pending. When that limit is hit, this line
                        // waits for all of them and keeps the current buffer, which is then sent
                        // off on the next line.
                        if (tasks.Count < 8)
                        {
                            // The lambda gets its own copy because buf is cleared and reused right
                            // away.
                            var textLines = buf.ToList();
                            buf.Clear();
                            index = 0;

                            var task = IndexLoadQueue.Instance.Add(() =>
                            {
                                var terms = GetTermsConcurrentBagSecond(textLines, localLogger);
                                if (terms is not null)
                                    result.Enqueue(terms);
                            });

                            tasks.Add(task);
                        }
                        else
                        {
                            var (isError, errorMessage) = tasks.ToArray().WaitAll();
                            if (isError)
                                throw new InvalidOperationException(errorMessage);

                            tasks.Clear();
                        }
                    }

                    buf.Add(line);
                }

                sr.Close();
            }


            // Leftover lines are parsed on the calling thread.
            if (buf.FastAny())
            {
                var terms = GetTermsConcurrentBagSecond(buf, localLogger);
                result.Enqueue(terms);
            }

            // Waits for the batches still in flight, so the returned queue is complete.
            Task.WaitAll(tasks.ToArray());
            return result;
        }

        /// <summary>
        /// Writes each term as its id, ';' and its value on one UTF-8 line; for example, id 42 with
        /// value CAT gives 42;CAT. Text is written out whenever the builder passes 40,000
        /// characters, and the remainder is written and the stream flushed at the end.
        /// </summary>
        internal static void Export(this IEnumerable<Term> terms, Stream stream)
        {
            var maxBufLen = 40_000;
            var sb = new System.Text.StringBuilder(maxBufLen);
            foreach (var item in terms)
            {
                sb.AppendLine(item.Id + $"{_separator}" + item.Value);

                if (sb.Length > maxBufLen)
                {
                    var buf = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                    sb.Clear();
                    stream.Write(buf, 0, buf.Length);
                }
            }

            if (sb.Length > 0)
            {
                var buf = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                stream.Write(buf, 0, buf.Length);
            }

            stream.Flush();
        }

        /// <summary>
        /// Compares the first len characters, where ? in fullKey matches any character. For
        /// example, C?T against CATS with len 3 is true. Values shorter than len never match.
        /// </summary>
        internal static bool CompareStr(this string fullKey, int len, string value)
        {
            if (value.Length < len) return false;
            for (var i = 0; i < len; i++)
            {
                if (fullKey[i] != '?')
                    if (value[i] != fullKey[i])
                        return false;
            }

            return true;
        }

        /// <summary>
        /// Parses lines in parallel into an array of the same length, so each term stays at its
        /// line's index. A line that throws is logged and leaves null in its slot, which
        /// FillTermDictionary skips. A requested cancellation throws TaskCanceledException inside
        /// the loop, and Parallel.For surfaces it wrapped in an AggregateException.
        /// </summary>
        internal static Term[] GetTermsConcurrentBagSecond(this List<string> lines, ILocalLogger localLogger,
            CancellationToken? cancellationToken = null)
        {
            var lenLines = lines.Count;
            var terms = new Term[lenLines];

            Parallel.For(0, lenLines, (index) =>
                {
                    if (cancellationToken != null)
                    {
                        if (cancellationToken.Value.IsCancellationRequested) throw new TaskCanceledException();
                    }

                    var line = lines[index];
                    try
                    {
                        var term = MapTerm(line);
                        terms[index] = term;
                    }
                    catch (Exception e)
                    {
                        localLogger?.Error($"Can not load term {line},{e}");
                    }
                }
            );

            return terms;
        }

        /// <summary>
        /// Reads decimal digits up to the first ';' as the id and the rest, upper-cased, as the
        /// value, reusing the interned string instance when one exists. Example: "42;cat" builds
        /// the id as 4, then 4*10+2, giving Id 42 and Value CAT. Without a separator the term keeps
        /// whatever a new Term holds, and an empty line throws on line[0], which the caller logs.
        /// </summary>
        private static Term MapTerm(string line)
        {
            var term = new Term();
            var len = line.Length;
            var id = (long)line[0] - 48; //48 is '0'. Base 10 digit


            for (var j = 1; j < len; j++)
            {
                var ch = line[j];
                if (ch != _separator)
                {
                    id = id * 10 + (ch - 48); //48 is '0'. Base 10 digit
                    continue;
                }

                term.Id = id;

                var start = j + 1;
                var value = line.Substring(start, len - start).ToUpperInvariant();
                term.Value = value;
                value = string.IsInterned(value);
                if (value is null) break;
                term.Value = value;
                break;
            }

            return term;
        }

        /// <summary>
        /// Returns the text after the first ';' found from the second character on; for example,
        /// 7;ABC gives ABC. A line without one comes back unchanged.
        /// </summary>
        public static string SplitExternalId(this string line)
        {
            var len = line.Length;
            for (var j = 1; j < len; j++)
            {
                if (line[j] != _separator) continue;
                var toExternalId = j + 1;
                return line.Substring(toExternalId, len - toExternalId);
            }

            return line;
        }
    }
}
