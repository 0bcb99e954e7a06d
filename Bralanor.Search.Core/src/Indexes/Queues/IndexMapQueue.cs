/*
 * Runs each queued action on its own dedicated thread rather than a pool task, capped at about
 * MaxRunTaskCount live threads. Callers get a ThreadContainer, which the background worker fills
 * with a thread under _lock and then starts. The container reports progress through IsAlive and
 * any failure through Exception. Dispose clears _isRun so the worker loop stops, and queued
 * containers then never get a thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

namespace Bralanor.Search.Core.Indexes.Queues
{
	internal sealed class ThreadContainer
	{
		/// <summary>
		/// IsAlive is true while the container is still queued with no thread assigned, so a poller
		/// treats it as pending until its thread has ended.
		/// </summary>
		public bool IsAlive => Thread == null || Thread.IsAlive;

		public Action Action { get; set; }
		public Thread Thread { get; set; }
		/// <summary>
		/// The worker's wrapper sets this when the action throws; it stays null on success and is
		/// meaningful once IsAlive is false.
		/// </summary>
		public Exception Exception { get; set; }
	}

	internal sealed class IndexMapQueue : IDisposable
	{
		private bool _isRun;
		internal static int MaxRunTaskCount = 128;
		private static readonly object _sync = new object();
		private static IndexMapQueue _instance;
		private readonly object _lock = new object();
		private Queue<ThreadContainer> _tasks = new Queue<ThreadContainer>();

		private IndexMapQueue()
		{
			_isRun = true;
			// The worker thread is not kept in a field, so only _isRun can stop it.
			var thread = new Thread(Run);
			thread.IsBackground = true;
			thread.Start();
		}

		public ThreadContainer Add(Action action)
		{
			var task = new ThreadContainer{ Action =  action };
			Add(task);

			return task;
		}

		public void Add(ThreadContainer task)
		{
			lock (_lock)
				_tasks.Enqueue(task);
		}

		[ExcludeFromCodeCoverage]
		public static IndexMapQueue Instance
		{
			get
			{
				if (_instance != null)
					return _instance;

				lock (_sync)
				{
					if (_instance == null)
					{
						_instance = new IndexMapQueue();

					}

					return _instance;
				}
			}
		}

		private void Run()
		{
			var runningTasks = new List<ThreadContainer>(MaxRunTaskCount);
			while (_isRun)
			{
				try
				{
					while (runningTasks.Count > MaxRunTaskCount)
					{
						// Live threads are counted by IsAlive, which drops to false when an
						// action's thread ends.
						runningTasks = runningTasks.Where(x => x.IsAlive).ToList();
						Thread.Sleep(0);
					}

					if (_tasks.Count == 0)
					{
						Thread.Sleep(5);
						continue;
					}

					ThreadContainer container = null;

					lock (_lock)
					{
						container = _tasks.Dequeue();
						// The catch records the exception in the container, so it never reaches
						// the thread's top level, where an unhandled exception would end the
						// process.
						container.Thread = new Thread(() =>
						{
							try
							{
								container.Action();
							}
							catch (Exception exception)
							{
								container.Exception = exception;
							}
						});
					}

					// The thread is started outside the lock, so callers of Add are not held up by
					// thread startup.
					container.Thread.Start();
					runningTasks.Add(container);
				}
				catch (Exception exc)
				{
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
