/*
 * Tracks calls for one cache key, with one BalancerMethod per method name. Get creates the
 * method's tracker on first use, records the call with an optional value and returns how many
 * calls fall in the window. Any, Last and GetValue only read, and return false or null for unknown
 * methods. This class's lock guards the dictionary, while each tracker guards its own list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORTELIO.Storage.Server.Common.Balancers
{
    public sealed class CallBalancer
    {
        private readonly Dictionary<string, BalancerMethod> _dictionary = new Dictionary<string, BalancerMethod>();

        private readonly object _sync = new object();

        public int Get(string method, int seconds, object value = null)
        {
            BalancerMethod balancerMethod;

            // Lookup and creation under one lock, so concurrent first calls share one BalancerMethod.
            lock (_sync)
            {
                if (!_dictionary.TryGetValue(method, out balancerMethod))
                {
                    balancerMethod = new BalancerMethod(method);
                    _dictionary[method] = balancerMethod;
                }
            }

            // Runs outside this lock, on the tracker's own lock, so the count can also include
            // calls other threads recorded between Add and GetCount. A null value overwrites any
            // earlier stored value.
            balancerMethod.Add(DateTime.UtcNow, value);
            return balancerMethod.GetCount(seconds);
        }

        public bool Any(string method)
        {
            lock (_sync)
            {
                if (!_dictionary.ContainsKey(method))
                {
                    return false;
                }

                return _dictionary[method].Calls.Any();
            }
        }

        public DateTime? Last(string method)
        {
            lock (_sync)
            {
                // The newest timestamp in Calls, which matches LastCall.
                return !_dictionary.ContainsKey(method) ? null : new DateTime?(_dictionary[method].Calls.Last());
            }
        }

        public object GetValue(string method)
        {
            lock (_sync)
            {
                return !_dictionary.ContainsKey(method) ? null : _dictionary[method].Value;
            }
        }
    }
}
