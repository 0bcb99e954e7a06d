using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    /// <summary>
    /// Data-access contract for stored chat messages. Callers persist through Save and read back
    /// through Get, so status changes go through UpdateStatus and not through a second Save.
    /// </summary>
    public interface IChatMessageRepository
    {
        /// <summary>
        /// Сохраняет сообщение в БД
        /// </summary>
        /// <param name="message">Сообщение</param>
        /// <returns>Отправленное сообщение</returns>
        ChatMessage Save (ChatMessage message);

        /// <summary>
        /// The filter, paging and ordering come entirely from the request object, so any new
        /// selection rule belongs on the request type.
        /// </summary>
        List<ChatMessage> Get(GetChatMessagesRequest request);

        /// <summary>
        /// Обновление статуса чат. сообщения
        /// </summary>
        void UpdateStatus(long id, ChatMessageStatus status, string text);
    }
}
