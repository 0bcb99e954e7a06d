/*
 * Pairs a contact value with its type, both kept as strings.
 */
using TORTELIO.Storage.Server.Common;

namespace TORTELIO.Storage.Server.Services.Entities
{
    public sealed class ContactMetaInfo
    {
        public string Value { get; set; }

        public string Type { get; set; }
    }
}
