/*
 * Contract for message settings keyed by string: reading by one key, many keys or all, saving, and
 * deleting by key and language.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common;

namespace TORTELIO.Storage.Server.Dal.Messages
{
    public interface IMessageSettingsRepository
    {
        IEnumerable<MessageSettingsData> Get(string key);

        /// <summary>
        /// Takes a fallback value, def, next to the key.
        /// </summary>
        string GetDefault(string key, string def);

        List<MessageSettingsData> Get(IEnumerable<string> keys);

        IEnumerable<MessageSettingsData> GetAll();

        void Save(MessageSettingsData data);

        void Delete(string key, string lang);
    }
}
