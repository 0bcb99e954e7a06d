/*
 * Appends little-endian integers, var-ints and raw bytes to a growable array, whose written prefix
 * is read through Span or copied to a stream. Clear rewinds the length but keeps the array for
 * reuse.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace Bralanor.Search.Core.Indexes.Segments;

internal sealed class ByteWriter
{
	private byte[] _buffer;
	private int _length;

	public ByteWriter(int capacity = 256) => _buffer = new byte[Math.Max(16, capacity)];

	public int Length => _length;

	/// <summary>
	/// The span views the internal array, so a later write that grows it leaves an earlier span
	/// pointing at the old array.
	/// </summary>
	public ReadOnlySpan<byte> Span => _buffer.AsSpan(0, _length);

	public void WriteVarInt(ulong value)
	{
		Ensure(10);
		_length += VarInt.Write(_buffer.AsSpan(_length), value);
	}

	public void WriteByte(byte value)
	{
		Ensure(1);
		_buffer[_length++] = value;
	}

	public void WriteInt64(long value)
	{
		Ensure(8);
		BinaryPrimitives.WriteInt64LittleEndian(_buffer.AsSpan(_length), value);
		_length += 8;
	}

	public void WriteInt32(int value)
	{
		Ensure(4);
		BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(_length), value);
		_length += 4;
	}

	public void Write(ReadOnlySpan<byte> bytes)
	{
		Ensure(bytes.Length);
		bytes.CopyTo(_buffer.AsSpan(_length));
		_length += bytes.Length;
	}

	public void CopyTo(Stream stream) => stream.Write(_buffer, 0, _length);

	public void Clear() => _length = 0;

	private void Ensure(int count)
	{
		if (_length + count <= _buffer.Length)
			return;

		// Growth at least doubles: a 256-byte buffer with 250 bytes used and 10 requested becomes
		// 512.
		var size = Math.Max(_buffer.Length * 2, _length + count);
		Array.Resize(ref _buffer, size);
	}
}
