/*
 * Chooses segments to combine and writes them into one new segment. Select prefers a single
 * segment that has more than half of its documents deleted. Otherwise it takes the smallest
 * segments by live count, limited by MergeFactor and MaxMergedDocuments. Merge first copies the
 * columns of live documents, which builds a map per source from old local IDs to new ones. It then
 * merges the term streams, rewrites the postings through those maps and writes the metadata last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Bralanor.Search.Core.Indexes.Segments
{
	/// <summary>
	/// Merge policy: the smallest segments are combined, a segment with more
	/// than half of its documents deleted is rewritten on its own. Deleted
	/// documents are dropped from the output.
	/// </summary>
	internal static class SegmentMerger
	{
		/// <summary>
		/// The segments to merge, or empty if no merge is due.
		/// </summary>
		public static List<SegmentReader> Select(IReadOnlyList<SegmentReader> readers, SegmentIndexSettings settings)
		{
			// The first segment in reader order wins. Example: DocCount 10 with 6 deleted gives 12
			// > 10, so that segment is rewritten alone; exactly half, 5 of 10, gives 10 and does
			// not qualify.
			var reclaim = readers.FirstOrDefault(x => x.DocCount > 0 && x.Deleted.Count * 2 > x.DocCount);
			if (reclaim != null)
				return new List<SegmentReader> { reclaim };

			// Segments already holding MaxMergedDocuments or more live documents never take part,
			// and the rest are sorted smallest first.
			var candidates = readers.Where(x => x.LiveCount < settings.MaxMergedDocuments).OrderBy(x => x.LiveCount).ToList();
			// No merge happens until there are at least MergeFactor candidates, and never fewer
			// than two; with the default factor of 10, nine small segments wait.
			if (candidates.Count < Math.Max(2, settings.MergeFactor))
				return new List<SegmentReader>();

			var merge = new List<SegmentReader>();
			long documents = 0;
			foreach (var candidate in candidates)
			{
				if (merge.Count == settings.MergeFactor)
					break;
				// The candidates are sorted ascending, so once one overflows the document budget
				// every later one would too, and the loop stops.
				if (documents + candidate.LiveCount > settings.MaxMergedDocuments)
					break;
				merge.Add(candidate);
				documents += candidate.LiveCount;
			}

			// A single selected segment would only be copied, so fewer than two means no merge.
			return merge.Count >= 2 ? merge : new List<SegmentReader>();
		}

		public static MergeResult Merge(string folder, long segmentId, IReadOnlyList<SegmentReader> sources, IReadOnlyList<DeletedDocuments> deleted, IReadOnlyList<SegmentFieldInfo> fields)
		{
			var result = new MergeResult { DocMaps = new int[sources.Count][] };
			// The minimums start at long.MaxValue and the maximums at long.MinValue, so the first
			// live document sets both. Fields are copied into new objects so the metadata does not
			// share instances with the caller's list.
			var meta = new SegmentMeta { Version = SegmentFormat.Version, SegmentId = segmentId, Fields = fields.Select(x => new SegmentFieldInfo { Name = x.Name, HasPositions = x.HasPositions }).ToList(), MinPublished = long.MaxValue, MaxPublished = long.MinValue, MinTimestamp = long.MaxValue, MaxTimestamp = long.MinValue };

			WriteColumns(folder, sources, deleted, meta, result);

			// The writer receives the bit mask of the fields whose positions are stored.
			using (var postings = new PostingsWriter(folder, segmentId, SegmentFormat.PositionFieldMask(meta.Fields)))
			{
				WritePostings(postings, sources, result.DocMaps);
				// Complete runs before TermCount is read and before the writer is disposed.
				postings.Complete();
				meta.TermCount = postings.TermCount;
			}

			// When every source document was deleted, the extremes still hold their starting
			// values, so they are reset to zero.
			if (meta.DocCount == 0)
				meta.MinPublished = meta.MaxPublished = meta.MinTimestamp = meta.MaxTimestamp = 0;

			SegmentWriter.WriteMeta(folder, meta);
			result.Meta = meta;
			return result;
		}

		private static void WriteColumns(string folder, IReadOnlyList<SegmentReader> sources, IReadOnlyList<DeletedDocuments> deleted, SegmentMeta meta, MergeResult result)
		{
			using (var columns = new ColumnsWriter(folder, meta.SegmentId))
			{
				for (var source = 0; source < sources.Count; source++)
				{
					var reader = sources[source];
					// map[old local id] is the new local id, or -1 for a deleted document. New IDs
					// follow source order, then local order. Example: source 0 has docs 0, 1 and 2
					// with doc 1 deleted, so its map is [0, -1, 1]; the first live doc of source 1
					// becomes 2.
					var map = new int[reader.DocCount];
					for (var doc = 0; doc < reader.DocCount; doc++)
					{
						if (deleted[source].IsDeleted(doc))
						{
							map[doc] = -1;
							continue;
						}

						var published = reader.GetPublished(doc);
						var timestamp = reader.GetTimestamp(doc);
						var length = reader.GetLength(doc);
						map[doc] = columns.Count;
						columns.Add(reader.GetExternalId(doc), published, timestamp, length);
						meta.TotalLength += length;
						meta.MinPublished = Math.Min(meta.MinPublished, published);
						meta.MaxPublished = Math.Max(meta.MaxPublished, published);
						meta.MinTimestamp = Math.Min(meta.MinTimestamp, timestamp);
						meta.MaxTimestamp = Math.Max(meta.MaxTimestamp, timestamp);
					}

					result.DocMaps[source] = map;
				}

				// DocCount counts only live documents, since deleted ones were never added to the
				// columns.
				meta.DocCount = columns.Count;
				columns.Complete();
			}
		}

		/// <summary>
		/// Multiway merge of the sorted term streams, the postings of a term are
		/// concatenated in increasing source order.
		/// </summary>
		private static void WritePostings(PostingsWriter postings, IReadOnlyList<SegmentReader> sources, int[][] docMaps)
		{
			var enumerators = new IEnumerator<TermEntry>[sources.Count];
			// The priority is each source's current term ID, so the queue yields the source whose
			// next term is smallest.
			var queue = new PriorityQueue<int, long>();
			for (var source = 0; source < sources.Count; source++)
			{
				enumerators[source] = sources[source].EnumerateTerms().GetEnumerator();
				if (enumerators[source].MoveNext())
					queue.Enqueue(source, enumerators[source].Current.TermId);
			}

			var topAtTerm = new List<int>();
			var positions = new List<int>();
			while (queue.TryPeek(out _, out var minimal))
			{
				topAtTerm.Clear();
				// Every source positioned on the same term is pulled out so that their postings
				// are written as one output term.
				while (queue.TryPeek(out var top, out var termId) && termId == minimal)
				{
					queue.Dequeue();
					topAtTerm.Add(top);
				}

				// Sources are copied in index order because the doc maps give lower sources lower
				// new IDs, which keeps document IDs ascending within the term.
				topAtTerm.Sort();
				postings.StartTerm(minimal);
				foreach (var source in topAtTerm)
				{
					CopyPostings(postings, sources[source].Postings(enumerators[source].Current), docMaps[source], positions);
					// A source advances only after its postings are copied, then it rejoins the
					// queue with its next term; an exhausted source drops out.
					if (enumerators[source].MoveNext())
						queue.Enqueue(source, enumerators[source].Current.TermId);
				}

				postings.FinishTerm();
			}
		}

		private static void CopyPostings(PostingsWriter postings, PostingsEnum source, int[] docMap, List<int> positions)
		{
			for (var doc = source.NextDoc(); doc != SegmentFormat.NoMoreDocs; doc = source.NextDoc())
			{
				var target = docMap[doc];
				// Deleted documents map to -1 and are skipped. Their term frequency is not carried
				// into the new segment.
				if (target < 0)
					continue;

				source.ReadPositions(positions);
				// One positions list is reused for every document, and its span is passed to
				// AddDocument for the current document only.
				postings.AddDocument(target, source.FieldMask, source.Frequency, CollectionsMarshal.AsSpan(positions));
			}
		}
	}
}
