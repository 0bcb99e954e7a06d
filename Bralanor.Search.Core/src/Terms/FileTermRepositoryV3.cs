/*
 * Keeps a dictionary of search terms in memory, indexed both by uppercase value and by numeric id,
 * and backed by append-only files on disk. When the constructor finds a file, loading runs on a
 * background task. The newer file holds one value per line, and the line index is the id. When
 * that file is missing or empty, the older id-prefixed file is read in parallel batches and
 * rewritten into the newer format. New words get ids from a sequence and wait in a pending list
 * until Save appends them to the files and adds them to cached wildcard results. Most public calls
 * first run Check, which waits briefly for the load; _sync guards the term dictionaries and file
 * writes, and a separate lock guards the pattern cache.
 */
using System.Collections.Concurrent;
using System.Text;
using Bralanor.Search.Core.Common.Collections;
using Bralanor.Search.Core.Common.Dictionaries;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Indexes.Queues;

namespace Bralanor.Search.Core.Terms;

#nullable enable
public sealed class FileTermRepositoryV3 : ITermRepository, IDisposable
{
    /// <summary>
    ///     Синхронизация обращения к файлу по чтению и записи данных на уровне класса репозитория термов
    /// </summary>
    private readonly object _lockStream = new ();

    /// <summary>
    ///     Журнал
    /// </summary>
    private readonly ILocalLogger? _localLogger;

    /// <summary>
    ///     кеширование данных поиска
    /// </summary>
    private readonly WildcardDictionary _wildcardDictionary = new ();

    /// <summary>
    ///     для обеспечения архитектуры хранения данных в кеше (при поиске по шаблону, например: *учебн*).
    /// </summary>
    private readonly Dictionary<string, string> _termWildcards = new (30);

    /// <summary>
    ///     Синронизация всех операций с терминами
    /// </summary>
    private readonly object _sync = new ();

    /// <summary>
    ///     блокировка загрузки репозитория
    /// </summary>
    private readonly object _syncLoad = new ();

    /// <summary>
    ///     Синхронизация доступа к _termWildcards
    /// </summary>
    private readonly object _syncDictWildCard = new ();

    /// <summary>
    /// Guards creation of _isReadyTask in TryLoad, so only one background load task runs at a time.
    /// </summary>
    private readonly object _syncReadyTask = new ();

    /// <summary>
    /// Uppercase patterns with '*' removed, as registered by LoadWildcard; Save matches each newly
    /// saved term against every entry here so cached search results stay current.
    /// </summary>
    private readonly List<string> _wildcards = new ();
    /// <summary>
    /// Source of ids for words added through AddLocal; after loading or importing it is moved to
    /// the highest known id with SetCount.
    /// </summary>
    private readonly Sequence _sequence = new (-1);
    /// <summary>
    /// Newer-format file: one value per line, where the zero-based line index is read back as the
    /// term id.
    /// </summary>
    private readonly string? _fileName;
    /// <summary>
    /// Older-format file: each line carries the id, the separator and the value; after a migration
    /// it is only appended to by SaveTerms.
    /// </summary>
    private readonly string? _fileNameOld;

    /// <summary>
    ///     Словарь терминов по значению
    /// </summary>
    private CascadeDataDictionaryByte<Term> _terms;

    /// <summary>
    ///     Словарь терминов по идентификатору
    /// </summary>
    private IBigDataDictionaryLong<Term> _termsIds;

    /// <summary>
    ///     Новые термины, еще не сохраненные в файл
    /// </summary>
    private List<Term> _newList = new ();

    /// <summary>
    ///     Найденные дубликаты терминов
    /// </summary>
    private List<TermErrorContainer> _errorList = new ();

    /// <summary>
    ///     Загрузка терминов
    /// </summary>
    private bool _startLoad;
    /// <summary>
    /// Token passed by the constructor or the last TryLoad call; it is handed to the load task when
    /// the task is created.
    /// </summary>
    private CancellationToken? _cancellationToken;
    /// <summary>
    /// Set once by Dispose and also read by the file readers while a load is running.
    /// </summary>
    private bool _isDispose;

    /// <summary>
    ///     Файл записи
    /// </summary>
    private FileStream? _vWriter;

