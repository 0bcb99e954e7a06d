/*
 * Buffers one term at a time. AddDocument fills per-block arrays, each full block and the final
 * partial one are encoded into the term's doc and position buffers, and FinishTerm writes a doc
 * record, the term's position bytes and a dictionary entry. Calls must run StartTerm, then
 * AddDocument in ascending document order, then the next StartTerm or Complete; Dispose only
 * closes the streams, so a term still open then is not written. Running byte offsets tie each
 * dictionary entry to its doc and position records, and every DictionaryBlockSize-th entry also
 * gets a fixed-width record in the index file.
 */
using System.Numerics;

namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>
/// Streams one term's postings to the <c>.doc</c> and <c>.pos</c> append files in document ascending
/// order, 128 documents at a time, and appends the term's dictionary entry.
/// </summary>
internal sealed class PostingsWriter : IDisposable
{
    private readonly FileStream _docStream;
    private readonly FileStream _posStream;
    private readonly FileStream _dictionaryStream;
    private readonly FileStream _dictionaryIndexStream;
    /// <summary>
    /// Bit set of field ids whose positions are stored; other fields get no position bytes.
    /// </summary>
    private readonly ulong _positionFields;

    // Block state: deltas, field masks and the varint tail, written out when the block fills
    private readonly int[] _deltas = new int[SegmentFormat.BlockSize];
    private readonly int[] _shapes = new int[SegmentFormat.BlockSize];
    private readonly ulong[] _masks = new ulong[SegmentFormat.BlockSize];
    private readonly int[] _frequencies = new int[SegmentFormat.BlockSize];
    private readonly ByteWriter _blockDocs = new(1024);
    private readonly ByteWriter _blockPositions = new(1024);
    /// <summary>
    /// Per closed block: its last document and the byte lengths of its doc and position data, later
    /// written as the skip table.
    /// </summary>
    private readonly List<(int LastDoc, int DocLength, int PositionLength)> _blocks = new();

    // Term state
    private readonly ByteWriter _termDocs = new(4096);
    /// <summary>
    /// The whole term is buffered because its doc record starts with the document frequency and
    /// skip table, known only after the last document.
    /// </summary>
    private readonly ByteWriter _termPositions = new(4096);
    private readonly ByteWriter _scratch = new(256);
    /// <summary>
    /// -1 so the first term id may be 0 or above; StartTerm rejects any id not greater than this.
    /// </summary>
    private long _termId = -1;
    private int _documentFrequency;
    private int _lastDoc = -1;
    private int _docsInBlock;
    private bool _termOpen;
    /// <summary>
    /// Running sizes of the .doc, .pos and .tdi files, used as the start offsets of the next term's
    /// records.
    /// </summary>
    private long _docOffset;
    private long _positionOffset;
    private long _dictionaryOffset;
    private int _entriesInDictionaryBlock;
    /// <summary>
    /// Values of the previous dictionary entry, subtracted to delta-code the next one; reset at
    /// each dictionary block start.
    /// </summary>
    private long _previousTermId;
    private long _previousDocStart;
    private long _previousPositionStart;

    public long TermCount;

    public PostingsWriter(string folder, long segmentId, ulong positionFields)
    {
        _positionFields = positionFields;
        _docStream = Create(folder, segmentId, ".doc");
        _posStream = Create(folder, segmentId, ".pos");
        _dictionaryStream = Create(folder, segmentId, ".tdi");
        _dictionaryIndexStream = Create(folder, segmentId, ".tix");
    }

    /// <summary>Starts a term. Terms must arrive in ascending identifier order.</summary>
    public void StartTerm(long termId)
    {
        if (_termOpen) FinishTerm();
        // The check uses the last started term even if it got no documents, so ids must strictly
        // increase across every StartTerm call.
        if (termId <= _termId) throw new InvalidOperationException($"Term {termId} does not follow term {_termId}");
        _termId = termId;
        _termOpen = true;
        _documentFrequency = 0;
        _lastDoc = -1;
        _docsInBlock = 0;
        _blocks.Clear();
        _termDocs.Clear();
        _termPositions.Clear();
        _blockDocs.Clear();
        _blockPositions.Clear();
    }

