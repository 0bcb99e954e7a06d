/*
 * Walks one term's postings in ascending document order from the memory-mapped doc and position
 * files. It relies on the skip table for block boundaries, per-block byte offsets and the last
 * document of each block. Each block is decoded into parallel buffers indexed by position in the
 * block, and Frequency, FieldMask and ReadPositions read the entry at the current index. Position
 * bytes are consumed lazily: a per-block cursor moves past earlier documents' positions only when
 * ReadPositions is called, and LoadBlock resets it.
 */
using System.Numerics;

namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>
/// Decodes a term's postings out of the memory-mapped file, 128 documents at a time. Doc-at-a-time
/// evaluation touches postings ascending, so only the open block is ever decoded.
/// </summary>
internal sealed class PostingsEnum : IPostings
{
    private readonly MappedFile _docs;
    private readonly MappedFile _positions;
    private readonly SkipTable _skip;
    private readonly ulong _positionFields;

    /// <summary>
    /// Parallel buffers: index i describes the i-th document of the open block.
    /// </summary>
    private readonly int[] _shapeBuffer = new int[SegmentFormat.BlockSize];
    private readonly int[] _docBuffer = new int[SegmentFormat.BlockSize];
    private readonly ulong[] _maskBuffer = new ulong[SegmentFormat.BlockSize];
    private readonly int[] _frequencyBuffer = new int[SegmentFormat.BlockSize];

    /// <summary>
    /// -1 until the first block loads, so the first NextDoc loads block 0.
    /// </summary>
    private int _block = -1;
    private int _index = -1;
    private int _count; // postings in the decoded block

    // Position decoding follows the document scan through the block, so the cursor never moves backwards
    private int _positionDocIndex;
    /// <summary>
    /// Byte offset, relative to the block's position start, where the positions of document
    /// _positionDocIndex begin.
    /// </summary>
    private int _positionCursor;

    public int Doc { get; private set; } = -1;

    public PostingsEnum(MappedFile docs, MappedFile positions, SkipTable skip, ulong positionFields)
    {
        _docs = docs;
        _positions = positions;
        _skip = skip;
        _positionFields = positionFields;
    }

    public int DocumentFrequency => _skip.DocumentFrequency;

    // Both describe the current document
    public int Frequency => _frequencyBuffer[_index];
    /// <summary>
    /// Valid only once NextDoc or Advance has returned a real document; before that _index is -1
    /// and the buffer read throws.
    /// </summary>
    public ulong FieldMask => _maskBuffer[_index];

    public int NextDoc()
    {
        // int.MaxValue is sticky: once exhausted, no further block is loaded.
        if (Doc == int.MaxValue) return Doc;
        if (++_index < _count) return Doc = _docBuffer[_index];

        // Reached when the open block is used up; with _block at -1 this loads block 0.
        if (!LoadBlock(_block + 1))
        {
            Doc = int.MaxValue;
            return Doc;
        }
        _index = 0;
        return Doc = _docBuffer[0];
    }

    public int Advance(int target)
    {
        if (Doc >= target) return Doc;

        // The skip data names the first block whose last document is on or past the target
        int block = Math.Max(_block, 0);
        var lastDoc = _skip.BlockLastDoc;
        while (block < _skip.BlockCount - 1 && lastDoc[block] < target) block++;

        if (block != _block)
        {
            if (!LoadBlock(block)) { Doc = int.MaxValue; return Doc; }
            // -1 so the following NextDoc yields the block's first document.
            _index = -1;
        }
        while (NextDoc() < target) { }
        return Doc;
    }

    public void ReadPositions(List<int> output)
    {
        output.Clear();

        var bytes = _positions.From(_skip.BlockPositionStart[_block]);
        // The saved cursor points at document _positionDocIndex, so only documents between it and
        // the current one are passed over.
        int position = _positionCursor;
        // Skip the positions of the block's earlier documents that were not read yet.
        while (_positionDocIndex < _index)
        {
            ReadDocumentPositions(bytes, ref position, _positionDocIndex, null);
            _positionDocIndex++;
        }
        // Saved before reading the current document, so calling ReadPositions twice on one
        // document rereads the same bytes.
        _positionCursor = position;
        ReadDocumentPositions(bytes, ref position, _index, output);
    }

