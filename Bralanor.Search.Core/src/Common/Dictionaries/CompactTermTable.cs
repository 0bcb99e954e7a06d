/*
 * Maps numeric term ids to UTF-8 words and back, and keeps an occurrence counter for each id. Add
 * appends each word as a length-prefixed record to an arena of 64 KB byte blocks and stores the
 * record's location in chunked per-id tables. For a new non-empty word, Add also inserts the id
 * into an open-addressing hash table whose probes compare the stored bytes. Lookups by word hash
 * the bytes and probe that table, while lookups by id decode the location and return a span
 * straight into the arena. Writers to the arena, locations and slots run under _sync; readers take
 * no lock and rely on Volatile reads of arrays that writers fill before publishing.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    internal sealed class CompactTermTable : ITermTable
    {
        /// <summary>
        /// Locations pack a block index above these 16 bits and a byte position below them;
        /// BlockSize and PositionMask must stay equal to 1 &lt;&lt; BlockBits and one less than it.
        /// </summary>
        private const int BlockBits = 16;
        private const int BlockSize = 65536;
        private const long PositionMask = 65535;

        /// <summary>
        /// Ids are grouped 8192 to a chunk for both the location and count tables; ChunkSize and
        /// ChunkMask must match 1 &lt;&lt; ChunkBits.
        /// </summary>
        private const int ChunkBits = 13;
        private const int ChunkSize = 8192;
        private const long ChunkMask = 8191;

        // slot entry: 40-bit id + 24-bit hash tag in a long
        private const int IdBits = 40;
        private const long IdMask = (1L << IdBits) - 1;
        private const long TagMask = ~IdMask;
        /// <summary>
        /// Largest id whose id + 1 still fits IdMask; storing id + 1 keeps every entry non-zero, so
        /// 0 can mean an empty slot.
        /// </summary>
        internal const long MaxSupportedId = (1L << IdBits) - 2;
        /// <summary>
        /// Upper bound on the slot array length; growth is clamped here and throws once the 80%
        /// load limit would be exceeded.
        /// </summary>
        private const long MaxSlots = 2147483591L;
        /// <summary>
        /// UTF-8 buffers whose worst-case size fits in 512 bytes are stackalloc'd; larger ones are
        /// rented from the shared pool.
        /// </summary>
        private const int StackLimit = 512;
        /// <summary>
        /// Offset value meaning the id's location lives in _locationOverflow because its delta
        /// against the chunk base does not fit.
        /// </summary>
        private const uint OverflowMark = uint.MaxValue;

        /// <summary>
        /// Serializes every writer; among readers only MemorySize and chunk creation in
        /// IncrementCount take it.
        /// </summary>
        private readonly object _sync = new object();

        // arena of blocks: each record is [varint byteLength][utf8 bytes]
        private byte[][] _blocks = new byte[16][];
        /// <summary>
        /// Blocks [0, _blockCount) are allocated; _currentBlock is the block still receiving
        /// appends (-1 before the first word), and _currentPos is the next free byte in it.
        /// </summary>
        private int _blockCount;
        private int _currentBlock = -1;
        private int _currentPos;

        // id -> arena offset chunks, offsets are delta encoded against a per chunk base
        private LocationChunk[] _locations = new LocationChunk[16];
        /// <summary>
        /// Holds locations that cannot be stored as a delta; a concurrent dictionary because
        /// lock-free readers consult it.
        /// </summary>
        private readonly ConcurrentDictionary<long, long> _locationOverflow = new ConcurrentDictionary<long, long>();

        /// <summary>
        /// Extra occurrence counts per id in 8192-entry chunks created on first increment; GetCount
        /// adds 1, so an id never incremented reports 1.
        /// </summary>
        private int[][] _counts = new int[16][];

        /// <summary>
        /// Hash table of tagged entries with linear probing, kept at most 80% full so every probe
        /// reaches an empty slot, and replaced as a whole on growth.
        /// </summary>
        private long[] _slots = new long[16];
        /// <summary>
        /// _wordCount counts distinct non-empty words in _slots, _idCount distinct ids given a
        /// location, and _maxId the highest id added or -1.
        /// </summary>
        private long _wordCount;
        private long _idCount;
        private long _maxId = -1;
        private long _arenaBytes;

        public CompactTermTable()
        {
        }

        /// <summary>
        /// Location table for 8192 consecutive ids: each offset is location - Base + 1, so 0 means
        /// absent and OverflowMark redirects to _locationOverflow.
        /// </summary>
        private sealed class LocationChunk
        {
            public readonly long Base;
            public readonly uint[] Offsets = new uint[ChunkSize];

            public LocationChunk(long @base)
            {
                Base = @base;
            }
        }

        public long WordCount => Interlocked.Read(ref _wordCount);

        public long IdCount => Interlocked.Read(ref _idCount);

        public long MaxId => Interlocked.Read(ref _maxId);

        public long MemorySize
        {
            get
            {
                lock (_sync)
                {
                    // Approximate footprint: every block counts as a full BlockSize, each slot as
                    // 8 bytes, each location chunk as 4 bytes per offset plus 32, and each count
                    // chunk as 4 bytes per cell; _locationOverflow is not included.
                    long bytes = _blockCount * (long)BlockSize + _slots.Length * 8L;
                    foreach (LocationChunk chunk in _locations)
                    {
                        if (chunk != null)
                        {
                            bytes += chunk.Offsets.Length * 4L + 32;
                        }
                    }
                    foreach (int[] counts in _counts)
                    {
                        if (counts != null)
                        {
                            bytes += counts.Length * 4L;
                        }
                    }
                    return bytes;
                }
            }
        }

        public void EnsureCapacity(long words)
        {
            lock (_sync)
            {
                // Adds 12.5% headroom, e.g. 1000 words reserves room for 1125, so adds up to that
                // many words do not trigger a rehash.
                EnsureSlotCapacityNoLock(words + words / 8);
            }
        }

        public bool TryGetId(string word, out long id)
        {
            id = -1;
            // Null and empty input returns false with id -1, as empty words never enter the hash
            // table.
            if (string.IsNullOrEmpty(word))
            {
                return false;
            }

            int maxBytes = Encoding.UTF8.GetMaxByteCount(word.Length);
            byte[] rented = null;
            // Sized for the worst case so GetBytes never runs out of room; the stack buffer is
            // always the full StackLimit, even for short words.
            Span<byte> span = maxBytes <= StackLimit
                ? stackalloc byte[StackLimit]
                : (rented = ArrayPool<byte>.Shared.Rent(maxBytes));

            try
            {
                int length = Encoding.UTF8.GetBytes(word, span);
                // Only the encoded bytes are looked up; the rest of the buffer may hold stale
                // data.
                return TryGetId(span.Slice(0, length), out id);
            }
            finally
            {
                if (rented != null)
                {
                    ArrayPool<byte>.Shared.Return(rented);
                }
            }
        }

        public bool TryGetId(ReadOnlySpan<byte> utf8, out long id)
        {
            id = -1;
            if (utf8.Length == 0)
            {
                return false;
            }

            ulong hash = Hash(utf8);
            // Reads the table reference once; if a writer publishes a grown table meanwhile, this
            // probe finishes on the snapshot and does not see words inserted after the swap.
            long[] slots = Volatile.Read(ref _slots);
            long slot = FindSlot(slots, hash, utf8);
            if (slot < 0)
            {
                return false;
            }

            // Strips the tag and undoes the +1 stored by InsertSlot.
            id = (Volatile.Read(ref slots[slot]) & IdMask) - 1;
            return true;
        }

        public bool ContainsId(long id)
        {
            return GetLocationPlusOne(id) != 0;
        }

        public string GetWord(long id)
        {
            long locationPlusOne = GetLocationPlusOne(id);
            if (locationPlusOne == 0)
            {
                return null;
            }

            ReadOnlySpan<byte> span = GetWordSpan(locationPlusOne - 1);

            // Absent ids give null, while an id stored with an empty word gives string.Empty.
            return span.Length == 0 ? string.Empty : Encoding.UTF8.GetString(span);
        }

        public bool StartsWith(long id, ReadOnlySpan<byte> prefix)
        {
            long locationPlusOne = GetLocationPlusOne(id);
            if (locationPlusOne == 0)
            {
                return false;
            }

            return GetWordSpan(locationPlusOne - 1).StartsWith(prefix);
        }

        public int GetCount(long id)
        {
            // Negative, unknown or never-incremented ids all report the baseline count of 1.
            if (id < 0)
            {
                return 1;
            }

            int[][] counts = Volatile.Read(ref _counts);
            long chunkIndex = id >> ChunkBits;
            if (chunkIndex >= counts.Length)
            {
                return 1;
            }

            int[] chunk = Volatile.Read(ref counts[chunkIndex]);

            // E.g. an id incremented three times holds 3 in its cell and reports 4.
            return chunk == null ? 1 : 1 + Volatile.Read(ref chunk[id & ChunkMask]);
        }

        public IEnumerable<long> GetIds(long fromExclusive = -1)
        {
            // Scans every id from fromExclusive + 1 to the MaxId read when enumeration starts,
            // skipping gaps; ids added above that bound later are not yielded.
            long maxId = MaxId;
            for (long id = Math.Max(0, fromExclusive + 1); id <= maxId; id++)
            {
                if (GetLocationPlusOne(id) != 0)
                {
                    yield return id;
                }
            }
        }

        public IEnumerable<long> PrefixMatch(byte[] prefix)
        {
            // Linear scan over all ids comparing raw UTF-8 bytes; a null prefix is treated as
            // empty and so matches every present id.
            byte[] pfx = prefix ?? Array.Empty<byte>();
            long maxId = MaxId;
            for (long id = 0; id <= maxId; id++)
            {
                if (HasPrefix(id, pfx))
                {
                    yield return id;
                }
            }
        }

        private bool HasPrefix(long id, byte[] prefix)
        {
            return GetLocationPlusOne(id) != 0 && StartsWith(id, prefix);
        }

        internal int CompareWords(long idA, long idB)
        {
            long locationA = GetLocationPlusOne(idA);
            long locationB = GetLocationPlusOne(idB);
            // Ordinal byte comparison of the UTF-8 forms; an absent id compares like an empty
            // word, so it sorts before any non-empty word.
            ReadOnlySpan<byte> a = locationA == 0 ? ReadOnlySpan<byte>.Empty : GetWordSpan(locationA - 1);
            ReadOnlySpan<byte> b = locationB == 0 ? ReadOnlySpan<byte>.Empty : GetWordSpan(locationB - 1);

            return a.SequenceCompareTo(b);
        }

        public bool Add(long id, string word)
        {
            // A null word is stored as empty, which gives the id a location but no hash-table
            // entry.
            word = word ?? string.Empty;
            int maxBytes = Encoding.UTF8.GetMaxByteCount(word.Length);
            byte[] rented = null;
            Span<byte> span = maxBytes <= StackLimit
                ? stackalloc byte[StackLimit]
                : (rented = ArrayPool<byte>.Shared.Rent(maxBytes));

            try
            {
                int length = Encoding.UTF8.GetBytes(word, span);
                return Add(id, span.Slice(0, length));
            }
            finally
            {
                if (rented != null)
                {
                    ArrayPool<byte>.Shared.Return(rented);
                }
            }
        }

        /// <summary>
        /// Returns true only when the word is new to the hash table. The id always gets a freshly
        /// appended record, even when the id or the word already exists, so the arena only grows
        /// and a re-added id points at its newest bytes.
        /// </summary>
        public bool Add(long id, ReadOnlySpan<byte> utf8)
        {
            if (id < 0 || id > MaxSupportedId)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(id), id, $"Term id must be in [0, {MaxSupportedId}]");
            }

            lock (_sync)
            {
                // Checked before SetLocation so _idCount counts an id once, however often it is
                // re-added.
                bool existed = GetLocationPlusOne(id) != 0;
                // Appends the bytes before publishing the location, so a lock-free reader that
                // sees the location also sees the block holding it.
                long location = AppendWord(utf8);
                SetLocation(id, location + 1);

                if (!existed)
                {
                    Interlocked.Increment(ref _idCount);
                }

                if (id > _maxId)
                {
                    Interlocked.Exchange(ref _maxId, id);
                }

                if (utf8.Length == 0)
                {
                    // empty word: never enters the hash table, never counted
                    return false;
                }

                ulong hash = Hash(utf8);
                // A word already present under any id is not inserted again; its slot keeps the id
                // that first stored it.
                if (FindSlot(_slots, hash, utf8) >= 0)
                {
                    return false;
                }

                // Grows before inserting so the table stays at most 80% full and InsertSlot's
                // probe is sure to hit an empty slot.
                EnsureSlotCapacityNoLock(_wordCount + 1);
                InsertSlot(_slots, hash, id);
                Interlocked.Increment(ref _wordCount);
                return true;
            }
        }

        /// <summary>
        /// The lock is taken only to create a missing chunk; the increment itself is a
        /// compare-and-swap loop, so concurrent callers on the same id never lose an update.
        /// </summary>
        public void IncrementCount(long id)
        {
            if (id < 0)
            {
                return;
            }

            long chunkIndex = id >> ChunkBits;
            int[][] counts = Volatile.Read(ref _counts);
            int[] chunk = chunkIndex < counts.Length ? Volatile.Read(ref counts[chunkIndex]) : null;
            if (chunk == null)
            {
                lock (_sync)
                {
                    chunk = GetOrCreateCountChunkNoLock(chunkIndex);
                }
            }

            ref int cell = ref chunk[id & ChunkMask];
            int current;
            do
            {
                current = Volatile.Read(ref cell);
                // Saturates: once the cell reaches int.MaxValue - 2 further increments are
                // dropped, so GetCount tops out at int.MaxValue - 1 without overflowing.
                if (current >= int.MaxValue - 2)
                {
                    return;
                }
            }
            while (Interlocked.CompareExchange(ref cell, current + 1, current) != current);
        }

        // locationPlusOne: 0 = absent id, otherwise arena location + 1
        private long GetLocationPlusOne(long id)
        {
            if (id < 0)
            {
                return 0;
            }

            // Each array and cell is read volatile because writers may replace the outer array or
            // fill a chunk concurrently; an index past the array or an unset chunk means the id
            // was never added.
            LocationChunk[] locations = Volatile.Read(ref _locations);
            long chunkIndex = id >> ChunkBits;
            if (chunkIndex >= locations.Length)
            {
                return 0;
            }

            LocationChunk chunk = Volatile.Read(ref locations[chunkIndex]);
            if (chunk == null)
            {
                return 0;
            }

            uint delta = Volatile.Read(ref chunk.Offsets[id & ChunkMask]);
            if (delta == 0)
            {
                return 0;
            }

            if (delta == OverflowMark)
            {
                // SetLocation writes the overflow entry before the marker, so a marker seen here
                // has its location stored.
                return _locationOverflow.TryGetValue(id, out long location) ? location + 1 : 0;
            }

            // E.g. Base 70000 and delta 101 give location 70100, returned as 70101.
            return chunk.Base + delta;
        }

        // zero-copy view into the arena
        private ReadOnlySpan<byte> GetWordSpan(long location)
        {
            // The upper bits select the block and the low 16 bits the byte position; oversized
            // records always sit at position 0 of their own block.
            byte[] block = Volatile.Read(ref _blocks)[location >> BlockBits];
            int pos = (int)(location & PositionMask);
            int length = 0;
            int shift = 0;
            byte b;
            // Decodes the little-endian base-128 length prefix written by AppendWord: bytes 0xAC
            // 0x02 give 0x2C | 2 << 7 = 300.
            do
            {
                b = block[pos++];
                length |= (b & 0x7F) << shift;
                shift += 7;
            }
            while ((b & 0x80) != 0);

            return new ReadOnlySpan<byte>(block, pos, length);
        }

        private long FindSlot(long[] slots, ulong hash, ReadOnlySpan<byte> utf8)
        {
            long length = slots.Length;
            // The high 64 bits of hash * length map the hash evenly onto [0, length) without a
            // division.
            long index = (long)Math.BigMul(hash, (ulong)length, out _);
            // Same tag layout as InsertSlot builds; equal tags only make a match likely, so the
            // stored bytes are compared as well.
            long tag = ((long)hash & 0xFFFFFF) << IdBits;
            while (true)
            {
                long entry = Volatile.Read(ref slots[index]);
                // An empty slot ends the probe; the 80% load limit guarantees one exists.
                if (entry == 0)
                {
                    return -1;
                }

                if ((entry & TagMask) == tag)
                {
                    // The word is fetched through the entry's id, so the comparison uses whatever
                    // record that id currently points to.
                    long locationPlusOne = GetLocationPlusOne((entry & IdMask) - 1);
                    if (locationPlusOne != 0 && GetWordSpan(locationPlusOne - 1).SequenceEqual(utf8))
                    {
                        return index;
                    }
                }

                if (++index == length)
                {
                    index = 0;
                }
            }
        }

        /// <summary>
        /// Caller must hold _sync and ensure a free slot exists; the entry is written with
        /// Volatile.Write so lock-free readers see it whole.
        /// </summary>
        private static void InsertSlot(long[] slots, ulong hash, long id)
        {
            long length = slots.Length;
            long index = (long)Math.BigMul(hash, (ulong)length, out _);
            long entry = ((long)hash & 0xFFFFFF) << IdBits | (id + 1);
            while (slots[index] != 0)
            {
                if (++index == length)
                {
                    index = 0;
                }
            }

            Volatile.Write(ref slots[index], entry);
        }

        private void EnsureSlotCapacityNoLock(long words)
        {
            long length = _slots.Length;
            // Stays as long as words fit in 80% of the slots: 16 slots hold up to 12 words, since
            // 12 * 5 = 60 <= 64 but 13 * 5 = 65 > 64.
            if (words * 5 <= length * 4)
            {
                return;
            }

            // Grows by at least half; e.g. 16 slots needing 13 words gives max(24, 13 + 3 + 16) =
            // 32.
            long capacity = Math.Max(length + length / 2, words + words / 4 + 16);
            if (capacity > MaxSlots)
            {
                capacity = MaxSlots;
                if (words * 5 > capacity * 4)
                {
                    throw new InvalidOperationException($"Too many terms: {words}");
                }
            }

            long[] slots = new long[capacity];
            // Rehashes from the arena bytes because entries keep only 24 hash bits; the new array
            // is filled completely before it is published.
            foreach (long entry in _slots)
            {
                if (entry == 0)
                {
                    continue;
                }

                long id = (entry & IdMask) - 1;
                long locationPlusOne = GetLocationPlusOne(id);
                if (locationPlusOne != 0)
                {
                    InsertSlot(slots, Hash(GetWordSpan(locationPlusOne - 1)), id);
                }
            }

            Volatile.Write(ref _slots, slots);
        }

        // returns the location, writes [varint byteLength][utf8 bytes]
        private long AppendWord(ReadOnlySpan<byte> utf8)
        {
            int length = utf8.Length;
            int prefixSize = 1;
            // The length prefix takes one byte per 7 bits: 127 needs one byte and 300 needs two,
            // so a 300-byte word makes a 302-byte record.
            for (uint remaining = (uint)length; remaining >= 0x80; remaining >>= 7)
            {
                prefixSize++;
            }

            int recordSize = prefixSize + length;
            int blockIndex;
            int position;

            // A record larger than a block gets an exactly sized block of its own, and the current
            // block keeps accepting small records.
            if (recordSize > BlockSize)
            {
                /* oversized word gets a dedicated block without ever being
                   the current append target */
                blockIndex = AddBlock(new byte[recordSize]);
                position = 0;
            }
            else
            {
                // A record that does not fit in the rest of the current block starts a fresh 64 KB
                // block, leaving that tail unused.
                if (_currentBlock < 0 || _currentPos + recordSize > BlockSize)
                {
                    _currentBlock = AddBlock(new byte[BlockSize]);
                    _currentPos = 0;
                }

                blockIndex = _currentBlock;
                position = _currentPos;
                _currentPos += recordSize;
            }

            byte[] block = _blocks[blockIndex];
            int p = position;
            uint value = (uint)length;
            for (; value >= 0x80; value >>= 7)
            {
                block[p++] = (byte)(value | 0x80);
            }

            block[p++] = (byte)value;
            utf8.CopyTo(block.AsSpan(p));
            _arenaBytes += recordSize;

            // Packs block index and position; e.g. block 3, position 100 gives 3 << 16 | 100 =
            // 196708.
            return ((long)blockIndex << BlockBits) | (uint)position;
        }

        private int AddBlock(byte[] block)
        {
            byte[][] blocks = _blocks;
            // When full, the array is doubled and the new block stored before the grown array is
            // published, so a reader never finds a null block at an index it was given.
            if (_blockCount == blocks.Length)
            {
                byte[][] grown = new byte[blocks.Length * 2][];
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
            long location = locationPlusOne - 1;
            long chunkIndex = id >> ChunkBits;
            LocationChunk[] locations = _locations;
            if (chunkIndex >= locations.Length)
            {
                // Doubles the chunk array until chunkIndex fits, e.g. length 16 and chunkIndex 40
                // grow to 64.
                long capacity = locations.Length;
                while (capacity <= chunkIndex)
                {
                    capacity *= 2;
                }

                LocationChunk[] grown = new LocationChunk[capacity];
                Array.Copy(locations, grown, locations.Length);
                Volatile.Write(ref _locations, grown);
                locations = grown;
            }

            LocationChunk chunk = locations[chunkIndex];
            if (chunk == null)
            {
                // the first offset of a chunk fixes its base
                chunk = new LocationChunk(location);
                Volatile.Write(ref locations[chunkIndex], chunk);
            }

            // Biased by one so 0 stays 'absent'; a location before the base (delta <= 0) or too
            // far after it goes to the overflow map. E.g. with base 70000, location 70100 stores
            // 101 and location 69000 overflows.
            long delta = location - chunk.Base + 1;
            if (delta > 0 && delta < OverflowMark)
            {
                Volatile.Write(ref chunk.Offsets[id & ChunkMask], (uint)delta);
            }
            else
            {
                // Map entry first and marker second, the order GetLocationPlusOne relies on.
                _locationOverflow[id] = location;
                Volatile.Write(ref chunk.Offsets[id & ChunkMask], OverflowMark);
            }
        }

        /// <summary>
        /// Caller must hold _sync; grows the outer array like SetLocation and publishes a zeroed
        /// chunk on first use.
        /// </summary>
        private int[] GetOrCreateCountChunkNoLock(long chunkIndex)
        {
            int[][] counts = _counts;
            if (chunkIndex >= counts.Length)
            {
                long capacity = counts.Length;
                while (capacity <= chunkIndex)
                {
                    capacity *= 2;
                }

                int[][] grown = new int[capacity][];
                Array.Copy(counts, grown, counts.Length);
                Volatile.Write(ref _counts, grown);
                counts = grown;
            }

            int[] chunk = counts[chunkIndex];
            if (chunk == null)
            {
                chunk = new int[ChunkSize];
                Volatile.Write(ref counts[chunkIndex], chunk);
            }

            return chunk;
        }

        /// <summary>
        /// 64-bit hash over bytes: whole 8-byte words are mixed in one at a time, then the up to 7
        /// remaining bytes are packed into one value with the first byte lowest.
        /// </summary>
        internal static ulong Hash(ReadOnlySpan<byte> data)
        {
            // Seeding with the length keeps inputs that differ only by trailing zero bytes apart,
            // since the tail packing pads with zeros.
            ulong hash = 0x9E3779B97F4A7C15UL ^ (uint)data.Length;

            while (data.Length >= 8)
            {
                // MemoryMarshal.Read takes the 8 bytes in the machine's byte order.
                hash = Mix(hash ^ MemoryMarshal.Read<ulong>(data));
                data = data.Slice(8);
            }

            ulong tail = 0;
            for (int i = 0; i < data.Length; i++)
            {
                tail |= (ulong)data[i] << (8 * i);
            }

            return Mix(hash ^ tail ^ 0x2545F4914F6CDD1DUL);
        }

        private static ulong Mix(ulong x)
        {
            // Alternating xor-shifts and multiplications spread every input bit into both the high
            // bits that pick the slot and the low 24 bits used as the tag.
            x ^= x >> 33;
            x *= 0xFF51AFD7ED558CCDUL;
            x ^= x >> 33;
            x *= 0xC4CEB9FE1A85EC53UL;
            x ^= x >> 33;
            return x;
        }
    }
}
