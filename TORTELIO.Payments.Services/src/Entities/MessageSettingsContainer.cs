using System.Collections.Generic;
using TORTELIO.Storage.Server.Common;

namespace TORTELIO.Payments.Services.Entities
{
    /// <summary>
    /// Localized messages container
    /// Key is code+language.
    /// </summary>
    internal class MessageSettingsContainer
    {
        /// <summary>
        /// size is only the starting capacity; the dictionary grows past it.
        /// </summary>
        public MessageSettingsContainer(int size=30)
        {
            _dictionary = new Dictionary<string, MessageSettingsData>(size);
        }

        Dictionary<string, MessageSettingsData> _dictionary = null;

        /// <summary>
        /// Clear this instance.
        /// </summary>
        public void Clear()
        {
            _dictionary.Clear();
        }

        /// <summary>
        /// Delete the specified key.
        /// </summary>
        public void Delete(string key)
        {
            if (_dictionary.ContainsKey(key))
            {
                _dictionary.Remove(key);
            }
        }


        /// <summary>
        /// Gets or sets the <see cref="MessageSettingsContainer"/> with the specified key.
        /// </summary>
        /// <param name="key">Key to the message parameter. Format: [Code]-[LanguageCode]</param>
        /// <value>Message settings data.</value>
        public MessageSettingsData this[string key]
        {
            get
            {
                // Empty or unknown keys give null instead of throwing.
                return string.IsNullOrEmpty(key)
                       ? null
                       : _dictionary.ContainsKey(key)
                         ? _dictionary[key]
                         : null;
            }
            // Setting an existing key replaces its value.
            set { _dictionary[key] = value; }
        }
    }
}
