/*
 * Holds a symmetric key value together with a JID and a public key UUID.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Encryption
{
    public class SymKeyEntity
    {
        public string Jid { get; set; }

        public string PublicKeyUuid { get; set; }

        public string SymKeyValue { get; set; }
    }
}
