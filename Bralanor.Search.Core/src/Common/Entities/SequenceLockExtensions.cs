using System;

namespace Bralanor.Search.Core.Common.Entities
{
    public static class SequenceLockExtensions
    {
        /// <summary>
        /// Runs the function under a lock on sync and returns its result.
        /// </summary>
        public static T ResultLocked<T>(object sync, Func<T> func)
        {
            lock (sync)
            {
                return func();
            }
        }
    }
}
