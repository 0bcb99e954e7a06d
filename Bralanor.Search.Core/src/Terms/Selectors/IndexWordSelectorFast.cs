/*
 * Splits text into runs of letters and digits, upper-cases them and replaces each run with its
 * dictionary form, giving consecutive runs ascending positions. Runs longer than
 * TermLengthLimit.MaxWordLength are cut into ChunkLength pieces, and each piece takes its own
 * position. GetMatch collects the tokens into a list. Tokenize is generic over a struct sink, so
 * other callers can consume tokens as they are produced. When the dictionary exposes a version,
 * normalizations are memoized in a per-thread cache that is reset whenever the dictionary or its
 * version changes.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Terms.Selectors;

/// <summary>
///     Быстрая индексная токенизация без regex. Для ASCII используется таблица,
///     для Unicode — char.IsLetterOrDigit.
///     Потоковый режим без лишнего List.
/// </summary>
public sealed class IndexWordSelectorFast : IWordSelector
{
    /// <summary>
    /// Must stay a power of two, because ResolveWord maps a hash to a slot by masking with
    /// WordCacheSize - 1.
    /// </summary>
    private const int WordCacheSize = 4096;

    private static readonly bool[] AsciiLetterOrDigit = CreateAsciiTable();

    /// <summary>
    /// Each thread gets its own cache, so the cache arrays are read and written without locking.
    /// </summary>
    [ThreadStatic]
    private static WordCache? _threadWordCache;

    private readonly IWordDictionary _wordDictionary;

    public IndexWordSelectorFast(IWordDictionary wordDictionary)
    {
        _wordDictionary = wordDictionary;
    }

    public List<MatchWordToken> GetMatch(string text)
    {
        // The initial capacity guesses about one token per seven characters, with a floor of 16;
        // for example, 700 characters reserve 100 entries.
        var sink = new MatchTokenSink(
            new List<MatchWordToken>(Math.Max(16, text.Length / 7)));

        Tokenize(text, ref sink);

        return sink.Result;
    }

    internal void Tokenize<TSink>(string text, ref TSink sink)
        where TSink : struct, IWordTokenSink
    {
        var len = text.Length;
        if (len == 0)
            return;

        // The pool may return a larger array, so only the first len slots are used.
        var buf = ArrayPool<char>.Shared.Rent(len);

        try
        {
            // Single vectorized ToUpperInvariant upfront avoids per-char ToUpper on the hot path.
            var chars = buf.AsSpan(0, len);
            text.AsSpan().ToUpperInvariant(chars);

            var cache = GetWordCache();

            var tokStart = 0;
            // Holds the index of the most recent letter or digit, so the token ends there rather
            // than at the separator.
            var lastLetter = 0;
            var inToken = false;
            var position = 0;

            for (var i = 0; i < len; i++)
            {
                var c = chars[i];
                var letterOrDigit = c < 128
                    ? AsciiLetterOrDigit[c]
                    : char.IsLetterOrDigit(c);

                if (letterOrDigit)
                {
                    if (!inToken)
                    {
                        lastLetter = tokStart = i;
                        inToken = true;
                    }
                    else
                    {
                        lastLetter = i;
                    }
                }
                else if (inToken)
                {
                    inToken = false;

                    // A token closes at the first separator, so lastLetter is i - 1; in "AB C" the
                    // first token has tokStart 0, lastLetter 1 and length 2.
                    var length = lastLetter + 1 - tokStart;

                    // The position advances by the number of entries AddWord emitted, so a word
                    // after a three-chunk word gets position + 3.
                    position += AddWord(ref sink, chars, tokStart, length, position, cache);
                    tokStart = i;
                }
            }

            var trailing = lastLetter + 1 - tokStart;

            // Flushes a token that runs to the end of the text; its position count is not needed
            // afterwards.
            if (inToken && trailing > 0)
                AddWord(ref sink, chars, tokStart, trailing, position, cache);
        }
        finally
        {
            ArrayPool<char>.Shared.Return(buf);
        }
    }

    private int AddWord<TSink>(ref TSink sink, Span<char> chars, int startIndex, int length,
        int position, WordCache? cache)
        where TSink : struct, IWordTokenSink
    {
        // IsLong means strictly greater than MaxWordLength, so a word of exactly that length stays
        // whole.
        if (!TermLengthLimit.IsLong(length))
        {
            // Resolve before Add: the upper-cased buffer is reused on the next token.
            sink.Add(ResolveWord(chars.Slice(startIndex, length), cache), position, startIndex, length);
            return 1;
        }

        // Long tokens are always split on the index side: each chunk runs through the
        // normalizer and gets its own shifted position.
        var chunkLength = TermLengthLimit.ChunkLength;
        var step = 0;

        // With length 70 and chunkLength 32, the loop emits chunks of 32, 32 and 6 at positions
        // position, position + 1 and position + 2, and returns 3.
        for (var i = 0; i < length; step++)
        {
            var chunk = Math.Min(chunkLength, length - i);

            sink.Add(ResolveWord(chars.Slice(startIndex + i, chunk), cache), position + step, startIndex + i, chunk);

            i += chunkLength;
        }

        return step;
    }

    private sealed class WordCache
    {
        public readonly string[] Keys = new string[WordCacheSize];
        public readonly string[] Values = new string[WordCacheSize];

        public IWordDictionary? Owner;

        public int Version;
    }

    /// <summary>
    ///     Thread-local word cache, reset when the word dictionary or its version changes.
    /// </summary>
    private WordCache? GetWordCache()
    {
        // Without a version there is no way to detect dictionary changes, so caching is skipped
        // and every word goes straight to Normalize.
        if (_wordDictionary is not IWordDictionaryVersion versioned)
            return null;

        var version = versioned.WordVersion;

        var cache = _threadWordCache ?? (_threadWordCache = new WordCache());

        // The thread's cache may hold entries from another selector's dictionary or an older
        // version; clearing both arrays prevents stale normal forms from being returned.
        if (!ReferenceEquals(cache.Owner, _wordDictionary) || cache.Version != version)
        {
            Array.Clear(cache.Keys, 0, cache.Keys.Length);
            Array.Clear(cache.Values, 0, cache.Values.Length);
            cache.Owner = _wordDictionary;
            cache.Version = version;
        }

        return cache;
    }

    private string ResolveWord(ReadOnlySpan<char> word, WordCache? cache)
    {
        if (cache is null)
            return Normalize(word.ToString());

        // The cache is direct-mapped: each word has exactly one slot, and a colliding word
        // overwrites that slot.
        var index = string.GetHashCode(word) & (WordCacheSize - 1);
        var key = cache.Keys[index];

        // The key comparison is required because different words can hash to the same slot.
        if (key is not null && word.SequenceEqual(key.AsSpan()))
            return cache.Values[index];

        // The upper-cased buffer is reused by the next token; the cache key must own its text.
        var wordText = word.ToString();
        var value = Normalize(wordText);

        cache.Values[index] = value;
        cache.Keys[index] = wordText;

        return value;
    }

    private string Normalize(string word)
    {
        // A word with no dictionary entry passes through in its upper-cased form.
        return _wordDictionary.TryGetValue(word, out var normal)
            ? normal.Text
            : word;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool[] CreateAsciiTable()
    {
        // Built once when the type initializes; any char below 128 indexes it directly.
        var table = new bool[128];

        for (var i = 0; i < table.Length; i++)
            table[i] = char.IsLetterOrDigit((char)i);

        return table;
    }

    private readonly struct MatchTokenSink : IWordTokenSink
    {
        public readonly List<MatchWordToken> Result;

        public MatchTokenSink(List<MatchWordToken> result)
        {
            Result = result;
        }

        public void Add(string word, int position, int startIndex, int length)
        {
            Result.Add(new MatchWordToken(word, true)
            {
                _Position = position,
                _StartIndex = startIndex,
                _Length = length
            });
        }
    }
}
