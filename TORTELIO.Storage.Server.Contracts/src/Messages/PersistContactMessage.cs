using TORTELIO.Storage.Server.Contracts.Entities;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Messages
{
    /// <summary>
    /// Сообщение о сохранении контактов
    /// </summary>
    public sealed class PersistContactMessage
    {
        /// <summary>
        /// список контактов
        /// </summary>
        public List<Contact> Contacts { get; set; }
    }
}
