/*
 * Pages user space statistics, sorted by a user metric field and an int sort order.
 */
using TORTELIO.Storage.Server.Dal.Core.Entites;
using TORTELIO.Storage.Server.Services.Common;

namespace TORTELIO.Storage.Server.Api.Host.Models.Statistics
{
    public class UserSpaceStatisticsRequest : BasePagedRequest
    {
        public UserMetricsSort SortField { get; set; }
        
        public int SortOrder { get; set; }
    }
}
