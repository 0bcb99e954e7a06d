using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    /// <summary>
    /// Word table of a term repository: term id to UTF-8 word, word to id, and a use count per id.
    /// </summary>
    internal interface ITermTable
    {
        long WordCount { get; }
        long MaxId { get; }
        long MemorySize { get; }
        void EnsureCapacity(long words);
        bool TryGetId(string word, out long id);
        bool TryGetId(ReadOnlySpan<byte> utf8, out long id);
        bool Add(long id, string word);
        bool Add(long id, ReadOnlySpan<byte> utf8);
        string GetWord(long id);
        bool ContainsId(long id);
        bool StartsWith(long id, ReadOnlySpan<byte> prefix);
        int GetCount(long id);
        void IncrementCount(long id);
        IEnumerable<long> GetIds(long fromExclusive = -1);
        IEnumerable<long> PrefixMatch(byte[] prefix);
    }
}
