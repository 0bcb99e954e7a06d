using System;
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
    /// <summary>
    /// MIME part description; with EmitDefaultValue false, null members are left out of the
    /// serialized form instead of being written as null.
    /// </summary>
    public sealed class EmailMessageFile
    {
        /// <summary>   
        /// Содержит дополнительную информацию относительно контейнера MIME.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Id { get; set; }


        /// <summary>
        /// Content-ID header of the part.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ContentId { get; set; }


        /// <summary>   
        /// URI, указывающий исходное размещение блока, тело которого содержится в контейнере MIME.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Uri ContentLocation { get; set; }


        /// <summary>   
        /// Тип контента в формате MIME., например: text/html; charset=ANSI.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ContentType { get; set; }


        /// <summary>   
        ///  Базовый URI, используемый для получения относительных URI, указанных в разделах тела, содержащихся в контейнере MIME.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Uri ContentBase { get; set; }
    }
}
