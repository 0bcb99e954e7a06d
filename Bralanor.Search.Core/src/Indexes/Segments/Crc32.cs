/*
 * Computes the standard reflected CRC-32 (polynomial 0xEDB88320) four bytes at a time through four
 * chained 256-entry tables, then finishes the leftover bytes one by one; empty input yields 0.
 */
using System;

namespace Bralanor.Search.Core.Indexes.Segments;

internal static class Crc32
{
	private static readonly uint[] Table = CreateTable();

	public static uint Compute(ReadOnlySpan<byte> data)
	{
		var crc = 0xFFFFFFFFu;
		var table = Table;

		while (data.Length >= 4)
		{
			crc ^= (uint)(data[0] | data[1] << 8 | data[2] << 16 | data[3] << 24);
			crc = table[768 + (byte)crc] ^ table[512 + (byte)(crc >> 8)] ^ table[256 + (byte)(crc >> 16)] ^ table[crc >> 24];
			data = data[4..];
		}
		foreach (var b in data)
			crc = table[(byte)(crc ^ b)] ^ crc >> 8;

		return ~crc;
	}

	private static uint[] CreateTable()
	{
		var table = new uint[1024];
		for (var i = 0u; i < 256; i++)
		{
			var value = i;
			for (var bit = 0; bit < 8; bit++)
				value = (value & 1) != 0 ? value >> 1 ^ 0xEDB88320u : value >> 1;
			table[i] = value;
		}
		// Each later table advances the previous one by one more zero byte, which lets a single
		// step fold in four input bytes.
		for (var i = 256; i < 1024; i++)
		{
			var previous = table[i - 256];
			table[i] = previous >> 8 ^ table[(byte)previous];
		}
		return table;
	}
}
