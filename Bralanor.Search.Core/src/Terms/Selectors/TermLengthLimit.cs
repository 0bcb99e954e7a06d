using System.Runtime.CompilerServices;

namespace Bralanor.Search.Core.Terms.Selectors;

/// <summary>
/// One shared limit for every word-length decision in the pipeline, both index and query sides:
/// a word of at most <see cref="MaxWordLength"/> characters is kept complete, while a longer word
/// is split into <see cref="ChunkLength"/>-character chunks.
///
/// Both values are runtime-configurable and must stay identical between
/// indexing and querying.
/// </summary>
public static class TermLengthLimit
{
    private static int _maxWordLength = 100;
    private static int _chunkLength = 32;

    public static int MaxWordLength
    {
        // Volatile access lets a new value set on one thread be seen by threads tokenizing
        // concurrently.
        get => Volatile.Read(ref _maxWordLength);
        set
        {
            // Zero or negative values are rejected; a chunk length of zero would make the
            // splitting loops never advance.
            if (value < 1)
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    "MaxWordLength must be positive");

            Volatile.Write(ref _maxWordLength, value);
        }
    }

    public static int ChunkLength
    {
        get => Volatile.Read(ref _chunkLength);
        set
        {
            if (value < 1)
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    "ChunkLength must be positive");

            Volatile.Write(ref _chunkLength, value);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool IsLong(int length)
    {
        // A word of exactly MaxWordLength characters is not long and is kept complete.
        return length > MaxWordLength;
    }

    /// <summary>
    /// Split a long query word into <see cref="ChunkLength"/> pieces, mirroring the
    /// index-side rule. Words containing `*` or `?` are returned unchanged.
    /// </summary>
    internal static IEnumerable<string> SplitQueryWord(string word)
    {
        // Wildcard words stay whole, since cutting them would move a '*' or '?' into one chunk and
        // change what the pattern matches.
        if (string.IsNullOrEmpty(word) || !IsLong(word.Length) || word.IndexOfAny(new[] { '*', '?' }) >= 0)
        {
            yield return word;
            yield break;
        }

        // Read once so every chunk of this word has the same size even if ChunkLength changes
        // while enumerating.
        var chunk = ChunkLength;

        // For a 101-character word and ChunkLength 32 this yields 32, 32, 32 and 5 characters, the
        // same cuts the index side makes.
        for (var start = 0; start < word.Length; start += chunk)
            yield return word.Substring(start, Math.Min(chunk, word.Length - start));
    }
}
