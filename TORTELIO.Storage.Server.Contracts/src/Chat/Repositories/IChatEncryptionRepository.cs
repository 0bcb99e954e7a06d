/*
 * Key store for chat encryption, holding public keys per jid and symmetric session keys looked up
 * by key uuids.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    using V2.Encryption;

    public interface IChatEncryptionRepository
    {
        /// <summary>
        /// This string-array overload returns keys grouped under string keys, while
        /// GetPublicKeys(string) returns a flat list. A call with a null literal is ambiguous
        /// between the two and won't compile.
        /// </summary>
        Dictionary<string, List<PublicKeyEntity>> GetPublicKeys (string [] jid);

        UuidEntity RegisterSymKeys (List<SymKeyEntity> items);

        SessionKeyItem GetSymKey (string symKeyUuid, string publicKeyUuid);

        SessionKeyItem GetActiveSymKey (string jid, string publicKeyUuid);

        string GetPublicKeyUuid (PublicKeyItem item);

        void AddPublicKey (PublicKeyItem item);

        PublicKeyItem GetPublicKey (string jid, string publicKeyUuid);

        List<PublicKeyItem> GetPublicKeys (string jid);

        SessionKeyItem AddSymKey (SessionKeyItem item);
    }
}
