using System;

namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>
/// The block layout of one term's postings, read from the head of its .doc record: the document
/// frequency and, for terms of two or more blocks, each block's last document and its lengths in
/// the .doc and .pos files (see PostingsWriter.FinishTerm).
/// </summary>
internal sealed class SkipTable
{
	public readonly int DocumentFrequency;
	public readonly int BlockCount;
	public readonly int[] BlockLastDoc;
	public readonly long[] BlockDocStart;
	public readonly long[] BlockPositionStart;

	public SkipTable(MappedFile docs, TermEntry entry)
	{
		var bytes = docs.From(entry.DocStart);
		var position = 0;
		DocumentFrequency = VarInt.ReadInt(bytes, ref position);
		BlockCount = (DocumentFrequency + SegmentFormat.BlockSize - 1) / SegmentFormat.BlockSize;
		BlockLastDoc = new int[BlockCount];
		BlockDocStart = new long[BlockCount];
		BlockPositionStart = new long[BlockCount];
		if (BlockCount == 1)
		{
			// A single block has no skip entries; its last document is not stored.
			BlockLastDoc[0] = SegmentFormat.NoMoreDocs;
			BlockDocStart[0] = entry.DocStart + position;
			BlockPositionStart[0] = entry.PositionStart;
			return;
		}

		var docLengths = new long[BlockCount];
		var positionLengths = new long[BlockCount];
		var lastDoc = -1;
		for (var block = 0; block < BlockCount; block++)
		{
			lastDoc += VarInt.ReadInt(bytes, ref position);
			BlockLastDoc[block] = lastDoc;
			docLengths[block] = VarInt.Read(bytes, ref position);
			positionLengths[block] = VarInt.Read(bytes, ref position);
		}

		var docStart = entry.DocStart + position;
		var positionStart = entry.PositionStart;
		for (var block = 0; block < BlockCount; block++)
		{
			BlockDocStart[block] = docStart;
			BlockPositionStart[block] = positionStart;
			docStart += docLengths[block];
			positionStart += positionLengths[block];
		}
	}

	/// <summary>
	/// Documents in the block: 128 in every block but the last.
	/// </summary>
	public int BlockLength(int block) => block < BlockCount - 1
		? SegmentFormat.BlockSize
		: DocumentFrequency - SegmentFormat.BlockSize * (BlockCount - 1);
}
