/*
 * Data holder naming a group, a call and the member strings a deletion targets.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public sealed class CallDeleteMembersRequest
    {
        public string GroupUid { get; set; }
        public string CallUid { get; set; }
        public List<string> Members { get; set; }
    }
}
