/*
 * Pairs a public key with its UUID string and the id of the device it belongs to.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Encryption
{
    public class PublicKeyEntity
    {
        public string PublicKeyUuid { get; set; }
		
        public string PublicKey { get; set; }
		
        public string DeviceId { get; set; }
    }
}
