using System.Runtime.CompilerServices;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Common.Repositories.Interfaces;
using Bralanor.Search.Core.Indexes;
using Bralanor.Search.Core.Searcher.Entities;
using System.Text.RegularExpressions;
using Bralanor.Search.Core.Terms.Selectors;
using System.Collections.Concurrent;

namespace Bralanor.Search.Core.Searcher;

/// <summary>
/// Resolves query nodes into dictionary term ids and frequencies, backed by per-morphology lemma
/// caches and per-repository term-list caches.
/// </summary>
internal static class IndexSearcherHelper
{
    #region Кэши словарей морфологии и списков термов

    // Кэш лемматизации ключуется по экземпляру морфологии через ConditionalWeakTable:
    // он живёт, пока жив сам экземпляр морфологии.
    private static readonly ConditionalWeakTable<IMorphology, LexisCache> MorphologyCache = new();

    /// <summary>Максимум лемм в кэше одного экземпляра морфологии (защита от неограниченного роста).</summary>
    internal static int MorphologyCacheSize = 100000;

    // Кэш списков термов: ключ — слово, значение — список термов и их id.
    // Запись действительна только при совпадении версии конкретного репозитория
    // (Repository.TermVersion), поэтому любая мутация словаря термов делает её устаревшей.
    private static readonly ConditionalWeakTable<ITermVersion, TermsCache> TermsCaches = new();

    /// <summary>Максимум записей в кэше списков термов одного репозитория.</summary>
    internal static int TermsCacheSize = 100000;

    /// <summary>Кэш прогретых лемм одного экземпляра морфологии. Живёт, пока жив экземпляр морфологии.</summary>
    private sealed class LexisCache
    {
        // Счётчик ведётся отдельным полем, чтобы не обращаться к Items.Count на горячем пути.
        public readonly ConcurrentDictionary<string, Lazy<List<Lexis>>> Items = new(StringComparer.Ordinal);
        /// <summary>
        /// Only a trigger for full clearing, updated with Interlocked; it is not an exact size of
        /// Items.
        /// </summary>
        public int Count;
    }

    /// <summary>Кэш списков термов одного репозитория.</summary>
    private sealed class TermsCache
    {
        public readonly ITermVersion Repository;
        public readonly ConcurrentDictionary<string, TermsEntry> Items = new(StringComparer.Ordinal);
        public int Count;
        public TermsCache(ITermVersion repository) => Repository = repository;
    }

    /// <summary>Кэшированный список термов для конкретной версии репозитория и морфологии.</summary>
    private sealed class TermsEntry
    {
        /// <summary>
        /// The repository's TermVersion at computation time; a mismatch marks the entry stale.
        /// </summary>
        public readonly long Version;
        public readonly IMorphology Morphology;
        public readonly List<string> Terms;
        public readonly List<long> Ids;
        public TermsEntry(long version, IMorphology morphology, List<string> terms, List<long> ids)
            => (Version, Morphology, Terms, Ids) = (version, morphology, terms, ids);
    }

    #endregion

    public static void FillFreq(this IDocumentIndex documentIndex, IMorphology morphology, BooleanQuery bq)
    {
        var clauses = bq.Clauses;
        if (clauses != null)
            for (int index = 0, count = clauses.Count; index < count; index++)
                FillFreq(documentIndex, morphology, clauses[index].Query);
        // Runs after all clauses, so CacheFreq sees their frequencies.
        bq.CacheFreq();
    }

