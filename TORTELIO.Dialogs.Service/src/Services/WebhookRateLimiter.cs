/*
 * Counts calls per webhook id in fixed one-minute windows kept in a concurrent dictionary,
 * admitting calls up to the limit in each window.
 */
using System;
using System.Collections.Concurrent;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// Ограничение частоты вызовов: для каждого вебхука не больше заданного числа
/// вызовов в минутном окне.
/// </summary>
public sealed class WebhookRateLimiter
{
    static readonly TimeSpan Window = TimeSpan.FromMinutes (1);

    readonly int _limit;
    readonly ConcurrentDictionary<long, (DateTime Start, int Count)> _windows = new ();

    public WebhookRateLimiter (int limit)
    {
        // A zero or negative limit becomes 1.
        _limit = limit > 0 ? limit : 1;
    }

    public bool TryTake (long webhookId, DateTime now)
    {
        var taken = false;
        _windows.AddOrUpdate (webhookId,
            _ => {
                taken = true;
                return (now, 1);
            },
            (_, current) => {
                // A window resets only when strictly more than one minute has passed since its
                // first call; with limit 3, calls at 0, 10 and 20 seconds pass, one at 30 is
                // refused, and one at 61 opens a new window.
                if (now - current.Start > Window) {
                    taken = true;
                    return (now, 1);
                }

                taken = current.Count < _limit;
                // A refused call leaves the window's count unchanged.
                return taken ? (current.Start, current.Count + 1) : current;
            });
        return taken;
    }
}
