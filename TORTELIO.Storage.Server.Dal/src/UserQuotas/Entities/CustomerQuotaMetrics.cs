/*
 * Holds file and document counts and used memory for a nullable customer id.
 */
namespace TORTELIO.Storage.Server.Dal.UserQuotas.Entities
{
    public sealed class CustomerQuotaMetrics
    {
        public int? CustomerId { get; set; }
        public long FilesCount { get; set; }
        public long DocumentsCount { get; set; }
        public long UsedMemory { get; set; }
    }
}
