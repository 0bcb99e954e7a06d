using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages.Emails
{
    /// <summary>
    /// Paged query for messages; Offset and Size select the window, and SearchContext adds filters.
    /// </summary>
    public sealed class GetEmailMessageRequest
    {
        /// <summary>   
        /// Папка, в которой получаем письма.
        /// </summary>
        public long? FolderId { get; set; }


        /// <summary>   
        /// Пользователь, от которого получаем письма.
        /// </summary>
        public User User { get; set; }


        /// <summary>   
        /// Отступ списка писем.
        /// </summary>
        public int Offset { get; set; }


        /// <summary>   
        /// Размер списка писем.
        /// </summary>
        public int Size { get; set; }


        /// <summary>   
        /// Тип сортировки.
        /// </summary>
        public int? SortOrder { get; set; }


        /// <summary>
        /// Field to sort by, used together with SortOrder.
        /// </summary>
        public string SortOrderField { get; set; }


        /// <summary>   
        /// Идентификаторы писем на стороне серверов virtualmail, external.
        /// </summary>
        public List<string> ExternalIds { get; set; }


        /// <summary>   
        /// Идентификаторы писем.
        /// </summary>
        public List<long> Ids { get; set; }


        /// <summary>   
        /// Признак - запрос первого письма.
        /// </summary>
        public bool IsFirst { get; set; }


        /// <summary>   
        /// Признак - запрос с веб-приложения API.
        /// </summary>
        public bool IsApi { get; set; }


        /// <summary>   
        /// Признак - запрос только ответов писем в цепочке.
        /// </summary>
        public bool IsChildren { get; set; }


        /// <summary>
        /// Search filters applied to the request.
        /// </summary>
        public SearchEmailContext SearchContext { get; set; }
    }
}
