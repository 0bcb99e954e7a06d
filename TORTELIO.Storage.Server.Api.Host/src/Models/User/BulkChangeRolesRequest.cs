/*
 * Pairs a list of user ids with a list of role ids.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Api.Host.Models.User
{
    public class BulkChangeRolesRequest
    {
        public List<long> UserIds { get; set; }
        
        public List<long> RoleIds { get; set; }
    }
}
