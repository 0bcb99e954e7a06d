/*
 * Wraps a string-keyed dictionary of MessageSettingsData whose indexer returns null for a null,
 * empty or absent key instead of throwing.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common;

namespace Payments.Services.Entities
{
	internal class MessageSettingsContainer
	{
		private Dictionary<string, MessageSettingsData> _dictionary;

		public MessageSettingsContainer(int size = 30)
		{
			_dictionary = new Dictionary<string, MessageSettingsData>(size);
		}

		public MessageSettingsData this[string key]
		{
			get
			{
				if (string.IsNullOrEmpty(key))
					return null;
				return _dictionary.ContainsKey(key) ? _dictionary[key] : null;
			}
			// The setter adds or overwrites; unlike the getter it does not guard the key, so a
			// null key throws from Dictionary.
			set => _dictionary[key] = value;
		}

		public void Clear()
		{
			_dictionary.Clear();
		}

		/// <summary>
		/// Deleting an absent key does nothing.
		/// </summary>
		public void Delete(string key)
		{
			if (_dictionary.ContainsKey(key))
				_dictionary.Remove(key);
		}
	}
}
