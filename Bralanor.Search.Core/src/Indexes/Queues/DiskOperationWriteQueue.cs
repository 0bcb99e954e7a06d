/*
 * Runs queued actions as tasks on a lazily created singleton, with at most about MaxRunTaskCount
 * running at once. Add enqueues unstarted tasks under _lock, and a dedicated worker thread
 * dequeues and starts them in order. The worker waits whenever its tracked list grows past the
 * limit. Dispose only clears _isRun, so the loop ends after its current pass and anything still
 * queued is never started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.Indexes.Queues
{
	internal class DiskOperationWriteQueue: IDisposable
	{
		private Thread _thread;
		private bool _isRun;
		private static readonly object _sync = new object();
		private static DiskOperationWriteQueue _instance;
		private readonly object _lock = new object();
		private Queue<Task> _tasks = new Queue<Task>();

		internal static int MaxRunTaskCount = 4;

		private DiskOperationWriteQueue()
		{
			_isRun = true;
			// IsBackground is not set, so this foreground thread keeps the process alive until
			// Dispose stops the loop.
			_thread = new Thread(Run);
			_thread.Start();
		}

		/// <summary>
		/// The task is returned cold; only the worker starts it, so callers should wait on it
		/// rather than call Start.
		/// </summary>
		public Task Add(Action action)
		{
			var task = new Task(action);
			Add(task);

			return task;
		}

		public void Add(Task task)
		{
			lock (_lock)
				_tasks.Enqueue(task);
		}

		[ExcludeFromCodeCoverage]
		public static DiskOperationWriteQueue Instance
		{
			get
			{
				if (_instance != null)
					return _instance;

				lock (_sync)
				{
					if (_instance == null)
					{
						_instance = new DiskOperationWriteQueue();

					}

					return _instance;
				}
			}
		}

		private void Run()
		{
			var runningTasks = new List<Task>(MaxRunTaskCount);
			while (_isRun)
			{
				try
				{
					// With the limit at 4, a fifth tracked task makes the count 5, and the gate
					// spins until finished tasks are pruned back to 4 or fewer.
					while (runningTasks.Count > MaxRunTaskCount)
					{
						runningTasks = runningTasks.Where(x => !x.IsCompleted).ToList();
						Thread.Sleep(0);
					}

					// When the queue is idle, finished tasks are pruned and the worker sleeps 5 ms
					// instead of spinning.
					if (_tasks.Count == 0)
					{
						runningTasks = runningTasks.Where(x => !x.IsCompleted).ToList();
						Thread.Sleep(5);
						continue;
					}				        

					Task task = null;

					lock (_lock)
						task = _tasks.Dequeue();

					task.Start();
					runningTasks.Add(task);
				}
				catch (Exception exc)
				{
					// The exception is logged and swallowed so that one bad task cannot end the
					// worker loop.
					Console.Write(exc.ToString() ?? "");
				}
			}
		}

		public void Dispose()
		{
			_isRun = false;
		}
	}
}
