using System;

namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>
/// Unsigned LEB128: seven bits per byte, low bits first, the high bit set on every byte but the
/// last.
/// </summary>
internal static class VarInt
{
	public static int Write(Span<byte> destination, ulong value)
	{
		var length = 0;
		while (value >= 0x80)
		{
			destination[length++] = (byte)(value | 0x80);
			value >>= 7;
		}
		destination[length++] = (byte)value;
		return length;
	}

	public static long Read(ReadOnlySpan<byte> source, ref int position)
	{
		ulong value = 0;
		var shift = 0;
		while (true)
		{
			var b = source[position++];
			value |= (ulong)(b & 0x7F) << shift;
			if (b < 0x80)
				return (long)value;
			shift += 7;
		}
	}

	public static int ReadInt(ReadOnlySpan<byte> source, ref int position) => (int)Read(source, ref position);
}
