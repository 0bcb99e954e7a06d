/*
 * Times a block of work from construction to disposal and logs the duration with the message, at
 * info or debug level depending on a threshold.
 */
using System;
using System.Diagnostics;

namespace Bralanor.Search.Core.Common.Interfaces
{
    /// <summary>
    /// Measures a block of work and logs its duration when disposed: as info when it took at
    /// least warnMilliseconds, else as debug.
    /// </summary>
    public sealed class TimingLog : IDisposable
    {
        private readonly ILocalLogger _logger;
        private readonly string _message;
        private readonly long _warnMilliseconds;
        /// <summary>
        /// The clock starts at construction, so the measured span runs until Dispose.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        /// <summary>
        /// With long.MaxValue as the threshold, the info branch is practically unreachable, so
        /// timings go to debug only.
        /// </summary>
        public TimingLog(ILocalLogger logger, string message) : this(logger, message, long.MaxValue)
        {
        }

        public TimingLog(ILocalLogger logger, string message, long warnMilliseconds)
        {
            _logger = logger;
            _message = message;
            _warnMilliseconds = warnMilliseconds;
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            var elapsed = _stopwatch.ElapsedMilliseconds;
            // A null logger is allowed: the stopwatch still stops, but nothing is written.
            if (_logger == null)
            {
                return;
            }
            if (elapsed >= _warnMilliseconds)
            {
                _logger.Info($"{_message}: {elapsed} ms");
            }
            else if (_logger.IsDebug)
            {
                _logger.Debug($"{_message}: {elapsed} ms");
            }
        }
    }
}
