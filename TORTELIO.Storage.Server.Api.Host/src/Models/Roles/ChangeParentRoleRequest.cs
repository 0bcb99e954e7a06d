/*
 * Moves the listed roles under one parent, and ParentId may be null.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Api.Host.Models.Roles
{
    public class ChangeParentRoleRequest
    {
        public List<long> RoleIds { get; set; }
        
        public long? ParentId { get; set; }
    }
}
