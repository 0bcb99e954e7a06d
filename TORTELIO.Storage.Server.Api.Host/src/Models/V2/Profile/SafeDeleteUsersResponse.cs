/*
 * Returns a list of task ids, and in a second response a delete status for each user id.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Services.Impl.Profiles;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Profile
{
    public class SafeDeleteUsersResponse
    {
        public List<long> TaskIds { get; set; }
    }

    public class SafeDeleteUsersStatusResponse
    {
        public List<DeleteStatus> Results { get; set; }
    }

    public class DeleteStatus
    {
        public SafeDeleteUsersStatus Status { get; set; }
        public long UserId { get; set; }
    }
}
