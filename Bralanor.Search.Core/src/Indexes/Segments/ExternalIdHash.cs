/*
 * Computes a 64-bit FNV-1a hash over UTF-8 bytes; the string overload encodes first, so both
 * overloads give the same hash for the same id.
 */
using System;
using System.Text;

namespace Bralanor.Search.Core.Indexes.Segments;

internal static class ExternalIdHash
{
	private const ulong OffsetBasis = 14695981039346656037UL;
	private const ulong Prime = 1099511628211UL;

	public static ulong Compute(string externalId) => Compute(Encoding.UTF8.GetBytes(externalId));

	public static ulong Compute(ReadOnlySpan<byte> bytes)
	{
		var result = OffsetBasis;
		foreach (var b in bytes)
		{
			result ^= b;
			result *= Prime;
		}
		return result;
	}
}
