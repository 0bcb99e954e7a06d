namespace TORTELIO.Storage.Server.Services.Chats.Entities
{
    /// <summary>
    /// State is a ChatMemberStates value.
    /// </summary>
    public class ChatMemberUpdateStateRequest
    {
        public string GroupUid { get; set; }

        public string UserJid { get; set; }

        public int State { get; set; }
    }
}
