/*
 * Remembers CachedTerm entries per segment and term pair; Get returns null on a miss and Add
 * replaces any earlier entry for the same pair.
 */
namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>Decoded term dictionary entries, keyed by segment and term.</summary>
internal sealed class PostingsCache
{
    private readonly Dictionary<(long SegmentId, long TermId), CachedTerm> _terms = new();

    public CachedTerm? Get(long segmentId, long termId)
        => _terms.TryGetValue((segmentId, termId), out var term) ? term : null;

    public void Add(long segmentId, long termId, CachedTerm term) => _terms[(segmentId, termId)] = term;
}
