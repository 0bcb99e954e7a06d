/*
 * Pinned chat uids per user: pin or unpin one uid, list them, or remove them all at once.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public interface IPinnedChatsRepository
    {
        void SetPinnedChat(long userId, string chatUid);
        List<string> GetPinnedChats(long userId);
        void RemovePinnedChat(long userId, string chatUid);
        void RemoveAllPinnedChats(long userId);
    }
}
