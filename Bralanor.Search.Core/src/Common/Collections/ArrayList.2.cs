/*
 * Holds items in one array that grows only by whole arrays. AddRange either adopts the given array
 * or copies the old and new items into a fresh array of exactly the combined size, and the indexer
 * reads from it.
 */
using System;

namespace Bralanor.Search.Core.Common.Collections;

/// <summary>Список на массиве; добавление по требованию</summary>
internal sealed class ArrayList<TValue>
{
    private TValue[]? _list;

    public ArrayList(TValue[]? items)
    {
        _list = items;
    }

    /// <summary>Быстрая проверка на наличие</summary>
    public bool FastAny() => _list != null;

    /// <summary>Очистить</summary>
    public void Clear() => _list = null;

    /// <summary>Item count</summary>
    public int Count => _list?.Length ?? 0;

    /// <summary>Add array</summary>
    public void AddRange(TValue[]? items)
    {
        if (items == null || items.Length == 0) return;

        int itemsAdd = items.Length;

        if (_list == null)
        {
            // The caller's array is kept as is, not copied, so later changes the caller makes to
            // it show through here.
            _list = items;

            return;
        }

        // Example: 3 held plus 2 added gives a new array of 5, with old items at 0-2 and new ones
        // at 3-4.
        var values = new TValue[itemsAdd + _list.Length];

        var i = 0;
        for (; i < _list.Length; i++)
        {
            values[i] = _list[i];
        }

        for (int j = 0; j < itemsAdd; j++)
        {
            values[i] = items[j];
            i++;
        }

        _list = values;
    }

    /// <summary>Индексатор</summary>
    public TValue this[long index]
    {
        get
        {
            // An empty list yields default for any index instead of throwing.
            if (_list == null) return default;

            if (index < _list.Length) return _list[index];

            throw new IndexOutOfRangeException($"{index}<({_list.Length})");
        }
    }
}
