using TORTELIO.Storage.Server.Contracts.Entities;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Messages
{
    /// <summary>
    /// Сообщение об сохранении/индексации контакта
    /// </summary>
    public sealed class IndexingContactMessage
    {
        /// <summary>
        /// список контактов
        /// </summary>
        public List<Contact> Contacts { get; set; }
    }
}
