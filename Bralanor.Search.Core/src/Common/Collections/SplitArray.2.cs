/*
 * Stores values by long index in a chain of fixed-size blocks. Each node keeps one array of _size
 * slots and passes indexes past it to the next node, shifted down by _size. Blocks are created
 * lazily on the first write, with a double-checked lock so that concurrent writers allocate only
 * one.
 */
namespace Bralanor.Search.Core.Common.Collections;

/// <summary>Разделяемый список на нормальных массивах</summary>
public sealed class SplitArray<TValue>
{
    /// <summary>Размер разделяемого массива</summary>
    private readonly int _size;

    private TValue[]? _list;

    /// <summary>Следующий список</summary>
    private SplitArray<TValue>? _next;

    /// <summary>Индекс последнего добавленного элемента</summary>
    private long _count;

    private readonly object _sync = new object();

    /// <summary>Конструктор списка</summary>
    public SplitArray(int size)
    {
        _size = size;
    }

    /// <summary>Быстрая проверка на наличие</summary>
    public bool FastAny() => _list != null;

    /// <summary>Очистить</summary>
    public void Clear()
    {
        _list = null;
        _next?.Clear();
    }

    /// <summary>Количество элементов</summary>
    public long Count => _count;

    /// <summary>Индексатор</summary>
    public TValue this[long index]
    {
        get
        {
            // Reads never allocate: an unallocated block or a missing next node yields default.
            if (_list == null) return default!;

            // Example with size 4: index 9 goes to the next node as 5, then to the third node as
            // 1.
            if (index < _size) return _list[index];

            if (_next == null) return default!;

            return _next[index - _size];
        }

        set
        {
            if (_list == null)
            {
                lock (_sync)
                {
                    if (_list == null) _list = new TValue[_size];
                }
            }

            // _count keeps the largest index written, not the number of writes.
            if (_count < index) _count = index;

            if (index >= _size)
            {
                if (_next == null)
                {
                    lock (_sync)
                    {
                        if (_next == null) _next = new SplitArray<TValue>(_size);
                    }
                }

                _next[index - _size] = value;

                return;
            }

            _list[index] = value;
        }
    }
}
