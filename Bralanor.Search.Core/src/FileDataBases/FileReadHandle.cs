/*
 * Reads row bytes by id from a data file through one shared read handle, using positioned reads so
 * no stream position is shared. Collect flattens positions from a RowPositionStore in request
 * order. ReadCore sorts them by offset, reads runs of nearby rows as one block, slices out each
 * row and returns the rows in request order. Reads hold a lock, and an I/O or disposed-handle
 * error closes the handle and retries once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.FileDataBases.Entities;
using Microsoft.Win32.SafeHandles;

namespace Bralanor.Search.Core.FileDataBases;

/// <summary>
/// Read rows from data file
/// </summary>
internal sealed class FileReadHandle : IDisposable
{
	// добор-граница слияния соседних строк в один блок
	internal const int MaxGap = 16 * 1024;
	// потолок блока
	internal const int MaxBlock = 1 << 20;

	/// <summary>
	/// One piece to read; Index is its position in request order and the slot its bytes fill in the
	/// result.
	/// </summary>
	private readonly struct Entry
	{
		public readonly long Id;
		public readonly long Start;
		public readonly int Size;
		public readonly int Index;

		public Entry(long id, long start, int size, int index)
		{
			Id = id;
			Start = start;
			Size = size;
			Index = index;
		}
	}

	private readonly string _fileName;
	private SafeFileHandle? _handle;
	private readonly object _sync = new();

	public FileReadHandle(string fileName) => _fileName = fileName;

	/// <summary>
	/// Read all rows for ids under one lock
	/// </summary>
	/// <remarks>On IOException/ObjectDisposedException the handle is closed and the read is retried once</remarks>
	public List<FileRow> Read(RowPositionStore? rowInfos, List<long> ids)
	{
		var entries = Collect(rowInfos, ids);
		if (entries.Count == 0)
		{
			return new List<FileRow>(0);
		}
		lock (_sync)
		{
			try
			{
				return ReadCore(entries);
			}
			catch (Exception e) when (e is IOException or ObjectDisposedException)
			{
				// Dropping the handle makes GetHandle reopen the file; a second failure
				// propagates.
				CloseNoLock();
				return ReadCore(entries);
			}
		}
	}

	public void Close()
	{
		lock (_sync)
		{
			CloseNoLock();
		}
	}

	public void Dispose() => Close();

	private void CloseNoLock()
	{
		_handle?.Dispose();
		_handle = null;
	}

	/// <remarks>Null when the data file is absent</remarks>
	private SafeFileHandle? GetHandle()
	{
		// The handle is opened lazily and reopened after a close; an absent file yields null and
		// thus an empty result.
		if (_handle == null || _handle.IsClosed || _handle.IsInvalid)
		{
			if (!File.Exists(_fileName))
			{
				return null;
			}
			_handle = File.OpenHandle(_fileName, FileMode.Open, FileAccess.Read,
				FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.RandomAccess);
		}
		return _handle;
	}

	private static List<Entry> Collect(RowPositionStore? rowInfos, List<long> ids)
	{
		var result = new List<Entry>(ids.Count);
		if (rowInfos == null)
		{
			return result;
		}
		foreach (var id in ids)
		{
			var rows = rowInfos.GetPositions(id);
			if (rows == null)
			{
				continue;
			}
			foreach (var r in rows)
			{
				// Pieces with no bytes and ids without positions get no entry in the result.
				if (r.Size <= 0)
				{
					continue;
				}
				result.Add(new Entry(id, r.Start, r.Size, result.Count));
			}
		}
		return result;
	}

	private List<FileRow> ReadCore(List<Entry> entries)
	{
		var handle = GetHandle();
		if (handle == null)
		{
			return new List<FileRow>(0);
		}

		var rows = new FileRow[entries.Count];
		var sorted = entries.ToArray();
		// Ties on Start fall back to Index, so the order is deterministic.
		Array.Sort(sorted, (a, b) => a.Start != b.Start ? a.Start.CompareTo(b.Start) : a.Index.CompareTo(b.Index));

		byte[]? buffer = null;
		var i = 0;
		while (i < sorted.Length)
		{
			var first = sorted[i];
			var end = first.Start + first.Size;
			var j = i + 1;
			// Example: pieces at 0 (100 bytes), 5000 (200) and 40000 (50). 5000 is within 100 +
			// MaxGap, so end grows to 5200, but 40000 lies past 5200 + 16384, so the first block
			// reads 5200 bytes. Math.Max keeps end correct for overlapping pieces.
			for (; j < sorted.Length; j++)
			{
				var item = sorted[j];
				var endNext = Math.Max(end, item.Start + item.Size);
				if (item.Start > end + MaxGap || endNext - first.Start > MaxBlock)
				{
					break;
				}
				end = endNext;
			}

			if (j == i + 1)
			{
				// single: read exactly the row, no block buffer
				var only = sorted[i];
				var bytes = new byte[only.Size];
				ReadExactly(handle, bytes, only.Start);
				rows[only.Index] = new FileRow { id = only.Id, bytes = bytes };
			}
			else
			{
				// merged block: buffer grows as needed and is reused within this read
				var length = (int)(end - first.Start);
				if (buffer == null || buffer.Length < length)
				{
					buffer = new byte[length];
				}
				ReadExactly(handle, buffer.AsSpan(0, length), first.Start);
				for (var k = i; k < j; k++)
				{
					var item = sorted[k];
					var bytes = new byte[item.Size];
					Buffer.BlockCopy(buffer, (int)(item.Start - first.Start), bytes, 0, item.Size);
					rows[item.Index] = new FileRow { id = item.Id, bytes = bytes };
				}
			}

			i = j;
		}

		return new List<FileRow>(rows);
	}

	/// <remarks>range read not guaranteed to fill the buffer</remarks>
	private void ReadExactly(SafeFileHandle handle, Span<byte> buffer, long fileOffset)
	{
		var pos = 0;
		while (pos < buffer.Length)
		{
			// RandomAccess.Read may return fewer bytes than asked, so the loop continues until the
			// span is full; zero bytes means the file ends before the piece does.
			var read = RandomAccess.Read(handle, buffer.Slice(pos), fileOffset + pos);
			if (read <= 0)
			{
				throw new EndOfStreamException($"{_fileName}: row at {fileOffset} is truncated");
			}
			pos += read;
		}
	}
}
