/*
 * Pages user quotas, with a flag for loading use counts.
 */
using TORTELIO.Storage.Server.Services.Common;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.UserQuotas
{
    public class GetUserQuotasRequestModel : BasePagedRequest
    {
        public bool LoadUseCount { get; set; }
    }
}
