/*
 * Runs an action over and over on its own thread, waiting a fixed number of milliseconds after
 * each run (30000 by default). Start creates the thread only when none exists. Stop clears the run
 * flag and the thread reference. Exceptions thrown by the action are logged when a logger is given
 * and do not end the loop.
 */
using System;
using System.Threading;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Common
{
    internal sealed class TaskRepeater : IDisposable
    {
        private readonly Action _action;
        private readonly int _interval;
        private readonly ILocalLogger _localLogger;
        private Thread _thread;
        private bool _isRun;

        public TaskRepeater(Action action, int interval = 30000, ILocalLogger localLogger = null)
        {
            _action = action;
            _interval = interval;
            _localLogger = localLogger;
        }

        public void Start()
        {
            if (_thread == null)
            {
                _isRun = true;
                _thread = new Thread(Process);
                _thread.Start();
            }
        }
        public void Stop()
        {
            _isRun = false;
            _thread = null;
            Thread.Sleep(5);
        }

        private void Process()
        {
            // The thread-identity check ends an old loop after Stop followed by Start, even though
            // Start sets _isRun true again. The loop only sees either change after its current
            // action and sleep finish.
            while (_isRun && _thread == Thread.CurrentThread)
            {
                try
                {
                    _action.Invoke();
                }
                catch (Exception e)
                {
                    _localLogger?.Error(e.Message, e);
                }
                Thread.Sleep(_interval);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
