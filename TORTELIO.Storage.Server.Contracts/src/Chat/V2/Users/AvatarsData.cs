/*
 * Describes a stored avatar file for one entity of a given avatar type: file name, external id,
 * MIME type, size and a JSON field.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Users
{
    public class AvatarsData
    {
        public long EntityId { get; set; }

        public AvatarType Type { get; set; }

        public string FileName { get; set; }

        public string ExternalId { get; set; }

        public string MimeType { get; set; }

        public long FileSize { get; set; }

        public string Json { get; set; }
    }
}
