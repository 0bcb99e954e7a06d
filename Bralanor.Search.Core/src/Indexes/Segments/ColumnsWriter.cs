/*
 * Writes a segment's per-document files. Each Add appends the external id's UTF-8 bytes to .ext
 * and a fixed record to .col, with local ids assigned in call order. Complete writes .exh, a table
 * of (hash, local id) rows sorted by hash. Call Add for every document, then Complete, then
 * Dispose.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Bralanor.Search.Core.Indexes.Segments;

internal sealed class ColumnsWriter : IDisposable
{
	private readonly string _folder;
	private readonly long _segmentId;
	private readonly FileStream _columns;
	private readonly FileStream _externalIds;
	private long _externalOffset;
	private readonly ByteWriter _record = new ByteWriter(SegmentFormat.ColumnRecordSize);
	private readonly List<(ulong Hash, int LocalId)> _hashes = new List<(ulong Hash, int LocalId)>();

	public ColumnsWriter(string folder, long segmentId)
	{
		_folder = folder;
		_segmentId = segmentId;
		_columns = Create(".col");
		_externalIds = Create(".ext");
	}

	public int Count => _hashes.Count;

	public void Add(string externalId, long published, long timestamp, int length)
	{
		var stringBytes = Encoding.UTF8.GetBytes(externalId);
		_externalIds.Write(stringBytes, 0, stringBytes.Length);
		// The local id is the count before adding, so ids run 0, 1, 2 in Add order.
		_hashes.Add((ExternalIdHash.Compute(stringBytes), _hashes.Count));

		_record.Clear();
		_record.WriteInt64(published);
		_record.WriteInt64(timestamp);
		_record.WriteInt32(length);
		// Record layout is published, timestamp, length, a zero 32-bit word, then the id's start
		// offset in .ext, where ids are stored back to back with no separator.
		_record.WriteInt32(0);
		_record.WriteInt64(_externalOffset);
		_record.CopyTo(_columns);
		_externalOffset += stringBytes.Length;
	}

	public void Complete()
	{
		_columns.Flush(true);
		_externalIds.Flush(true);

		// Tuple sort orders by hash, then by local id when hashes collide.
		_hashes.Sort();
		using (var exh = Create(".exh"))
		{
			var row = new ByteWriter(SegmentFormat.ExternalHashRecordSize);
			foreach (var (hash, localId) in _hashes)
			{
				row.Clear();
				row.WriteInt64((long)hash);
				row.WriteInt64(localId);
				row.CopyTo(exh);
			}
			exh.Flush(true);
		}
	}

	public void Dispose()
	{
		_columns.Dispose();
		_externalIds.Dispose();
	}

	private FileStream Create(string extension) => new FileStream(Path.Combine(_folder, SegmentFormat.FileName(_segmentId, extension)), FileMode.Create, FileAccess.Write, FileShare.Read, 64 << 10);
}
