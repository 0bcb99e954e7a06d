/*
 * Maps non-negative row ids to one or more (start, size) file positions. Ids are grouped into
 * blocks of 8192, and each PrimaryBlock stores an id's first position compactly: an int delta from
 * the block's base start plus a ushort size + 1. When either value does not fit, the position
 * falls back to a dictionary. Further positions of an id form a singly linked chain in a paged
 * pool of parallel arrays with a free list, reached through _extraHead. Writers serialize on _lock
 * and publish arrays with Volatile.Write, so TryGetPrimary, Contains and the no-extra paths of
 * GetCount and GetPositions run without locking, while walking a chain always takes the lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Bralanor.Search.Core.FileDataBases.Entities;

/// <summary>
/// Хранилище позиций строк файла по id.
/// Основная позиция хранится в блоках, дополнительные позиции того же id — в общем пуле.
/// </summary>
internal sealed class RowPositionStore
{
    /// <summary>
    /// Shared by primary blocks, extra-head arrays and pool pages: id &gt;&gt; 13 selects the block
    /// or page, and &amp; Mask selects the entry.
    /// </summary>
    private const int Shift = 13;
    private const int Capacity = 1 << Shift;
    private const int Mask = Capacity - 1;
    private const int InitialDirectorySize = 16;
    /// <summary>
    /// Set on sizeRaw by TryGetPrimary to mark an id with extra positions; validated sizes are
    /// never negative, so the sign bit is free.
    /// </summary>
    private const int ExtraFlag = int.MinValue;
    /// <summary>
    /// Marks a position kept in _overflow; inline sizes are stored + 1, so the largest, 65533,
    /// becomes 65534 and never collides with it.
    /// </summary>
    private const ushort SizeOverflow = ushort.MaxValue;
    private const int MaxInlineSize = SizeOverflow - 2;

    /// <summary>Флаг в поле размера пакета строк: заменить все позиции id.</summary>
    internal const long ResetFlag = 1L << 62;

    private readonly object _lock = new();

    /// <summary>
    /// Blocks are created lazily and published with Volatile.Write for lock-free reads.
    /// </summary>
    private PrimaryBlock[] _blocks = new PrimaryBlock[InitialDirectorySize];

    /// <summary>
    /// Holds primary positions whose size or start delta does not fit inline.
    /// </summary>
    private readonly ConcurrentDictionary<long, RowPosition> _overflow = new();

    // Голова цепочки дополнительных позиций: номер слота пула + 1, 0 = нет.
    private int[][] _extraHead = new int[InitialDirectorySize][];

    /// <summary>
    /// Pool pages as parallel arrays: slot s lives at page s &gt;&gt; 13, index s &amp; Mask, and
    /// _poolNext links a chain or the free list as slot + 1, with 0 ending it.
    /// </summary>
    private long[][] _poolStart = new long[InitialDirectorySize][];
    private int[][] _poolSize = new int[InitialDirectorySize][];
    private int[][] _poolNext = new int[InitialDirectorySize][];

    /// <summary>
    /// _poolCount is the number of slots ever handed out; _poolFreeHead is the first freed slot +
    /// 1, or 0 when none.
    /// </summary>
    private int _poolCount;
    private int _poolFreeHead;

    /// <summary>
    /// _length is the largest primary id + 1, _count the number of ids with a primary, and
    /// _duplicateIdCount the number of times an id received its first extra position.
    /// </summary>
    private long _length;
    private long _count;
    private long _duplicateIdCount;

    public long DuplicateIdCount => Interlocked.Read(ref _duplicateIdCount);
    public long Length => Volatile.Read(ref _length);
    public long Count => Interlocked.Read(ref _count);

    public bool Contains(long id) => TryGetPrimary(id, out _, out _);

    /// <summary>
    /// Returns true when the id already had a primary, so the position was stored as an extra one.
    /// </summary>
    public bool Add(long id, long start, int size)
    {
        lock (_lock)
        {
            return AddNoLock(id, start, size);
        }
    }

    public bool Add(long id, long start, int size, bool reset)
    {
        lock (_lock)
        {
            // With reset, an existing id drops all its extra positions and gets its primary
            // replaced, and the call returns false.
            Validate(id, start, size);
            var blockIndex = id >> Shift;
            EnsureBlock(blockIndex);
            return AddToBlockNoLock(blockIndex, _blocks[blockIndex], id, start, size, reset);
        }
    }

    public long AddRows(long[] rows, out bool hasDuplicates)
    {
        // A null array adds nothing and reports -1 as the max id.
        if (rows == null)
        {
            hasDuplicates = false;
            return -1;
        }

        return AddRows(new ReadOnlySpan<long>(rows), out hasDuplicates);
    }

    /// <summary>Добавляет тройки (id, start, size) и возвращает максимальный id.</summary>
    public long AddRows(ReadOnlySpan<long> rows, out bool hasDuplicates)
    {
        hasDuplicates = false;
        var maxId = -1L;
        lock (_lock)
        {
            var currentBlockIndex = -1L;
            PrimaryBlock? block = null;
            // Reads (id, start, size) triples; 1 or 2 trailing values that do not form a full
            // triple are ignored, e.g. 7 values give 2 rows.
            for (var i = 0; i + 2 < rows.Length; i += 3)
            {
                var id = rows[i];
                var start = rows[i + 1];
                var sizeAndFlags = rows[i + 2];
                // The size field carries ResetFlag in bit 62, e.g. 100 | ResetFlag means size 100
                // with reset.
                var reset = (sizeAndFlags & ResetFlag) != 0;
                var size = (int)(sizeAndFlags & ~ResetFlag);
                // A bad triple throws mid-batch, and rows processed before it stay stored.
                Validate(id, start, size);

                var blockIndex = id >> Shift;
                // Consecutive rows in the same block reuse the block already looked up.
                if (blockIndex != currentBlockIndex)
                {
                    EnsureBlock(blockIndex);
                    block = _blocks[blockIndex];
                    currentBlockIndex = blockIndex;
                }

                if (AddToBlockNoLock(blockIndex, block!, id, start, size, reset))
                {
                    hasDuplicates = true;
                }

                if (id > maxId)
                {
                    maxId = id;
                }
            }
        }

        return maxId;
    }

    private static void Validate(long id, long start, int size)
    {
        if (id < 0)
            throw new ArgumentOutOfRangeException(nameof(id), id, "Row id is negative");

        // long.MaxValue is rejected as a start along with negative values.
        if (start < 0 || start == long.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(start), start, "Bad row start");

        if (size < 0)
            throw new ArgumentOutOfRangeException(nameof(size), size, "Bad row size");
    }

    private bool AddNoLock(long id, long start, int size)
    {
        Validate(id, start, size);
        var blockIndex = id >> Shift;
        EnsureBlock(blockIndex);
        return AddToBlockNoLock(blockIndex, _blocks[blockIndex], id, start, size);
    }

    private bool AddToBlockNoLock(long blockIndex, PrimaryBlock block, long id, long start, int size, bool reset = false)
    {
        var offset = (int)(id & Mask);
        // A stored size of 0 means the id has no primary yet.
        var exists = block.Size[offset] != 0;

        if (reset && exists)
        {
            var heads = _extraHead[blockIndex];
            if (heads != null && heads[offset] != 0)
            {
                var next = heads[offset];
                // Cleared first so TryGetPrimary stops reporting extras for this id before its
                // slots are recycled.
                Volatile.Write(ref heads[offset], 0);

                // Возвращаем цепочку дополнительных позиций в список свободных слотов.
                while (next != 0)
                {
                    // Each chain slot is pushed onto the free list, reusing _poolNext as the
                    // free-list link.
                    var slot = next - 1;
                    var page = slot >> Shift;
                    var index = slot & Mask;
                    next = _poolNext[page][index];
                    _poolNext[page][index] = _poolFreeHead;
                    _poolFreeHead = slot + 1;
                }
            }

            // _count and _length stay as they are, since the id already existed.
            SetPrimaryNoLock(block, id, offset, start, size);
            return false;
        }

        if (!exists)
        {
            SetPrimaryNoLock(block, id, offset, start, size);
            _count++;
            if (id >= _length)
            {
                Volatile.Write(ref _length, id + 1);
            }

            return false;
        }

        var extraHeads = _extraHead[blockIndex];
        if (extraHeads == null)
        {
            // A block's head array is created on the first duplicate in that block.
            extraHeads = new int[Capacity];
            Volatile.Write(ref _extraHead[blockIndex], extraHeads);
        }

        // Counted only when the chain was empty, so an id with three extras counts once.
        if (extraHeads[offset] == 0)
        {
            _duplicateIdCount++;
        }

        // The new extra is filled in first and then prepended, so chains run newest first and the
        // head is published only after its slot is complete.
        var poolSlot = AllocatePoolSlot();
        var poolPage = poolSlot >> Shift;
        var poolIndex = poolSlot & Mask;
        _poolStart[poolPage][poolIndex] = start;
        _poolSize[poolPage][poolIndex] = size;
        _poolNext[poolPage][poolIndex] = extraHeads[offset];
        Volatile.Write(ref extraHeads[offset], poolSlot + 1);
        return true;
    }

    private void SetPrimaryNoLock(PrimaryBlock block, long id, int offset, long start, int size)
    {
        // Base is fixed by the first primary written to the block and never changes; every id in
        // the block stores start - Base.
        if (!block.HasBase)
        {
            block.Base = start;
            block.HasBase = true;
        }

        var wasOverflow = block.Size[offset] == SizeOverflow;
        var delta = start - block.Base;
        // Inline when size ≤ 65533 and the delta fits an int, e.g. Base 1000 and start 500 store
        // -500; a larger size or a delta outside int range goes to _overflow.
        if (size <= MaxInlineSize && delta >= int.MinValue && delta <= int.MaxValue)
        {
            block.Delta[offset] = (int)delta;
            Volatile.Write(ref block.Size[offset], (ushort)(size + 1));
            if (wasOverflow)
            {
                // Removes the entry left by an earlier overflowed position of this id.
                _overflow.TryRemove(id, out _);
            }
        }
        else
        {
            // The dictionary is written before the marker, so a lock-free reader that sees
            // SizeOverflow finds the entry.
            _overflow[id] = new RowPosition(start, size);
            Volatile.Write(ref block.Size[offset], SizeOverflow);
        }
    }

    public int GetCount(long id)
    {
        if (!TryGetPrimary(id, out _, out var sizeRaw))
        {
            return 0;
        }

        // A non-negative sizeRaw carries no ExtraFlag, so the lock and chain walk are skipped.
        if (sizeRaw >= 0)
        {
            return 1;
        }

        var count = 1;
        lock (_lock)
        {
            var next = GetExtraHeadNoLock(id);
            while (next != 0)
            {
                count++;
                var slot = next - 1;
                next = _poolNext[slot >> Shift][slot & Mask];
            }
        }

        return count;
    }

    public List<RowPosition>? GetPositions(long id)
    {
        if (!TryGetPrimary(id, out var start, out var sizeRaw))
        {
            return null;
        }

        // & int.MaxValue strips ExtraFlag, e.g. 40 | ExtraFlag gives 40.
        var positions = new List<RowPosition>(1) { new RowPosition(start, sizeRaw & int.MaxValue) };
        if (sizeRaw < 0)
        {
            lock (_lock)
            {
                var next = GetExtraHeadNoLock(id);
                while (next != 0)
                {
                    var slot = next - 1;
                    var page = slot >> Shift;
                    var index = slot & Mask;
                    positions.Add(new RowPosition(_poolStart[page][index], _poolSize[page][index]));
                    next = _poolNext[page][index];
                }
            }

            // Runs only when the id has extras, since the primary followed by a newest-first chain
            // is not in start order.
            SortByStart(positions);
        }

        return positions;
    }

    private static void SortByStart(List<RowPosition> positions)
    {
        var count = positions.Count;
        if (count < 2)
        {
            return;
        }

        // A cheap pass first: an ascending list is returned as is, a non-increasing one is
        // reversed, and anything else is fully sorted.
        var ascending = true;
        var descending = true;
        for (var i = 1; i < count && (ascending || descending); i++)
        {
            var previous = positions[i - 1].Start;
            var current = positions[i].Start;
            if (current < previous)
            {
                ascending = false;
            }
            else if (current > previous)
            {
                descending = false;
            }
        }

        if (ascending)
        {
            return;
        }

        if (descending)
        {
            positions.Reverse();
            return;
        }

        positions.Sort((x, y) => x.Start.CompareTo(y.Start));
    }

    public FileRowPositionInfo? MapRowPosition(long id)
    {
        var positions = GetPositions(id);
        if (positions == null)
        {
            return null;
        }

        // Every position becomes one FileRowInfo carrying the same id; an unknown id gives null.
        var info = new FileRowPositionInfo { items = new List<FileRowInfo>(positions.Count), id = id };
        foreach (var position in positions)
        {
            info.items.Add(new FileRowInfo { id = id, start = position.Start, size = position.Size });
        }

        return info;
    }

    /// <summary>
    /// Reads plain array entries; callers hold _lock.
    /// </summary>
    private int GetExtraHeadNoLock(long id)
    {
        var blockIndex = id >> Shift;
        if (blockIndex >= _extraHead.Length)
        {
            return 0;
        }

        var heads = _extraHead[blockIndex];
        return heads != null ? heads[id & Mask] : 0;
    }

    private int AllocatePoolSlot()
    {
        // Freed slots are reused first, the most recently freed first.
        if (_poolFreeHead != 0)
        {
            var free = _poolFreeHead - 1;
            _poolFreeHead = _poolNext[free >> Shift][free & Mask];
            return free;
        }

        // Slot numbers are stored + 1 in int links, so the count stops before that would overflow.
        if (_poolCount == int.MaxValue - 1)
        {
            throw new InvalidOperationException("Row pool is full");
        }

        var slot = _poolCount;
        var page = slot >> Shift;
        // The three page directories double together; they are accessed only under _lock.
        if (page >= _poolStart.Length)
        {
            var size = _poolStart.Length << 1;
            Array.Resize(ref _poolStart, size);
            Array.Resize(ref _poolSize, size);
            Array.Resize(ref _poolNext, size);
        }

        // Pages are allocated on first use.
        if (_poolStart[page] == null)
        {
            _poolStart[page] = new long[Capacity];
            _poolSize[page] = new int[Capacity];
            _poolNext[page] = new int[Capacity];
        }

        _poolCount++;
        return slot;
    }

    /// <summary>
    /// Чтение основной позиции без lock.
    /// Старший бит <paramref name="sizeRaw"/> означает наличие дополнительных позиций.
    /// </summary>
    private bool TryGetPrimary(long id, out long start, out int sizeRaw)
    {
        // Lock-free; returns false for negative ids, ids past the directory, missing blocks, size
        // 0, or an overflow marker with no dictionary entry.
        start = 0;
        sizeRaw = 0;
        if (id < 0)
        {
            return false;
        }

        var blockIndex = id >> Shift;
        var blocks = Volatile.Read(ref _blocks);
        if (blockIndex >= blocks.Length)
        {
            return false;
        }

        var block = Volatile.Read(ref blocks[blockIndex]);
        if (block == null)
        {
            return false;
        }

        var offset = (int)(id & Mask);
        var rawSize = Volatile.Read(ref block.Size[offset]);
        if (rawSize == 0)
        {
            return false;
        }

        int size;
        if (rawSize == SizeOverflow)
        {
            if (!_overflow.TryGetValue(id, out var position))
            {
                return false;
            }

            start = position.Start;
            size = position.Size;
        }
        else
        {
            // Inline form: start = Base + Delta and size = stored value - 1.
            start = block.Base + block.Delta[offset];
            size = rawSize - 1;
        }

        var extraHead = Volatile.Read(ref _extraHead);
        var hasExtra = false;
        if (blockIndex < extraHead.Length)
        {
            var heads = Volatile.Read(ref extraHead[blockIndex]);
            hasExtra = heads != null && Volatile.Read(ref heads[offset]) != 0;
        }

        // ExtraFlag is the sign bit, so callers test sizeRaw < 0 and mask it off for the size.
        sizeRaw = hasExtra ? size | ExtraFlag : size;
        return true;
    }

    private void EnsureBlock(long blockIndex)
    {
        // Block indexes must fit the int-sized directory.
        if (blockIndex >= int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(blockIndex), blockIndex, "Row id is too large");

        // _blocks and _extraHead grow together to the next power of two above the index, capped at
        // int.MaxValue, so an index valid for one is valid for the other.
        if (blockIndex >= _blocks.Length)
        {
            var size = (long)_blocks.Length;
            while (size <= blockIndex) size <<= 1;
            if (size > int.MaxValue) size = int.MaxValue;

            var extraHead = new int[size][];
            Array.Copy(_extraHead, extraHead, _extraHead.Length);
            Volatile.Write(ref _extraHead, extraHead);

            var blocks = new PrimaryBlock[size];
            Array.Copy(_blocks, blocks, _blocks.Length);
            Volatile.Write(ref _blocks, blocks);
        }

        if (_blocks[blockIndex] == null)
        {
            Volatile.Write(ref _blocks[blockIndex], new PrimaryBlock());
        }
    }

    /// <summary>
    /// Primaries of one block: Delta holds start - Base and Size the encoded size; Base is
    /// meaningful only once HasBase is set.
    /// </summary>
    private sealed class PrimaryBlock
    {
        public long Base;
        public bool HasBase;
        public readonly int[] Delta = new int[Capacity];

        // Размер + 1; 0 = нет записи, SizeOverflow = позиция в _overflow.
        public readonly ushort[] Size = new ushort[Capacity];
    }
}
