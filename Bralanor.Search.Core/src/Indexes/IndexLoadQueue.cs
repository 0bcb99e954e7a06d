/*
 * Starts queued tasks from one process-wide background loop. Add queues unstarted tasks under
 * _lock, and the loop, begun in the constructor, dequeues them one at a time and calls Start.
 * Started tasks are kept in a list, and while it holds more than MaxRunTaskCount the loop prunes
 * completed tasks every 200 ms before starting more. Dispose only clears the flag the loop checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.Indexes
{
    internal class IndexLoadQueue : IDisposable
    {
        internal static int MaxRunTaskCount = 48;
        private static readonly object _sync = new();
        private readonly object _lock = new();
        private Queue<Task> _tasks = new();
        private bool _isRun;
        private static IndexLoadQueue _instance;

        private IndexLoadQueue()
        {
            _isRun = true;
            Task.Factory.StartNew(Run);
        }

        /// <summary>
        /// The task must not be started yet: Start then throws InvalidOperationException, which the
        /// loop writes to the console, and that task is dropped.
        /// </summary>
        public void Add(Task task)
        {
            lock (_lock)
            {
                _tasks.Enqueue(task);
            }
        }

        public static IndexLoadQueue Instance
        {
            get
            {
                // Once created the instance is returned without locking; the second check under
                // the lock stops two threads from each building a queue.
                if (_instance != null) return _instance;

                lock (_sync)
                {
                    if (_instance == null) _instance = new IndexLoadQueue();

                    return _instance;
                }
            }
        }

        private void Run()
        {
            var taskRun = new List<Task>(MaxRunTaskCount);

            while (_isRun)
                try
                {
                    // The test is strictly greater, so with 48 the list can reach 49 started tasks
                    // before pruning begins.
                    while (taskRun.Count > MaxRunTaskCount)
                    {
                        // Faulted and canceled tasks also report IsCompleted, so they are pruned
                        // along with finished ones.
                        taskRun = taskRun.Where(x => !x.IsCompleted).ToList();
                        Thread.Sleep(200);
                    }

                    if (_tasks.Count == 0)
                    {
                        // The loop polls rather than blocks, so a task added to an empty queue can
                        // wait up to 200 ms to start.
                        Thread.Sleep(200);
                        continue;
                    }

                    Task task = null;

                    lock (_lock)
                    {
                        task = _tasks.Dequeue();
                    }

                    task.Start();

                    taskRun.Add(task);
                }
                catch (Exception e)
                {
                    Console.Write(e.ToString() ?? "");
                }
        }

        public void Dispose()
        {
            // The loop stops at its next check of the flag, and tasks still queued are never
            // started.
            _isRun = false;
        }
    }
}
