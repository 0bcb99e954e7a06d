using TORTELIO.Storage.Server.Dal.UserQuotas.Entities;

namespace TORTELIO.Storage.Server.Services.UserQuotas.Entities
{
    /// <summary>
    /// A user's quota with the space the user takes.
    /// </summary>
    public class UserMetricsSummary
    {
        public UserQuota Quota { get; set; }

        public UserMetrics Metrics { get; set; }

        /// <summary>
        /// Used space in whole percent of the quota; 0 without a quota size.
        /// </summary>
        public int UsedPercentage()
        {
            var size = Quota?.Size ?? 0;
            return size > 0 ? (int)((Metrics?.UsedMemory ?? 0) * 100 / size) : 0;
        }
    }
}
