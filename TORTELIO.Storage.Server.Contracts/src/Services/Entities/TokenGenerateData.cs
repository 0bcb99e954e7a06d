/*
 * Input for producing a token: user id, login, jabber id, and an optional numeric device id
 * alongside a device UUID string.
 */
namespace TORTELIO.Storage.Server.Contracts.Services.Entities
{
    public sealed class TokenGenerateData
    {
        public long UserId { get; set; }

        public string Login { get; set; }

        /// <summary>
        /// jabber id. Consist off Login@Domain
        /// </summary>
        public string Jid { get; set; }

        public long? DeviceId { get; set; }

        public string DeviceUuid { get; set; }
    }
}
