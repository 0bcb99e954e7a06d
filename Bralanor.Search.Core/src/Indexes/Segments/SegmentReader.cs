/*
 * Opens one segment. The postings, positions, dictionary, columns and external ID files are memory
 * mapped, while the term index is read whole into four parallel arrays. A term lookup
 * binary-searches those arrays to pick a dictionary block, then decodes the block's delta-encoded
 * entries. The result is cached per reader and, when one is given, in a shared PostingsCache.
 * Per-document values come from fixed 32-byte column records, and external IDs are found through a
 * hash-sorted table. Delete marks the bitmap and sets DeletesDirty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Bralanor.Search.Core.Indexes.Segments
{
	/// <summary>
	/// Read access to one immutable segment through memory mapped files.
	/// </summary>
	internal sealed class SegmentReader : ISegmentSource, IDisposable
	{
		private readonly MappedFile _docs;

		private readonly MappedFile _positions;

		private readonly MappedFile _dictionary;

		private readonly MappedFile _columns;

		private readonly MappedFile _externalIds;

		private readonly MappedFile _externalHashes;

		/// <summary>
		/// These are parallel arrays indexed by block, one entry per 32-byte .tix record. They hold
		/// the base values to which each block's deltas are added.
		/// </summary>
		private readonly long[] _blockTermIds;

		/// <summary>
		/// This is the byte offset of each block in .tdi. A block ends where the next one starts,
		/// and the last block ends at the end of the file.
		/// </summary>
		private readonly long[] _blockOffsets;

		private readonly long[] _blockDocStarts;

		private readonly long[] _blockPositionStarts;

		private readonly ulong _positionFields;

		/// <summary>
		/// Cache of dictionary lookups, cleared once it exceeds TermCacheLimit
		/// entries.
		/// </summary>
		private readonly ConcurrentDictionary<long, CachedTerm> _termCache = new ConcurrentDictionary<long, CachedTerm>();

		private const int TermCacheLimit = 32768;

		/// <summary>
		/// This is an approximate count of insertions. When it passes the limit, the whole cache is
		/// emptied instead of evicting single entries.
		/// </summary>
		private int _termCacheCount;

		/// <summary>
		/// Date ranges of the segment, built on first use.
		/// </summary>
		private volatile List<DocRange> _dateRanges;

		public readonly SegmentMeta Meta;

		public readonly DeletedDocuments Deleted;

		public long DeletesGeneration;

		/// <summary>
		/// Delete sets this whenever it changes the bitmap; nothing in this class clears it.
		/// </summary>
		public volatile bool DeletesDirty;

		public SegmentReader(string folder, SegmentMeta meta, DeletedDocuments deleted)
		{
			Meta = meta;
			// Without a stored bitmap, every document starts live.
			Deleted = deleted ?? new DeletedDocuments(meta.DocCount);
			_positionFields = SegmentFormat.PositionFieldMask(meta.Fields);

			var id = meta.SegmentId;
			_docs = new MappedFile(Path.Combine(folder, SegmentFormat.FileName(id, ".doc")));
			_positions = new MappedFile(Path.Combine(folder, SegmentFormat.FileName(id, ".pos")));
			_dictionary = new MappedFile(Path.Combine(folder, SegmentFormat.FileName(id, ".tdi")));
			_columns = new MappedFile(Path.Combine(folder, SegmentFormat.FileName(id, ".col")));
			_externalIds = new MappedFile(Path.Combine(folder, SegmentFormat.FileName(id, ".ext")));
			_externalHashes = new MappedFile(Path.Combine(folder, SegmentFormat.FileName(id, ".exh")));

			var termIndex = File.ReadAllBytes(Path.Combine(folder, SegmentFormat.FileName(id, ".tix")));
			// Trailing bytes shorter than one 32-byte record are dropped by the integer division.
			var blocks = termIndex.Length / SegmentFormat.DictionaryIndexRecordSize;
			_blockTermIds = new long[blocks];
			_blockOffsets = new long[blocks];
			_blockDocStarts = new long[blocks];
			_blockPositionStarts = new long[blocks];
			for (var i = 0; i < blocks; i++)
			{
				// Each record is read as four Int64 values at offsets 0, 8, 16 and 24.
				var entry = termIndex.AsSpan(i * SegmentFormat.DictionaryIndexRecordSize);
				_blockTermIds[i] = BitConverter.ToInt64(entry);
				_blockOffsets[i] = BitConverter.ToInt64(entry.Slice(8));
				_blockDocStarts[i] = BitConverter.ToInt64(entry.Slice(16));
				_blockPositionStarts[i] = BitConverter.ToInt64(entry.Slice(24));
			}
		}

		public long SegmentId => Meta.SegmentId;

		public int DocCount => Meta.DocCount;

		public int LiveCount => Meta.DocCount - Deleted.Count;

		public long TotalLength => Meta.TotalLength;

		public bool IsDeleted(int localId) => Deleted.IsDeleted(localId);

		public bool Delete(int localId)
		{
			if (!Deleted.Delete(localId))
				return false;

			DeletesDirty = true;
			return true;
		}

		public IPostings GetPostings(long termId, PostingsCache cache)
		{
			var cached = Lookup(termId, cache);
			if (!cached.Found)
				return null;

			// The volatile read and write publish a fully built skip table to other threads. Two
			// threads racing here may each build one, and the later write replaces the earlier.
			var skip = Volatile.Read(ref cached.Skip);
			if (skip == null)
			{
				skip = new SkipTable(_docs, cached.Entry);
				Volatile.Write(ref cached.Skip, skip);
			}

			return new PostingsEnum(_docs, _positions, skip, _positionFields);
		}

		public IReadOnlyList<DocRange> GetDateRanges()
		{
			// Concurrent first calls may each compute the ranges; the volatile field publishes
			// whichever result is stored last.
			var ranges = _dateRanges;
			if (ranges != null)
				return ranges;

			ranges = DocRange.Compute(this);
			_dateRanges = ranges;
			return ranges;
		}

		public int GetDocumentFrequency(long termId, PostingsCache cache)
		{
			var cached = Lookup(termId, cache);
			return cached.Found ? cached.Entry.DocumentFrequency : 0;
		}

		private CachedTerm Lookup(long termId, PostingsCache cache)
		{
			// The caller's cache is checked first, then the reader's own. An entry found or built
			// here is also added to the caller's cache.
			var cached = cache?.Get(SegmentId, termId);
			if (cached != null)
				return cached;

			if (!_termCache.TryGetValue(termId, out cached))
			{
				cached = new CachedTerm();
				// Misses are cached too, with Found set to false, so repeated lookups of an absent
				// term skip the dictionary scan.
				cached.Found = TryGetTerm(termId, out cached.Entry);
				// Every miss increments the counter. Example: the insertion that lifts it to 32769
				// clears the cache and resets the counter, then stores its own entry.
				if (Interlocked.Increment(ref _termCacheCount) > TermCacheLimit)
				{
					_termCache.Clear();
					Interlocked.Exchange(ref _termCacheCount, 0);
				}

				_termCache[termId] = cached;
			}

			cache?.Add(SegmentId, termId, cached);
			return cached;
		}

		/// <summary>
		/// Returns null when the metadata file of the segment does not exist.
		/// </summary>
		public static SegmentMeta ReadMeta(string folder, long segmentId)
		{
			var path = Path.Combine(folder, SegmentFormat.FileName(segmentId, ".meta"));
			if (!File.Exists(path))
				return null;

			var meta = JsonSerializer.Deserialize<SegmentMeta>(File.ReadAllBytes(path));
			// A null result or a version mismatch throws; null is returned only when the file is
			// missing.
			if (meta == null || meta.Version != SegmentFormat.Version)
				throw new InvalidOperationException($"Segment {segmentId} has the format version {meta?.Version}, version {SegmentFormat.Version} is required: recreate the index");

			return meta;
		}

		/// <summary>
		/// Term index lookup and linear scan of one dictionary block.
		/// </summary>
		public bool TryGetTerm(long termId, out TermEntry entry)
		{
			entry = default;

			// BinarySearch returns the complement of the insertion point on a miss, and ~block - 1
			// is the last block whose base lies below termId. Example: bases [0, 100, 250] and
			// termId 120 give insertion point 2, so block 1 is scanned.
			var block = Array.BinarySearch(_blockTermIds, termId);
			if (block < 0)
				block = ~block - 1;
			// A term below the first block's base cannot be in this segment.
			if (block < 0)
				return false;

			var start = _blockOffsets[block];
			var end = block + 1 < _blockOffsets.Length ? _blockOffsets[block + 1] : _dictionary.Length;
			// The slice covers only this block, so the scan cannot run into the next one.
			var dictionary = _dictionary.Slice(start, (int)(end - start));

			var position = 0;
			var termIdSum = _blockTermIds[block];
			var docStart = _blockDocStarts[block];
			var positionStart = _blockPositionStarts[block];
			while (position < dictionary.Length)
			{
				termIdSum += VarInt.Read(dictionary, ref position);
				var documentFrequency = VarInt.ReadInt(dictionary, ref position);
				docStart += VarInt.Read(dictionary, ref position);
				positionStart += VarInt.Read(dictionary, ref position);
				// Term IDs rise within a block, so once the sum passes termId the term is absent.
				if (termIdSum > termId)
					return false;
				if (termIdSum == termId)
				{
					entry = new TermEntry(termIdSum, documentFrequency, docStart, positionStart);
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Blocks are read in order, and each is decoded whole into a list before its entries are
		/// yielded.
		/// </summary>
		public IEnumerable<TermEntry> EnumerateTerms()
		{
			for (var block = 0; block < _blockTermIds.Length; block++)
				foreach (var entry in ReadBlock(block))
					yield return entry;
		}

		/// <summary>
		/// The enumerator points into a mapping owned by this segment reader, it
		/// cannot outlive the reader.
		/// </summary>
		public PostingsEnum Postings(TermEntry entry)
		{
			// Each call builds a new skip table, unlike GetPostings, which shares one through the
			// term cache.
			return new PostingsEnum(_docs, _positions, new SkipTable(_docs, entry), _positionFields);
		}

		/// <summary>
		/// A column record holds published at offset 0, timestamp at 8, length at 16 and the
		/// external ID offset at 24. Example: localId 3 reads published at byte 96.
		/// </summary>
		public long GetPublished(int localId) => _columns.ReadInt64(localId * 32L);

		public long GetTimestamp(int localId) => _columns.ReadInt64(localId * 32L + 8);

		public int GetLength(int localId) => _columns.ReadInt32(localId * 32L + 16);

		public string GetExternalId(int localId)
		{
			var start = _columns.ReadInt64(localId * 32L + 24);
			// An external ID ends where the next document's begins, and the last one runs to the
			// end of .ext.
			var end = localId + 1 < DocCount ? _columns.ReadInt64((localId + 1) * 32L + 24) : _externalIds.Length;
			return Encoding.UTF8.GetString(_externalIds.Slice(start, (int)(end - start)));
		}

		/// <summary>
		/// Binary search in the hash ordered table, every local id with the
		/// external id is returned.
		/// </summary>
		public List<int> FindByExternalId(string externalId)
		{
			var output = new List<int>(1);
			FindByExternalId(externalId, ExternalIdHash.Compute(externalId), output);
			return output;
		}

		public void FindByExternalId(string externalId, ulong hash, List<int> output)
		{
			// Each 16-byte record holds a hash at offset 0 and a local id at offset 8; hashes are
			// compared as unsigned values.
			var count = _externalHashes.Length / SegmentFormat.ExternalHashRecordSize;
			var low = 0L;
			var high = count - 1;
			// This lower-bound search leaves low at the first record whose hash is not below the
			// target, or at count if there is none.
			while (low <= high)
			{
				var middle = (low + high) / 2;
				if ((ulong)_externalHashes.ReadInt64(middle * SegmentFormat.ExternalHashRecordSize) < hash)
					low = middle + 1;
				else
					high = middle - 1;
			}

			for (var i = low; i < count; i++)
			{
				var record = i * SegmentFormat.ExternalHashRecordSize;
				if ((ulong)_externalHashes.ReadInt64(record) != hash)
					break;
				var localId = (int)_externalHashes.ReadInt64(record + 8);
				// Different external IDs can share a hash, so the stored string is compared before
				// a local id is accepted.
				if (GetExternalId(localId) == externalId)
					output.Add(localId);
			}
		}

		public void Dispose()
		{
			_docs.Dispose();
			_positions.Dispose();
			_dictionary.Dispose();
			_columns.Dispose();
			_externalIds.Dispose();
			_externalHashes.Dispose();
		}

		/// <summary>
		/// Uses the same decoding as TryGetTerm, but keeps every entry of the block instead of
		/// stopping at a match.
		/// </summary>
		private List<TermEntry> ReadBlock(int block)
		{
			var start = _blockOffsets[block];
			var end = block + 1 < _blockOffsets.Length ? _blockOffsets[block + 1] : _dictionary.Length;
			var entries = new List<TermEntry>(SegmentFormat.DictionaryBlockSize);
			var dictionary = _dictionary.Slice(start, (int)(end - start));
			var position = 0;
			var termIdSum = _blockTermIds[block];
			var docStart = _blockDocStarts[block];
			var positionStart = _blockPositionStarts[block];
			while (position < dictionary.Length)
			{
				termIdSum += VarInt.Read(dictionary, ref position);
				var documentFrequency = VarInt.ReadInt(dictionary, ref position);
				docStart += VarInt.Read(dictionary, ref position);
				positionStart += VarInt.Read(dictionary, ref position);
				entries.Add(new TermEntry(termIdSum, documentFrequency, docStart, positionStart));
			}

			return entries;
		}
	}
}
