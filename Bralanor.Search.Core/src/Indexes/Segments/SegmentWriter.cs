using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>
/// Writes a frozen memory segment to disk as an immutable segment: columns and external ids,
/// then postings by ascending term id, then the .meta file that marks the segment complete.
/// </summary>
internal static class SegmentWriter
{
	public static SegmentMeta Write(string folder, long segmentId, IReadOnlyList<BufferedDocument> documents, IReadOnlyList<SegmentFieldInfo> fields)
	{
		var meta = new SegmentMeta
		{
			Version = SegmentFormat.Version,
			SegmentId = segmentId,
			DocCount = documents.Count,
			Fields = fields.Select(x => new SegmentFieldInfo { Name = x.Name, HasPositions = x.HasPositions }).ToList(),
			MinPublished = long.MaxValue,
			MaxPublished = long.MinValue,
			MinTimestamp = long.MaxValue,
			MaxTimestamp = long.MinValue
		};

		// Per term, the documents in ascending local id with their field mask, frequency and
		// (field, position) pairs of the fields that keep positions.
		var postings = new Dictionary<long, List<(int Doc, ulong Mask, int Frequency, int[] Positions)>>();
		var perDocument = new Dictionary<long, (ulong Mask, int Frequency, List<int> Positions)>();
		using (var columns = new ColumnsWriter(folder, segmentId))
		{
			for (var doc = 0; doc < documents.Count; doc++)
			{
				var document = documents[doc];
				columns.Add(document.ExternalId, document.Published, document.Timestamp, document.Length);
				meta.TotalLength += document.Length;
				meta.MinPublished = Math.Min(meta.MinPublished, document.Published);
				meta.MaxPublished = Math.Max(meta.MaxPublished, document.Published);
				meta.MinTimestamp = Math.Min(meta.MinTimestamp, document.Timestamp);
				meta.MaxTimestamp = Math.Max(meta.MaxTimestamp, document.Timestamp);

				perDocument.Clear();
				foreach (var field in document.Fields.OrderBy(x => x.FieldId))
				{
					var hasPositions = field.FieldId < fields.Count && fields[field.FieldId].HasPositions;
					for (var position = 0; position < field.TermIds.Length; position++)
					{
						var termId = field.TermIds[position];
						perDocument.TryGetValue(termId, out var value);
						value.Mask |= 1UL << field.FieldId;
						value.Frequency++;
						if (hasPositions)
						{
							value.Positions ??= new List<int>();
							value.Positions.Add(field.FieldId);
							value.Positions.Add(position);
						}
						perDocument[termId] = value;
					}
				}
				foreach (var (termId, value) in perDocument)
				{
					if (!postings.TryGetValue(termId, out var list))
						postings[termId] = list = new List<(int, ulong, int, int[])>(1);
					list.Add((doc, value.Mask, value.Frequency, SortPairs(value.Positions)));
				}
			}
			columns.Complete();
		}

		using (var writer = new PostingsWriter(folder, segmentId, SegmentFormat.PositionFieldMask(meta.Fields)))
		{
			foreach (var termId in postings.Keys.OrderBy(x => x))
			{
				writer.StartTerm(termId);
				foreach (var (doc, mask, frequency, positions) in postings[termId])
					writer.AddDocument(doc, mask, frequency, positions);
			}
			writer.Complete();
			meta.TermCount = writer.TermCount;
		}

		if (meta.DocCount == 0)
			meta.MinPublished = meta.MaxPublished = meta.MinTimestamp = meta.MaxTimestamp = 0;

		WriteMeta(folder, meta);
		return meta;
	}

	/// <summary>
	/// (field, position) pairs ascending by field, then position, as PostingsWriter needs them.
	/// </summary>
	private static int[] SortPairs(List<int> positions)
	{
		if (positions == null)
			return Array.Empty<int>();
		var pairs = new List<(int Field, int Position)>(positions.Count / 2);
		for (var i = 0; i + 1 < positions.Count; i += 2)
			pairs.Add((positions[i], positions[i + 1]));
		pairs.Sort();
		return pairs.SelectMany(x => new[] { x.Field, x.Position }).ToArray();
	}

	/// <summary>
	/// The .meta file is written through a temp file, so it appears only complete.
	/// </summary>
	public static void WriteMeta(string folder, SegmentMeta meta)
	{
		var path = Path.Combine(folder, SegmentFormat.FileName(meta.SegmentId, ".meta"));
		var temp = path + ".tmp";
		File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(meta));
		File.Move(temp, path, overwrite: true);
	}
}
