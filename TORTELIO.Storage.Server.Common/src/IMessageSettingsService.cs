/*
 * Reads, adds, deletes and reloads string settings by key, optionally per language.
 * BalancerSettings calls Get(key) and treats a null result as no setting.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Common
{
    public interface IMessageSettingsService
    {
        string Get(string key, string lang);

        string Get(string key);

        string GetDefault(string key, string def);

        void Add(string key, string value, string lang);

        List<MessageSettingsData> Get(IEnumerable<string> keys);

        void Refresh();
         
        void Delete(string key, string lang);
    }
}
