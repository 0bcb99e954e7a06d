/*
 * Stores list items in fixed-size arrays held by a List, so item i lives in chunk i / chunkSize at
 * slot i % chunkSize. Add appends a new chunk only when every existing slot is used. Insert,
 * RemoveAt and Remove shift items one by one through the indexer, so they take time in proportion
 * to the number of items after the index.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    /// <summary>
    /// List kept in chunks of chunkSize items, so a long list never needs one large array.
    /// capacity reserves room for that many chunks up front.
    /// </summary>
    public sealed class LargeListCollection<T> : IList<T>
    {
        private readonly int _chunkSize;
        private readonly List<T[]> _chunks;
        private int _count;

        public LargeListCollection(int capacity, int chunkSize)
        {
            // Both values are clamped to at least 1, so a zero chunk size cannot cause division by
            // zero in the index math.
            _chunkSize = Math.Max(1, chunkSize);
            _chunks = new List<T[]>(Math.Max(1, capacity));
        }

        public int Count => _count;

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                // With chunk size 100, index 250 reads chunk 2, slot 50.
                return _chunks[index / _chunkSize][index % _chunkSize];
            }
            set
            {
                CheckIndex(index);
                _chunks[index / _chunkSize][index % _chunkSize] = value;
            }
        }

        public void Add(T item)
        {
            // The list is full when the count equals chunks times chunk size, e.g. 3 chunks of 100
            // at count 300.
            if (_count == _chunks.Count * _chunkSize)
            {
                _chunks.Add(new T[_chunkSize]);
            }
            _chunks[_count / _chunkSize][_count % _chunkSize] = item;
            _count++;
        }

        public void Insert(int index, T item)
        {
            if (index < 0 || index > _count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            // Add grows the list by one slot, and by a chunk if needed. Items from index onward
            // are then moved one place up, and the new item is written at index.
            Add(item);
            for (var i = _count - 1; i > index; i--)
            {
                this[i] = this[i - 1];
            }
            this[index] = item;
        }

        public void RemoveAt(int index)
        {
            CheckIndex(index);
            for (var i = index; i < _count - 1; i++)
            {
                this[i] = this[i + 1];
            }
            // The freed last slot is reset so it no longer holds a reference; chunks themselves
            // are released only by Clear.
            this[_count - 1] = default;
            _count--;
        }

        public bool Remove(T item)
        {
            var index = IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        public int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (var i = 0; i < _count; i++)
            {
                if (comparer.Equals(this[i], item))
                {
                    return i;
                }
            }
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void Clear()
        {
            // Drops every chunk, so the next Add allocates a fresh one.
            _chunks.Clear();
            _count = 0;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            for (var i = 0; i < _count; i++)
            {
                array[arrayIndex + i] = this[i];
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (var i = 0; i < _count; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void CheckIndex(int index)
        {
            if (index < 0 || index >= _count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }
}
