/*
 * Lists session ids to close, with an optional user id.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Authentication
{
    public class CloseSessionsRequest
    {
        public long? UserId { get; set; }

        public List<long> Ids { get; set; }
    }
}
