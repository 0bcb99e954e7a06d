using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Segments
{
	/// <summary>
	/// On disk constants of the segmented index format. A segment is built of
	/// files that share the {8 digit id}{extension} name pattern:
	///
	/// .doc  postings
	/// .pos  positions of fields that are marked for position based queries
	/// .tix  term index                                 [blockTermId(8) blockOffset(8) blockDocStart(8) blockPositionStart(8)]
	/// .tdi  dictionary blocks of 16 terms              term id delta, document
	///       frequency, doc and position file deltas
	/// .col  columns                                    [published(8) timestamp(8) length(4) pad(4) externalIdOffset(8)]
	/// .ext  external ids
	/// .exh  external id hash and local id pairs, sorted by hash
	/// .del  delete bitmap, generation in the name [{segmentId}_{generation}.del]
	/// .meta JSON segment metadata, written at the end so that its presence
	///       marks a complete segment
	/// </summary>
	internal static class SegmentFormat
	{
		public const int Version = 3;

		public const int BlockSize = 128;

		public const int ShapeSingleFieldOnce = 0;

		public const int ShapeSingleField = 1;

		public const int ShapeFieldMask = 2;

		public const int DictionaryBlockSize = 16;

		public const int DictionaryIndexRecordSize = 32;

		public const int ColumnRecordSize = 32;

		public const int ExternalHashRecordSize = 16;

		public const int MaxFields = 64;

		public const int NoMoreDocs = int.MaxValue;

		/// <summary>
		/// Bit mask of the fields whose positions are stored.
		/// </summary>
		public static ulong PositionFieldMask(IReadOnlyList<SegmentFieldInfo> fields)
		{
			ulong mask = 0;
			// Fields past 63 are ignored because a 64 bit mask has no room for them.
			for (var i = 0; i < fields.Count && i < MaxFields; i++)
			{
				if (fields[i].HasPositions)
					mask |= 1UL << i;
			}

			return mask;
		}

		/// <summary>
		/// D8 pads with zeros, so segment 42 becomes "00000042.doc" and names sort by id.
		/// </summary>
		public static string FileName(long segmentId, string extension) => $"{segmentId:D8}{extension}";

		/// <summary>
		/// The generation is not padded, so generation 3 of segment 42 is "00000042_3.del".
		/// </summary>
		public static string DeletesFileName(long segmentId, long generation) => $"{segmentId:D8}_{generation}.del";
	}
}
