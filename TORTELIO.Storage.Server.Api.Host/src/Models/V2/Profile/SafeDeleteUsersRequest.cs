/*
 * Lists the users to delete, each paired with a list of transfer user ids.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Profile
{
    public class SafeDeleteUsersRequest
    {
        public List<SafeDeleteOptions> Users { get; set; }
    }

    public class SafeDeleteOptions
    {
        public long UserId { get; set; }
        public List<long> TransferUserId { get; set; }
    }
}
