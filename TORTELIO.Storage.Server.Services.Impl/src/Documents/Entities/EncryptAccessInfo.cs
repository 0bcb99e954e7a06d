/*
 * Groups an access type with a user id, a link id and a date held as a long number.
 */
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Services.Impl.Documents.Entities
{
    public sealed class EncryptAccessInfo
    {
        public AccessType AccessType { get; set; }
        public long UserId { get; set; }

        public long LinkId { get; set; }
        public long Date { get; set; }
    }
}
