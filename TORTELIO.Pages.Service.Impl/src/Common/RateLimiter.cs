/*
 * Counts requests per key in a sliding window of Environment.TickCount64 millisecond timestamps,
 * with one locked queue per key. Every call is recorded, rejected ones included. A key is limited
 * once more than 40 timestamps lie within the last 10 000 ms, so the 41st request inside the
 * window is the first one refused.
 */
using System.Collections.Concurrent;
using System.Threading;

using TORTELIO.Pages.Service.Common;

namespace TORTELIO.Pages.Service.Impl.Common;

/// <summary>Discourse RateLimiter 40 requests/10 сек per user/IP (строгий ">").</summary>
public sealed class RateLimiter : IRateLimiter
{
    private readonly ConcurrentDictionary<string, Queue<long>> _requests = new(StringComparer.Ordinal);
    private const int Limit = 40;
    private const long WindowMs = 10_000;
    private const long SweepIntervalMs = 60_000;
    private long _lastSweep = Environment.TickCount64;

    public bool IsRateLimited(string key)
    {
        key ??= string.Empty;
        long now = Environment.TickCount64;
        Sweep(now);
        var queue = _requests.GetOrAdd(key, _ => new Queue<long>());
        lock (queue)
        {
            queue.Enqueue(now);
            while (queue.Count > 0 && now - queue.Peek() > WindowMs)
            {
                queue.Dequeue();
            }
            return queue.Count > Limit;
        }
    }

    private void Sweep(long now)
    {
        long last = Interlocked.Read(ref _lastSweep);
        // The compare-exchange lets only one thread win each once-a-minute sweep, and that sweep
        // drops empty queues from the dictionary.
        if (now - last < SweepIntervalMs || Interlocked.CompareExchange(ref _lastSweep, now, last) != last)
        {
            return;
        }
        foreach (var entry in _requests)
        {
            lock (entry.Value)
            {
                while (entry.Value.Count > 0 && now - entry.Value.Peek() > WindowMs)
                {
                    entry.Value.Dequeue();
                }
                if (entry.Value.Count == 0)
                {
                    _requests.TryRemove(entry);
                }
            }
        }
    }
}
