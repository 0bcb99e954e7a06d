namespace Bralanor.Search.Core.Common
{
    using System;
    using System.Threading;

    /// <summary>
    /// Runs an action on a timer, first after dueTime and then every period. A tick that comes
    /// while the previous run is still going is skipped, so runs never overlap.
    /// </summary>
    public sealed class DisallowConcurrentModeRepeater : IRepeater
    {
        private readonly TimeSpan _dueTime;
        private readonly TimeSpan _period;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private Action<CancellationToken> _onRepeat;
        private Timer _timer;
        private int _running;

        public DisallowConcurrentModeRepeater(TimeSpan dueTime, TimeSpan period)
        {
            _dueTime = dueTime;
            _period = period;
        }

        public event UnhandledExceptionEventHandler Error;

        public void Start(Action<CancellationToken> onRepeat)
        {
            _onRepeat = onRepeat;
            _timer ??= new Timer(_ => Tick(), null, _dueTime, _period);
        }

        private void Tick()
        {
            if (_cancellation.IsCancellationRequested || Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                return;
            }
            try
            {
                _onRepeat(_cancellation.Token);
            }
            catch (Exception exception)
            {
                Error?.Invoke(this, new UnhandledExceptionEventArgs(exception, false));
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        public void Dispose()
        {
            _cancellation.Cancel();
            _timer?.Dispose();
        }
    }
}
