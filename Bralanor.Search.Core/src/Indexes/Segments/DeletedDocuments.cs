/*
 * Tracks deleted local ids as a bitset of 64-bit words updated atomically, so Delete and IsDeleted
 * can run from several threads. Clone snapshots the set, Save writes it and Load restores it with
 * the count recomputed.
 */
using System;
using System.IO;
using System.Numerics;
using System.Threading;

namespace Bralanor.Search.Core.Indexes.Segments;

internal sealed class DeletedDocuments
{
	private readonly long[] _bits;
	private int _count;

	public DeletedDocuments(int documentCount) => _bits = new long[(documentCount + 63) / 64];

	public int Count => Volatile.Read(ref _count);

	public bool IsDeleted(int localId) => (Volatile.Read(ref _bits[localId >> 6]) & (1L << (localId & 63))) != 0;

	public bool Delete(int localId)
	{
		var mask = 1L << (localId & 63);
		// Interlocked.Or returns the old word, so only the caller that sets the bit counts it, and
		// a repeat delete returns false.
		if ((Interlocked.Or(ref _bits[localId >> 6], mask) & mask) != 0)
			return false;
		Interlocked.Increment(ref _count);
		return true;
	}

	public DeletedDocuments Clone()
	{
		// Capacity is rounded to whole words: 100 documents use 2 words, and the clone is sized
		// for 128.
		var result = new DeletedDocuments(_bits.Length * 64);
		for (var i = 0; i < _bits.Length; i++)
		{
			result._bits[i] = Volatile.Read(ref _bits[i]);
			result._count += BitOperations.PopCount((ulong)result._bits[i]);
		}
		return result;
	}

	public void Save(string path)
	{
		var temp = path + ".tmp";
		using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
		{
			var bytes = new byte[_bits.Length * 8];
			Buffer.BlockCopy(_bits, 0, bytes, 0, bytes.Length);
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush(true);
		}
		// Writing to a temporary file and then moving it over keeps a complete file at path if the
		// write fails.
		File.Move(temp, path, true);
	}

	public static DeletedDocuments Load(string path, int documentCount)
	{
		var result = new DeletedDocuments(documentCount);
		var bytes = File.ReadAllBytes(path);
		// A shorter file leaves the remaining ids undeleted; extra bytes are ignored.
		Buffer.BlockCopy(bytes, 0, result._bits, 0, Math.Min(bytes.Length, result._bits.Length * 8));
		var count = 0;
		foreach (var value in result._bits)
			count += BitOperations.PopCount((ulong)value);
		result._count = count;
		return result;
	}
}
