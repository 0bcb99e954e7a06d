using System.Threading;

namespace Bralanor.Search.Core.Common.Entities
{
	/// <summary>
	/// Потокобезопасный счетчик
	/// </summary>
	public sealed class Sequence
	{
		/// <summary>
		/// With the default of -1, the first Increment returns 0.
		/// </summary>
		public Sequence(long defaultCount = -1)
		{
			SetCount(defaultCount);
		}

		private long _count;
		private readonly object _sync = new object();

		/// <summary>
		/// Установить текущее значение
		/// </summary>
		/// <param name="defaultCount"></param>
		public void SetCount(long defaultCount)
		{
			lock (_sync)
			{
				_count = defaultCount;
			}
		}

		public long Count => _count;

		/// <summary>
		/// Увеличить значение счетчика на единицу и получить его
		/// </summary>
		/// <returns></returns>
		public long Increment()
		{
			lock (_sync)
			{
				return Interlocked.Increment(ref _count);
			}
		}

		/// <summary>
		/// Увеличить значение счетчика на заданное число и получить его
		/// </summary>
		/// <returns></returns>
		public long Increment(long count)
		{
			lock (_sync)
			{
				// Returns the value after adding, and a negative count decrements. Like
				// Interlocked.Increment, this wraps past long.MaxValue without throwing.
				return Interlocked.Add(ref _count, count);
			}
		}
	}
}
