/*
 * Wraps a cached value with a sliding expiry: ExpirationDate starts at now plus the TTL, which
 * defaults to 3600 seconds, and every read of Value pushes it that far forward again.
 */
namespace Bralanor.Search.Core.Documents;

internal sealed class CacheContainer<TValue>
{
    private readonly TValue _value;
    private int _secondsTtl;
    public DateTime ExpirationDate;

    internal CacheContainer(TValue value, int seconds = 3600)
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
            return _value!;
        }
    }
}
