/*
 * Result of processing one message: a token, an id, the reply bytes and a status.
 */
namespace TORTELIO.Storage.Server.ChatServer.Services
{
    public sealed class ProcessingResponse
    {
        public string Token { get; set; }
        public string Id { get; set; }
        public byte[] Bytes { get; set; }

        public ResponseStatus Status { get; set; }
    }
}
