using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public interface IContactManager
    {
        /// <summary>
        /// The distinct contact ids listed in the message setting named key.
        /// </summary>
        IEnumerable<long> GetContactIdsFromSettings(string key, bool required = true);
    }
}
