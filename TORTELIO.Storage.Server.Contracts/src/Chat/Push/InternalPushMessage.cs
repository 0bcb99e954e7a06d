/*
 * Carries a push text addressed to a user identified by login.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Push
{
    public class InternalPushMessage
    {
        public string UserLogin { get; set; }

        public string Message { get; set; }
    }
}
