/*
 * Avatar types: the stored record with MIME type, file name, JSON, owner contact and size; a
 * payload carrying the image as a Stream or Base64 text with its record; and a metadata pair
 * linking a document id to a record.
 */
using System.IO;

namespace TORTELIO.Storage.Server.Contracts.V2.Users
{
    public class AvatarEntity
    {
        public long Id { get; set; }

        public string MimeType { get; set; }

        public string FileName { get; set; }

        public string Json { get; set; }

        /// <summary>
        /// Ссылка на владельца авы.
        /// </summary>
        public long ContactId { get; set; }

        public long FileSize { get; set; }
    }

    public sealed class AvatarData
    {
        /// <summary>
        /// AvatarData has no dispose logic, so whoever sets this Stream must close it.
        /// </summary>
        public Stream Stream { get; set; }

        public AvatarEntity Avatar { get; set; }

        public string Base64 { get; set; }
    }

    public sealed class AvatarMetadata
    {
        /// <summary>
        /// Ссылка на документ
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Информация об аве
        /// </summary>
        public AvatarEntity Avatar { get; set; }
    }
}
