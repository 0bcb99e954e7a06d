/*
 * Counts calls made under a string key.
 */
using System.Threading;

namespace TORTELIO.Storage.Server.Contracts.V2.Auth
{
    public sealed class MethodCallIteration
    {
        /// <summary>
        /// Changed only through Interlocked, so concurrent Increment calls never lose counts.
        /// </summary>
        int _count;
        object _lock = new object();

        public MethodCallIteration(string key)
        {
            Key = key;
        }

        public string Key { get; set; }

        public int Count => _count;

        public void Increment()
        {
            // Atomic; past int.MaxValue the count wraps to int.MinValue.
            Interlocked.Increment(ref _count);
        }
    }
}