    /// <summary>
    /// Lazily opened append stream for the newer-format file, shared by all writes from SaveLocal.
    /// </summary>
    internal FileStream Writer
    {
        get
        {
            // Double-checked creation: the outer null test avoids taking the lock on every write,
            // and the ??= inside the lock keeps two threads from opening the file twice.
            if (_vWriter == null)
            {
                lock (_lockStream)
                {
                    // Append mode keeps existing lines, and the share flags let other readers,
                    // such as a new load, open the same file while this stream is open.
                    _vWriter ??= new FileStream(_fileName!, FileMode.Append, FileAccess.Write,
                                                FileShare.ReadWrite | FileShare.Delete);
                }
            }

            return _vWriter;
        }
    }

    /// <summary>
    ///     Файл записи
    /// </summary>
    private FileStream? _vWriterOld;

    /// <summary>
    /// Lazily opened append stream for the older-format file, created the same way as Writer.
    /// </summary>
    internal FileStream? WriterOld
    {
        get
        {
            if (_vWriterOld == null)
            {
                lock (_lockStream)
                {
                    _vWriterOld ??= new FileStream(_fileNameOld!, FileMode.Append, FileAccess.Write,
                                                   FileShare.ReadWrite | FileShare.Delete);
                }
            }

            return _vWriterOld;
        }
    }

    /// <summary>
    ///     Костяк словаря без инициализации
    /// </summary>
    /// <param name="localLogger"></param>
    public FileTermRepositoryV3(ILocalLogger localLogger)
        : this()
    {
        _localLogger = localLogger;
    }

    /// <summary>
    ///     Глобальный словарь терминов
    ///     System.AppDomain.CurrentDomain.BaseDirectory
    ///     Костяк словаря без инициализации
    /// </summary>
    public FileTermRepositoryV3()
        : this(AppDomain.CurrentDomain.BaseDirectory)
    {
    }

    /// <summary>
    ///     Глобальный словарь терминов
    ///     System.AppDomain.CurrentDomain.BaseDirectory
    /// </summary>
#pragma warning disable CS8618
    public FileTermRepositoryV3(string folder, ILocalLogger? localLogger = null, CancellationToken? cancellationToken = null)
#pragma warning restore CS8618
    {
        _localLogger = localLogger;
        // Gives _termsIds a non-null empty container before any load starts; _terms stays null
        // until loading finishes, which is what Check waits on.
        _termsIds = GetDicTermsIds(0);
        _cancellationToken = cancellationToken;
        _fileNameOld = GetFileName(folder);
        _fileName = GetFileNameNew(folder);
        // If either file exists, the load starts on a background task and the constructor returns
        // at once; otherwise the repository starts empty and is marked ready right away.
        if (File.Exists(_fileName) || File.Exists(_fileNameOld))
        {
            TryLoad(_cancellationToken);
        }
        else
        {
            try
            {
                ErrorMessage = string.Empty;
                _terms = new CascadeDataDictionaryByte<Term>(256);
                _termsIds = GetDicTermsIds(1024);
                _isInit = true;
            }
            catch (Exception ex)
            {
                // A failure here is logged and kept in ErrorMessage instead of thrown, so the
                // object is still built but is not marked ready.
                _localLogger?.Error(ex.ToString());
                ErrorMessage = ex.ToString();
            }
        }
    }

    /// <summary>
    ///     Получить имя файла
    /// </summary>
    /// <param name="folder"></param>
    /// <returns></returns>
    private static string GetFileName(string folder)
    {
        return Path.Combine(folder, "terms.info");
    }

    private static string GetFileNameNew(string folder)
    {
        return Path.Combine(folder, "terms.ninfo");
    }

    /// <summary>
    /// Looks only at the newer-format file; a folder that holds only the older file reports false.
    /// </summary>
    internal static bool IsExistsTermRepository(string folder)
    {
        return File.Exists(GetFileNameNew(folder));
    }

