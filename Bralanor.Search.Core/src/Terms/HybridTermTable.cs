/*
 * Combines a read-only memory-mapped base dictionary with a writable in-memory delta dictionary.
 * Lookups by word try the delta first and fall back to the base. Lookups by id are routed by
 * comparing the id with the base's MaxId: ids above it belong to the delta, the rest to the base.
 * New words always go to the delta. Count increments for base ids are kept in a concurrent side
 * map and added on read, because the base counts are only read here.
 */
using Bralanor.Search.Core.Common.Dictionaries;
using System.Collections.Concurrent;

namespace Bralanor.Search.Core.Terms;

/// <summary>Base mmap'ы + RAM'овый дельта-словарь. Поиск смотрит сначала дельта,
/// затем mmap-базу: новые слова из TDLib видны в том же merge-запросе.</summary>
internal sealed class HybridTermTable : ITermTable
{
    private readonly MappedTermStore _base;
    private readonly CompactTermTable _delta;
    /// <summary>
    /// The base's MaxId, captured once, is the split point for every id-routed call; with a base
    /// MaxId of 999, id 1000 goes to the delta and id 999 to the base.
    /// </summary>
    private readonly long _baseMaxId;
    /// <summary>
    /// Extra increments per base id, kept on top of the stored base counts.
    /// </summary>
    private readonly ConcurrentDictionary<long, int> _baseCounts = new();

    public HybridTermTable(MappedTermStore baseStore, CompactTermTable delta)
    {
        _base = baseStore ?? throw new ArgumentNullException(nameof(baseStore));
        _delta = delta ?? throw new ArgumentNullException(nameof(delta));
        _baseMaxId = baseStore.MaxId;
    }

    public long WordCount => _base.Count + _delta.WordCount;
    public long MaxId => Math.Max(_baseMaxId, _delta.MaxId);
    public long MemorySize => _delta.MemorySize;

    public void EnsureCapacity(long words) => _delta.EnsureCapacity(words);

    public bool TryGetId(string word, out long id)
    {
        if (_delta.TryGetId(word, out id))
            return true;
        // The base signals a miss with -1 rather than a bool.
        id = _base.TryGetId(word);
        return id >= 0;
    }

    public bool TryGetId(ReadOnlySpan<byte> utf8, out long id)
    {
        if (_delta.TryGetId(utf8, out id))
            return true;
        id = _base.TryGetId(utf8);
        return id >= 0;
    }

    public bool Add(long id, string word) => _delta.Add(id, word);   // дельта только на запись
    public bool Add(long id, ReadOnlySpan<byte> utf8) => _delta.Add(id, utf8);

    public string GetWord(long id) => id > _baseMaxId ? _delta.GetWord(id) : _base.GetWord(id);

    public bool ContainsId(long id) => id > _baseMaxId ? _delta.ContainsId(id) : _base.ContainsId(id);

    public bool StartsWith(long id, ReadOnlySpan<byte> prefix) =>
        id > _baseMaxId ? _delta.StartsWith(id, prefix) : _base.StartsWith(id, prefix);

    public int GetCount(long id)
    {
        if (id > _baseMaxId)
            return _delta.GetCount(id);
        var fromBase = _base.GetCount(id);
        // With a stored base count of 5 and two IncrementCount calls, this returns 7.
        return _baseCounts.TryGetValue(id, out var extra) ? fromBase + extra : fromBase;
    }

    public void IncrementCount(long id)
    {
        if (id > _baseMaxId) { _delta.IncrementCount(id); return; }
        _baseCounts.AddOrUpdate(id, 1, static (_, v) => v + 1);
    }

    public IEnumerable<long> GetIds(long fromExclusive = -1)
    {
        foreach (var id in _base.GetIds())
            if (id > fromExclusive)
                yield return id;
        // The delta is asked only for ids above both the cursor and the base MaxId, so the results
        // are the filtered base ids followed by the delta ids.
        foreach (var id in _delta.GetIds(Math.Max(fromExclusive, _baseMaxId)))
            yield return id;
    }

    public IEnumerable<long> PrefixMatch(byte[] prefix)
    {
        // Base matches come first, sorted by word when the base has a sorted index, then the
        // delta's matches.
        foreach (var id in _base.PrefixMatch(prefix))
            yield return id;
        foreach (var id in _delta.PrefixMatch(prefix))
            yield return id;
    }

    public void Dispose() => _base.Dispose();
}
