namespace TORTELIO.Storage.Server.Services.Chats.Entities
{
    /// <summary>
    /// Pinned chats of one user.
    /// </summary>
    public class GetPinnedChatsResponse
    {
    }
}
