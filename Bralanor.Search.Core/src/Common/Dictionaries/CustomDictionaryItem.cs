/*
 * Holds several reference values for one slot: the first value lives in a field and any further
 * ones in a list created on demand, so the single-value case allocates no list. ForEach and Find
 * visit the field before the list, and Remove takes out the first match in that same order.
 */
using System;
using System.Collections.Generic;
using Bralanor.Search.Core.Common.Extensions;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    internal sealed class CustomDictionaryItem<TValue> where TValue : class
    {
        private TValue _value;
        private List<TValue> _values;
        internal void Add(TValue value)
        {
            // A cleared field is refilled first, so after Remove empties _value the next Add goes
            // there rather than to the list.
            if (_value == null)
            {
                _value = value;
                return;
            }
            if (_values == null)
            {
                _values = new List<TValue>(1) { value };
                return;
            }
            _values.Add(value);
        }
        internal void ForEach(Action<TValue> action)
        {
            if (_value != null)
            {
                action.Invoke(_value);
            }
            if (_values.FastAny())
            {
                foreach (var item in _values)
                {
                    action.Invoke(item);
                }
            }
        }
        internal TValue Find(Func<TValue, bool> action)
        {
            if (_value != null && action.Invoke(_value))
            {
                return _value;
            }
            if (_values.FastAny())
            {
                foreach (var value in _values)
                {
                    if (action.Invoke(value))
                    {
                        return value;
                    }
                }
            }
            return default;
        }
        internal bool Remove(Func<TValue, bool> action)
        {
            if (_value != null && action.Invoke(_value))
            {
                // Only the field is cleared and no list value is moved up into it, which is why
                // HasValue and the other readers check the list as well.
                _value = default;
                return true;
            }
            if (_values.FastAny())
            {
                for (int i = 0; i < _values.Count; i++)
                {
                    var value = _values[i];
                    if (action.Invoke(value))
                    {
                        // Returns right after the first removal, so at most one value goes per
                        // call even if several match.
                        _values.Remove(value);
                        return true;
                    }
                }
            }
            return false;
        }
        internal bool HasValue()
        {
            if (_value != null)
            {
                return true;
            }
            if (_values.FastAny())
            {
                return true;
            }
            return false;
        }
    }
}