    private void ReadDocumentPositions(ReadOnlySpan<byte> bytes, ref int position, int index,
        List<int>? output)
    {
        ulong fields = _maskBuffer[index] & _positionFields;
        // A document with no positioned field in its mask wrote no position bytes.
        if (fields == 0) return;
        int shape = _shapeBuffer[index];
        // Single-field shapes carry no count prefix: the count is the document's frequency and the
        // field sits in the shape's upper bits.
        if ((shape & 3) != SegmentFormat.ShapeFieldMask)
        {
            ReadFieldPositions(bytes, ref position, shape >> 2,
                _frequencyBuffer[index], output);
            return;
        }
        while (fields != 0)
        {
            // Fields are visited in ascending id order, the order PostingsWriter wrote them, each
            // with its own count prefix.
            int field = BitOperations.TrailingZeroCount(fields);
            fields &= fields - 1;
            int count = VarInt.ReadInt(bytes, ref position);
            ReadFieldPositions(bytes, ref position, field, count, output);
        }
    }

    private static void ReadFieldPositions(ReadOnlySpan<byte> bytes, ref int position,
        int field, int count, List<int>? output)
    {
        if (output is null)
        {
            // With no output, the values are read only to move past them.
            for (int i = 0; i < count; i++) VarInt.Read(bytes, ref position);
            return;
        }
        int value = 0;
        for (int i = 0; i < count; i++)
        {
            // Positions are delta-coded within a field; deltas 3, 2, 5 decode to 3, 5, 10.
            value += VarInt.ReadInt(bytes, ref position);
            output.Add(field);
            output.Add(value);
        }
    }

    /// <summary>Decodes a block's documents, shapes, field masks and frequencies into the buffers.</summary>
    private bool LoadBlock(int block)
    {
        if (block >= _skip.BlockCount) return false;

        var bytes = _docs.From(_skip.BlockDocStart[block]);
        int count = _skip.BlockLength(block);
        int position = 0;
        ReadInts(bytes, ref position, count, _docBuffer);
        ReadInts(bytes, ref position, count, _shapeBuffer);

        // Doc deltas are stored minus one. The low two bits of a shape give its form.
        int prev = block == 0 ? -1 : _skip.BlockLastDoc[block - 1];
        for (int i = 0; i < count; i++)
        {
            // The first block counts from -1 and later blocks from the previous block's last
            // document; deltas 3, 0, 5 from -1 give documents 3, 4, 10.
            prev += _docBuffer[i] + 1;
            _docBuffer[i] = prev;
            int shape = _shapeBuffer[i];
            switch (shape & 3)
            {
                case SegmentFormat.ShapeSingleFieldOnce:
                    // The upper bits hold the field id, so the mask has one bit, and this form
                    // implies frequency 1 with no stored value.
                    _maskBuffer[i] = 1UL << (shape >> 2);
                    _frequencyBuffer[i] = 1;
                    break;
                case SegmentFormat.ShapeSingleField:
                    _maskBuffer[i] = 1UL << (shape >> 2);
                    _frequencyBuffer[i] = VarInt.ReadInt(bytes, ref position);
                    break;
                default:
                    // The multi-field form stores its mask and frequency explicitly in the block's
                    // tail.
                    _maskBuffer[i] = (ulong)VarInt.Read(bytes, ref position);
                    _frequencyBuffer[i] = VarInt.ReadInt(bytes, ref position);
                    break;
            }
        }

        _block = block;
        _count = count;
        // Position reading starts over at the new block's first document.
        _positionDocIndex = 0;
        _positionCursor = 0;
        return true;
    }

    private static void ReadInts(ReadOnlySpan<byte> bytes, ref int position, int count, int[] values)
    {
        if (count == SegmentFormat.BlockSize)
        {
            // A full block begins with one byte giving the bit width of every packed value; a
            // partial block stores plain varints.
            int bits = bytes[position++];
            BitPacking.Unpack(bytes, ref position, bits, values);
            return;
        }
        for (int i = 0; i < count; i++) values[i] = VarInt.ReadInt(bytes, ref position);
    }
}
