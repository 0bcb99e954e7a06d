/*
 * Maps non-negative long keys to values through a two-level table: the key's high bits pick a
 * chunk of 4096 slots and its low 12 bits pick the slot. A parallel table of flags tells written
 * slots apart from default ones. All writes go through Set under one lock, which grows the
 * top-level arrays and allocates chunks on demand. Reads and ContainsKey take no lock and work on
 * a snapshot of the top-level arrays taken with Volatile.Read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Common.Collections
{
    /// <summary>
    /// Values by non-negative long key, kept in chunks of 4096 slots that are allocated on first
    /// write, so large id ranges need no single huge array. Writers may run in parallel.
    /// </summary>
    public class ChunkedArray<T> : IBigDataDictionaryLong<T>
    {
        /// <summary>
        /// Key 10000 splits into chunk 10000 &gt;&gt; 12 = 2 and slot 10000 &amp; 4095 = 1808.
        /// </summary>
        private const int ChunkBits = 12;
        private const int ChunkSize = 1 << ChunkBits;
        private const long ChunkMask = ChunkSize - 1;

        private readonly object _sync = new object();
        /// <summary>
        /// Room for 16 chunks at first, covering keys 0 to 65535, and Set grows it. An entry stays
        /// null until a key in that chunk is first written.
        /// </summary>
        private T[][] _chunks = new T[16][];
        /// <summary>
        /// Parallel to _chunks: a true flag marks a written slot, since a stored default value
        /// looks the same as an empty slot.
        /// </summary>
        private bool[][] _present = new bool[16][];
        /// <summary>
        /// Number of distinct keys written; raised only in Set under the lock.
        /// </summary>
        private long _count;

        public T this[long id]
        {
            get
            {
                if (id < 0)
                {
                    return default;
                }
                // A key past the table or in a chunk never allocated reads as default, the same as
                // a stored default; ContainsKey tells the two apart.
                var chunks = Volatile.Read(ref _chunks);
                var index = id >> ChunkBits;
                var chunk = index < chunks.Length ? chunks[index] : null;
                return chunk == null ? default : chunk[id & ChunkMask];
            }
            set => Set(id, value, true);
        }

        public bool ContainsKey(long key)
        {
            if (key < 0)
            {
                return false;
            }
            var present = Volatile.Read(ref _present);
            var index = key >> ChunkBits;
            var chunk = index < present.Length ? present[index] : null;
            return chunk != null && chunk[key & ChunkMask];
        }

        public void Add(long key, T value)
        {
            Set(key, value, false);
        }

        private void Set(long id, T value, bool overwrite)
        {
            if (id < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(id));
            }
            var index = (int)(id >> ChunkBits);
            var slot = (int)(id & ChunkMask);
            lock (_sync)
            {
                // Grows to the larger of index + 1 and twice the length, e.g. index 20 with 16
                // entries gives 32. The copies are filled before they are published, so lock-free
                // readers see either the old array or the whole new one.
                if (index >= _chunks.Length)
                {
                    var size = Math.Max(index + 1, _chunks.Length * 2);
                    var chunks = _chunks;
                    var present = _present;
                    Array.Resize(ref chunks, size);
                    Array.Resize(ref present, size);
                    Volatile.Write(ref _present, present);
                    Volatile.Write(ref _chunks, chunks);
                }
                if (_chunks[index] == null)
                {
                    _present[index] = new bool[ChunkSize];
                    _chunks[index] = new T[ChunkSize];
                }
                // An existing key keeps the count unchanged: the indexer setter replaces the
                // value, while Add leaves the first value in place.
                if (_present[index][slot])
                {
                    if (overwrite)
                    {
                        _chunks[index][slot] = value;
                    }
                    return;
                }
                _chunks[index][slot] = value;
                _present[index][slot] = true;
                _count++;
            }
        }

        public void Clear()
        {
            lock (_sync)
            {
                _chunks = new T[16][];
                _present = new bool[16][];
                _count = 0;
            }
        }

        public long Count() => Interlocked.Read(ref _count);

        public IEnumerable<T> Values
        {
            get
            {
                var chunks = Volatile.Read(ref _chunks);
                var present = Volatile.Read(ref _present);
                for (var i = 0; i < chunks.Length && i < present.Length; i++)
                {
                    if (chunks[i] == null || present[i] == null)
                    {
                        continue;
                    }
                    for (var j = 0; j < ChunkSize; j++)
                    {
                        if (present[i][j])
                        {
                            yield return chunks[i][j];
                        }
                    }
                }
            }
        }

        public void ForEach(Action<T> action)
        {
            foreach (var value in Values)
            {
                action(value);
            }
        }

        public IEnumerator<T> GetEnumerator() => Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
