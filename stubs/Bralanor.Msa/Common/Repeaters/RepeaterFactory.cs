// Stands in for the maker's bus framework (Bralanor.Msa): runs an action at once and then every
// interval (a zero interval runs it once); a run still going when the next one is due is not
// overlapped. Errors are logged and the schedule goes on.
using System;
using System.Threading;

namespace Bralanor.Msa.Common.Repeaters
{
    public interface IRepeaterFactory
    {
        IDisposable Create(string name, TimeSpan interval, Action action);
    }

    public sealed class RepeaterFactory : IRepeaterFactory
    {
        readonly ILocalLogger _logger;

        public RepeaterFactory(ILocalLogger logger)
        {
            _logger = logger;
        }

        public IDisposable Create(string name, TimeSpan interval, Action action)
        {
            var running = 0;
            return new Timer(_ =>
            {
                if (Interlocked.Exchange(ref running, 1) == 1)
                    return;
                try
                {
                    _logger.Info($"{name}: run");
                    action();
                }
                catch (Exception ex)
                {
                    _logger.Error($"{name}: {ex.Message}", ex);
                }
                finally
                {
                    running = 0;
                }
            }, null, TimeSpan.Zero, interval == TimeSpan.Zero ? Timeout.InfiniteTimeSpan : interval);
        }
    }
}
