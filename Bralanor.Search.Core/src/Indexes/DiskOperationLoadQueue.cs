/*
 * A process-wide singleton that runs queued tasks on its own background thread in FIFO order,
 * keeping a local list of the tasks it has started. Callers get the object through Instance and
 * queue an Action or an unstarted Task with Add. The Run loop dequeues under _lock, starts the
 * task and tracks it, pruning finished tasks when the list is over the cap or the queue is empty.
 * Dispose clears the run flag, so the loop ends after its current pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.Indexes
{
    internal class DiskOperationLoadQueue: IDisposable
    {
        /// <summary>
        /// Read by Run on each pass; it is static and mutable, so a change affects the single
        /// instance. It also sets the list's initial capacity when Run starts.
        /// </summary>
        internal static int MaxRunTaskCount = 3;
        private Thread _thread;
        private bool _isRun = false;
        private static DiskOperationLoadQueue _instance;
        private static readonly object _sync = new object();
        private readonly object _lock = new object();
        private Queue<Task> _tasks = new Queue<Task>();

        /// <summary>
        /// The worker thread starts at once, so the first read of Instance starts the loop.
        /// </summary>
        private DiskOperationLoadQueue()
        {
            _isRun = true;
            _thread = new Thread(Run);
            _thread.Start();
        }

        /// <summary>
        /// The task is created unstarted and only runs once Run dequeues it; the caller can wait on
        /// the returned task.
        /// </summary>
        public Task Add(Action action)
        {
            var task = new Task(action);
            this.Add(task);
            return task;
        }
        /// <summary>
        /// The task must not be started yet, because Run calls Start on it.
        /// </summary>
        public void Add(Task task)
        {
            lock (_lock)
            {
                _tasks.Enqueue(task);
            }
        }

        /// <summary>
        /// The first check returns without locking; the second, under _sync, lets only one caller
        /// create the instance and its thread.
        /// </summary>
        public static DiskOperationLoadQueue Instance 
        { 
            get 
            {
                if (_instance != null)
                {
                    return _instance;
                }

                lock (_sync)
                {
                    if (_instance == null)
                    {
                        _instance = new DiskOperationLoadQueue();
                    }

                    return _instance;
                }

            }
        }

        private void Run()
        {
            var runTasks = new List<Task>(MaxRunTaskCount);
            while (_isRun)
            {
                try
                {
                    // если заняты все паралельные потоки то ждем пока хотябы один освободится или закончившиеся таски очищаем из коллекции
                    while (runTasks.Count > MaxRunTaskCount)
                    {
                        // Keeping only unfinished tasks is how slots are freed; Sleep(0) yields
                        // between checks.
                        runTasks = runTasks.Where(x => !x.IsCompleted).ToList();
                        Thread.Sleep(0);
                    }

                    // если задач нету в очереди то ждем
                    if (_tasks.Count == 0)
                    {
                        // When idle, finished tasks are pruned and the thread sleeps 5 ms before
                        // checking again.
                        runTasks = runTasks.Where(x => !x.IsCompleted).ToList();
                        Thread.Sleep(5);
                        continue;
                    }

                    Task task = null;
                    lock (_lock)
                    {
                        task = _tasks.Dequeue();
                    }

                    task.Start();

                    runTasks.Add(task);

                }
                catch (Exception ex)
                {
                    // Errors go to the console and the loop continues, so one failing pass does
                    // not end the thread.
                    Console.Write(ex.ToString() ?? "");
                }
            }
        }



        public void Dispose()
        {
            _thread = null;
            _isRun = false;
        }
    }
}
