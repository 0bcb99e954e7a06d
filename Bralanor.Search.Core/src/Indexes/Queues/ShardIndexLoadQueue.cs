/*
 * Starts queued actions as tasks from a lazily created singleton with a background worker thread,
 * allowing about MaxRunTaskCount, which is 3, at once. Add enqueues cold tasks under _lock, and
 * the worker dequeues and starts them in FIFO order. It blocks while more than the limit are
 * tracked, and prunes finished tasks only then. Dispose clears _isRun, leaving queued tasks
 * unstarted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.Indexes.Queues
{
	internal class ShardIndexLoadQueue : IDisposable
	{
		private Thread _thread;
		private bool _isRun;
		private static readonly object Sync = new object();
		private static ShardIndexLoadQueue _instance;
		private readonly object _lock = new object();
		private Queue<Task> _tasks = new Queue<Task>();

		internal static int MaxRunTaskCount = 3;

		private ShardIndexLoadQueue()
		{
			_isRun = true;
			_thread = new Thread(Run);
			_thread.IsBackground = true;
			_thread.Start();
		}

		/// <summary>
		/// The returned task is cold; the worker starts it.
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
		public static ShardIndexLoadQueue Instance
		{
			get
			{
				if (_instance != null)
					return _instance;

				lock (Sync)
				{
					if (_instance == null)
					{
						_instance = new ShardIndexLoadQueue();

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
					// With the limit of 3, a fourth tracked task holds the loop until at least one
					// has completed.
					while (runningTasks.Count > MaxRunTaskCount)
					{
						runningTasks = runningTasks.Where(x => !x.IsCompleted).ToList();
						Thread.Sleep(0);
					}

					if (_tasks.Count == 0)
					{
						// An empty queue is polled every 5 ms.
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
					// Logging and swallowing the error keeps the worker alive after a failed
					// Start.
					Console.Write(exc.ToString() ?? "");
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