    public static void FillFreq(this IDocumentIndex documentIndex, IMorphology morphology, Query query)
    {
        // The flag is set before descending, so a node reached twice adds its frequency only once.
        if (query.IsFreqCalc) return;

        query.IsFreqCalc = true;
        switch (query)
        {
            case BooleanQuery bq:
                FillFreq(documentIndex, morphology, bq);
                break;
            case PhraseQuery pq:
                // Reads the backets stored by Fill, so Fill must run on this query first. pq.Freq
                // is only added to here, never reset.
                foreach (var tb in pq.Backets)
                {
                    tb.Freq = documentIndex.GetFreqOfTerms(tb.TermIds);
                    pq.Freq += tb.Freq;
                }
                break;
            case SpanQuery sq:
                FillFreq(documentIndex, morphology, sq.Left);
                FillFreq(documentIndex, morphology, sq.Right);
                break;
            case TermQuery tq:
                // BacketIds is set by Fill(TermQuery), which must have run before.
                tq.Freq = documentIndex.GetFreqOfTerms(tq.BacketIds);
                break;
        }
    }
    public static List<long> Fill(this IDocumentIndex documentIndex, IMorphology morphology, BooleanQuery bq)
    {
        // A set, so an id matched by several clauses is returned once; the order of the resulting
        // list is not defined.
        var result = new HashSet<long>();
        FillClauses(documentIndex, morphology, bq, result);
        return result.ToList();
    }

    /// <summary>Порог, начиная с которого условия заполняются параллельно.</summary>
    private const int ParallelFillMinClauses = 5;

    private static void FillClauses(IDocumentIndex documentIndex, IMorphology morphology, BooleanQuery bq, HashSet<long> result)
    {
        var clauses = bq.Clauses;
        if (clauses is null)
        {
            return;
        }

        // With fewer than 5 clauses, everything runs in order on the calling thread.
        if (clauses.Count < ParallelFillMinClauses)
        {
            foreach (var clause in clauses)
            {
                FillInto(documentIndex, morphology, clause.Query, result);
            }
        }
        else
        {
            var sync = new object();
            // Each worker fills a private set and merges under the lock because HashSet<long> is
            // not thread-safe. At most two clauses run at once.
            Parallel.ForEach(clauses, new ParallelOptions { MaxDegreeOfParallelism = 2 },
                cl =>
                {
                    var local = new HashSet<long>();
                    FillInto(documentIndex, morphology, cl.Query, local);
                    lock (sync)
                    {
                        result.UnionWith(local);
                    }
                });
        }
    }

    private static void FillInto(IDocumentIndex documentIndex, IMorphology morphology, Query? query,
        HashSet<long> result)
    {
        // A query node is filled at most once; later visits add no ids.
        if (query is null || query.IsFill)
        {
            return;
        }
        query.IsFill = true;
        switch (query)
        {
            case BooleanQuery childBq:
                FillClauses(documentIndex, morphology, childBq, result);
                break;
            case TermQuery tq:
                // The argument is typed TermQuery, so this binds to the private Fill(TermQuery)
                // overload. The public Fill(Query) would return an empty list here because IsFill
                // is already set.
                result.UnionWith(Fill(documentIndex, morphology, tq));
                break;
            case ExPhraseQuery epq:
                result.UnionWith(Fill(documentIndex, morphology, epq));
                break;
            case PhraseQuery pq:
                result.UnionWith(Fill(documentIndex, morphology, pq));
                break;
            case SpanQuery spq:
                FillInto(documentIndex, morphology, spq.Left, result);
                FillInto(documentIndex, morphology, spq.Right, result);
                break;
        }
    }

    /// <summary>
    /// Лемматизация с кэшем по экземпляру морфологии. Кэш хранит ленивые записи, поэтому
    /// одно и то же слово при параллельных запросах лемматизируется один раз.
    /// </summary>
    private static List<Lexis> GetLexis(IMorphology morphology, string word)
    {
        var cache = MorphologyCache.GetValue(morphology, _ => new LexisCache());

        if (cache.Items.TryGetValue(word, out var existing))
        {
            return GetLexisValue(cache, word, existing);
        }

        // Reaching the limit clears the whole cache instead of evicting single words. With the
        // default of 100000, the first new word after 100000 cached ones starts an empty cache.
        if (Volatile.Read(ref cache.Count) >= MorphologyCacheSize)
        {
            cache.Items.Clear();
            Interlocked.Exchange(ref cache.Count, 0);
        }

        // ExecutionAndPublication lets only one thread call morphology.Get for a word. A null
        // result becomes an empty list, so callers fall back to the word itself.
        var created = new Lazy<List<Lexis>>(
            () => morphology.Get(word) ?? new List<Lexis>(0),
            LazyThreadSafetyMode.ExecutionAndPublication);
        // The counter grows only for the thread whose entry was registered.
        if (cache.Items.TryAdd(word, created))
        {
            Interlocked.Increment(ref cache.Count);
        }
        else if (cache.Items.TryGetValue(word, out var raced))
        {
            // Между проверкой и добавлением другой поток успел добавить то же слово —
            // используем уже зарегистрированный экземпляр.
            created = raced;
        }

        // All callers share the value of the registered Lazy, so a word is lemmatized once.
        return GetLexisValue(cache, word, created);
    }

