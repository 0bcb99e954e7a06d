/*
 * Schedules two lanes of tasks from one background worker. Foreground tasks run FIFO with up to
 * MaxRunTaskCount running at once. Background tasks start only when no foreground work is queued
 * or running, and at most MaxBackgroundTaskCount at a time. Promote lets a caller start a
 * still-waiting background task at once. All queues and running lists are read and changed under
 * _lock, and tasks are started outside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.Indexes.Queues
{
	internal sealed class InternalIndexLoadQueue : IDisposable
	{
		private Thread _thread;
		/// <summary>
		/// Volatile makes the worker loop see the false written by Dispose on another thread.
		/// </summary>
		private volatile bool _isRun;
		private static readonly object _sync = new object();
		private static InternalIndexLoadQueue _instance;
		private readonly object _lock = new object();
		private readonly Queue<Task> _tasks = new Queue<Task>();
		/// <summary>
		/// A linked list lets Promote remove a task from anywhere while the worker takes from the
		/// front.
		/// </summary>
		private readonly LinkedList<Task> _background = new LinkedList<Task>();
		private readonly List<Task> _runningForeground = new List<Task>();
		private readonly List<Task> _runningBackground = new List<Task>();

		internal static int MaxRunTaskCount = 128;
		internal static int MaxBackgroundTaskCount = 2;

		private InternalIndexLoadQueue()
		{
			_isRun = true;
			_thread = new Thread(Run)
			{
				IsBackground = true,
				Name = "InternalIndexLoadQueue"
			};
			_thread.Start();
		}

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

		/// <summary>
		/// The task stays cold until the foreground lane is idle or Promote is called for it.
		/// </summary>
		public Task AddBackground(Action action, CancellationToken? token = null)
		{
			var task = token == null ?
				new Task(action) :
				new Task(action, token.Value);
			lock (_lock)
				_background.AddLast(task);

			return task;
		}

		/// <summary>
		/// Promote skips the background limit: with 2 background tasks running, a promoted one
		/// makes 3, and the worker starts no more background tasks until the count drops below 2.
		/// </summary>
		public void Promote(Task task)
		{
			if (task == null || task.Status != TaskStatus.Created)
				return;

			lock (_lock)
			{
				// If Remove fails, the worker has already taken the task, so each task is started
				// once.
				if (!_background.Remove(task))
					return;

				_runningBackground.Add(task);
			}

			StartTask(task);
		}

		[ExcludeFromCodeCoverage]
		public static InternalIndexLoadQueue Instance
		{
			get
			{
				if (_instance != null)
					return _instance;

				lock (_sync)
				{
					if (_instance == null)
					{
						_instance = new InternalIndexLoadQueue();
					}

					return _instance;
				}
			}
		}

		private void Run()
		{
			while (_isRun)
			{
				try
				{
					Task task = null;
					lock (_lock)
					{
						// Completed tasks, including ones cancelled before they started, are
						// pruned at every pass so the counts reflect live work.
						_runningForeground.RemoveAll(x => x.IsCompleted);
						_runningBackground.RemoveAll(x => x.IsCompleted);

						if (_tasks.Count > 0 && _runningForeground.Count < MaxRunTaskCount)
						{
							task = _tasks.Dequeue();
							_runningForeground.Add(task);
						}
						else if (_tasks.Count == 0 && _runningForeground.Count == 0 && _background.Count > 0 && _runningBackground.Count < MaxBackgroundTaskCount)
						{
							task = _background.First.Value;
							_background.RemoveFirst();
							_runningBackground.Add(task);
						}
					}

					if (task == null)
					{
						Thread.Sleep(5);
						continue;
					}

					StartTask(task);
				}
				catch (Exception exc)
				{
					Console.Write($"{exc}");
				}
			}
		}

		/// <summary>
		/// Start throws InvalidOperationException once a task is no longer Created, for example
		/// after its token is cancelled. That exception is ignored, and the task is pruned as
		/// completed on the next pass.
		/// </summary>
		static void StartTask(Task task)
		{
			try
			{
				task.Start();
			}
			catch (InvalidOperationException)
			{
			}
		}

		public void Dispose()
		{
			// Queued foreground and background tasks are left unstarted once the loop exits.
			_thread = null;
			_isRun = false;
		}
	}
}
