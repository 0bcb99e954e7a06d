// Stands in for the maker's bus framework (Bralanor.Msa): a lock on a key within this process;
// the constructor waits until no other operation holds the key, Dispose lets it go.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Bralanor.Msa.Common
{
    public sealed class ProcessKeyLockOperation : IDisposable
    {
        static readonly HashSet<string> Held = new HashSet<string>();
        readonly string _key;

        public ProcessKeyLockOperation(string key)
        {
            _key = key;
            lock (Held)
            {
                while (!Held.Add(key))
                    Monitor.Wait(Held);
            }
        }

        internal static bool IsLocked(string key)
        {
            lock (Held)
                return Held.Contains(key);
        }

        public void Dispose()
        {
            lock (Held)
            {
                Held.Remove(_key);
                Monitor.PulseAll(Held);
            }
        }
    }
}