    /// <summary>
    /// Значение ленивой записи с откатом провальной записи: иначе кэш вечно воспроизводил бы исключение,
    /// а счётчик кэша (<see cref="LexisCache.Count"/>) завышался бы и приводил к ненужным полным чисткам.
    /// </summary>
    private static List<Lexis> GetLexisValue(LexisCache cache, string word, Lazy<List<Lexis>> lazy)
    {
        try
        {
            return lazy.Value;
        }
        catch
        {
            // Removes the entry only if it is still this same Lazy instance, so a newer entry that
            // another thread added for the word survives. Count drops only when something was
            // actually removed.
            if (cache.Items.TryRemove(new KeyValuePair<string, Lazy<List<Lexis>>>(word, lazy)))
            {
                Interlocked.Decrement(ref cache.Count);
            }
            // Rethrown so the caller sees the morphology failure; the next request for the word
            // retries with a new entry.
            throw;
        }
    }

    /// <summary>
    /// Прогрев кэша лемматизации по дереву запроса.
    /// </summary>
    internal static void WarmUpLexis(IMorphology morphology, Query? query)
    {
        if (morphology is null || query is null)
        {
            return;
        }
        switch (query)
        {
            // A BooleanQuery without clauses warms nothing.
            case BooleanQuery bq when bq.Clauses is { } clauses:
                foreach (var clause in clauses)
                {
                    WarmUpLexis(morphology, clause?.Query);
                }
                break;
            case TermQuery tq:
                WarmUpWord(morphology, tq.Word);
                break;
            case ExPhraseQuery:
                // Расширенная фраза не лемматизируется: её слова разбираются по токенам морфологии.
                break;
            case PhraseQuery pq when !string.IsNullOrEmpty(pq.Text):
                foreach (var word in Regex.Split(pq.Text.Replace("'", "").Replace("\"", ""), @"[\s-\._]"))
                {
                    WarmUpWord(morphology, word);
                }
                break;
            case SpanQuery sq:
                WarmUpLexis(morphology, sq.Left);
                WarmUpLexis(morphology, sq.Right);
                break;
        }
    }

    /// <summary>Лемматизация одного слова ровно так, как её делают <see cref="FillInto(IDocumentIndex,IMorphology,Query,HashSet{long})"/> и <see cref="Fill(IDocumentIndex,IMorphology,PhraseQuery)"/>.</summary>
    private static void WarmUpWord(IMorphology morphology, string? word)
    {
        if (string.IsNullOrWhiteSpace(word))
        {
            return;
        }
        // The lemma cache is keyed by the upper-case word, as Fill passes it, so warm-up must
        // upper-case the word to hit the same entries.
        var upper = word.ToUpperInvariant();
        // Wildcard words are resolved through FindTerms, not lemmatized, so there is nothing to
        // warm.
        if (IsWildcardContains(upper))
        {
            return;
        }
        GetLexis(morphology, upper);
    }

