/*
 * Declares symmetric session keys, fetched, active or registered singly or in bulk, and public
 * keys, added and read per jid.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Encryption;

namespace TORTELIO.Storage.Server.Services.Chats
{
    public interface IChatEncryptionManager
    {
        SessionKeyItem GetSymKey(SessionKeyRequest request);
        SessionKeyItem GetActiveSymKey(SessionKeyRequest request);
        /// <summary>
        /// Batch overload returning lists grouped under string keys, while the single-jid overload
        /// returns one flat list.
        /// </summary>
        Dictionary<string, List<PublicKeyEntity>> GetPublicKeys(string[] jids);
        UuidEntity RegisterSymKeys(List<SymKeyEntity> items);
        string AddPublicKey(PublicKeyItem item);
        List<PublicKeyItem> GetPublicKeys(string jid);
        PublicKeyItem GetPublicKey(string jid, string publicKeyUuid);
        SessionKeyItem RegisterSymKey(SessionKeyItem item);
    }
}
