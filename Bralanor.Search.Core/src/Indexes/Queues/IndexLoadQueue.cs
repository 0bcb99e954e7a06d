/*
 * Queues actions as tasks on a lazily created singleton and starts them from a background worker
 * thread, up to about 32 at a time. The worker starts queued tasks in FIFO order and blocks while
 * more than MaxRunTaskCount started tasks are tracked. Tracked tasks are pruned only inside that
 * gate. Dispose just clears _isRun.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.Indexes.Queues
{
	internal sealed class IndexLoadQueue : IDisposable
	{
		private Thread _thread;
		private bool _isRun;
		private static readonly object Sync = new object();
		private static IndexLoadQueue _instance;
		private readonly object _lock = new object();
		private Queue<Task> _tasks = new Queue<Task>();

		internal static int MaxRunTaskCount = 32;

		private IndexLoadQueue()
		{
			_isRun = true;
			_thread = new Thread(Run);
			_thread.IsBackground = true;
			_thread.Start();
		}

		/// <summary>
		/// With a token, a task that is cancelled before the worker reaches it is already Canceled,
		/// so its Start throws and the catch below logs the exception.
		/// </summary>
		public Task Add(Action action, CancellationToken? token = null)
		{
			var task = token == null ?
				new Task(action) :
				new Task(action, token.Value);
			Add(task);

			return task;
		}

		public void Add(Task task)
		{
			lock (_lock)
				_tasks.Enqueue(task);
		}

		[ExcludeFromCodeCoverage]
		public static IndexLoadQueue Instance
		{
			get
			{
				if (_instance != null)
					return _instance;

				lock (Sync)
				{
					if (_instance == null)
					{
						_instance = new IndexLoadQueue();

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
					while (runningTasks.Count > MaxRunTaskCount)
					{
						runningTasks = runningTasks.Where(x => !x.IsCompleted).ToList();
						Thread.Sleep(0);
					}

					// Idle passes sleep 5 ms; unlike the disk write queue, completed tasks are not
					// pruned here.
					if (_tasks.Count == 0)
					{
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
					// Swallows errors such as the InvalidOperationException from starting a task
					// that is no longer Created, which keeps the loop alive.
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
