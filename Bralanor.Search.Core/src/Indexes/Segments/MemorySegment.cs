/*
 * Holds a growing in-memory segment: each added document gets the next local id, its data stays in
 * a list, and every term it contains gets that id appended to a per-term postings list. Those
 * lists therefore stay ascending without sorting. Deletion only flips a flag and bumps a counter,
 * leaving ids and postings untouched. MemoryPostings walks one of those lists and derives
 * frequency, field mask and positions by rescanning the current document's term arrays. External
 * ids map to every local id that carried them, deleted or not.
 */
using System.Runtime.CompilerServices;

namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>The mutable in-memory segment is the reader behind the writer.</summary>
internal sealed class MemorySegment : ISegmentSource
{
    /// <summary>
    /// Parallel to _deleted: index i in both lists is local id i, and Add appends to both so their
    /// counts always match.
    /// </summary>
    private readonly List<BufferedDocument> _documents = [];
    private readonly List<bool> _deleted = [];
    private readonly SegmentFieldRegistry _fields;
    /// <summary>
    /// Term id to ascending local ids, one entry per document; the lists are handed to
    /// MemoryPostings by reference, not copied.
    /// </summary>
    private readonly Dictionary<long, List<int>> _postings = new();
    /// <summary>
    /// Ordinal comparison, so external ids that differ only in case are distinct keys.
    /// </summary>
    private readonly Dictionary<string, List<int>> _byExternalId = new(StringComparer.Ordinal);
    private int _deletedCount;

    public long SegmentId { get; }

    /// <summary>The instant this segment was created.</summary>
    public readonly DateTime CreatedUtc;

    public MemorySegment(long segmentId, SegmentFieldRegistry fields)
    {
        SegmentId = segmentId;
        _fields = fields;
        CreatedUtc = DateTime.UtcNow;
    }

    public int DocCount => _documents.Count;

    /// <summary>
    /// Delete counts each document once, so 10 added with 3 deleted gives 7.
    /// </summary>
    public int LiveCount => _documents.Count - _deletedCount;

    public long TotalLength { get; private set; }
    public long TokenCount => TotalLength;

    /// <summary>Document data in local order; the writer uses it while rebuilding a segment.</summary>
    public IReadOnlyList<BufferedDocument> Documents => _documents;

    /// <summary>Adds one tokenized document and records its terms in document order.</summary>
    public int Add(BufferedDocument document)
    {
        // Local ids are dense and follow insertion order: the id is the list position the document
        // is about to take.
        int localId = _documents.Count;
        _documents.Add(document);
        _deleted.Add(false);
        TotalLength += document.Length;
        // A repeated external id does not replace the earlier entry; both local ids stay listed.
        AddTo(_byExternalId, document.ExternalId, localId);

        foreach (var field in document.Fields)
        {
            foreach (long term in field.TermIds)
            {
                if (!_postings.TryGetValue(term, out var list))
                {
                    list = new(capacity: 1);
                    _postings[term] = list;
                }
                // One document can hold a term in several fields or repeat it inside one field. The
                // postings hold one entry per document; document-frequency counts depend on it.
                if (list.Count == 0 || list[^1] != localId) list.Add(localId);
            }
        }
        return localId;
    }

    public bool IsDeleted(int localId) => _deleted[localId];

    /// <summary>
    /// Returns false for an already deleted document so _deletedCount counts each id once; an id
    /// outside 0 to DocCount-1 throws from the list indexer.
    /// </summary>
    public bool Delete(int localId)
    {
        if (_deleted[localId]) return false;
        _deleted[localId] = true;
        _deletedCount++;
        return true;
    }

    /// <summary>Computes the date ranges of this segment's documents.</summary>
    public IReadOnlyList<DocRange> GetDateRanges() => DocRange.Compute(this);

    public IPostings? GetPostings(long termId, PostingsCache cache)
    {
        // Returns null when the term never occurred here; the enumerator shares the live list but
        // fixes its length when built.
        return _postings.TryGetValue(termId, out var docs)
            ? new MemoryPostings(this, termId, docs)
            : null;
    }

    public int GetDocumentFrequency(long termId, PostingsCache cache)
        => _postings.TryGetValue(termId, out var docs) ? docs.Count : 0;

