/*
 * Keeps a list as a chain of parts, where Add caps each part's List at _size and the head uses
 * _last to append straight to the tail. Indexing, Insert and RemoveAt pass down _next and subtract
 * each part's current count. Positions therefore follow how many items each part holds now, not
 * fixed multiples of _size. Enumeration, Contains and Count walk the same chain in order, and
 * Count sums every part.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Bralanor.Search.Core.Common.Collections;

public sealed class SplitList<TValue> : IList<TValue>
{
    private readonly int _size;

    protected SplitList<TValue>? _next;
    /// <summary>
    /// Only the head part sets this. Inner parts are reached through _next and never add to a part
    /// of their own.
    /// </summary>
    private SplitList<TValue>? _last;

    private readonly List<TValue> _list;

    public SplitList(int size)
    {
        // The starting capacity of 10 is separate from _size, which only limits Add.
        _list = new List<TValue>(10);
        _size = size;
    }

    public IEnumerator<TValue> GetEnumerator()
    {
        foreach (var item in _list)
        {
            yield return item;
        }

        if (_next != null)
        {
            foreach (var item in _next)
            {
                yield return item;
            }
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// The head calls this on the old tail to link a new tail to the end of the chain.
    /// </summary>
    private void SetNext(SplitList<TValue> next)
    {
        _next = next;
    }

    public void Add(TValue item)
    {
        // Once this part has filled, items go to the newest part in _last, even after removals
        // here. A new part is chained only when that one fills, so adding always touches the tail.
        if (_list.Count >= _size || _last != null)
        {
            if (_last == null)
            {
                _last = new SplitList<TValue>(_size);
                _next = _last;
            }
            else if (_last.Count >= _size)
            {
                var newPart = new SplitList<TValue>(_size);
                _last.SetNext(newPart);
                _last = newPart;
            }

            _last.Add(item);
            return;
        }

        _list.Add(item);
    }

    public void Clear()
    {
        // Parts are emptied but stay chained, and _last stays set.
        _list.Clear();
        _next?.Clear();
    }

    public bool Contains(TValue item)
    {
        if (_list.Contains(item))
        {
            return true;
        }

        if (_next != null && _next.Contains(item))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Copies in enumeration order, from this part to the last.
    /// </summary>
    public void CopyTo(TValue[] array, int arrayIndex)
    {
        foreach (var item in this)
        {
            array[arrayIndex++] = item;
        }
    }

    /// <summary>
    /// Removes the first match in chain order. Later items in that part shift down, and parts are
    /// not rebalanced.
    /// </summary>
    public bool Remove(TValue item)
    {
        if (_list.Remove(item))
        {
            return true;
        }

        if (_next != null && _next.Remove(item))
        {
            return true;
        }

        return false;
    }

    public int Count => _list.Count + (_next?.Count ?? 0);
    public bool IsReadOnly { get; }

    public int IndexOf(TValue item)
    {
        var index = _list.IndexOf(item);
        if (index >= 0)
        {
            return index;
        }

        if (_next != null)
        {
            index = _next.IndexOf(item);
        }

        if (index >= 0)
        {
            // Offset by this part's count so the result is a position across the chain. With 4 items
            // here, a match at 2 in the next part gives 6.
            return index + _list.Count;
        }

        return -1;
    }

    public void Insert(int index, TValue item)
    {
        // An index equal to this part's count stays here only when there is no next part. With 4
        // items and a next part, index 4 becomes index 0 there. Insert does not check _size, so a
        // part can grow past it.
        if (index < _list.Count || _next == null)
        {
            _list.Insert(index, item);
            return;
        }

        _next.Insert(index - _list.Count, item);
    }

    public void RemoveAt(int index)
    {
        if (index < _list.Count)
        {
            _list.RemoveAt(index);
            return;
        }

        // With 4 items here, index 5 removes slot 1 of the next part.
        _next.RemoveAt(index - _list.Count);
    }

    public TValue this[int index]
    {
        get
        {
            // With 4 items here, index 6 reads slot 2 of the next part.
            if (index < _list.Count)
            {
                return _list[index];
            }

            return _next[index - _list.Count];
        }
        set
        {
            // Uses the same index mapping as the getter.
            if (index < _list.Count)
            {
                _list[index] = value;
                return;
            }

            _next[index - _list.Count] = value;
        }
    }
}
