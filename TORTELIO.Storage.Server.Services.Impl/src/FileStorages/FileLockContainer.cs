/*
 * Runs an action at most once per live key. Callers passing the same key share one FileLockTask
 * entry, and only the caller that finds it in status New runs the action. The dictionary of
 * entries is guarded by _lock, while each entry's own monitor serializes the run, so different
 * keys can run in parallel. Start runs on the calling thread and StartAsync on a new task kept in
 * the entry. Once the key is released, a later call with it creates a fresh entry and runs its
 * action again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    public sealed class FileLockContainer
    {
        private readonly Dictionary<string, FileLockTask> _collections = new Dictionary<string, FileLockTask>(100);

        private readonly object _lock = new object();

        public FileLockTask Start(string key, Action action)
        {
            var ret = GetOrAdd(key);
            // A second caller with the same key blocks here until the first finishes, then sees a
            // status other than New and returns the entry without running its action.
            lock (ret)
            {
                if (ret.Status == FileLockTaskStatus.New)
                {
                    // Set before the action so that a nested Start with the same key on this
                    // thread, which re-enters the monitor, skips instead of running again.
                    ret.Status = FileLockTaskStatus.Start;

                    try
                    {
                        action();
                        Release(key);
                    }
                    finally
                    {
                        ret.Status = FileLockTaskStatus.End;
                    }
                }
            }

            return ret;
        }

        public Task StartAsync(string key, Action action)
        {
            var task = GetOrAdd(key);
            var ret = Task.Factory.StartNew(() =>
            {
                lock (task)
                {
                    if (task.Status == FileLockTaskStatus.New)
                    {
                        task.Status = FileLockTaskStatus.Start;

                        try
                        {
                            action();
                        }
                        finally
                        {
                            // Released in finally, so the key is freed even when the action
                            // throws.
                            Release(key);
                            task.Status = FileLockTaskStatus.End;
                        }
                    }
                }
            }
           );
            // Assigned after StartNew returns, so the action may already be running or done when
            // Task is set.
            task.Task = ret;

            return ret;
        }

        /// <summary>
        /// Double-checked lookup: both reads and the insert happen under _lock, so two callers
        /// racing on a new key get the same entry.
        /// </summary>
        private FileLockTask GetOrAdd(string key)
        {
            FileLockTask? info = null;
            FileLockTask? fileListItem;
            lock (_lock)
            {
                if (_collections.TryGetValue(key, out fileListItem))
                {
                    info = fileListItem;
                }
            }

            if (info == null)
            {
                lock (_lock)
                {
                    if (_collections.TryGetValue(key, out fileListItem))
                    {
                        info = fileListItem;
                    }
                    else
                    {
                        info = new FileLockTask()
                        {
                           Key = key
                        };
                        _collections[key] = info;
                    }
                }
            }

            return info;
        }



        public void Release(string key)
        {
            lock (_lock)
            {
                _collections.Remove(key);
            }
        }
    }
}
