/*
 * Keeps values of a reference type in an in-memory MemoryCache, with each entry expiring a fixed
 * number of seconds after it is written: two unless the constructor is given another number. Every
 * write goes through the three-argument SetValue, which turns a null value into a Delete, so a
 * null is never stored and reads can treat null as absent. Batch reads return the hits in key
 * order and can report the misses separately.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Caching.Memory;

namespace TORTELIO.Storage.Server.Services.Impl
{
	public class Cache<TKey, TValue> : ICache<TKey, TValue>
		     where TValue : class
	{
		private readonly int _seconds;
		private readonly MemoryCache _cache;
		private readonly MemoryCacheEntryOptions _policy;

		public Cache()
			: this(2)
		{
		}

		/// <summary>
		/// Each instance owns its own MemoryCache, so two caches never see each other's keys.
		/// </summary>
		public Cache(int seconds)
		{
			_seconds = seconds;
			_cache = new MemoryCache(new MemoryCacheOptions());
			_policy = new MemoryCacheEntryOptions();
			_policy.SetAbsoluteExpiration(TimeSpan.FromSeconds(_seconds));
		}

		public TValue this[TKey key]
		{
			get { return _cache.Get<TValue>(key); }
			set { SetValue(key, value); }
		}

		public void SetValue(TKey key, TValue value)
		{
			int seconds = _seconds;
			SetValue(key, value, seconds);
		}

		public void Delete(TKey key)
		{
			var policy = new MemoryCacheEntryOptions();
			// Writes a null placeholder that would expire within a second, then removes the key,
			// so the key is absent once the call returns.
			policy.SetAbsoluteExpiration(TimeSpan.FromSeconds(1));
			policy.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(1));
			_cache.Set(key, default(TValue), policy);
			_cache.Remove(key);
		}

		public void SetValue(TKey key, TValue value, int seconds)
		{
			if (value == null)
			{
				Delete(key);
				return;
			}
			var policy = new MemoryCacheEntryOptions();
			// The relative and the absolute expiration are both set to the same span; with the
			// default of 2, an entry written now is gone about two seconds later.
			policy.SetAbsoluteExpiration(TimeSpan.FromSeconds(seconds));
			policy.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(seconds));
			_cache.Set(key, value, policy);
		}

		public bool IsExists(TKey key)
		{
			return _cache.Get(key) != null;
		}

		public List<TValue> GetExists(List<TKey> keys)
		{
			var values = new List<TValue>(keys.Count);
			foreach (var key in keys)
			{
				var value = _cache.Get<TValue>(key);
				if (value != null)
				{
					values.Add(value);
				}
			}
			return values;
		}

		/// <summary>
		/// Example: keys [a, b, c] with only b cached give values [vb] and notExists [a, c].
		/// </summary>
		public List<TValue> GetExists(List<TKey> keys, out List<TKey> notExists)
		{
			notExists = new List<TKey>();
			var values = new List<TValue>(keys.Count);
			foreach (var key in keys)
			{
				var value = _cache.Get<TValue>(key);
				if (value != null)
				{
					values.Add(value);
				}
				else
				{
					notExists.Add(key);
				}
			}
			return values;
		}

		/// <summary>
		/// Each value's key comes from func, and the write goes through the indexer, so these
		/// entries get the default expiry and null values delete their key.
		/// </summary>
		public void Update(List<TValue> values, Func<TValue, TKey> func)
		{
			foreach (var value in values)
			{
				TKey key = func(value);
				this[key] = value;
			}
		}

		public void Clear()
		{
			// Empties the cache by compacting the same MemoryCache rather than replacing it, so
			// the instance stays usable afterwards.
			_cache.Compact(100);
		}

		public int Count()
		{
			return _cache.Count;
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			return _cache.TryGetValue(key, out value);
		}
	}

	/// <summary>
	/// String-keyed variant that uses the two-second default expiry.
	/// </summary>
	public class Cache<TValue> : Cache<string, TValue>, ICache<TValue>
		where TValue : class
	{
		public Cache() : base() { }
	}
}
