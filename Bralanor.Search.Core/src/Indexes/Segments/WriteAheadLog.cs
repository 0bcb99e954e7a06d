using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>
/// Write-ahead log of a segment index. Records are numbered from 1; each log file "wal_{first}.log"
/// holds records numbered from its first one, each as [length(4)][crc32(4)][json]. Rotate starts a
/// new file and returns the number of its first record, so files before a committed start can be
/// deleted whole. A damaged tail (a write cut off by a crash) ends the replay of its file.
/// </summary>
internal sealed class WriteAheadLog : IDisposable
{
	private const string Prefix = "wal_";
	private const string Extension = ".log";

	private readonly string _folder;
	private readonly bool _syncWrites;
	private readonly object _sync = new();
	private FileStream _stream;
	private long _next = 1;

	public WriteAheadLog(string folder, bool syncWrites)
	{
		_folder = folder;
		_syncWrites = syncWrites;
	}

	/// <summary>
	/// The records numbered start or later, in order. New records are numbered after both these
	/// and start.
	/// </summary>
	public IEnumerable<WalRecord> Read(long start)
	{
		var records = new List<WalRecord>();
		foreach (var (first, path) in ListFiles())
		{
			var number = first;
			foreach (var record in ReadFile(path))
			{
				if (number >= start)
					records.Add(record);
				number++;
			}
			_next = Math.Max(_next, number);
		}
		_next = Math.Max(_next, start);
		return records;
	}

	/// <summary>
	/// Opens a new log file for appending.
	/// </summary>
	public void Open()
	{
		lock (_sync)
		{
			foreach (var (first, path) in ListFiles())
				_next = Math.Max(_next, first + ReadFile(path).Count());
			_stream ??= CreateFile(_next);
		}
	}

	public void Append(IReadOnlyList<WalRecord> records)
	{
		lock (_sync)
		{
			_stream ??= CreateFile(_next);
			foreach (var record in records)
			{
				var json = JsonSerializer.SerializeToUtf8Bytes(record);
				var header = new byte[8];
				BinaryPrimitives.WriteInt32LittleEndian(header, json.Length);
				BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), Crc32.Compute(json));
				_stream.Write(header);
				_stream.Write(json);
				_next++;
			}
			_stream.Flush(_syncWrites);
		}
	}

	/// <summary>
	/// Closes the current file and starts the next; returns the number of the next record.
	/// </summary>
	public long Rotate()
	{
		lock (_sync)
		{
			_stream?.Dispose();
			_stream = CreateFile(_next);
			return _next;
		}
	}

	/// <summary>
	/// Deletes the files whose records are all numbered before start; the newest file, which
	/// takes the appends, always stays.
	/// </summary>
	public void DeleteBefore(long start)
	{
		lock (_sync)
		{
			var files = ListFiles();
			for (var i = 0; i + 1 < files.Count; i++)
			{
				if (files[i + 1].First <= start)
					File.Delete(files[i].Path);
			}
		}
	}

	public void Dispose()
	{
		lock (_sync)
		{
			_stream?.Dispose();
			_stream = null;
		}
	}

	private FileStream CreateFile(long first) =>
		new(Path.Combine(_folder, $"{Prefix}{first:D20}{Extension}"), FileMode.Append, FileAccess.Write, FileShare.Read);

	private List<(long First, string Path)> ListFiles()
	{
		var files = new List<(long First, string Path)>();
		foreach (var path in Directory.EnumerateFiles(_folder, Prefix + "*" + Extension))
		{
			var name = Path.GetFileNameWithoutExtension(path);
			if (long.TryParse(name.AsSpan(Prefix.Length), out var first))
				files.Add((first, path));
		}
		return files.OrderBy(x => x.First).ToList();
	}

	private static IEnumerable<WalRecord> ReadFile(string path)
	{
		byte[] bytes;
		using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
		{
			bytes = new byte[stream.Length];
			stream.ReadExactly(bytes);
		}
		var records = new List<WalRecord>();
		var position = 0;
		while (position + 8 <= bytes.Length)
		{
			var length = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(position));
			var crc = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(position + 4));
			if (length < 0 || position + 8 + length > bytes.Length)
				break;
			var json = bytes.AsSpan(position + 8, length);
			if (Crc32.Compute(json) != crc)
				break;
			records.Add(JsonSerializer.Deserialize<WalRecord>(json));
			position += 8 + length;
		}
		return records;
	}
}
