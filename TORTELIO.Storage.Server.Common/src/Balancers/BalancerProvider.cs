/*
 * Decides per method and key whether a call or value may go through, using sliding-window counts.
 * Each key maps to a CallBalancer held in an in-memory cache whose entries expire a fixed number
 * of minutes after insertion. CanCallMethod and CanSendValue create that entry on first use,
 * record the call, then compare the window count with the method's configured Freq. Any, GetValue
 * and Last only read and never create entries. Every member except Add(key, item) treats a null
 * key as the empty string.
 */
using System;
using Microsoft.Extensions.Caching.Memory;

namespace TORTELIO.Storage.Server.Common.Balancers
{
    public sealed class BalancerProvider : IBalancerProvider
    {
        private readonly IBalancerSettings _settings;

        private readonly MemoryCache _cache;
        /// <summary>
        /// One options instance is shared by all insertions: GetBalancer and the indexer setter
        /// reassign its AbsoluteExpiration just before storing, and Add(key, item) stores with
        /// whatever expiration was set last.
        /// </summary>
        private readonly MemoryCacheEntryOptions _policy;

        /// <summary>
        /// Read once from settings and used as minutes, so later changes to the settings don't
        /// reach this instance.
        /// </summary>
        private readonly int _minutes;

        private readonly object _sync = new object();

        public BalancerProvider(IBalancerSettings settings)
        {
            _settings = settings;
            _cache = new MemoryCache(new MemoryCacheOptions());
            _policy = new MemoryCacheEntryOptions();
            _minutes = settings.GetLiveInterval();
        }

        /// <summary>
        /// The call is recorded before counting, so the count includes it, and denied calls are
        /// recorded too. With the default Freq 2 and Seconds 1, calls at 0.0s and 0.4s give counts
        /// 1 and 2 and pass; a third call at 0.7s gives 3, and 2 &gt;= 3 is false.
        /// </summary>
        public bool CanCallMethod(string method, string key)
        {
            var m = GetBalancer(method, key, out var calBalancer);
            var i = calBalancer.Get(method, m.Seconds);

            return m.Freq >= i;
        }

        /// <summary>
        /// The unlocked Get serves the common case, and the second Get under the lock keeps two
        /// first callers for the same key from caching two different balancers. The key only
        /// selects the CallBalancer; the returned limits depend on the method alone.
        /// </summary>
        private BalancerConfiguration GetBalancer(string method, string key, out CallBalancer found)
        {
            key = key ?? string.Empty;

            found = _cache.Get<CallBalancer>(key);
            if (found == null)
            {
                lock (_sync)
                {
                    found = _cache.Get<CallBalancer>(key);
                    if (found == null)
                    {
                        found = new CallBalancer();
                        // Expiration is absolute from creation, so even an active key's history is
                        // dropped when it expires, and counting restarts from zero.
                        _policy.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddMinutes(_minutes));
                        _cache.Set(key, found, _policy);
                    }
                }
            }

            return _settings.GetMethodBalancerConf(method);
        }

        /// <summary>
        /// Same check as CanCallMethod, but the value is stored as the method's latest value for
        /// GetValue; CanCallMethod stores null there instead, replacing any earlier value.
        /// </summary>
        public bool CanSendValue(string method, string key, object value)
        {
            var m = GetBalancer(method, key, out var calBalancer);
            var i = calBalancer.Get(method, m.Seconds, value);

            return m.Freq >= i;
        }

        public BalancerConfiguration GetConfig(string method)
        {
            return _settings.GetMethodBalancerConf(method);
        }

        /// <summary>
        /// False when the key isn't cached or the method was never recorded under it.
        /// </summary>
        public bool Any(string method, string key)
        {
            key = key ?? string.Empty;

            var found = _cache.Get<CallBalancer>(key);
            return found != null && found.Any(method);
        }

        public object GetValue(string method, string key)
        {
            key = key ?? string.Empty;

            var found = _cache.Get<CallBalancer>(key);
            return found != null ? found.GetValue(method) : null;
        }

        /// <summary>
        /// Returns the newest recorded UTC timestamp, or null when the key or method is unknown.
        /// </summary>
        public DateTime? Last(string method, string key)
        {
            key = key ?? string.Empty;

            var found = _cache.Get<CallBalancer>(key);
            return found != null ? found.Last(method) : null;
        }

        /// <summary>
        /// The getter returns the whole CallBalancer for the key, or null, not a method's value;
        /// the setter restarts the shared expiration before storing.
        /// </summary>
        public CallBalancer this[string key]
        {
            get
            {
                key = key ?? string.Empty;
                return GetValue(key);
            }

            set
            {
                key = key ?? string.Empty;

                _policy.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddMinutes(_minutes));
                Add(key, value);
            }
        }

        /// <summary>
        /// Stores with the shared options, so expiration is whatever those options currently hold.
        /// </summary>
        public void Add(string key, CallBalancer value, int minute)
        {
            key = key ?? string.Empty;
            Add(key, value);
        }

        /// <summary>
        /// Builds a separate options object expiring the given number of seconds from now, leaving
        /// the shared options untouched.
        /// </summary>
        public MemoryCacheEntryOptions GetCacheItemPolicy(int seconds)
        {
            return new MemoryCacheEntryOptions
            {
                AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(seconds))
            };
        }

        /// <summary>
        /// The key isn't mapped from null to empty here, unlike in the other members.
        /// </summary>
        public void Add(string key, CallBalancer item)
        {
            _cache.Set(key, item, _policy);
        }

        private CallBalancer GetValue(string key)
        {
            key = key ?? string.Empty;

            return _cache.Get<CallBalancer>(key);
        }
    }
}
