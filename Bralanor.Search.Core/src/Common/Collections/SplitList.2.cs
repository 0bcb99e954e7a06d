/*
 * Implements IList as a chain of nodes, each holding up to _size items in its own List, with
 * indexes past _size passed to the next node shifted by _size. The head node tracks the tail in
 * _last, so Add appends there once the head is full and links a new node when the tail fills.
 * Enumeration, Count, Contains and CopyTo walk the chain in order. Remove and RemoveAt fill the
 * gap in a node by pulling the next node's first item, and since that node's Remove does the same,
 * the shift ripples down the chain.
 */
using System.Collections;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Common.Collections;

/// <summary>Разделяемый список</summary>
public sealed class SplitList<TValue> : IList<TValue>
{
    /// <summary>Размер разделяемого массива</summary>
    private readonly int _size;

    private readonly List<TValue> _list;

    /// <summary>Следующий список</summary>
    protected SplitList<TValue>? _next;

    /// <summary>Последний список</summary>
    private SplitList<TValue>? _last;

    public SplitList(int size)
    {
        _list = new(10);
        _size = size;
    }

    /// <summary>Получить энумератор</summary>
    public IEnumerator<TValue> GetEnumerator()
    {
        foreach (var item in _list) yield return item;

        if (_next == null) yield break;

        foreach (var item in _next) yield return item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private void SetNext(SplitList<TValue> next) => _next = next;

    /// <summary>Добавить элемент</summary>
    public void Add(TValue item)
    {
        // When the head is full, new items go to the tail node; a new tail is linked only when the
        // current one reports _size items.
        if (_list.Count >= _size)
        {
            if (_last == null)
            {
                _last = new SplitList<TValue>(_size);

                _next = _last;
            }
            else if (_last.Count >= _size)
            {
                var next = new SplitList<TValue>(_size);

                // SetNext links the new node after the old tail, so the chain stays in order for
                // enumeration and indexing.
                _last.SetNext(next);

                _last = next;
            }

            _last.Add(item);

            return;
        }

        _list.Add(item);
    }

    /// <summary>Очистка</summary>
    public void Clear()
    {
        _list.Clear();
        _next?.Clear();
        _next = null;
        _last = null;
    }

    /// <summary>Содержит</summary>
    public bool Contains(TValue item)
    {
        if (_list.Contains(item)) return true;
        if (_next != null && _next.Contains(item)) return true;

        return false;
    }

    /// <summary>Копирование</summary>
    public void CopyTo(TValue[] array, int arrayIndex)
    {
        foreach (var item in this) array[arrayIndex++] = item;
    }

    /// <summary>Удаление</summary>
    public bool Remove(TValue item)
    {
        if (_list.Remove(item))
        {
            PullFromNext();

            return true;
        }

        return _next != null && _next.Remove(item);
    }

    /// <summary>Перенос первого элемента следующего списка в текущий</summary>
    private void PullFromNext()
    {
        if (_next == null || _next._list.Count == 0) return;

        var first = _next._list[0];

        _list.Add(first);

        // Removing by value from the next node also triggers its own pull, moving one item forward
        // from each later node.
        _next.Remove(first);
    }

    /// <summary>Размер</summary>
    public int Count => _list.Count + (_next?.Count ?? 0);

    /// <summary>Только для чтения</summary>
    public bool IsReadOnly { get; }

    /// <summary>Индекс вставки</summary>
    public int IndexOf(TValue item)
    {
        var c = _list.IndexOf(item);
        if (c >= 0) return c;

        if (_next != null) c = _next.IndexOf(item);

        // Example with size 10: an item at position 2 of the second node is reported as 12.
        if (c >= 0) return c + _size;

        return -1;
    }

    /// <summary>Вставка элемента</summary>
    public void Insert(int index, TValue item)
    {
        if (index < _size)
        {
            _list.Insert(index, item);

            return;
        }

        // An index at or beyond the head's capacity with no next node falls back to appending at
        // the end.
        if (_next == null)
        {
            Add(item);

            return;
        }

        _next.Insert(index - _size, item);
    }

    /// <summary>Удаление по индексу</summary>
    public void RemoveAt(int index)
    {
        if (index < _size)
        {
            _list.RemoveAt(index);

            PullFromNext();

            return;
        }

        _next!.RemoveAt(index - _size);
    }

    /// <summary>Получить по индексу</summary>
    public TValue this[int index]
    {
        get
        {
            if (index < _size) return _list[index];

            return _next![index - _size];
        }

        set
        {
            if (index < _size)
            {
                _list[index] = value;

                return;
            }

            _next![index - _size] = value;
        }
    }
}
