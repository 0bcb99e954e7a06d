/*
 * Maps wildcard pattern text to a container of matching terms. One lock guards lookups and inserts
 * in the map, and each container has its own lock for appends. This lets Save add terms to
 * different patterns in parallel without holding the map lock during an append.
 */
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Extensions;

namespace Bralanor.Search.Core.Terms;

internal sealed class WildcardDictionary
{
    /// <summary>
    /// Creates the pattern's container on first use, then appends outside the map lock, with only
    /// the container's lock covering the append.
    /// </summary>
    public void Add(string wildCard, Term term)
    {
        WildcardContainerItem item;

        lock (_sync)
        {
            if (_dictionary.ContainsKey(wildCard))
            {
                item = _dictionary[wildCard];
            }
            else
            {
                item = new WildcardContainerItem();
                _dictionary[wildCard] = item;
            }
        }

        item.Add(term);
    }

    /// <summary>
    /// Returns null for an unregistered pattern; the existence test runs before the lock is taken.
    /// </summary>
    public WildcardContainerItem this[string wildCard]
    {
        get
        {
            if (_dictionary.ContainsKey(wildCard))
            {
                lock (_sync)
                {
                    return _dictionary[wildCard];
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Returns the existing container or registers a new empty one, all under the lock, so two
    /// callers for one pattern share the same container.
    /// </summary>
    public WildcardContainerItem GetOrAdd(string wildCard)
    {
        WildcardContainerItem item;

        lock (_sync)
        {
            if (_dictionary.ContainsKey(wildCard))
            {
                return _dictionary[wildCard];
            }

            item = new WildcardContainerItem();
            _dictionary[wildCard] = item;
        }

        return item;
    }

    private Dictionary<string, WildcardContainerItem> _dictionary = new Dictionary<string, WildcardContainerItem>();
    private readonly object _sync = new object();


    /// <summary>
    /// Swaps in a new empty map instead of clearing it, so containers already handed out stay as
    /// they were.
    /// </summary>
    public void Clear()
    {
        _dictionary = new Dictionary<string, WildcardContainerItem>();
    }

    /// <summary>
    /// Total terms over all patterns; a term filed under two patterns counts twice.
    /// </summary>
    public long Count => _dictionary.Sum(x => x.Value.Terms.Count);
}

/// <summary>
/// Callers such as FindNew read Terms directly, while appends go through the Add overloads, which
/// lock and return early when FastAny reports no items.
/// </summary>
internal sealed class WildcardContainerItem
{
    internal List<Term> Terms;
    public WildcardContainerItem()
    {
        Terms = new List<Term>();
    }


    public void Add(Term term)
    {
        lock (_lock)
        {
            Terms.Add(term);
        }
    }

    private readonly object _lock = new object();

    public void Add(List<Term> terms)
    {
        if (!terms.FastAny()) return;
        lock (_lock)
        {
            Terms.AddRange(terms);
        }
    }

    public void Add(Term[] terms)
    {
        if (!terms.FastAny()) return;
        lock (_lock)
        {
            Terms.AddRange(terms);
        }
    }
}
