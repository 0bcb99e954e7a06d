/*
 * Maps a whole file read-only and hands out spans directly over the mapped bytes, checking bounds
 * on every read. An empty file creates no mapping, so only zero-length slices succeed on it. Spans
 * must not be used after Dispose.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace Bralanor.Search.Core.Indexes.Segments;

// The segment files are mapped into the address space, so reading goes without IO operations
internal sealed unsafe class MappedFile : IDisposable
{
	private readonly MemoryMappedFile _map;
	private readonly MemoryMappedViewAccessor _view;
	private readonly byte* _pointer;
	private bool _disposed;
	public readonly long Length;

	public MappedFile(string path)
	{
		Length = new FileInfo(path).Length;
		if (Length == 0)
			return;

		// FileShare.Delete lets the file be renamed or deleted while it is mapped, and passing
		// false for leaveOpen hands the stream to the map to close.
		_map = MemoryMappedFile.CreateFromFile(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, false);
		_view = _map.CreateViewAccessor(0, Length, MemoryMappedFileAccess.Read);
		byte* pointer = null;
		_view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
		// PointerOffset corrects for the view starting at an aligned address before offset 0.
		_pointer = pointer + _view.PointerOffset;
	}

	/// <summary>
	/// Spans are limited to int length, so for files past 2 GB the tail is cut at int.MaxValue
	/// bytes.
	/// </summary>
	public ReadOnlySpan<byte> From(long offset) => Slice(offset, (int)Math.Min(int.MaxValue, Length - offset));

	public ReadOnlySpan<byte> Slice(long offset, int length)
	{
		if (offset < 0 || length < 0 || offset + length > Length)
			throw new ArgumentOutOfRangeException(nameof(offset), "Read outside of a segment file");
		if (length == 0)
			return ReadOnlySpan<byte>.Empty;
		return new ReadOnlySpan<byte>(_pointer + offset, length);
	}

	public long ReadInt64(long offset) => BinaryPrimitives.ReadInt64LittleEndian(Slice(offset, 8));

	public int ReadInt32(long offset) => BinaryPrimitives.ReadInt32LittleEndian(Slice(offset, 4));

	public void Dispose()
	{
		if (_disposed)
			return;
		_disposed = true;
		if (_view != null)
		{
			_view.SafeMemoryMappedViewHandle.ReleasePointer();
			_view.Dispose();
		}
		_map?.Dispose();
	}
}