    public static List<long> Fill(this IDocumentIndex documentIndex, IMorphology morphology, Query query)
    {
        if (query.IsFill)
        {
            // An already filled query returns no ids rather than repeating them.
            return new List<long>(0);
        }
        var result = new HashSet<long>();
        FillInto(documentIndex, morphology, query, result);
        return result.ToList();
    }
    private static List<long> Fill(IDocumentIndex documentIndex, IMorphology morphology, PhraseQuery pq)
    {
        // Quotes are dropped, the text is split at separators, blanks are removed, and each piece
        // may yield several words through TermLengthLimit.SplitQueryWord.
        var backets = Regex.Split(pq.Text.Replace("'", "").Replace("\"", ""), @"[\s-\._]")
             .Where(s => !string.IsNullOrWhiteSpace(s))
             .SelectMany(TermLengthLimit.SplitQueryWord)
             .ToArray();
        // One backet per word, kept in word order.
        var listBackets = new TermBacket[backets.Count()];
        var backetIndex = 0;
        var ids = new List<long>();
        foreach (var word in backets)
        {
            if (string.IsNullOrWhiteSpace(word))
            {
                continue;
            }

            var termBacket = listBackets[backetIndex];
            if (termBacket is null)
            {
                termBacket = new();
                listBackets[backetIndex] = termBacket;
                termBacket.Terms = new();
                termBacket.TermIds = new();
            }
            var upperWord = word.ToUpperInvariant();
            if (IsWildcardContains(upperWord))
            {
                var terms = documentIndex.FindTerms(upperWord);
                Add(documentIndex, terms, termBacket);
            }
            else
            {
                var lexies = GetLexis(morphology, upperWord);
                if (lexies.Count == 0)
                {
                    // With no lemmas, the word itself is looked up.
                    Add(documentIndex, termBacket, upperWord);
                }
                else
                {
                    Add(documentIndex, lexies, termBacket);
                }
            }
            ids.AddRange(termBacket.TermIds);
            backetIndex++;
        }

        pq.Backets = listBackets;
        // Distinct because forms of different words can share a term id.
        return ids.Distinct().ToList();
    }

    /// <summary>Заполнение ExPhraseQuery: слова фразы берутся из токенов морфологии.</summary>
    private static List<long> Fill(IDocumentIndex documentIndex, IMorphology morphology, ExPhraseQuery pq)
    {
        var ids = new List<long>();
        var matches = morphology.GetMatch(pq.Text);
        var termBackets = new TermBacket[matches.Count];
        var backetIndex = 0;
        foreach (var word in matches)
        {
            var termBacket = termBackets[backetIndex];
            if (termBacket is null)
            {
                termBacket = new();
                termBackets[backetIndex] = termBacket;
                termBacket.Terms = new();
                termBacket.TermIds = new();
            }
            var upperWord = word.Word.ToUpperInvariant();
            Add(documentIndex, termBacket, upperWord);
            ids.AddRange(termBacket.TermIds);
            backetIndex++;
        }
        pq.Backets = termBackets;
        // Ids may repeat across tokens; FillInto unions them into a set.
        return ids;
    }

    private static List<long> Fill(IDocumentIndex documentIndex, IMorphology morphology, TermQuery pq)
    {
        // Слова, уже записанные в верхнем регистре, не перегоняются через ToUpperInvariant.
        var upperWord = ToUpperInvariantIfNeeded(pq.Word);
        GetTermsShared(documentIndex, morphology, upperWord,
            out var terms, out var currentIds, out _);
        // These may be the cached lists themselves (shared is ignored), so code reading Backet and
        // BacketIds must not modify them.
        pq.Backet = terms;
        pq.BacketIds = currentIds;
        return currentIds;
    }

    /// <summary>Переводит слово в верхний регистр, только если в нём есть символы, которые от этого меняются.</summary>
    private static string ToUpperInvariantIfNeeded(string word)
    {
        foreach (var c in word)
        {
            // Below 128, only 'a' to 'z' change in upper case. Other characters are compared with
            // their invariant upper form. When nothing changes, the same string is returned
            // without allocating.
            var needsUpper = c < 128
                ? c >= 'a' && c <= 'z'
                : char.ToUpperInvariant(c) != c;
            if (needsUpper)
            {
                return word.ToUpperInvariant();
            }
        }
        return word;
    }

