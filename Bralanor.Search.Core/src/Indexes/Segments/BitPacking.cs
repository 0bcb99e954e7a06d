/*
 * Packs and unpacks fixed-size blocks of non-negative ints at one shared bit width. BitsRequired
 * picks the width and PackedLength gives the byte size. Pack streams values into bytes through a
 * 64-bit buffer, and Unpack reverses that while advancing the caller's position.
 */
using System;
using System.Numerics;

namespace Bralanor.Search.Core.Indexes.Segments;

internal static class BitPacking
{
	/// <summary>
	/// ORs all values together so the highest set bit of any value decides the width: {3, 9} gives
	/// mask 0b1011 and 4 bits, and an empty span gives 0.
	/// </summary>
	public static int BitsRequired(ReadOnlySpan<int> values)
	{
		uint mask = 0;
		foreach (var value in values)
			mask |= (uint)value;
		return 32 - BitOperations.LeadingZeroCount(mask);
	}

	public static int PackedLength(int bits) => (SegmentFormat.BlockSize * bits + 7) / 8;

	/// <summary>
	/// Writes the 128 values with bits bits each, low bits first, in the layout Unpack reads.
	/// </summary>
	public static void Pack(ReadOnlySpan<int> values, int bits, ByteWriter destination)
	{
		ulong buffer = 0;
		var buffered = 0;
		for (var i = 0; i < SegmentFormat.BlockSize; i++)
		{
			buffer |= (ulong)(uint)values[i] << buffered;
			buffered += bits;
			while (buffered >= 8)
			{
				destination.WriteByte((byte)buffer);
				buffer >>= 8;
				buffered -= 8;
			}
		}
		if (buffered > 0)
			destination.WriteByte((byte)buffer);
	}

	public static void Unpack(ReadOnlySpan<byte> source, ref int position, int bits, Span<int> values)
	{
		var mask = bits == 32 ? uint.MaxValue : (1u << bits) - 1;
		ulong buffer = 0;
		var buffered = 0;
		for (var i = 0; i < SegmentFormat.BlockSize; i++)
		{
			while (buffered < bits)
			{
				buffer |= (ulong)source[position++] << buffered;
				buffered += 8;
			}
			values[i] = (int)((uint)buffer & mask);
			buffer >>= bits;
			buffered -= bits;
		}
	}
}
