/*
 * Maps keys to container values whose own Items lists collect member values, and merges new
 * members into the container already stored under a key. Both Add overloads change the dictionary
 * while holding _lock. Find flattens the members of every requested key into one list without
 * duplicates.
 */
namespace Bralanor.Search.Core.Documents;

internal sealed class IndexContainerBase<TKey, TValue> where TValue : IIndexContainerValue<TKey, TValue>, new()
{
    private readonly object _lock = new();

    public IndexContainerBase(int capacity = 10000)
    {
        Items = new Dictionary<TKey, TValue>(capacity);
    }

    public Dictionary<TKey, TValue> Items { get; }

    /// <summary>
    /// Inserting a new key and appending to an existing key's items both run under the lock.
    /// </summary>
    public void Add(TValue[] fields)
    {
        lock (_lock)
        foreach (var keyValue in fields)
            if (!Items.ContainsKey(keyValue.Id))
                lock (_lock)
                {
                    // When the key is new, the passed object itself becomes the stored container,
                    // so later appends for that key grow its Items list.
                    if (!Items.ContainsKey(keyValue.Id))
                        Items.Add(keyValue.Id, keyValue);
                    else
                    {
                        var container = Items[keyValue.Id];
                        container.Items.AddRange(keyValue.Items);
                    }
                }
            else
                Items[keyValue.Id].Items.AddRange(keyValue.Items);
    }

    public void Add(TKey id, IEnumerable<TValue> docIds)
    {
        // f ends up as the stored container for id, either a fresh TValue with only Id set or the
        // existing one, and docIds are appended to it.
        TValue f;
        lock (_lock)
        if (!Items.ContainsKey(id))
            lock (_lock)
            {
                if (!Items.ContainsKey(id))
                {
                    f = new TValue { Id = id };
                    Items.Add(id, f);
                }
                else
                {
                    f = Items[id];
                }
            }
        else
            f = Items[id];

        lock (_lock)
            f.Items.AddRange(docIds);
    }

    public List<TValue> Find(List<TKey> ids)
    {
        var items = new List<TValue>(ids.Count * 2);
        foreach (var id in ids)
            if (Items.ContainsKey(id))
            {
                var container = Items[id];
                items.AddRange(container.Items);
            }

        // Example: ids [a, b], where a holds [x, y] and b holds [y], gives [x, y]; Distinct uses
        // TValue's default equality, and unknown ids are skipped.
        return items.Distinct().ToList();
    }
}
