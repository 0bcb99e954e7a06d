/*
 * Maps long ids to UTF-8 words and back, and keeps a counter per id. Each word is appended to 64
 * KiB byte blocks, preceded by its length as a 7-bit varint. A two-level chunk table turns an id
 * into the encoded block and position of its latest word. An open-addressing long[] hashes word
 * bytes to ids, checking each candidate against the bytes found through that id. Writers serialize
 * on _sync and publish new arrays and entries with Volatile.Write, so TryGetId, GetWord,
 * StartsWith, GetCount and GetIds read without the lock, and counters are bumped by a
 * compare-and-swap loop.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Bralanor.Search.Core.Common.Dictionaries;

/// <summary>
/// Хранилище терминов поискового индекса.
/// </summary>
internal sealed class CompactTermTable
{
    /// <summary>
    /// A location packs the block index above these 16 bits and the byte position inside the block
    /// below them, e.g. block 3, position 0x10 is 0x30010.
    /// </summary>
    private const int BlockBits = 16;
    private const int BlockSize = 1 << BlockBits; // 64 KiB
    private const long PositionMask = BlockSize - 1;

    /// <summary>
    /// Ids are split into chunks of 8192: id &gt;&gt; 13 picks the chunk in _locations or _counts,
    /// and id &amp; ChunkMask picks the entry inside it.
    /// </summary>
    private const int ChunkBits = 13;
    private const int ChunkSize = 1 << ChunkBits;
    private const long ChunkMask = ChunkSize - 1;

    /// <summary>
    /// A slot keeps id + 1 in the low 40 bits and a 24-bit hash tag in the high bits;
    /// MaxSupportedId leaves room for the + 1 so the value never spills into the tag.
    /// </summary>
    private const int IdBits = 40;
    private const long IdMask = (1L << IdBits) - 1;
    private const long TagMask = ~IdMask;
    internal const long MaxSupportedId = IdMask - 1;

    /// <summary>
    /// Upper bound on the slot array length; EnsureSlotCapacityNoLock clamps to it and throws once
    /// the 80% load limit can no longer be met.
    /// </summary>
    private const long MaxSlots = 2147483591L;
    /// <summary>
    /// Words whose worst-case UTF-8 size fits in this many bytes are encoded on the stack; larger
    /// ones use a rented pool array.
    /// </summary>
    private const int StackLimit = 512;

    /// <summary>
    /// Serializes all writers; lookups never take it, only MemorySize and counter-chunk creation do
    /// besides the add paths.
    /// </summary>
    private readonly object _sync = new();

    // Append-only хранилище слов, блоки никогда не перемещаются.
    private byte[][] _blocks = new byte[16][];
    /// <summary>
    /// The first _blockCount entries of _blocks are filled; _currentBlock and _currentPos mark
    /// where the next small entry goes, with -1 until the first append.
    /// </summary>
    private int _blockCount;
    private int _currentBlock = -1;
    private int _currentPos;
    private long _arenaBytes;

    // location = base + uint, верхний uint.MaxValue = id в _locationOverflow.
    private LocationChunk?[] _locations = new LocationChunk[16];
    private const uint OverflowMark = uint.MaxValue;
    private readonly ConcurrentDictionary<long, long> _locationOverflow = new();

    /// <summary>
    /// Counter chunks per id chunk, created lazily; a stored value v means a count of v + 1.
    /// </summary>
    private int[][] _counts = new int[16][];

    // Открытая адресация: каждый long = 24 бита тега + 40 бит значения.
    // Значение = id + 1, 0 = пустой слот.
    private long[] _slots = new long[16];

    /// <summary>
    /// Stays -1 while empty; raised under _sync and read lock-free through MaxId.
    /// </summary>
    private long _maxId = -1;
    /// <summary>
    /// _wordCount counts words entered into the hash index and _idCount counts ids that have a
    /// location; they differ for empty words, repeated words and re-added ids.
    /// </summary>
    private long _wordCount;
    private long _idCount;

    public long WordCount => Interlocked.Read(ref _wordCount);
    public long IdCount => Interlocked.Read(ref _idCount);
    public long MaxId => Interlocked.Read(ref _maxId);

    /// <summary>
    /// Estimate built from every block counted at 64 KiB, 8 bytes per slot, 4 bytes per offset plus
    /// 32 per location chunk and 4 bytes per counter; the overflow dictionary is not included.
    /// </summary>
    public long MemorySize
    {
        get
        {
            lock (_sync)
            {
                var size = _blockCount * (long)BlockSize
                    + _slots.Length * 8L;
                foreach (var chunk in _locations)
                {
                    if (chunk != null) size += chunk.Offsets.Length * 4L + 32;
                }

                foreach (var counts in _counts)
                {
                    if (counts != null) size += counts.Length * 4L;
                }

                return size;
            }
        }
    }

    public void EnsureCapacity(long words)
    {
        lock (_sync)
        {
            // Pre-sizes the hash index for the word count plus one eighth, e.g. 8000 words asks
            // for room for 9000.
            EnsureSlotCapacityNoLock(words + words / 8);
        }
    }

    public bool TryGetId(string word, out long id)
    {
        id = -1;
        if (string.IsNullOrEmpty(word)) return false;

        var maxBytes = Encoding.UTF8.GetMaxByteCount(word.Length);
        byte[]? pooled = null;
        // The stack buffer is always the full 512 bytes so the stackalloc size is constant; it is
        // sliced to the encoded length below.
        var buffer = maxBytes <= StackLimit
            ? stackalloc byte[StackLimit]
            : (pooled = ArrayPool<byte>.Shared.Rent(maxBytes));

        try
        {
            var count = Encoding.UTF8.GetBytes(word, buffer);
            return TryGetId(buffer[..count], out id);
        }
        finally
        {
            if (pooled != null) ArrayPool<byte>.Shared.Return(pooled);
        }
    }

    /// <summary>Поиск без lock.</summary>
    public bool TryGetId(ReadOnlySpan<byte> utf8, out long id)
    {
        id = -1;
        if (utf8.Length == 0) return false;

        var hash = Hash(utf8);
        // _slots is read once: a resize publishes a complete new array, and the old one is no
        // longer written, so probing the snapshot still ends at an empty slot.
        var slots = Volatile.Read(ref _slots);
        var index = FindSlot(slots, hash, utf8);
        if (index < 0) return false;

        // Strips the tag and undoes the + 1.
        id = (Volatile.Read(ref slots[index]) & IdMask) - 1;
        return true;
    }

    /// <summary>
    /// An id exists once Add has given it a location, even when its word is empty.
    /// </summary>
    public bool ContainsId(long id) => GetLocationPlusOne(id) != 0;

    public string? GetWord(long id)
    {
        var encoded = GetLocationPlusOne(id);
        if (encoded == 0) return null;

        var bytes = GetWordSpan(encoded - 1);
        // An id added with an empty word yields an empty string, not null.
        return bytes.Length == 0 ? string.Empty : Encoding.UTF8.GetString(bytes);
    }

    public bool StartsWith(long id, ReadOnlySpan<byte> prefix)
    {
        var encoded = GetLocationPlusOne(id);
        return encoded != 0 && GetWordSpan(encoded - 1).StartsWith(prefix);
    }

    public int GetCount(long id)
    {
        // Negative, unknown and never-incremented ids all report 1, because counts start at one.
        if (id < 0) return 1;

        var counts = Volatile.Read(ref _counts);
        var chunk = id >> ChunkBits;
        if (chunk >= counts.Length) return 1;

        var values = Volatile.Read(ref counts[chunk]);
        return values is null ? 1 : 1 + Volatile.Read(ref values[id & ChunkMask]);
    }

    public IEnumerable<long> GetIds(long fromExclusive = -1)
    {
        // MaxId is read once, so ids added above it during enumeration are not yielded; ids
        // without a location are skipped.
        var maxId = MaxId;
        for (var id = Math.Max(0, fromExclusive + 1); id <= maxId; id++)
        {
            if (GetLocationPlusOne(id) != 0) yield return id;
        }
    }

    public bool Add(long id, string word)
    {
        // A null word is stored as an empty word.
        word ??= string.Empty;
        var maxBytes = Encoding.UTF8.GetMaxByteCount(word.Length);
        byte[]? pooled = null;
        var buffer = maxBytes <= StackLimit
            ? stackalloc byte[StackLimit]
            : (pooled = ArrayPool<byte>.Shared.Rent(maxBytes));

        try
        {
            var count = Encoding.UTF8.GetBytes(word, buffer);
            return Add(id, buffer[..count]);
        }
        finally
        {
            if (pooled != null) ArrayPool<byte>.Shared.Return(pooled);
        }
    }

    public bool Add(long id, ReadOnlySpan<byte> utf8)
    {
        if (id is < 0 or > MaxSupportedId)
            throw new ArgumentOutOfRangeException(nameof(id), id, $"Term id must be in [0, {MaxSupportedId}]");

        lock (_sync)
        {
            // Re-adding an id appends the new bytes and repoints the id; the old bytes stay in the
            // arena, and _idCount grows only for ids that had no location.
            var existed = GetLocationPlusOne(id) != 0;
            var location = AppendWord(utf8);
            SetLocation(id, location + 1);
            if (!existed) Interlocked.Increment(ref _idCount);
            if (id > _maxId) Interlocked.Exchange(ref _maxId, id);

            // Empty words get a location but never a hash slot, so TryGetId cannot find them and
            // Add reports false.
            if (utf8.Length == 0) return false;

            var hash = Hash(utf8);
            // If the same bytes are already indexed, under this or another id, the slot keeps its
            // existing id and false is returned; true means a new hash entry was made.
            if (FindSlot(_slots, hash, utf8) >= 0) return false;

            // Growing before inserting keeps at least one slot empty, which both probe loops need
            // in order to stop.
            EnsureSlotCapacityNoLock(_wordCount + 1);
            InsertSlot(_slots, hash, id);
            Interlocked.Increment(ref _wordCount);
            return true;
        }
    }

    public void IncrementCount(long id)
    {
        if (id < 0) return;

        var chunk = id >> ChunkBits;
        var counts = Volatile.Read(ref _counts);
        var values = chunk < counts.Length ? Volatile.Read(ref counts[chunk]) : null;
        // The fast path reads the chunk without the lock; only a missing chunk is created under
        // _sync.
        if (values is null)
        {
            lock (_sync)
            {
                values = GetOrCreateCountChunkNoLock(chunk);
            }
        }

        ref var slot = ref values[id & ChunkMask];
        int oldValue;
        do
        {
            oldValue = Volatile.Read(ref slot);
            // Saturates: the stored value stops at int.MaxValue - 2, so GetCount tops out at
            // int.MaxValue - 1 instead of wrapping.
            if (oldValue >= int.MaxValue - 2) return;
        }
        while (Interlocked.CompareExchange(ref slot, oldValue + 1, oldValue) != oldValue);
    }

    /// <summary>
    /// Base is the first location stored in the chunk; Offsets hold location - Base + 1, so 0 means
    /// absent and OverflowMark sends the lookup to _locationOverflow.
    /// </summary>
    private sealed class LocationChunk
    {
        public readonly long Base;
        public readonly uint[] Offsets = new uint[ChunkSize];

        public LocationChunk(long @base) => Base = @base;
    }

    private long GetLocationPlusOne(long id)
    {
        if (id < 0) return 0;

        var chunks = Volatile.Read(ref _locations);
        var chunk = id >> ChunkBits;
        if (chunk >= chunks.Length) return 0;

        var values = Volatile.Read(ref chunks[chunk]);
        if (values is null) return 0;

        var offset = Volatile.Read(ref values.Offsets[id & ChunkMask]);
        if (offset == 0) return 0;
        // Dictionary entries hold the raw location, so + 1 is added to match the inline form.
        if (offset == OverflowMark)
        {
            return _locationOverflow.TryGetValue(id, out var location)
                ? location + 1
                : 0;
        }

        // Returns location + 1, e.g. Base 0x30000 with offset 0x11 gives 0x30011, which callers
        // turn back into block 3, position 0x10.
        return values.Base + offset;
    }

    private ReadOnlySpan<byte> GetWordSpan(long location)
    {
        var blocks = Volatile.Read(ref _blocks);
        var block = blocks[location >> BlockBits];
        var position = (int)(location & PositionMask);

        var length = 0;
        var shift = 0;
        byte b;
        do
        {
            // Length is a base-128 varint with the low 7 bits first and the high bit set while
            // more bytes follow, e.g. 0xC8 0x01 is 72 + 1·128 = 200.
            b = block[position++];
            length |= (b & 0x7F) << shift;
            shift += 7;
        }
        while ((b & 0x80) != 0);

        return new ReadOnlySpan<byte>(block, position, length);
    }

    /// <summary>
    /// Идёт по таблице пока не попадётся на нужный слот.
    /// Таблица гарантированно не полностью заполнена, поэтому перебор всегда завершается.
    /// Для этого типа поиска не нужен lock.
    /// </summary>
    private long FindSlot(long[] slots, ulong hash, ReadOnlySpan<byte> utf8)
    {
        var capacity = (long)slots.Length;
        // The high 64 bits of hash × capacity spread the hash over [0, capacity), e.g. capacity 16
        // and hash 0x8000000000000000 give index 8.
        var index = (long)Math.BigMul(hash, (ulong)capacity, out _);
        // The tag comes from the low 24 hash bits, which the index barely depends on, so it
        // screens out most non-matching slots before any byte comparison.
        var tag = ((long)hash & 0xFFFFFF) << IdBits;

        while (true)
        {
            var entry = Volatile.Read(ref slots[index]);
            // An empty slot ends the search because entries are never removed from a published
            // table, so a probe run has no holes.
            if (entry == 0) return -1;

            if ((entry & TagMask) == tag)
            {
                // The tag only narrows the candidates; a match is decided by the word the id
                // currently points at.
                var location = GetLocationPlusOne((entry & IdMask) - 1);
                if (location != 0
                    && GetWordSpan(location - 1).SequenceEqual(utf8))
                {
                    return index;
                }
            }

            if (++index == capacity) index = 0;
        }
    }

    private static void InsertSlot(long[] slots, ulong hash, long id)
    {
        var capacity = (long)slots.Length;
        var index = (long)Math.BigMul(hash, (ulong)capacity, out _);
        var entry = ((long)hash & 0xFFFFFF) << IdBits | (id + 1);

        // Linear probing to the first empty slot with no duplicate check, which is why Add calls
        // FindSlot first.
        while (slots[index] != 0)
        {
            if (++index == capacity) index = 0;
        }

        // Written once as a complete value, so a lock-free reader sees either an empty slot or the
        // whole entry.
        Volatile.Write(ref slots[index], entry);
    }

    private void EnsureSlotCapacityNoLock(long words)
    {
        var capacity = (long)_slots.Length;
        // Load limit of 80%: words * 5 must not exceed capacity * 4.
        if (words * 5 <= capacity * 4) return;

        // Grows by at least half, or to 1.25 × words + 16, e.g. capacity 16 with 13 words (65 >
        // 64) becomes max(24, 13 + 3 + 16) = 32.
        var newCapacity = Math.Max(capacity + capacity / 2, words + words / 4 + 16);
        if (newCapacity > MaxSlots)
        {
            newCapacity = MaxSlots;
            if (words * 5 > newCapacity * 4)
                throw new InvalidOperationException($"Too many terms: {words}");
        }

        var slots = new long[newCapacity];
        var oldSlots = _slots;
        // Rehashes from the stored bytes, since slots keep only 24 hash bits; entries whose id has
        // no location are not carried over.
        for (long i = 0; i < oldSlots.Length; i++)
        {
            var entry = oldSlots[i];
            if (entry == 0) continue;

            var id = (entry & IdMask) - 1;
            var location = GetLocationPlusOne(id);
            if (location != 0) InsertSlot(slots, Hash(GetWordSpan(location - 1)), id);
        }

        // Published only after it is fully built, so readers switch from one complete table to
        // another.
        Volatile.Write(ref _slots, slots);
    }

    private long AppendWord(ReadOnlySpan<byte> utf8)
    {
        var length = utf8.Length;
        var headerSize = 1;
        // One header byte per 7 bits of length: 127 needs 1, 200 needs 2 and 16384 needs 3.
        for (var n = (uint)length; n >= 0x80; n >>= 7) headerSize++;

        var entrySize = headerSize + length;
        int block;
        int position;

        // An entry larger than a block gets its own exact-size block at position 0 and leaves the
        // current block open for later small entries.
        if (entrySize > BlockSize)
        {
            block = AddBlock(new byte[entrySize]);
            position = 0;
        }
        else
        {
            // Entries never straddle blocks; the unused tail of a full block is abandoned.
            if (_currentBlock < 0 || _currentPos + entrySize > BlockSize)
            {
                _currentBlock = AddBlock(new byte[BlockSize]);
                _currentPos = 0;
            }

            block = _currentBlock;
            position = _currentPos;
            _currentPos += entrySize;
        }

        var storage = _blocks[block];
        var cursor = position;
        var value = (uint)length;
        // Writes the varint that GetWordSpan reads, e.g. 200 becomes 0xC8 then 0x01.
        for (; value >= 0x80; value >>= 7)
            storage[cursor++] = (byte)(value & 0x7F | 0x80);

        storage[cursor++] = (byte)value;
        utf8.CopyTo(storage.AsSpan(cursor));
        _arenaBytes += entrySize;
        return (long)block << BlockBits | position;
    }

    private int AddBlock(byte[] block)
    {
        var blocks = _blocks;
        // The new block is placed in the grown copy before that copy is published, so a reader
        // never finds an index without its block.
        if (_blockCount == blocks.Length)
        {
            var grown = new byte[blocks.Length * 2][];
            Array.Copy(blocks, grown, _blockCount);
            grown[_blockCount] = block;
            Volatile.Write(ref _blocks, grown);
        }
        else
        {
            Volatile.Write(ref blocks[_blockCount], block);
        }

        return _blockCount++;
    }

    private void SetLocation(long id, long locationPlusOne)
    {
        var location = locationPlusOne - 1;
        var chunk = id >> ChunkBits;

        var chunks = _locations;
        if (chunk >= chunks.Length)
        {
            // The directory doubles until the chunk index fits, e.g. 16 becomes 32 for chunk 20.
            var size = (long)chunks.Length;
            while (size <= chunk) size *= 2;
            var grown = new LocationChunk[size];
            Array.Copy(chunks, grown, chunks.Length);
            Volatile.Write(ref _locations, grown);
            chunks = grown;
        }

        var values = chunks[chunk];
        if (values is null)
        {
            // The first id stored in a chunk sets Base to its location, which gives that id offset
            // 1.
            values = new LocationChunk(location);
            Volatile.Write(ref chunks[chunk], values);
        }

        var offset = location - values.Base + 1;
        // Offsets must lie in 1..uint.MaxValue - 1; a location below Base or too far above it goes
        // to _locationOverflow.
        if (offset is > 0 and < OverflowMark)
        {
            Volatile.Write(ref values.Offsets[id & ChunkMask], (uint)offset);
        }
        else
        {
            // The dictionary entry is written before the mark, so a reader that sees the mark
            // finds the location.
            _locationOverflow[id] = location;
            Volatile.Write(ref values.Offsets[id & ChunkMask], OverflowMark);
        }
    }

    private int[] GetOrCreateCountChunkNoLock(long chunk)
    {
        // Same doubling and lazy creation as SetLocation, applied to counter chunks; the caller
        // holds _sync.
        var chunks = _counts;
        if (chunk >= chunks.Length)
        {
            var size = (long)chunks.Length;
            while (size <= chunk) size *= 2;
            var grown = new int[size][];
            Array.Copy(chunks, grown, chunks.Length);
            Volatile.Write(ref _counts, grown);
            chunks = grown;
        }

        var values = chunks[chunk];
        if (values is null)
        {
            values = new int[ChunkSize];
            Volatile.Write(ref chunks[chunk], values);
        }

        return values;
    }

    internal static ulong Hash(ReadOnlySpan<byte> data)
    {
        // Seeding with the length keeps inputs that differ only by trailing zero bytes apart; full
        // 8-byte words are then folded in through Mix.
        var hash = 0x9E3779B97F4A7C15UL ^ (ulong)data.Length;

        while (data.Length >= 8)
        {
            hash = Mix(hash ^ MemoryMarshal.Read<ulong>(data));
            data = data[8..];
        }

        var tail = 0UL;
        // The 0 to 7 remaining bytes are packed into one word, low byte first.
        for (var i = 0; i < data.Length; i++)
            tail |= (ulong)data[i] << (8 * i);

        return Mix(hash ^ tail ^ 0x2545F4914F6CDD1D);
    }

    /// <summary>
    /// A shift-multiply finalizer that spreads every input bit across the output, which FindSlot
    /// needs because it takes the index from the high bits and the tag from the low 24.
    /// </summary>
    private static ulong Mix(ulong x)
    {
        x ^= x >> 33;
        x *= 0xFF51AFD7ED558CCD;
        x ^= x >> 33;
        x *= 0xC4CEB9FE1A85EC53;
        x ^= x >> 33;
        return x;
    }
}