    public static Tuple<List<string>, List<long>> GetTerms(this IDocumentIndex documentIndex, IMorphology morphology, string word)
    {
        GetTermsShared(documentIndex, morphology, word, out var terms, out var ids, out var shared);

        // Кэшированный список отдаётся наружу копией, чтобы вызывающий код не мог изменить кэш.
        return shared
            ? Tuple.Create(new List<string>(terms), new List<long>(ids))
            : Tuple.Create(terms, ids);
    }

    /// <summary>
    /// Заполняет список термов и их id для слова.
    /// Параметр <paramref name="shared"/> = true, если возвращённые <paramref name="terms"/> и
    /// <paramref name="ids"/> принадлежат кэшу и должны остаться неизменными — вызывающий код
    /// обязан отдавать наружу их копию.
    /// </summary>
    internal static void GetTermsShared(IDocumentIndex documentIndex, IMorphology morphology, string word,
        out List<string> terms, out List<long> ids, out bool shared)
    {
        shared = false;
        var isWildcard = IsWildcardContains(word);
        // Кэш применяется только к индексам, чей репозиторий термов сообщает версию словаря;
        // шаблоны и прочие индексы считаются без кэша.
        ITermsCacheHost? cacheHost = documentIndex as ITermsCacheHost;
        // Wildcards bypass the cache; shared stays false and the lists are fresh.
        ITermVersion? version = isWildcard ? null : (cacheHost?.TermRepository as ITermVersion);
        if (version is null)
        {
            ComputeTerms(documentIndex, morphology, word, isWildcard, out terms, out ids);
            return;
        }

        // Версия словаря читается до расчёта: пока словарь не меняется, его версия не растёт,
        // и совпадение версии гарантирует тот же словарь, что видел расчёт ниже.
        var tableVersion = version.TermVersion;
        var cache = GetTermsCache(cacheHost!, version);
        // The same word under another morphology instance yields other forms, so the entry must
        // match both the version and the morphology.
        if (cache.Items.TryGetValue(word, out var entry)
            && entry.Version == tableVersion
            && ReferenceEquals(entry.Morphology, morphology))
        {
            terms = entry.Terms;
            ids = entry.Ids;
            shared = true;
            return;
        }

        ComputeTerms(documentIndex, morphology, word, false, out terms, out ids);
        if (Volatile.Read(ref cache.Count) >= TermsCacheSize)
        {
            cache.Items.Clear();
            Interlocked.Exchange(ref cache.Count, 0);
        }
        var created = new TermsEntry(tableVersion, morphology, terms, ids);
        if (cache.Items.TryAdd(word, created))
        {
            Interlocked.Increment(ref cache.Count);
        }
        else
        {
            // Запись устарела или от другой морфологии — обновляем (счётчик не растёт).
            cache.Items[word] = created;
        }
        // The lists just computed are now held by the cache, so they are marked shared as well.
        shared = true;
    }

    /// <summary>Кэш репозитория; если индекс ещё не видел этот репозиторий — кэш берётся из общей таблицы.</summary>
    private static TermsCache GetTermsCache(ITermsCacheHost index, ITermVersion repository)
    {
        // Fast path: the index keeps the last cache it used. A replaced repository fails the
        // reference check and fetches its own cache from the weak table.
        if (index.SearchTermsCache is TermsCache current && ReferenceEquals(current.Repository, repository))
        {
            return current;
        }
        // The weak table keeps the cache only as long as the repository object lives.
        current = TermsCaches.GetValue(repository, r => new TermsCache(r));
        index.SearchTermsCache = current;
        return current;
    }

    /// <summary>Фактическое вычисление списка термов и Id.</summary>
    private static void ComputeTerms(IDocumentIndex documentIndex, IMorphology morphology, string word, bool isWildcard,
        out List<string> terms, out List<long> ids)
    {
        var current = new List<string>();
        var currentIds = new List<long>();
        if (isWildcard)
        {
            var listTerms = documentIndex.FindTerms(word);
            Add(documentIndex, listTerms, current, currentIds);
        }
        else
        {
            var lexies = GetLexis(morphology, word);
            if (lexies.FastAny())
            {
                Add(documentIndex, lexies, current, currentIds);
            }
            else
            {
                Add(documentIndex, current, currentIds, word);
                // The word stays in terms even when the dictionary has no such term. If the term
                // does exist, the duplicate added just above is removed by DistinctList.
                current.Add(word);
            }
        }
        // terms and ids are deduplicated separately, and terms can hold words with no id, so the
        // two lists need not line up by position.
        terms = DistinctList(current);
        ids = DistinctList(currentIds);
    }

