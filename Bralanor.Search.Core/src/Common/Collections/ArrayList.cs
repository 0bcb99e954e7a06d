/*
 * Holds items in one array that is replaced rather than grown in place. The constructor and the
 * first AddRange into an empty list take the given array itself, and later AddRange calls copy
 * both arrays into a new one. Clear drops the array, so Count reads 0 and the indexer returns the
 * default value.
 */
namespace Bralanor.Search.Core.Common.Collections
{
    internal sealed class ArrayList<TValue>
    {
        private TValue[] _list;
        public ArrayList(TValue[] items) => _list = items;

        public bool FastAny() => _list != null;

        public void Clear() => _list = null;

        public int Count => _list?.Length ?? 0;

        public void AddRange(TValue[] items)
        {
            if (items == null || items.Length == 0)
                return;

            var itemsAdd = items.Length;

            if (_list == null)
            {
                // The caller's array becomes the storage with no copy, so later writes to that
                // array show through this list.
                _list = items;
                return;
            }

            // For example, 3 held items plus 2 added gives a new array of 5, with the added items
            // at positions 3 and 4.
            var arrTmp = new TValue[itemsAdd + _list.Length];
            int i = 0;
            for (; i < _list.Length; i++)
                arrTmp[i] = _list[i];
            for (long j = 0; j < itemsAdd; j++)
            {
                arrTmp[i] = items[j];
                i++;
            }
            _list = arrTmp;
        }

        public TValue this[long index]
        {
            get
            {
                if (_list == null)
                    return default;

                if (index < _list.Length)
                    return _list[index];

                throw new System.IndexOutOfRangeException($"{index}<({_list.Length})");
            }
        }
    }
}
