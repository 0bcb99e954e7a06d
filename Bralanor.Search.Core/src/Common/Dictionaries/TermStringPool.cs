using System.Collections.Concurrent;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    /// <summary>
    /// Shared copies of term strings met while shards load; cleared once loading ends.
    /// </summary>
    internal static class TermStringPool
    {
        private static readonly ConcurrentDictionary<string, string> Pool = new ConcurrentDictionary<string, string>();

        public static void Clear() => Pool.Clear();
    }
}