    private static List<T> DistinctList<T>(List<T> list)
    {
        // Lists of 0 or 1 items are returned as the same instance.
        if (list.Count < 2) return list;
        // Порядок первых вхождений сохраняется.
        var result = new List<T>(list.Count);
        // Up to 8 items, the linear Contains costs at most 0+1+…+7 = 28 comparisons.
        if (list.Count <= 8)
        {
            // На короткой длине списка перебор дешевле аллокации HashSet.
            foreach (var value in list)
            {
                if (!result.Contains(value))
                {
                    result.Add(value);
                }
            }
            return result;
        }
        var distinct = new HashSet<T>();
        foreach (var value in list)
        {
            if (distinct.Add(value))
            {
                result.Add(value);
            }
        }
        return result;
    }

    private static void Add(IDocumentIndex documentIndex, List<Lexis> lexies, List<string> current,
        List<long> currentIds)
    {
        foreach (var lexis in lexies)
        {
            Add(documentIndex, current, currentIds, lexis.Text);
            foreach (var form in lexis.Forms)
            {
                Add(documentIndex, current, currentIds, form);
            }
        }
    }

    private static void Add(IDocumentIndex documentIndex, List<Term> lexies, List<string> current,
        List<long> currentIds)
    {
        foreach (var lexis in lexies)
        {
            Add(documentIndex, current, currentIds, lexis.Value);
        }
    }

    private static void Add(IDocumentIndex documentIndex, List<Lexis> lexies, TermBacket tb)
    {
        foreach (var lexis in lexies)
        {
            Add(documentIndex, tb, lexis.Text);
            foreach (var form in lexis.Forms)
            {
                Add(documentIndex, tb, form);
            }
        }
    }

    private static void Add(IDocumentIndex documentIndex, List<Term> lexies, TermBacket tb)
    {
        foreach (var lexis in lexies)
        {
            Add(documentIndex, tb, lexis.Value);
        }
    }
    private static void Add(IDocumentIndex documentIndex, TermBacket tb, string f)
    {
        if (string.IsNullOrEmpty(f))
        {
            return;
        }
        var value = f.ToUpperInvariant();
        var term = documentIndex.GetTerm(value);
        if (term is null) return;
        var id = term.Id;
        // Terms and Freq grow only for a new id, so a form met twice counts its term.Count once.
        if (!tb.TermIds.Contains(id))
        {
            // Stores the form as given, while the lookup uses its upper-case form.
            tb.Terms.Add(f);
            tb.TermIds.Add(id);
            tb.Freq += term.Count;
        }
        // TermIds is replaced after every call with the ids the index reports as existing, so it
        // can end up shorter than Terms.
        tb.TermIds = documentIndex.GetExistsTermIds(tb.TermIds);
    }

    private static void Add(IDocumentIndex documentIndex, List<string> current, List<long> currentIds, string? word)
    {
        var term = documentIndex.GetTerm(word);
        if (term is null) return;
        var id = term.Id;
        // No deduplication here; ComputeTerms runs DistinctList afterwards.
        current.Add(word);
        currentIds.Add(id);
    }

    /// <summary>
    /// Проверяет наличие символов шаблона <c>*</c> или <c>?</c> в шаблоне.
    /// </summary>
    /// <param name="value">Проверяемая строка, может быть <c>null</c>.</param>
    /// <returns><c>true</c>, если в строке есть специальный символ шаблона.</returns>
    public static bool IsWildcardContains(string? value) => value.AsSpan().IndexOfAny('*', '?') >= 0;
}
