/*
 * Stores values in fixed-size chunks chained through _next, so indexes can grow past one chunk
 * without copying. Each chunk allocates its array on first write, and any index at or beyond _size
 * is passed on to the next chunk, minus _size. Reads that reach a chunk with no array give
 * default.
 */
namespace Bralanor.Search.Core.Common.Collections;

public sealed class SplitArray<TValue>
{
    private readonly int _size;
    private TValue[] _list;

    private readonly object _sync = new();

    private SplitArray<TValue>? _next;

    private long _count;

    public SplitArray(int size)
    {
        _size = size;
    }

    /// <summary>
    /// True once any write has allocated this chunk's array; it does not look at the values or at
    /// Count.
    /// </summary>
    public bool FastAny() => _list != null;

    public void Clear()
    {
        // Each chunk drops its array, so reads give default and the next write allocates again,
        // but the chunks stay linked.
        _list = null;
        _next?.Clear();
    }

    public long Count => _count;

    public TValue this[long index]
    {
        get
        {
            if (_list == null) return default;

            if (index < _size)
            {
                return _list[index];
            }

            if (_next == null) return default;

            // With size 100, index 250 reaches the next chunk as 150 and the third as 50.
            return _next[index - _size];
        }
        set
        {
            if (_list == null)
            {
                // The second null check inside the lock stops two first writers from each
                // allocating an array.
                lock (_sync)
                {
                    if (_list == null)
                    {
                        _list = new TValue[_size];
                    }
                }
            }

            // _count records the largest index written, not how many values are held.
            if (_count < index)
            {
                _count = index;
            }

            if (index >= _size)
            {
                if (_next == null)
                {
                    lock (_sync)
                    {
                        if (_next == null)
                        {
                            _next = new SplitArray<TValue>(_size);
                        }
                    }
                }

                _next[index - _size] = value;
                return;
            }

            _list[index] = value;
        }
    }
}
