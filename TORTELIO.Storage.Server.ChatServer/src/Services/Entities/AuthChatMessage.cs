/*
 * Carries a client token string and nothing else.
 */
namespace TORTELIO.Storage.Server.ChatServer.Services.Entities
{
    public sealed class AuthChatMessage
    {
        public string ClientToken { get; set; }

    }
}