    /// <summary>Adds one document to the open term. Documents must arrive in ascending order.</summary>
    public void AddDocument(int docId, ulong fieldMask, int frequency, ReadOnlySpan<int> positions)
    {
        // _lastDoc is -1 at term start, so document ids must be 0 or greater.
        if (docId <= _lastDoc) throw new InvalidOperationException($"Document {docId} does not follow document {_lastDoc}");
        int i = _docsInBlock;
        // Stored minus one because ids strictly increase; documents 0, 1, 7 give 0, 0, 5.
        _deltas[i] = docId - _lastDoc - 1;
        _masks[i] = fieldMask;
        _frequencies[i] = frequency;
        _shapes[i] = WritePositions(fieldMask, frequency, positions);
        _lastDoc = docId;
        _documentFrequency++;
        // _lastDoc is not reset on block close, so the next block's first delta is taken from this
        // block's last document.
        if (++_docsInBlock == SegmentFormat.BlockSize) CloseBlock();
    }

    /// <summary>Ends the open term and appends its dictionary entry.</summary>
    public void FinishTerm()
    {
        if (!_termOpen) return;
        _termOpen = false;
        CloseBlock();
        // A term that received no documents writes nothing and gets no dictionary entry.
        if (_documentFrequency == 0) return;

        long docStart = _docOffset;
        long positionStart = _positionOffset;

        // .doc record: document frequency, the skip table for two-or-more block terms, then the data
        _scratch.Clear();
        _scratch.WriteVarInt((ulong)_documentFrequency);
        // Single-block terms get no skip table. Example: blocks ending at documents 200 and 450
        // write 201 then 250, the first measured from -1.
        if (_blocks.Count > 1)
        {
            int previousLast = -1;
            foreach ((int lastDoc, int docLength, int positionLength) in _blocks)
            {
                _scratch.WriteVarInt((ulong)(lastDoc - previousLast));
                _scratch.WriteVarInt((ulong)docLength);
                _scratch.WriteVarInt((ulong)positionLength);
                previousLast = lastDoc;
            }
        }
        _scratch.CopyTo(_docStream);
        _termDocs.CopyTo(_docStream);
        _termPositions.CopyTo(_posStream);

        // Advanced after both buffers are copied, so docStart above is this term's record start.
        _docOffset += _scratch.Length + _termDocs.Length;
        _positionOffset += _termPositions.Length;

        AddDictionaryEntry(_termId, _documentFrequency, docStart, positionStart);
    }

    public void Complete()
    {
        FinishTerm();
        // Flushes through to disk, not only the FileStream buffer, before Complete returns.
        _docStream.Flush(flushToDisk: true);
        _posStream.Flush(flushToDisk: true);
        _dictionaryStream.Flush(flushToDisk: true);
        _dictionaryIndexStream.Flush(flushToDisk: true);
    }

    public void Dispose()
    {
        _docStream.Dispose();
        _posStream.Dispose();
        _dictionaryStream.Dispose();
        _dictionaryIndexStream.Dispose();
    }

    /// <summary>
    /// Appends one document's per-field positions to the block's position buffer and returns the shape
    /// codeword that goes into the doc stream.
    /// </summary>
    private int WritePositions(ulong fieldMask, int frequency, ReadOnlySpan<int> positions)
    {
        // A power of two means exactly one field; a zero mask is not treated as single-field.
        bool singleField = fieldMask != 0 && (fieldMask & (fieldMask - 1)) == 0;
        ulong metadataFields = fieldMask & _positionFields;
        if (singleField)
        {
            int field = BitOperations.TrailingZeroCount(fieldMask);
            // Example: mask 0b100 and frequency 1 give field 2 and shape (2 << 2) |
            // ShapeSingleFieldOnce.
            int shape = frequency == 1 ? SegmentFormat.ShapeSingleFieldOnce : SegmentFormat.ShapeSingleField;
            // No positioned field: the shape alone describes the document.
            if (metadataFields == 0)
                return (field << 2) | shape;
            // The single-field form implies count equals frequency, so it is used only when the
            // positions agree; otherwise the document falls through to the mask form, which stores
            // counts explicitly.
            if (CountPositions(positions, field) == frequency)
            {
                WriteFieldPositions(positions, field);
                return (field << 2) | shape;
            }
        }

        ulong fields = metadataFields;
        while (fields != 0)
        {
            int field = BitOperations.TrailingZeroCount(fields);
            fields &= fields - 1;
            // Each positioned field, in ascending id order, gets its count and then its
            // delta-coded positions.
            _blockPositions.WriteVarInt((ulong)CountPositions(positions, field));
            WriteFieldPositions(positions, field);
        }
        return SegmentFormat.ShapeFieldMask;
    }

