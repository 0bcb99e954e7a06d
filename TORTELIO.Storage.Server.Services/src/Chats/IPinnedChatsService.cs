/*
 * Declares the per-user chat pinning contract: three calls change a user's pins and one reads them
 * back as a GetPinnedChatsResponse, all keyed by the numeric user id.
 */
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Chats.Entities;

namespace TORTELIO.Storage.Server.Services.Chats
{
    /// <summary>
    /// Pins and unpins chats per user, by chat uid.
    /// </summary>
    public interface IPinnedChatsService
    {
        void PinChat(long userId, string chatUid);

        GetPinnedChatsResponse GetPinnedChats(long userId);

        void UnpinChat(long userId, string chatUid);

        /// <summary>
        /// Takes no chat uid, so it acts on the user's whole set of pins at once.
        /// </summary>
        void UnpinAllChats(long userId);
    }
}
