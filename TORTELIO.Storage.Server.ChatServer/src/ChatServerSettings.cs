/*
 * Supplies the chat server port, fixed at 5223 by the parameterless constructor.
 */
using TORTELIO.Storage.Server.ChatServer.Services;

namespace TORTELIO.Storage.Server.ChatServer
{
    public sealed class ChatServerSettings: IChatServerSettings
    {
        public ChatServerSettings()
        {
            Port = 5223;
        }

        public int Port { get; }
    }
}
