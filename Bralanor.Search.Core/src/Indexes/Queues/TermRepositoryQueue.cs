/*
 * Schedules actions as tasks through a lazily created singleton with a background worker thread,
 * running up to about MaxRunTaskCount, which is 50, at once. Add builds a cold task, optionally
 * tied to a token, and enqueues it under _lock. The worker starts queued tasks in FIFO order and
 * waits while more than the limit are tracked. Dispose clears _isRun, and queued tasks then never
 * start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.Indexes.Queues
{
	internal sealed class TermRepositoryQueue : IDisposable
	{
		private Thread _thread;
		private bool _isRun;
		private static readonly object _sync = new object();
		private static TermRepositoryQueue _instance;
		private readonly object _lock = new object();
		private Queue<Task> _tasks = new Queue<Task>();

		internal static int MaxRunTaskCount = 50;

		private TermRepositoryQueue()
		{
			_isRun = true;
			_thread = new Thread(Run);
			_thread.IsBackground = true;
			_thread.Start();
		}

		/// <summary>
		/// The returned task is cold; callers wait on it, and the worker starts it.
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
		public static TermRepositoryQueue Instance
		{
			get
			{
				if (_instance != null)
					return _instance;

				lock (_sync)
				{
					if (_instance == null)
					{
						_instance = new TermRepositoryQueue();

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
					// Completed tasks are pruned only here, so the list can hold finished tasks
					// until the limit is exceeded.
					while (runningTasks.Count > MaxRunTaskCount)
					{
						runningTasks = runningTasks.Where(x => !x.IsCompleted).ToList();
						Thread.Sleep(0);
					}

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
					// A task whose token was cancelled before it started throws on Start; logging
					// the error keeps the loop running.
					Console.Write(exc.ToString() ?? "");
				}
			}
		}

		public void Dispose()
		{
			_isRun = false;
			_thread = null;
		}
	}
}
