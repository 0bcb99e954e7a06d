/*
 * Holds one user's file and document counts as int, used memory as long, and an optional quota id.
 */
namespace TORTELIO.Storage.Server.Dal.UserQuotas.Entities
{
    public class UserMetrics
    {
        public long Id { get; set; }

        public long UserId { get; set; }

        public int FilesCount { get; set; }

        public int DocumentsCount { get; set; }

        public long UsedMemory { get; set; }

        public long? QuotaId { get; set; }
    }
}
