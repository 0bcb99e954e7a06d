/*
 * Paged role query that also carries a list of ids to skip.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Common
{
    public class GetRolesPagedRequest : BasePagedRequest
    {
        public List<long> SkipIds { get; set; }
    }
}
