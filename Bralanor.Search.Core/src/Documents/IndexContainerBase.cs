/*
 * Maps each key to one aggregate value whose Items list gathers entries merged in over time.
 * Lookups flatten the lists of several keys into one result. Both Add overloads create or extend
 * the entry for a key while holding one shared lock.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bralanor.Search.Core.Documents;

internal sealed class IndexContainerBase<TKey, TValue>
    where TValue : IIndexContainerValue<TKey, TValue>, new()
{
    public Dictionary<TKey, TValue> Items { get; }

    private readonly object _lock = new();

    public IndexContainerBase(int capacity = 10000)
    {
        Items = new Dictionary<TKey, TValue>(capacity);
    }

    public void Add(TValue[] fields)
    {
        foreach (var field in fields)
        {
            // The check and the merge for each key run under the lock, because Items is shared
            // between threads.
            lock (_lock)
            {
                // The first value seen for a key is stored as it is, not copied; later values with
                // the same Id have their Items appended to it, and repeats inside those lists are
                // kept.
                if (!Items.ContainsKey(field.Id))
                {
                    Items.Add(field.Id, field);
                }
                else
                {
                    var value = Items[field.Id];
                    value.Items.AddRange(field.Items);
                }
            }
        }
    }

    public void Add(TKey id, IEnumerable<TValue> docIds)
    {
        TValue value;
        lock (_lock)
        {
            if (!Items.ContainsKey(id))
            {
                // A new TValue is made with only Id set, through the new() constraint; its Items
                // list has to exist after construction for AddRange below.
                value = new TValue { Id = id };
                Items.Add(id, value);
            }
            else
            {
                value = Items[id];
            }

            value.Items.AddRange(docIds);
        }
    }

    public List<TValue> Find(List<TKey> ids)
    {
        var list = new List<TValue>(ids.Count * 2);
        foreach (var id in ids)
        {
            if (Items.ContainsKey(id))
            {
                var value = Items[id];
                list.AddRange(value.Items);
            }
        }

        // Removes repeats using TValue's default equality; for example, keys whose lists hold a, b
        // and b, c give a, b, c.
        return list.Distinct().ToList();
    }
}
