using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages.Emails
{
    /// <summary>
    /// Search filters; a null or empty member places no limit.
    /// </summary>
    public sealed class SearchEmailContext
    {
        /// <summary>   
        /// Строка поиска.
        /// </summary>
        ///
        /// <value> Строка поиска. </value>
        public string Query { get; set; }


        /// <summary>   
        /// Отправитель письма.
        /// </summary>
        ///
        /// <value> Email отправителя. </value>
        public string From { get; set; }


        /// <summary>   
        /// Email получателя письма.
        /// </summary>
        ///
        /// <value> Получатель. </value>
        public string To { get; set; }


        /// <summary>   
        /// Тема письма.
        /// </summary>
        ///
        /// <value> Тема. </value>
        public string Subject { get; set; }


        /// <summary>   
        /// Текст письма.
        /// </summary>
        ///
        /// <value> Текст. </value>
        public string Body { get; set; }


        /// <summary>   
        /// Начальная дата для ограничения в поиске.
        /// </summary>
        ///
        /// <value> Дата начальная. </value>
        public DateTime? StartDate { get; set; }


        /// <summary>   
        /// Конечная дата для ограничения в поиске.
        /// </summary>
        ///
        /// <value> Конечная дата. </value>
        public DateTime? EndDate { get; set; }


        /// <summary>   
        /// Размер письма для ограничения (в байтах).
        /// </summary>
        ///
        /// <value> Размер письма. </value>
        public int? Size { get; set; }


        /// <summary>   
        /// Тип сравнения для размера.
        /// </summary>
        ///
        /// <value> Тип сравнения. </value>
        public CompareType CompareType { get; set; }


        /// <summary>   
        /// Список меток для ограничения.
        /// </summary>
        ///
        /// <value> Метки. </value>
        public List<long> Labels { get; set; }


        /// <summary>   
        /// Имеет ли письмо вложения.
        /// </summary>
        ///
        /// <value> Наличие вложений. </value>
        public bool? HasAttachments { get; set; }


        /// <summary>   
        /// Прочитано ли письмо.
        /// </summary>
        ///
        /// <value> Прочитано ли письмо. </value>
        public bool? WasRead { get; set; }


        /// <summary>
        /// NeedContinue carries a continuation flag for the search.
        /// </summary>
        public bool NeedContinue { get; set; }


        /// <summary>   
        /// Список папок идентификаторов писем
        /// </summary>
        public List<long> FolderIds { get; set; }
    }
}