    /// <summary>
    ///     Загрузить из файла
    /// </summary>
    private void LoadFromDisk()
    {
        // Unlocked early exit for the common case of a finished or running load; the same test is
        // repeated inside the lock before any work.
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
                ErrorMessage = string.Empty;
                // Marks a load in progress so concurrent callers return early; the finally block
                // resets it, so a failed load can be retried through TryLoad.
                _startLoad = true;
                using (new TimingLog(_localLogger, "End load term repository:" + _fileName, 1000))
                {
                    LoadTerms();
                }
            }
            catch (Exception ex)
            {
                // Load errors are not rethrown from the background task; callers find them through
                // ErrorMessage and GetInfo.
                _localLogger?.Error("fileName:" + _fileName + ";Message:" + ex.Message, ex);
                ErrorMessage = ex.ToString();
                Task.Delay(2000);
            }
            finally
            {
                _startLoad = false;
            }
        }
    }

    /// <summary>
    ///     метод загрузки терминов
    /// </summary>
    private void LoadTerms()
    {
        // Picks the source file. A non-empty newer file wins; if the newer file is empty or
        // missing and the older file has data, the older file is migrated. With neither, the
        // repository starts empty.
        FileInfo oldTerms = new FileInfo(_fileNameOld!);
        FileInfo newTerms = new FileInfo(_fileName!);
        CascadeDataDictionaryByte<Term> terms = new CascadeDataDictionaryByte<Term>(256);
        lock (_sync)
        {
            //если нет данных по новому словарю - загружать из старого
            if (!newTerms.Exists || newTerms.Length == 0)
            {
                if (oldTerms.Exists && oldTerms.Length > 0)
                {
                    using (FileStream stream = new FileStream(_fileNameOld!, FileMode.Open, FileAccess.Read,
                                                              FileShare.ReadWrite | FileShare.Delete))
                    {
                        IBigDataDictionaryLong<Term> dictionary = ReadFileByLines(stream);
                        // Ids in the older file must run without gaps from 0 to maxId, because the
                        // newer format stores a term's id only as its line position.
                        long maxId = dictionary.Any() ? dictionary.Max(x => x.Id) : 0;
                        List<string> toSave = new List<string>(500);
                        // Example: ids 0, 1 and 2 give three lines in order; if id 1 is missing
                        // the loop throws InvalidDataException instead of writing a file whose
                        // later lines would get shifted ids.
                        for (int i = 0; i <= maxId; i++)
                        {
                            Term? term = dictionary[i];
                            if (term == null)
                            {
                                // Lets an older file with no parseable terms pass: then maxId is 0
                                // and the single missing slot at index 0 is not treated as a gap.
                                if (i == maxId && maxId == 0)
                                {
                                    break;
                                }

                                throw new InvalidDataException($"file:{_fileNameOld};Id:{i};maxId:{maxId};term is null");
                            }

                            toSave.Add(term.Value!);
                        }

                        if (toSave.Any())
                        {
                            // The older-format text passed to SaveLocal is empty, so only the
                            // newer file is written and the older file is left as it was.
                            string src = string.Join(Environment.NewLine, toSave) + Environment.NewLine;
                            SaveLocal(src, String.Empty);
                        }

                        FillTerms(dictionary, terms);
                        // The new dictionaries are swapped in only after they are fully built, so
                        // _terms changes from null straight to a complete set.
                        _terms = terms;
                        _termsIds = dictionary;
                        _isInit = true;
                        return;
                    }
                }
            }

            if (File.Exists(_fileName))
            {
                _localLogger?.Info("Start Read file " + _fileName);
                using (FileStream stream = new FileStream(_fileName!, FileMode.Open, FileAccess.Read,
                                                          FileShare.ReadWrite | FileShare.Delete))
                {
                    IBigDataDictionaryLong<Term> dictionary = ReadFileByLinesNew(stream);
                    _localLogger?.Info("End Read file " + _fileName);
                    FillTerms(dictionary, terms);
                    _terms = terms;
                    _termsIds = dictionary;
                    _isInit = true;
                }

                return;
            }

            _terms = new CascadeDataDictionaryByte<Term>(256);
            _termsIds = GetDicTermsIds(1024);
            _isInit = true;
        }
    }


    /// <summary>
    /// Builds the by-value index from the by-id dictionary and returns the highest id through the
    /// sequence. A value met twice keeps its first term; the pair is recorded in _errorList, and
    /// only the first such case is logged.
    /// </summary>
    private void FillTerms(IBigDataDictionaryLong<Term> termsIds,
                           CascadeDataDictionaryByte<Term> terms)
    {
        long id = 0;
        using (new TimingLog(_localLogger, "Load: " + _fileName, 1000))
        {
            long countError = 0;
            foreach (Term term in termsIds)
            {
                if (term.Id > id)
                {
                    id = term.Id;
                }

                if (!terms.AddIfNotExists(term.Value!, term))
                {
                    _errorList.Add(new TermErrorContainer { First = terms[term.Value!], Second = term });
                    countError++;
                    if (countError < 2)
                    {
                        _localLogger?.Error($"{_fileName}:duplicate term {term.Id}");
                    }
                }
            }
        }

        _localLogger?.Info($"End load file {_fileName}; {id}");
        // The sequence is moved whenever any term was loaded, so new words get ids after
        // the loaded ones.
        if (id > 0 || termsIds.Any())
        {
            _sequence.SetCount(id);
        }
    }

    /// <summary>
    ///     Прочитать термины из файла нового формата (номер строки - идентификатор)
    /// </summary>
    /// <param name="stream"></param>
    private IBigDataDictionaryLong<Term> ReadFileByLinesNew(Stream stream)
    {
        // The id is the zero-based line index, so an empty line still uses up an id; this matches
        // the blank lines SaveTerms writes for gaps.
        IBigDataDictionaryLong<Term> result = new IncrementalDictionary<Term>(0);
        ErrorMessage = string.Empty;
        int id = 0;
        using (StreamReader sr = new StreamReader(stream))
        {
            string? line;

            while ((line = sr.ReadLine()) != null)
            {
                if (_isDispose)
                {
                    sr.Close();
                }

                result.Add(id, new Term { Id = id, Value = line });
                id++;
            }

            sr.Close();
        }

        return result;
    }

    /// <summary>
    ///     Прочитать термины из файла старого формата
    /// </summary>
    /// <param name="stream"></param>
    private IBigDataDictionaryLong<Term> ReadFileByLines(Stream stream)
    {
        // Reads the older format in batches of about 500 lines, parsed on IndexLoadQueue tasks,
        // with at most eight batches pending at once; each parsed term is stored under its own id.
        var result = new IncrementalDictionary<Term>(0);
        List<string> items = new (501);
        int i = 0;
        ErrorMessage = string.Empty;
        List<Task> queue = new List<Task>();
        using (StreamReader sr = new StreamReader(stream))
        {
            string? line;

            while ((line = sr.ReadLine()) != null)
            {
                if (_isDispose)
                {
                    sr.Close();
                }

                i++;
                // Once more than 500 lines are buffered, the buffer is handed to a task together
                // with the line just read, which it received on the previous pass.
                if (i > 500)
                {
                    if (queue.Count < 8)
                    {
                        // The task works on a copy, because items is cleared right away and filled
                        // again by this loop.
                        List<string> buf = items.ToList();
                        items.Clear();
                        i = 0;
                        var task = IndexLoadQueue.Instance.Add(() =>
                        {
                            foreach (var term in buf.GetTermsConcurrentBagSecond(_localLogger))
                            {

                                result[term.Id] = term;
                            }
                        });
                        queue.Add(task);
                    }
                    else
                    {
                        // With eight batches pending, the loop waits for all of them first. The
                        // current buffer is not sent on this pass; it grows by this line and goes
                        // out on the next line.
                        var tuple = queue.ToArray().WaitAll();
                        // Item1 flags a failure in one of the batches; its text is kept in
                        // ErrorMessage and the whole load stops with an exception.
                        if (tuple.Item1)
                        {
                            ErrorMessage = tuple.Item2;
                            throw new InvalidOperationException(tuple.Item2);
                        }

                        queue.Clear();
                    }
                }

                items.Add(line);
            }

            sr.Close();
        }

        // The last partial batch is parsed on the calling thread, and then the method waits for
        // every queued batch before returning the result.
        if (items.Any())
        {
            foreach (var term in items.GetTermsConcurrentBagSecond(_localLogger))
            {

                result[term.Id] = term;
            }
        }

        Task.WaitAll(queue.ToArray());
        return result;
    }


    /// <summary>
    ///     получить максимальный идентификатор слова из очереди
    /// </summary>
    /// <param name="concQueue"></param>
    /// <param name="terms"></param>
    /// <param name="termsIds"></param>
    private long MapProcess(ConcurrentQueue<Term[]> concQueue, CascadeDataDictionaryByte<Term> terms,
                            IBigDataDictionaryLong<Term> termsIds)
    {
        // Starts at long.MinValue, so an empty queue returns a value that Import's "maxId > 0"
        // test ignores, and the sequence is left unchanged.
        long maxId = long.MinValue;
        while (!concQueue.IsEmpty)
        {
            if (concQueue.TryDequeue(out Term[]? tryData))
            {
                long bufId = FillTermDictionary(tryData, terms, termsIds);
                if (bufId > maxId)
                {
                    maxId = bufId;
                }
            }
        }

        return maxId;
    }


    private static IBigDataDictionaryLong<Term> GetDicTermsIds(long size = 1024)
    {
        return new ChunkedArray<Term>();
    }

    /// <summary>
    ///     заполнить словарь доступных терминов
    /// </summary>
    /// <param name="array"></param>
    /// <param name="terms"></param>
    private long FillTermDictionary(Term[] array, CascadeDataDictionaryByte<Term> terms,
                                    IBigDataDictionaryLong<Term> termsIds)
    {
        // Returns the highest id in the array. Null entries are logged with the id of the entry
        // before them and then skipped.
        long bigId = long.MinValue;
        int countError = 0;
        for (int index = 0; index < array.Length; index++)
        {
            Term? term = array[index];
            if (term == null)
            {
                long prevTermid = index > 0 ? array[index - 1].Id : 0;
                _localLogger?.Error($"Term is null PrevTermId:{prevTermid}");
                continue;
            }

            string value = term.Value!;
            long id = term.Id;

            if (bigId < id)
            {
                bigId = id;
            }

            // A new value goes into both indexes; a value already present keeps its first term by
            // value, but the duplicate is still reachable by its own id through termsIds.
            if (terms.AddIfNotExists(value, term))
            {
                termsIds.Add(id, term);
                // Imported words are written to the file by the next Save, like new ones.
                _newList.Add(term);
            }
            else
            {
                _errorList.Add(new TermErrorContainer { First = terms[value], Second = term });
                termsIds.Add(id, term);
                countError++;
                if (countError < 2)
                {
                    _localLogger?.Error($"{_fileName}:duplicate term {term.Id}");
                }
            }
        }

        if (countError > 0)
        {
            _localLogger?.Error($"{_fileName}:duplicate term count {countError}");
        }

        return bigId;
    }

    /// <summary>
    /// Adds a saved term to the cached result of every registered pattern it fits, using CompareStr
    /// with the pattern's length.
    /// </summary>
    private void AddDict(Term term, string[] wildcards)
    {
        string text = term.Value!;
        if (string.IsNullOrEmpty(text) || text.Length == 0)
        {
            return;
        }

        // A term is placed under every cached pattern it matches.
        for (int index = 0; index < wildcards.Length; index++)
        {
            if (index >= wildcards.Length)
            {
                break;
            }
            string key = wildcards[index];
            int length = key.Length;
            if (key.Length == 0)
            {
                // An empty pattern ends the scan for this term, so patterns after it in the array
                // are not checked.
                break;
            }

            if (key.CompareStr(length, term.Value!))
            {
                _wildcardDictionary.Add(key, term);
            }
        }
    }

    /// <summary>
    ///     получить список терминов
    /// </summary>
    internal List<Term> GetTermsList()
    {
        // Any id greater than -1 passes the filter in GetTermsFrom, so every term with a
        // non-negative id is returned.
        long maxId = -1;
        return GetTermsFrom(maxId);
    }

    internal List<Term> GetTermsFrom(long maxId)
    {
        lock (_sync)
        {
            // Builds a new list under _sync, so callers can iterate it while other threads add
            // terms.
            return _terms.Values.Where(x => x.Id > maxId)
                         .ToList();
        }
    }

    internal long GetMaxTermId()
    {
        lock (_sync)
        {
            if (!_terms.FastAny())
            {
                // -1 means the repository has no terms; it lines up with GetTermsFrom(-1), which
                // returns everything.
                return -1;
            }

            return _terms.Values.Max(x => x.Id);
        }
    }


    /// <summary>
    ///     Сохранить словарь терминов
    /// </summary>
    /// <param name="terms"></param>
    private void SaveTerms(List<Term> terms)
    {
        // Writes one batch of pending terms to both files. Values are uppercased on the way out.
        if (!terms.FastAny())
        {
            return;
        }

        StringBuilder sbOld = new (terms.Count * 40);
        StringBuilder sb = new (terms.Count * 40);
        long maxId = terms.Max(x => x.Id);
        long minId = terms.Min(x => x.Id);
        // Walks every id from the lowest to the highest pending id. A missing id becomes an empty
        // line in the newer file, because readers turn line positions back into ids. Example: ids
        // 10 and 12 give "A", "", "C" in the newer file and two lines in the older one. The block
        // lines up only if the file already holds exactly minId lines.
        for (long i = minId; i <= maxId; i++)
        {
            Term? term = terms.FirstOrDefault(x => x.Id == i);
            string value = term?.Value?.ToUpperInvariant() ?? string.Empty;
            sb.AppendLine(value);
            if (term != null)
            {
                sbOld.AppendLine(term.Id + $"{TermInternalExtensions._separator}" + value);
            }
        }
        SaveLocal(sb.ToString(), sbOld.ToString());
    }

    /// <summary>
    /// sb goes to the newer file and old goes to the older file, each flushed to disk before the
    /// lock is released. Blank older-format text skips the older file.
    /// </summary>
    private void SaveLocal(string sb, string old)
    {
        if (sb.Length > 0)
        {
            // Sharing _sync with AddLocal and LoadTerms keeps writes from overlapping one another
            // and from overlapping a load.
            lock (_sync)
            {
                if (sb.Length > 0)
                {
                    this.Writer.Write(Encoding.UTF8.GetBytes(sb));
                    this.Writer.Flush(flushToDisk: true);
                    if (!string.IsNullOrWhiteSpace(old))
                    {
                        this.WriterOld!.Write(Encoding.UTF8.GetBytes(old));
                        this.WriterOld.Flush(flushToDisk: true);
                    }
                }
            }
        }
    }

    /// <summary>
    ///     получить стоп-слова
    /// </summary>
    /// <returns></returns>
    #region ITermRepository members

    public HashSet<string> GetStopWords()
    {
        // Always returns a new empty set; this repository has no stop words.
        return new HashSet<string>();
    }

    /// <summary>
    ///     Получить все термы
    /// </summary>
    /// <returns></returns>
    public List<Term>? GetAll()
    {
        Check();
        if (_terms == null)
        {
            return null;
        }

        return _terms.Values.ToList();
    }

    /// <summary>
    ///     Получить терм по значению
    /// </summary>
    /// <returns></returns>
    public Term? Get(string term)
    {
        // Check throws InvalidOperationException if the load has not finished after about three
        // seconds.
        Check();
        if (_terms.ContainsKey(term))
        {
            return _terms[term];
        }

        return null;
    }

    /// <summary>
    ///     Получить терм по значению или создать новый
    /// </summary>
    /// <returns></returns>
    public Term? GetOrAdd(string term, bool isUpperCase)
    {
        // Null or empty input returns null before the readiness check, so it never waits.
        if (string.IsNullOrEmpty(term))
        {
            return null;
        }

        Check();
        if (!isUpperCase)
        {
            term = term.ToUpperInvariant();
        }

        Term? add = null;
        if (!_terms.ContainsKey(term))
        {
            // AddLocal returns null when another thread added the same key first; the fallback
            // below then takes that thread's term.
            add = AddLocal(term);
        }

        add ??= _terms[term];
        // Increment is called on the term for each lookup here, whether the term was just created
        // or already existed.
        add.Increment();
        return add;
    }

    /// <summary>
    /// Returns at once if loading has finished or _terms is already set. Otherwise it sleeps one
    /// second on each of three passes and then throws, so a caller waits about three seconds at
    /// most.
    /// </summary>
    private void Check()
    {
        if (_isInit || _terms != null)
        {
            return;
        }

        int Counter = 1;
        while (!_isInit || _terms == null)
        {
            if (Counter > 3)
            {
                throw new InvalidOperationException("TermRepository is not ready");
            }

            Thread.Sleep(1000);
            _localLogger?.Info("TermRepository is not ready");
            Counter++;
        }
    }



    /// <summary>
    ///     Получить терм по идентификатору
    /// </summary>
    /// <returns></returns>
    public Term? Get(long id)
    {
        Check();
        // No readiness or range check is made on the id; the result for an unknown id comes from
        // the _termsIds indexer.
        return _termsIds[id];
    }

    /// <summary>
    ///     Получить список термов по идентификаторам
    /// </summary>
    /// <returns></returns>
    public List<Term> Get(List<long> ids)
    {
        // Ids not present are skipped, so the result can be shorter than the input; found terms
        // keep the input order.
        Check();
        List<Term> item = new List<Term>();
        foreach (long id in ids)
        {
            if (_termsIds.ContainsKey(id))
            {
                item.Add(_termsIds[id]);
            }
        }

        return item;
    }

    /// <summary>
    ///     Добавить список терминов в словарь
    /// </summary>
    /// <returns></returns>
    public void Add(List<string> items)
    {
        // Values are uppercased before adding, and words already present are skipped. Unlike
        // GetOrAdd, no term is incremented here.
        Check();
        foreach (string item in items)
        {
            string value = item.ToUpperInvariant();
            AddLocal(value);
        }
    }

    /// <summary>
    ///     Добавить слова в словарь, в случае если их еще нет
    /// </summary>
    /// <returns></returns>
    private Term? AddLocal(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        // Double-checked insert: the unlocked test skips the lock for known words, and the locked
        // test stops two threads from giving one word two ids.
        if (!_terms.ContainsKey(key))
        {
            lock (_sync)
            {
                if (!_terms.ContainsKey(key))
                {
                    Term term = new Term { Value = key, Id = _sequence.Increment() };

                    // The term goes into _newList so the next Save appends it to disk, and into
                    // both indexes so it can be found at once.
                    _newList.Add(term);
                    _terms.Add(key, term);
                    _termsIds.Add(term.Id, term);
                    return term;
                }
            }
        }

        return null;
    }

    /// <summary>
    ///     Найти слово в словаре
    /// </summary>
    /// <param name="word">Искомое слово</param>
    public List<Term> Find(string word)
    {
        Check();
        if (string.IsNullOrEmpty(word))
        {
            return new List<Term>(0);
        }
        string upperWord = word.ToUpperInvariant();
        // Fills the cache entry for this pattern the first time the pattern is seen; FindNew then
        // only reads the cache.
        LoadWildcard(word, upperWord);
        return FindNew(upperWord);
    }

    /// <summary>
    /// Загрузить набор слов по шаблону
    /// </summary>
    /// <param name="word"></param>
    /// <param name="upperWord"></param>
    private void LoadWildcard(string word, string upperWord)
    {
        // Fills and registers a pattern's cache entry once. _termWildcards is keyed by the
        // uppercase pattern and marks it as loaded; the stripped form goes into _wildcards so Save
        // can add later words.
        bool loaded;
        lock (_syncDictWildCard)
        {
            loaded = _termWildcards.ContainsKey(upperWord);
        }

        if (!loaded)
        {
            // '*' is stripped to get the text the terms are compared with; '?' is left in the
            // pattern.
            string queryText = upperWord.Replace("*", "");
            WildcardContainerItem item = _wildcardDictionary.GetOrAdd(queryText);
            lock (_syncDictWildCard)
            {
                // Re-checked under the lock, because another thread may have registered the same
                // pattern after the first check.
                if (_termWildcards.ContainsKey(upperWord))
                    return;
                _wildcards.Add(queryText);
                _termWildcards[upperWord] = word;
            }

            List<Term> source = GetTermsLike(queryText);
            // A pattern with '?' and no '*' keeps only terms of the same length as the pattern;
            // for example "AB?" keeps only three-letter terms.
            if (upperWord.Contains("?") && !upperWord.Contains("*"))
            {
                source = source.Where(x => x.Value!.Length == upperWord.Length)
                               .ToList();
            }

            item.Add(source);
        }
    }

    private List<Term> GetTermsLike(string fullKey)
    {
        int length = fullKey.Length;
        // Candidates come from the cascade dictionary by key and are then narrowed with CompareStr
        // over the full key length.
        Term[] all = _terms.GetByKey(fullKey)
                           .ToArray();
        List<Term> terms = new List<Term>(20);
        foreach (var item in all)
        {
            if (fullKey.CompareStr(length, item.Value!))
            {
                terms.Add(item);
            }
        }

        return terms.ToList();
    }

    /// <summary>
    ///     Найти слово в словаре
    /// </summary>
    /// <param name="word">Искомое слово</param>
    private List<Term> FindNew(string word)
    {

        List<Term> result = new List<Term>();
        // Reads the cached container for the uppercase word; an absent entry gives an empty
        // result.
        WildcardContainerItem? term = _wildcardDictionary[word];
        if (term != null)
        {
            result.AddRange(term.Terms);
        }

        return result;
    }


    /// <summary>
    ///     Сохранить терминый словарь
    /// </summary>
    public void Save()
    {
        // Unlocked fast exit when nothing is pending; the list is checked again under _sync before
        // it is taken.
        if (_newList.Count == 0)
        {
            return;
        }

        Check();
        List<Term> result = new List<Term>(_newList.Count);
        lock (_sync)
        {
            if (_newList.Any())
            {
                // Swaps in a fresh list under the lock, so words added during the disk write wait
                // for the next Save and are not lost or written twice.
                result.AddRange(_newList);
                _newList = new List<Term>();
            }
        }

        if (result.FastAny())
        {
            SaveTerms(result);
            string[] arr = _wildcards.ToArray();
            if (_wildcards.FastAny())
            {
                // Words are added to the cached patterns only after they are written, so results
                // of earlier searches include them. The pattern array is a snapshot taken before
                // this step.
                Parallel.For(0, result.Count, (i) => AddDict(result[i], arr));
            }
        }
    }

    /// <summary>
    ///     Загружен ли словарь
    /// </summary>
    /// <returns></returns>
    public bool IsReady()
    {
        return _isInit;
    }

    /// <summary>
    /// Set once a load or a fresh start has built the dictionaries, and reset by Clear.
    /// </summary>
    private bool _isInit;

    /// <summary>
    /// The current background load; TryLoad starts a new one only when this is null or completed.
    /// </summary>
    private Task? _isReadyTask;

    public void Clear()
    {
        // Runs under the load lock, so it does not interleave with a LoadFromDisk call. The
        // writers are closed and set to null, so the next write reopens the files lazily in append
        // mode.
        lock (_syncLoad)
        {
            _terms?.Clear();
            _termsIds?.Clear();
            _wildcardDictionary?.Clear();
            _termWildcards?.Clear();
            _wildcards?.Clear();
            _vWriter?.Close();
            _vWriterOld?.Close();
            _vWriter = null;
            _vWriterOld = null;
            // Only _isInit is reset; _terms stays non-null but empty, so Check does not wait after
            // a Clear.
            _isInit = false;
        }
    }

    /// <summary>
    /// Empties only the pattern cache; the terms and the files are not touched.
    /// </summary>
    internal void ClearWildCard()
    {
        lock (_syncDictWildCard)
        {
            _termWildcards?.Clear();
            _wildcardDictionary?.Clear();
            _wildcards?.Clear();
        }
    }

    /// <summary>
    /// Starts LoadFromDisk on a new task unless a load task is still running. Once loading has
    /// finished, the new task returns at once unless Clear has reset _isInit.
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
                    _isReadyTask = new Task(LoadFromDisk, cancellationToken ?? default);
                    _isReadyTask.Start();
                }
            }
        }
    }

    /// <summary>
    /// Дополнительная информация об ошибках
    /// </summary>
    public string ErrorMessage
    {
        get;
        private set;
    }

    /// <summary>
    /// Count comes from the id sequence, not from the dictionary, so it follows the highest id
    /// issued.
    /// </summary>
    public TermRepositoryInfo GetInfo()
    {
        return new TermRepositoryInfo
        {
            IsReady = IsReady(),
            ErrorMessage = ErrorMessage,
            Count = _sequence.Count,
            TreeItemCount = _wildcardDictionary.Count,
            WildCardCount = _termWildcards.Count
        };
    }

    /// <summary>
    /// No readiness check is made; it writes every term value through the Export extension.
    /// </summary>
    public void Export(Stream stream)
    {
        _terms.Values.Export(stream);
    }

    public void Import(Stream stream)
    {
        // The Import extension parses the stream into arrays of terms; MapProcess drains them into
        // both indexes and the pending list.
        ConcurrentQueue<Term[]> concQueue = stream.Import(_localLogger);

        long maxId = MapProcess(concQueue, _terms, _termsIds);
        if (maxId > 0)
        {
            _sequence.SetCount(maxId);
        }
    }

    #endregion

    #region IDisposable Members
    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Runs its body only once, guarded by _isDispose; Clear closes both file streams and empties
    /// all caches.
    /// </summary>
    private void Dispose(bool isDispose)
    {
        if (!_isDispose)
        {
            Clear();
            if (_vWriter != null)
            {
                using (_vWriter)
                {
                    _vWriter = null;
                }
            }
            _isDispose = true;
        }
    }


    #endregion
}