    public long GetPublished(int localId) => _documents[localId].Published;
    public long GetTimestamp(int localId) => _documents[localId].Timestamp;
    public int GetLength(int localId) => _documents[localId].Length;
    public string GetExternalId(int localId) => _documents[localId].ExternalId;

    /// <summary>Every document with this external identifier, deleted or not.</summary>
    public List<int> FindByExternalId(string externalId)
        => _byExternalId.TryGetValue(externalId, out var ids) ? new List<int>(ids) : new List<int>();

    /// <summary>
    /// Appends to output without clearing it, so callers can gather ids from several segments into
    /// one list.
    /// </summary>
    public void FindByExternalId(string externalId, ulong hash, List<int> output)
    {
        if (_byExternalId.TryGetValue(externalId, out var ids)) output.AddRange(ids);
    }

    /// <summary>
    /// Creates the list on first sight of a key, with room for one id.
    /// </summary>
    private static void AddTo(Dictionary<string, List<int>> map, string key, int value)
    {
        if (!map.TryGetValue(key, out var list))
        {
            list = new List<int>(1);
            map[key] = list;
        }
        list.Add(value);
    }

    private sealed class MemoryPostings : IPostings
    {
        private readonly MemorySegment _segment;
        private readonly long _termId;
        private readonly List<int> _docs;
        private readonly int _count;
        /// <summary>
        /// -1 means before the first document; NextDoc pins it at _count once exhausted.
        /// </summary>
        private int _index = -1;
        private int _frequency;
        private ulong _fieldMask;

        public int Doc { get; private set; } = -1;

        public MemoryPostings(MemorySegment segment, long termId, List<int> docs)
        {
            _segment = segment;
            _termId = termId;
            _docs = docs;
            // Taking the count now means documents added to the segment after this enumerator was
            // created are not visited.
            _count = docs.Count;
        }

        public int DocumentFrequency => _count;
        public int Frequency => _frequency;
        public ulong FieldMask => _fieldMask;

        public int NextDoc()
        {
            if (++_index >= _count)
            {
                _index = _count;
                // Pinning _index keeps repeated calls returning int.MaxValue.
                return Doc = int.MaxValue;
            }
            Doc = _docs[_index];
            Describe();
            return Doc;
        }

        public int Advance(int target)
        {
            // Binary search keeps long conjunctions over the same segment logarithmic.
            if (Doc >= target) return Doc;
            // Searches only from the current index to the end. Example: docs [2, 5, 9] and target
            // 6 give ~2, so _index becomes 1 and NextDoc returns 9; a hit at index i sets _index
            // to i-1 so NextDoc lands on it.
            int index = _docs.BinarySearch(Math.Max(0, _index), _count - Math.Max(0, _index), target, null);
            _index = (index >= 0 ? index : ~index) - 1;
            return NextDoc();
        }

        /// <summary>The current document's (field, position) pairs, sorted by field and position.</summary>
        public void ReadPositions(List<int> output)
        {
            output.Clear();
            var fields = _segment._fields;
            var positions = new List<(int Field, int Position)>();
            foreach (var field in _segment._documents[Doc].Fields)
            {
                if (!fields.HasPositions(field.FieldId)) continue;
                for (int i = 0; i < field.TermIds.Length; i++)
                    if (field.TermIds[i] == _termId) positions.Add((field.FieldId, i));
            }
            // Tuples sort by field, then position. Example: hits at field 2 position 4 and field 0
            // position 9 give output 0, 9, 2, 4.
            positions.Sort();
            foreach (var (field, position) in positions)
            {
                output.Add(field);
                output.Add(position);
            }
        }

        /// <summary>Recomputes frequency and field mask for the current document only.</summary>
        private void Describe()
        {
            _frequency = 0;
            _fieldMask = 0;
            foreach (var field in _segment._documents[Doc].Fields)
            {
                foreach (long term in field.TermIds)
                {
                    if (term != _termId) continue;
                    _frequency++;
                    // Every occurrence counts toward frequency, while each field contributes a
                    // single bit at its field id, so the mask has room for field ids 0 to 63.
                    _fieldMask |= 1UL << field.FieldId;
                }
            }
        }
    }
}
