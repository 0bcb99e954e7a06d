using System;
using System.Collections.Generic;
using System.Linq;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
    /// <summary>
    /// Flat storage form of a message: recipients and label ids are each held as one string
    /// separated by ";".
    /// </summary>
    public sealed class EmailMessageData
    {
        public long Id { get; set; }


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
        /// HTML-вариант текста письма.
        /// </summary>
        ///
        /// <value> Html-вариант текста. </value>
        public string HtmlBody { get; set; }


        /// <summary>   
        /// Идентификатор владельца.
        /// </summary>
        ///
        /// <value> Идентификатор владельца. </value>
        public long OwnerId { get; set; }


        /// <summary>   
        /// Родительское сообщение в цепочке.
        /// </summary>
        ///
        /// <value> Идентификатор родительского сообщения. </value>
        public long? ParentId { get; set; }


        /// <summary>
        /// Folder that holds the message, matching EmailFolder.Id.
        /// </summary>
        public long FolderId { get; set; }


        /// <summary>   
        /// Получатели сообщения (разделитель ;).
        /// </summary>
        ///
        /// <value> Email получателей. </value>
        public string To { get; set; }


        /// <summary>   
        /// Получатели в копии (разделитель ;).
        /// </summary>
        ///
        /// <value> Получатели в копии. </value>
        public string Cc { get; set; }


        /// <summary>   
        /// Получатели в скрытой копии (разделитель ;).
        /// </summary>
        ///
        /// <value> Получатели в скрытой копии. </value>
        public string Bcc { get; set; }


        /// <summary>   
        /// Идентификаторы меток письма (разделитель ;).
        /// </summary>
        ///
        /// <value> Ярлыки. </value>
        public string Labels { get; set; }


        /// <summary>   
        /// Отправитель письма.
        /// </summary>
        ///
        /// <value> Отправитель. </value>
        public string From { get; set; }


        /// <summary>   
        /// Получатели сообщения (разделитель ;).
        /// </summary>
        ///
        /// <value> Получатели. </value>
        public string ToName { get; set; }


        /// <summary>   
        /// Признак вложенных файлов.
        /// </summary>
        ///
        /// <value> Есть вложения. </value>
        public bool HasAttachments { get; set; }


        /// <summary>   
        /// Имеет ли письмо ответы в цепочке.
        /// </summary>
        ///
        /// <value> Признак наличия ответов у письма. </value>
        public bool HasChildren { get; set; }


        /// <summary>   
        /// Признак что письмо прочитано.
        /// </summary>
        ///
        /// <value> Прочитано ли письмо. </value>
        public bool WasRead { get; set; }


        /// <summary>   
        /// Признак важности
        /// </summary>
        ///
        /// <value> Важно письмо или нет. </value>
        public bool Important { get; set; }


        /// <summary>   
        /// Признак что письмо было отправлено с сервиса.
        /// </summary>
        ///
        /// <value> Сообщение было отправлено. </value>
        public bool WasSent { get; set; }


        /// <summary>   
        /// Признак, что письмо помечено на удаление.
        /// </summary>
        ///
        /// <value> Помечено ли удаление. </value>
        public bool IsDeleted { get; set; }


        /// <summary>   
        /// Идентификатор в почтовом сервере.
        /// </summary>
        ///
        /// <value> Идентификатор во внешнем источнике. </value>
        public string ExternalId { get; set; }


        /// <summary>   
        /// Коллекция вложенных файлов.
        /// </summary>
        ///
        /// <value> Вложения. </value>
        public List<EmailMessageAttachment> Attachments { get; set; }


        public DateTime? Timestamp { get; set; }


        public DateTime? Date { get; set; }


        /// <summary>
        /// Converts to EmailMessage. "a@x;;b@x" becomes ["a@x", "b@x"] because empty entries are
        /// dropped.
        /// </summary>
        public EmailMessage MapTo()
        {
            // Bcc, Cc and To map a null to an empty list;
            // Labels alone may be null and then maps to null.
            return new EmailMessage
            {
                Bcc = (Bcc ?? string.Empty).Split(";", StringSplitOptions.RemoveEmptyEntries).ToList(),
                Cc = (Cc ?? string.Empty).Split(";", StringSplitOptions.RemoveEmptyEntries).ToList(),
                To = (To ?? string.Empty).Split(";", StringSplitOptions.RemoveEmptyEntries).ToList(),
                Labels = Labels?.Split(";", StringSplitOptions.RemoveEmptyEntries)
                    .Select(long.Parse)
                    .ToList(),
                Body = Body,
                Subject = Subject,
                ExternalId = ExternalId,
                FolderId = FolderId,
                HtmlBody = HtmlBody,
                OwnerId = OwnerId,
                HasAttachments = HasAttachments,
                Id = Id,
                WasSent = WasSent,
                ParentId = ParentId,
                IsDeleted = IsDeleted,
                WasRead = WasRead,
                Timestamp = Timestamp,
                Date = Date,
                Important = Important,
                HasChildren = HasChildren,
                From = new EmailMessageAddress
                {
                    Address = From
                },
            };
        }
    }
}