    private static int CountPositions(ReadOnlySpan<int> positions, int field)
    {
        int count = 0;
        // positions is a flat list of (field, position) pairs; an odd trailing value is ignored.
        for (int i = 0; i + 1 < positions.Length; i += 2)
            if (positions[i] == field) count++;
        return count;
    }

    private void WriteFieldPositions(ReadOnlySpan<int> positions, int field)
    {
        int value = 0;
        for (int i = 0; i + 1 < positions.Length; i += 2)
            if (positions[i] == field)
            {
                // Deltas stay non-negative only when a field's positions arrive ascending;
                // positions 3, 5, 10 are written as 3, 2, 5.
                _blockPositions.WriteVarInt((ulong)(positions[i + 1] - value));
                value = positions[i + 1];
            }
    }

    /// <summary>
    /// Encodes the block's deltas and shapes: fixed-width when full, VInts for the tail.
    /// </summary>
    private void EncodeBlock()
    {
        WriteInts(_deltas.AsSpan(0, _docsInBlock));
        WriteInts(_shapes.AsSpan(0, _docsInBlock));
        // The tail holds what the shape does not imply: nothing for single-field-once, the
        // frequency for single-field, and mask then frequency otherwise.
        for (int i = 0; i < _docsInBlock; i++)
        {
            int shape = _shapes[i] & 3;
            if (shape == SegmentFormat.ShapeSingleFieldOnce) continue;
            if (shape == SegmentFormat.ShapeSingleField) _blockDocs.WriteVarInt((ulong)_frequencies[i]);
            else
            {
                _blockDocs.WriteVarInt(_masks[i]);
                _blockDocs.WriteVarInt((ulong)_frequencies[i]);
            }
        }
    }

    private void WriteInts(ReadOnlySpan<int> values)
    {
        if (values.Length == SegmentFormat.BlockSize)
        {
            // One width byte precedes the packed values, sized to the largest value in the block.
            int bits = BitPacking.BitsRequired(values);
            _blockDocs.WriteByte((byte)bits);
            BitPacking.Pack(values, bits, _blockDocs);
            return;
        }
        foreach (int value in values) _blockDocs.WriteVarInt((ulong)value);
    }

    private void CloseBlock()
    {
        // Called both when a block fills and from FinishTerm, so an empty block is skipped.
        if (_docsInBlock == 0) return;
        EncodeBlock();
        // Lengths are taken before the buffers are cleared; they become the skip table's per-block
        // sizes.
        _blocks.Add((_lastDoc, _blockDocs.Length, _blockPositions.Length));
        _termDocs.Write(_blockDocs.Span);
        _termPositions.Write(_blockPositions.Span);
        _blockDocs.Clear();
        _blockPositions.Clear();
        _docsInBlock = 0;
    }

    private void AddDictionaryEntry(long termId, int documentFrequency, long docStart, long positionStart)
    {
        // The first entry of each dictionary block also writes a fixed-width index record and
        // resets the delta base, so that entry's term, doc and position deltas are zero.
        if (_entriesInDictionaryBlock == 0)
        {
            _scratch.Clear();
            _scratch.WriteInt64(termId);
            _scratch.WriteInt64(_dictionaryOffset);
            _scratch.WriteInt64(docStart);
            _scratch.WriteInt64(positionStart);
            _scratch.CopyTo(_dictionaryIndexStream);
            _previousTermId = termId;
            _previousDocStart = docStart;
            _previousPositionStart = positionStart;
        }
        _scratch.Clear();
        _scratch.WriteVarInt((ulong)(termId - _previousTermId));
        _scratch.WriteVarInt((ulong)documentFrequency);
        _scratch.WriteVarInt((ulong)(docStart - _previousDocStart));
        _scratch.WriteVarInt((ulong)(positionStart - _previousPositionStart));
        _scratch.CopyTo(_dictionaryStream);
        _dictionaryOffset += _scratch.Length;
        _previousTermId = termId;
        _previousDocStart = docStart;
        _previousPositionStart = positionStart;
        TermCount++;
        // Wraps to 0 after DictionaryBlockSize entries so the next entry opens a new indexed
        // block.
        _entriesInDictionaryBlock = (_entriesInDictionaryBlock + 1) % SegmentFormat.DictionaryBlockSize;
    }

    /// <summary>
    /// FileMode.Create truncates any existing file, FileShare.Read lets readers open it while
    /// writing, and the buffer is 64 KiB.
    /// </summary>
    private static FileStream Create(string folder, long segmentId, string extension)
        => new(Path.Combine(folder, SegmentFormat.FileName(segmentId, extension)),
            FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16);
}
