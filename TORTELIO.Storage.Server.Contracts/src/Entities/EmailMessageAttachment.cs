using System.IO;
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
    /// <summary>
    /// File attached to a stored message; its content arrives either as Stream or as Base64.
    /// </summary>
    public sealed class EmailMessageAttachment
    {
        /// <summary>
        /// MessageId and OwnerId tie the attachment to its message and its owner; FileId stays null
        /// until the file is stored.
        /// </summary>
        public long Id { get; set; }


        /// <summary>   
        /// Хэш вложения.
        /// </summary>
        public string Hash { get; set; }


        /// <summary>   
        /// Идентификатор сообщения, к которому добавлено вложение.
        /// </summary>
        ///
        /// <value> Идентификатор сообщения, к которому добавлено вложение. </value>
        public long MessageId { get; set; }


        /// <summary>   
        /// Идентификатор владельца.
        /// </summary>
        ///
        /// <value> Идентификатор владельца. </value>
        public long OwnerId { get; set; }


        /// <summary>   
        /// Значение Id файла.
        /// </summary>
        ///
        /// <value> Идентификатор файла. </value>
        public long? FileId { get; set; }


        /// <summary>   
        /// Наименование вложения.
        /// </summary>
        ///
        /// <value> Наименование вложения. </value>
        public string FileName { get; set; }


        /// <summary>   
        /// Content-Type.
        /// </summary>
        ///
        /// <value> Тип содержимого. </value>
        public string MimeType { get; set; }


        /// <summary>   
        /// Размер файла.
        /// </summary>
        ///
        /// <value> Размер. </value>
        public long Size { get; set; }


        /// <summary>   
        /// Поток вложения.
        /// </summary>
        ///
        /// <value> Поток. </value>
        [IgnoreDataMember]
        public Stream Stream { get; set; }


        /// <summary>   
        /// Содержимое вложения в кодировке Base64.
        /// </summary>
        ///
        /// <value> Содержимое. </value>
        public string Base64 { get; set; }


        /// <summary>   
        /// Content-ID (идентификатор, по которому можно ссылаться на данный блок в HTML).
        /// </summary>
        ///
        /// <value> Идентификатор. </value>
        public string Cid { get; set; }
    }
}
