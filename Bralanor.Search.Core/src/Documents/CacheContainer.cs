/*
 * Holds a value with a sliding expiry: ExpirationDate starts at creation time plus the TTL (an
 * hour by default), and every read of Value moves it to now plus the TTL.
 */
using System;

namespace Bralanor.Search.Core.Documents;

internal sealed class CacheContainer<TValue>
{
    private readonly TValue _value;
    private int _secondsTtl;
    public DateTime ExpirationDate;

    internal CacheContainer(TValue value, int seconds = 60 * 60)
    {
        _value = value;
        _secondsTtl = seconds;
        ExpirationDate = DateTime.UtcNow.AddSeconds(_secondsTtl);
    }

    internal TValue Value
    {
        get
        {
            ExpirationDate = DateTime.UtcNow.AddSeconds(_secondsTtl);
            return _value;
        }
    }
}
