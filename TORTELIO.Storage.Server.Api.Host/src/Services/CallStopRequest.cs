/*
 * Data holder with a user id, a group id and members as full User objects.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public class CallStopRequest
    {
        public long UserId { get; set; }
        public string GroupUid { get; set; }
        public List<User> Members { get; set; }
    }
}
