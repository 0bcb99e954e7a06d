/*
 * Holds an image as a Base64 string together with an integer type code.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;

namespace TORTELIO.Storage.Server.Services.Entities
{
    public sealed class ImageMetaInfo
    {
        public string Base64 { get; set; }

        public int Type { get; set; }
    }
}
